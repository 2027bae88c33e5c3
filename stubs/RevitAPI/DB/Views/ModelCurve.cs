// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A curve of a family's geometry, shown as its visibility settings say.</summary>
    public class ModelCurve : CurveElement
    {
        private FamilyElementVisibility visibility;

        internal ModelCurve(Document document, Curve curve) : base(document, curve)
        {
        }

        public override CurveElementType CurveElementType => CurveElementType.ModelCurve;

        public FamilyElementVisibility GetVisibility() => visibility;

        public void SetVisibility(FamilyElementVisibility visibility) => this.visibility = visibility;
    }
}
