// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A run type's routing preferences, which come from Revit's type definitions.</summary>
    public class RoutingPreferenceManager
    {
        private RoutingPreferenceManager()
        {
        }

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) =>
            throw new NotSupportedException("RoutingPreferenceManager.GetNumberOfRules");

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) =>
            throw new NotSupportedException("RoutingPreferenceManager.GetRule");
    }
}
