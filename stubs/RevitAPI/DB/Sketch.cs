// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A profile drawn on a sketch plane.</summary>
    public class Sketch : Element
    {
        internal Sketch(Document document, CurveArrArray profile, SketchPlane sketchPlane) : base(document)
        {
            Profile = profile;
            SketchPlane = sketchPlane;
        }

        public CurveArrArray Profile { get; }

        public SketchPlane SketchPlane { get; }
    }
}
