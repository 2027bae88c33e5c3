// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A curve drawn in one view.</summary>
    public class DetailCurve : CurveElement
    {
        internal DetailCurve(Document document, View view, Curve curve) : base(document, curve)
        {
            OwnerViewId = view.Id;
        }

        public override CurveElementType CurveElementType => CurveElementType.DetailCurve;

        /// <summary>A DetailLine for a line, a DetailCurve for any other curve.</summary>
        internal static DetailCurve Create(Document document, View view, Curve curve) =>
            curve is Line ? new DetailLine(document, view, curve) : new DetailCurve(document, view, curve);
    }
}
