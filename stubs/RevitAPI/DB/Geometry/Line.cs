// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The raw parameter is the distance from Origin along Direction.</summary>
    public class Line : Curve
    {
        private readonly double length;

        private Line(XYZ origin, XYZ direction, double length)
        {
            Origin = origin;
            Direction = direction;
            this.length = length;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        /// <summary>
        /// Coincident ends give a NaN direction here; Revit throws for a line below its short-curve
        /// tolerance.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, length);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            var line = new Line(origin, direction.Normalize(), 0);
            line.MakeUnbound();
            return line;
        }

        private protected override double Start => 0;
        private protected override double End => length;
        private protected override XYZ Point(double t) => Origin + Direction * t;
        private protected override XYZ Derivative(double t, int order) => order == 1 ? Direction : XYZ.Zero;
        private protected override double Nearest(XYZ p) => (p - Origin).DotProduct(Direction);

        private protected override Curve Reversed() => new Line(Origin + Direction * length, -Direction, length);

        private protected override Curve Transformed(Transform t)
        {
            XYZ d = t.OfVector(Direction);
            return new Line(t.OfPoint(Origin), d.Normalize(), length * d.GetLength());
        }
    }
}
