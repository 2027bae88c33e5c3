// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A named filter a view can apply.</summary>
    public abstract class FilterElement : Element
    {
        protected FilterElement(Document document) : base(document)
        {
        }
    }
}
