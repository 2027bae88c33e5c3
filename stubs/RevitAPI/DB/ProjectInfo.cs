// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The project's information element.</summary>
    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document)
        {
        }
    }
}
