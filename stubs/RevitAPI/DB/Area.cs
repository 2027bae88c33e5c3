// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class Area : SpatialElement
    {
        internal Area(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Areas);
        }
    }
}
