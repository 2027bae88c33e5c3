// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class AreaTag : SpatialElementTag
    {
        internal AreaTag(Document document, ElementId areaId, ElementId viewId, XYZ point) : base(document)
        {
            TaggedLocalAreaId = areaId;
            OwnerViewId = viewId;
            Location = new LocationPoint { Point = point };
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_AreaTags);
        }

        internal ElementId TaggedLocalAreaId { get; }

        public Area Area => Document.GetElement(TaggedLocalAreaId) as Area;

        internal override bool DependsOn(ElementId id) => TaggedLocalAreaId == id;
    }
}
