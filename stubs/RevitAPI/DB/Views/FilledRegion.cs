// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        private IList<CurveLoop> boundaries;

        private FilledRegion(Document document) : base(document)
        {
        }

        public bool IsMasking => (Document.GetElement(GetTypeId()) as FilledRegionType)?.IsMasking ?? false;

        /// <summary>
        /// Only the type id is checked here, while Revit also rejects boundaries that do not form
        /// closed loops.
        /// </summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Exceptions.ArgumentException("The id is not a filled region type.", nameof(typeId));
            var region = new FilledRegion(document) { boundaries = boundaries.ToList() };
            region.OwnerViewId = viewId;
            region.SetTypeId(typeId);
            return region;
        }

        /// <summary>The line styles: the projection styles of the subcategories of Lines.</summary>
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>()
                .Where(g => g.GraphicsStyleType == GraphicsStyleType.Projection && g.GraphicsStyleCategory?.Parent?.Id.Value == (long)BuiltInCategory.OST_Lines)
                .Select(g => g.Id).ToList();

        public IList<CurveLoop> GetBoundaries() => boundaries.ToList();

        internal void SetBoundaries(IList<CurveLoop> loops) => boundaries = loops;

        /// <summary>
        /// The style is ignored in this stub, while Revit sets the line style of the region's
        /// boundary.
        /// </summary>
        public void SetLineStyleId(ElementId lineStyleId) { }
    }
}
