// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A detail spline; the stand-in makes no spline curves, so none is ever created.</summary>
    public class DetailNurbSpline : DetailCurve
    {
        private DetailNurbSpline(Document document, View view, Curve curve) : base(document, view, curve)
        {
        }
    }
}
