// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public static class DocumentValidation
    {
        /// <summary>Any element in the stand-in's table may be deleted.</summary>
        public static bool CanDeleteElement(Document document, ElementId elementId) => document.GetElement(elementId) != null;
    }
}
