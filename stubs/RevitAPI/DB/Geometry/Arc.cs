// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The raw parameter is the angle from XDirection towards YDirection.</summary>
    public class Arc : Curve
    {
        private double start, end;

        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center;
            Radius = radius;
            start = startAngle;
            end = endAngle;
            XDirection = xAxis.Normalize();
            YDirection = yAxis.Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            if (plane.XVec == null) throw new NotSupportedException("Arc.Create: a plane made from a normal alone names no X axis.");
            return new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
        }

        /// <summary>The arc from end0 through pointOnArc to end1, on their circumcircle.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - end0, n = a.CrossProduct(end1 - pointOnArc);
            if (n.IsZeroLength()) throw new Exceptions.ArgumentException("Arc.Create: the three points are collinear.");
            XYZ axb = a.CrossProduct(b);
            XYZ center = end0 + (b.CrossProduct(axb) * a.DotProduct(a) + axb.CrossProduct(a) * b.DotProduct(b)) / (2 * axb.DotProduct(axb));
            XYZ x = (end0 - center).Normalize(), y = n.Normalize().CrossProduct(x);
            XYZ e = end1 - center;
            double angle = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            return new Arc(center, end0.DistanceTo(center), 0, angle < 0 ? angle + 2 * Math.PI : angle, x, y);
        }

        private protected override bool IsClosedCircle => end - start >= 2 * Math.PI - 1e-9;
        private protected override double Start => start;
        private protected override double End => end;

        private protected override XYZ Point(double t) => Center + Derivative(t, 0);

        private protected override XYZ Derivative(double t, int order)
        {
            // The n-th derivative of r(cos t, sin t) is r(cos, sin) of t + n * pi / 2.
            double u = t + order * Math.PI / 2;
            return (XDirection * Math.Cos(u) + YDirection * Math.Sin(u)) * Radius;
        }

        private protected override double Nearest(XYZ p)
        {
            XYZ d = p - Center;
            double angle = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            while (angle < start) angle += 2 * Math.PI;
            if (angle <= end) return angle;
            // Outside the span: the nearer end, by angle around the circle.
            return angle - end < start + 2 * Math.PI - angle ? end : start;
        }

        public override IList<XYZ> Tessellate() => throw new NotSupportedException("Arc.Tessellate");

        public override void MakeUnbound()
        {
            base.MakeUnbound();
            start = 0;
            end = 2 * Math.PI;
        }

        /// <summary>The same circle run the other way: the angle t becomes -t about the mirrored Y axis.</summary>
        private protected override Curve Reversed() => new Arc(Center, Radius, -end, -start, XDirection, -YDirection);

        private protected override Curve Transformed(Transform t)
        {
            XYZ x = t.OfVector(XDirection);
            return new Arc(t.OfPoint(Center), Radius * x.GetLength(), start, end, x, t.OfVector(YDirection));
        }
    }
}
