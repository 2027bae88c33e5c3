// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FilterDoubleRule : FilterNumericValueRule
    {
        private readonly double epsilon;

        internal FilterDoubleRule(ElementId parameter, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon) : base(parameter, evaluator)
        {
            RuleValue = ruleValue;
            this.epsilon = epsilon;
        }

        public double RuleValue { get; }

        private protected override bool Compare(Parameter p) => p.StorageType == StorageType.Double && Evaluate(p.AsDouble(), RuleValue, epsilon);
    }
}
