// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A line or arc drawn as an element: its curve is its location, its category that of its line style (Lines until one is set).</summary>
    public abstract class CurveElement : Element
    {
        private ElementId lineStyleId = ElementId.InvalidElementId;

        protected CurveElement(Document document, Curve curve) : base(document)
        {
            Location = new LocationCurve { Curve = curve };
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        }

        public abstract CurveElementType CurveElementType { get; }

        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;

        public void SetGeometryCurve(Curve curve, bool overrideJoins) => Location = new LocationCurve { Curve = curve };

        public Element LineStyle
        {
            get => Document.GetElement(lineStyleId);
            set
            {
                lineStyleId = value?.Id ?? ElementId.InvalidElementId;
                Category = (value as GraphicsStyle)?.GraphicsStyleCategory ?? Document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            }
        }

        /// <summary>The line styles: the projection styles of the subcategories of Lines.</summary>
        public ICollection<ElementId> GetLineStyleIds() =>
            Document.Elements.OfType<GraphicsStyle>()
                .Where(g => g.GraphicsStyleType == GraphicsStyleType.Projection && g.GraphicsStyleCategory?.Parent?.Id.Value == (long)BuiltInCategory.OST_Lines)
                .Select(g => g.Id).ToList();
    }
}
