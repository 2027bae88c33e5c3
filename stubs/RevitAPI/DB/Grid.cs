// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A datum line (or arc) in plan.</summary>
    public class Grid : Element
    {
        private Grid(Document document, Curve curve) : base(document)
        {
            Curve = curve;
        }

        public static Grid Create(Document document, Line line) => new Grid(document, line);

        public static Grid Create(Document document, Arc arc) => new Grid(document, arc);

        public Curve Curve { get; }

        public bool IsCurved => Curve is Arc;

        internal (double Bottom, double Top)? VerticalExtents { get; private set; }

        public void SetVerticalExtents(double bottom, double top)
        {
            Document.CheckModifiable("Grid.SetVerticalExtents");
            var old = VerticalExtents;
            Document.Record(() => VerticalExtents = old, this);
            VerticalExtents = (bottom, top);
        }

        public Outline GetExtents() => throw new NotSupportedException("Grid.GetExtents");
    }
}
