// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FilterIntegerRule : FilterNumericValueRule
    {
        internal FilterIntegerRule(ElementId parameter, FilterNumericRuleEvaluator evaluator, int ruleValue) : base(parameter, evaluator)
        {
            RuleValue = ruleValue;
        }

        public int RuleValue { get; }

        private protected override bool Compare(Parameter p) => p.StorageType == StorageType.Integer && Evaluate(p.AsInteger(), RuleValue, 0);
    }
}
