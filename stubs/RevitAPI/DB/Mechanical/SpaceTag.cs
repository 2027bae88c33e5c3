// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Mechanical
{
    public class SpaceTag : SpatialElementTag
    {
        private readonly ElementId spaceId;

        internal SpaceTag(Document document, ElementId spaceId, ElementId viewId, XYZ point) : base(document)
        {
            this.spaceId = spaceId;
            OwnerViewId = viewId;
            Location = new LocationPoint { Point = point };
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_MEPSpaceTags);
        }

        public Space Space => Document.GetElement(spaceId) as Space;

        internal override bool DependsOn(ElementId id) => spaceId == id;
    }
}
