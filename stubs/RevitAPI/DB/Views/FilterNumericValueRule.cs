// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public abstract class FilterNumericValueRule : FilterValueRule
    {
        private readonly FilterNumericRuleEvaluator evaluator;

        protected FilterNumericValueRule(ElementId parameter, FilterNumericRuleEvaluator evaluator) : base(parameter)
        {
            this.evaluator = evaluator;
        }

        public FilterNumericRuleEvaluator GetEvaluator() => evaluator;

        private protected bool Evaluate(double value, double ruleValue, double epsilon) => evaluator.Evaluate(value, ruleValue, epsilon);
    }
}
