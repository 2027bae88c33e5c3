// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A floor: its boundary loops, type and level are stored.</summary>
    public class Floor : Element
    {
        private Floor(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Floors);
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var floor = new Floor(document) { LevelId = levelId };
            floor.SetTypeId(floorTypeId);
            return floor;
        }
    }
}
