// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Made only by Dimension.Segments, which needs the referenced geometry.</summary>
    public class DimensionSegment
    {
        internal DimensionSegment()
        {
        }

        public double? Value { get; }
    }
}
