// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Compares a value with the rule's, both as doubles, within the rule's tolerance.</summary>
    public abstract class FilterNumericRuleEvaluator
    {
        internal abstract bool Evaluate(double value, double ruleValue, double epsilon);
    }
}
