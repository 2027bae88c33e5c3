// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LinePatternElement : Element
    {
        private LinePattern pattern;

        private LinePatternElement(Document document) : base(document)
        {
        }

        /// <summary>The solid pattern is not an element; this id stands for it.</summary>
        public static ElementId GetSolidPatternId() => new ElementId(-1000000L);

        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            document.Elements.OfType<LinePatternElement>().FirstOrDefault(p => p.Name == name);

        public static LinePatternElement Create(Document document, LinePattern linePattern)
        {
            var element = new LinePatternElement(document);
            element.SetLinePattern(linePattern);
            return element;
        }

        public LinePattern GetLinePattern()
        {
            var copy = new LinePattern(pattern.Name);
            copy.SetSegments(pattern.GetSegments());
            return copy;
        }

        public void SetLinePattern(LinePattern linePattern)
        {
            pattern = new LinePattern(linePattern.Name);
            pattern.SetSegments(linePattern.GetSegments());
            Name = linePattern.Name;
        }
    }
}
