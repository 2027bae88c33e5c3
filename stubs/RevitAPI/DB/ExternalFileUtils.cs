// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The stand-in's documents refer to no external files.</summary>
    public static class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId elementId) => false;

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            throw new Exceptions.ArgumentException("The element is not an external file reference.");
    }
}
