// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo()
        {
        }

        public string Creator { get; internal set; } = "";

        public string Owner { get; internal set; } = "";

        public string LastChangedBy { get; internal set; } = "";

        public IList<string> GetRequesters() => new List<string>();
    }
}
