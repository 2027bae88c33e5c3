// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A curve over a raw parameter t: Line and Arc give the point, its derivatives, the nearest
    /// parameter to a point and their bounds; the rest is shared here.
    /// </summary>
    public abstract class Curve : GeometryObject
    {
        private bool bound = true;

        public bool IsBound => bound && !IsClosedCircle;

        private protected virtual bool IsClosedCircle => false;

        private protected abstract double Start { get; }
        private protected abstract double End { get; }
        private protected abstract XYZ Point(double t);
        private protected abstract XYZ Derivative(double t, int order);
        private protected abstract double Nearest(XYZ p);
        private protected abstract Curve Transformed(Transform t);
        private protected abstract Curve Reversed();

        public double Length => Math.Abs(End - Start) * Derivative(Start, 1).GetLength();

        public XYZ GetEndPoint(int index)
        {
            if (!bound) throw new Exceptions.InvalidOperationException("Curve.GetEndPoint: the curve is unbound.");
            return Point(index == 0 ? Start : End);
        }

        public XYZ Evaluate(double parameter, bool normalized) => Point(normalized ? Start + parameter * (End - Start) : parameter);

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? Start + parameter * (End - Start) : parameter;
            return new Transform(Point(t), Derivative(t, 1), Derivative(t, 2), Derivative(t, 3));
        }

        public IntersectionResult Project(XYZ point)
        {
            double t = Nearest(point);
            if (bound) t = Math.Clamp(t, Math.Min(Start, End), Math.Max(Start, End));
            XYZ q = Point(t);
            return new IntersectionResult { XYZPoint = q, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public Curve Clone() => (Curve)MemberwiseClone();

        public Curve CreateReversed()
        {
            Curve c = Reversed();
            c.bound = bound;
            return c;
        }

        /// <summary>References to a curve and its ends come from Revit's geometry engine.</summary>
        public Reference Reference => throw new NotSupportedException("Curve.Reference");

        public Reference GetEndPointReference(int index) => throw new NotSupportedException("Curve.GetEndPointReference");

        public virtual void MakeUnbound() => bound = false;

        public Curve CreateTransformed(Transform transform)
        {
            Curve c = Transformed(transform);
            c.bound = bound;
            return c;
        }
    }
}
