// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            loop.curves.AddRange(curves);
            return loop;
        }

        public void Append(Curve curve) => curves.Add(curve);

        /// <summary>Open when a curve does not end where the next (or, for the last, the first) begins.</summary>
        public bool IsOpen() =>
            curves.Where((c, i) => !c.GetEndPoint(1).IsAlmostEqualTo(curves[(i + 1) % curves.Count].GetEndPoint(0))).Any();

        internal CurveLoop Transformed(Transform t) => Create(curves.Select(c => c.CreateTransformed(t)).ToList());

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => curves.GetEnumerator();
    }
}
