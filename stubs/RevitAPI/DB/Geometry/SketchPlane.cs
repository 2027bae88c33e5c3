// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A work plane as an element.</summary>
    public class SketchPlane : Element
    {
        private Plane plane;

        private SketchPlane(Document document) : base(document)
        {
        }

        public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document) { plane = plane };

        public Plane GetPlane() => plane;
    }
}
