// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A view shown as a table.</summary>
    public abstract class TableView : View
    {
        protected TableView(Document document, ViewType viewType) : base(document, viewType)
        {
        }
    }
}
