// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Made only by Solid.IntersectWithCurve, which the stand-in does not support.</summary>
    public abstract class SolidCurveIntersection
    {
        public abstract int SegmentCount { get; }

        public abstract Curve GetCurveSegment(int index);
    }
}
