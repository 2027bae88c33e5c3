// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class LinkLoadResult
    {
        internal LinkLoadResult(ElementId elementId, LinkLoadResultType loadResult)
        {
            ElementId = elementId;
            LoadResult = loadResult;
        }

        public ElementId ElementId { get; }

        public LinkLoadResultType LoadResult { get; }
    }
}
