// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PhaseArray : ApiArray<Phase>
    {
        internal PhaseArray(IEnumerable<Phase> phases)
        {
            foreach (var p in phases) Append(p);
        }
    }
}
