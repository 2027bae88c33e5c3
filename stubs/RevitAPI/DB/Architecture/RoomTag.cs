// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : SpatialElementTag
    {
        internal RoomTag(Document document, ElementId roomId, ElementId viewId, XYZ point) : base(document)
        {
            TaggedLocalRoomId = roomId;
            OwnerViewId = viewId;
            Location = new LocationPoint { Point = point };
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_RoomTags);
        }

        public ElementId TaggedLocalRoomId { get; }

        internal override bool DependsOn(ElementId id) => TaggedLocalRoomId == id;
    }
}
