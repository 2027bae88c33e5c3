// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        private readonly FillPattern pattern;

        public FillPatternElement(Document document, FillPattern fillPattern) : base(document)
        {
            pattern = fillPattern;
            Name = fillPattern.Name;
        }

        public FillPattern GetFillPattern() => new FillPattern(pattern.Name, pattern.Target, pattern.IsSolidFill);
    }
}
