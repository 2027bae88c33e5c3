// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A routing preference rule: the fitting or segment it picks.</summary>
    public class RoutingPreferenceRule
    {
        private RoutingPreferenceRule(ElementId mepPartId)
        {
            MEPPartId = mepPartId;
        }

        public ElementId MEPPartId { get; }
    }
}
