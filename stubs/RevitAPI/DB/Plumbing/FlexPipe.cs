// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Plumbing
{
    public class FlexPipe : MEPCurve
    {
        private FlexPipe(Document document) : base(document, ElementId.InvalidElementId, ElementId.InvalidElementId, BuiltInCategory.OST_FlexPipeCurves, Domain.DomainPiping)
        {
        }
    }
}
