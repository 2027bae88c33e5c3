// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Elements whose bounding box lies inside the outline (the box comes from Element.get_BoundingBox).</summary>
    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        private readonly Outline outline;

        public BoundingBoxIsInsideFilter(Outline outline) : base(false)
        {
            this.outline = outline;
        }

        internal override bool Test(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            XYZ lo = outline.MinimumPoint, hi = outline.MaximumPoint;
            return box.Min.X >= lo.X && box.Max.X <= hi.X && box.Min.Y >= lo.Y && box.Max.Y <= hi.Y && box.Min.Z >= lo.Z && box.Max.Z <= hi.Z;
        }
    }
}
