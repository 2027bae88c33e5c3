// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule innerRule;

        internal FilterInverseRule(FilterRule innerRule)
        {
            this.innerRule = innerRule;
        }

        public FilterRule GetInnerRule() => innerRule;

        public override ElementId GetRuleParameter() => innerRule.GetRuleParameter();

        internal override bool Passes(Element element) => !innerRule.Passes(element);
    }
}
