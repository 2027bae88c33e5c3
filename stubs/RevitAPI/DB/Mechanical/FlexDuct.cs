// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Mechanical
{
    public class FlexDuct : MEPCurve
    {
        private FlexDuct(Document document) : base(document, ElementId.InvalidElementId, ElementId.InvalidElementId, BuiltInCategory.OST_FlexDuctCurves, Domain.DomainHvac)
        {
        }
    }
}
