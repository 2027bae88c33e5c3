// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A profile pushed along its sketch plane's normal from StartOffset to EndOffset.</summary>
    public class Extrusion : GenericForm
    {
        internal Extrusion(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) : base(document, isSolid)
        {
            Sketch = new Sketch(document, profile, sketchPlane);
            EndOffset = end;
        }

        public Sketch Sketch { get; }

        public double StartOffset { get; set; }

        public double EndOffset { get; set; }
    }
}
