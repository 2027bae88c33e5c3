// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public static class MultiSegmentGrid
    {
        /// <summary>The stand-in makes single-segment grids only, so a grid belongs to none.</summary>
        public static ElementId GetMultiSegementGridId(Grid gridSegment) => ElementId.InvalidElementId;
    }
}
