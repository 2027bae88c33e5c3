// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The sizes of one conduit standard.</summary>
    public class ConduitSizes : IEnumerable<ConduitSize>
    {
        internal readonly List<ConduitSize> Items = new List<ConduitSize>();

        public IEnumerator<ConduitSize> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}
