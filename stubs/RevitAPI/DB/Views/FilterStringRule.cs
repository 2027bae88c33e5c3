// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class FilterStringRule : FilterValueRule
    {
        private readonly FilterStringRuleEvaluator evaluator;
        private readonly bool caseSensitive;

        internal FilterStringRule(ElementId parameter, FilterStringRuleEvaluator evaluator, string ruleString, bool caseSensitive) : base(parameter)
        {
            this.evaluator = evaluator;
            RuleString = ruleString;
            this.caseSensitive = caseSensitive;
        }

        public string RuleString { get; }

        public FilterStringRuleEvaluator GetEvaluator() => evaluator;

        private protected override bool Compare(Parameter p) =>
            p.StorageType == StorageType.String && evaluator.Evaluate(p.AsString() ?? "", RuleString,
                caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }
}
