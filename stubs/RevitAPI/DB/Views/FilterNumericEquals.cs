// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        internal override bool Evaluate(double value, double ruleValue, double epsilon) => System.Math.Abs(value - ruleValue) <= epsilon;
    }
}
