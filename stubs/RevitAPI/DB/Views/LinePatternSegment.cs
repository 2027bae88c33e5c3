// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class LinePatternSegment
    {
        public LinePatternSegment(LinePatternSegmentType type, double length)
        {
            Type = type;
            Length = length;
        }

        public LinePatternSegmentType Type { get; set; }
        public double Length { get; set; }
    }
}
