// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        private Duct(Document document) : base(document, ElementId.InvalidElementId, ElementId.InvalidElementId, BuiltInCategory.OST_DuctCurves, Domain.DomainHvac)
        {
        }
    }
}
