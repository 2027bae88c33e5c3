// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms);
        }

        public double UnboundedHeight => throw new NotSupportedException("Room.UnboundedHeight");

        public bool IsPointInRoom(XYZ point) => throw new NotSupportedException("Room.IsPointInRoom");
    }
}
