// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A wall: its type, width and location line are stored; its faces are Revit's geometry work.</summary>
    public class Wall : Element
    {
        internal Wall(Document document, WallType type, Curve locationCurve, double width) : base(document)
        {
            SetTypeId(type.Id);
            Location = new LocationCurve { Curve = locationCurve };
            Width = width;
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Walls);
        }

        public WallType WallType => (WallType)Document.GetElement(GetTypeId());

        public double Width { get; }

        public CurtainGrid CurtainGrid { get; internal set; }

        public XYZ Orientation => throw new NotSupportedException("Wall.Orientation");
    }
}
