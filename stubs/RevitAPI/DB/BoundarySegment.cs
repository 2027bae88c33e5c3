// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A piece of a spatial element's boundary and the element that bounds it there.</summary>
    public class BoundarySegment
    {
        private readonly Curve curve;

        internal BoundarySegment(Curve curve, ElementId elementId, ElementId linkElementId)
        {
            this.curve = curve;
            ElementId = elementId;
            LinkElementId = linkElementId;
        }

        public ElementId ElementId { get; }

        public ElementId LinkElementId { get; }

        public Curve GetCurve() => curve;
    }
}
