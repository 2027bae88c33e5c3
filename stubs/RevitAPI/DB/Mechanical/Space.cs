// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A space placed at a point on a level; its limits are stored as set, its zone and extent are Revit's.</summary>
    public class Space : SpatialElement
    {
        internal Space(Document document, Level level, UV point) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_MEPSpaces);
            LevelId = level.Id;
            Location = new LocationPoint { Point = new XYZ(point.U, point.V, level.Elevation) };
        }

        public Zone Zone => throw new NotSupportedException("Space.Zone");

        public Level UpperLimit { get => StoredValues.Get<Level>(this); set => StoredValues.Set(Document, this, value); }

        public double LimitOffset { get => StoredValues.Get<double>(this); set => StoredValues.Set(Document, this, value); }
    }
}
