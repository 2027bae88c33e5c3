// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class FilterStringGreaterOrEqual : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString, StringComparison comparison) => string.Compare(value, ruleString, comparison) >= 0;
    }
}
