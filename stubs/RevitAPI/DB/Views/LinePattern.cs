// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LinePattern
    {
        private List<LinePatternSegment> segments = new List<LinePatternSegment>();

        public LinePattern(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public IList<LinePatternSegment> GetSegments() => segments.Select(s => new LinePatternSegment(s.Type, s.Length)).ToList();

        public void SetSegments(IList<LinePatternSegment> segments) =>
            this.segments = segments.Select(s => new LinePatternSegment(s.Type, s.Length)).ToList();
    }
}
