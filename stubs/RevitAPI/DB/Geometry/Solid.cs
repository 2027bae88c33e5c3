// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Solids come only from Revit's solid modeller, which the stand-in does not have.</summary>
    public abstract class Solid : GeometryObject
    {
        public double Volume => throw new NotSupportedException("Solid.Volume");
        public FaceArray Faces => throw new NotSupportedException("Solid.Faces");
        public EdgeArray Edges => throw new NotSupportedException("Solid.Edges");
        public ElementId GraphicsStyleId => throw new NotSupportedException("Solid.GraphicsStyleId");

        public BoundingBoxXYZ GetBoundingBox() => throw new NotSupportedException("Solid.GetBoundingBox");

        public XYZ ComputeCentroid() => throw new NotSupportedException("Solid.ComputeCentroid");

        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) =>
            throw new NotSupportedException("Solid.IntersectWithCurve");
    }
}
