// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Faces come only from Revit's solid modeller, which the stand-in does not have.</summary>
    public abstract class Face : GeometryObject
    {
        public Reference Reference => throw new NotSupportedException("Face.Reference");
        public double Area => throw new NotSupportedException("Face.Area");
        public ElementId MaterialElementId => throw new NotSupportedException("Face.MaterialElementId");
        public EdgeArrayArray EdgeLoops => throw new NotSupportedException("Face.EdgeLoops");
        public IntersectionResult Project(XYZ point) => throw new NotSupportedException("Face.Project");
        public XYZ Evaluate(UV params0) => throw new NotSupportedException("Face.Evaluate");
        public BoundingBoxUV GetBoundingBox() => throw new NotSupportedException("Face.GetBoundingBox");
        public XYZ ComputeNormal(UV point) => throw new NotSupportedException("Face.ComputeNormal");
        public Transform ComputeDerivatives(UV point) => throw new NotSupportedException("Face.ComputeDerivatives");
        public Mesh Triangulate() => throw new NotSupportedException("Face.Triangulate");

        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results) =>
            throw new NotSupportedException("Face.Intersect");
    }
}
