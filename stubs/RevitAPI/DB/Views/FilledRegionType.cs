// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        public FilledRegionType(Document document) : base(document)
        {
        }

        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; }
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsMasking { get; set; }
    }
}
