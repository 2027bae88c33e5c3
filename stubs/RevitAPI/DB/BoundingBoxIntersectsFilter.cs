// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Elements whose bounding box meets the outline (the box comes from Element.get_BoundingBox).</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;

        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, false)
        {
        }

        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : base(inverted)
        {
            this.outline = outline;
        }

        internal override bool Test(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            XYZ lo = outline.MinimumPoint, hi = outline.MaximumPoint;
            return box.Min.X <= hi.X && box.Max.X >= lo.X && box.Min.Y <= hi.Y && box.Max.Y >= lo.Y && box.Min.Z <= hi.Z && box.Max.Z >= lo.Z;
        }
    }
}
