// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurtainGrid
    {
        private readonly List<ElementId> mullions = new List<ElementId>(), panels = new List<ElementId>();

        internal CurtainGrid()
        {
        }

        public ICollection<ElementId> GetMullionIds() => mullions.ToArray();

        public ICollection<ElementId> GetPanelIds() => panels.ToArray();
    }
}
