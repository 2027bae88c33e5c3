// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A placed imported or linked CAD file.</summary>
    public class ImportInstance : Instance
    {
        internal ImportInstance(Document document) : base(document)
        {
        }
    }
}
