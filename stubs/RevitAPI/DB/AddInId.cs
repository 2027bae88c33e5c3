// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid val)
        {
            Guid = val;
        }

        internal Guid Guid { get; }
    }
}
