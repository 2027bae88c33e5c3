// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Compares the id values as numbers.</summary>
    public class FilterElementIdRule : FilterNumericValueRule
    {
        internal FilterElementIdRule(ElementId parameter, FilterNumericRuleEvaluator evaluator, ElementId ruleValue) : base(parameter, evaluator)
        {
            RuleValue = ruleValue;
        }

        public ElementId RuleValue { get; }

        private protected override bool Compare(Parameter p) => p.StorageType == StorageType.ElementId && Evaluate(p.AsElementId().Value, RuleValue.Value, 0);
    }
}
