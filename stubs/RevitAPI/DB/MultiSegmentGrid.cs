// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Grid segments joined under one name; the stand-in makes single-segment grids only.</summary>
    public class MultiSegmentGrid : Element
    {
        private MultiSegmentGrid(Document document) : base(document)
        {
        }

        public static ElementId GetMultiSegementGridId(Grid gridSegment) => ElementId.InvalidElementId;
    }
}
