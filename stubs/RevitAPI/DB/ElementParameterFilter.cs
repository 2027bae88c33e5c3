// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements whose parameters pass every rule.</summary>
    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> rules;

        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }, false)
        {
        }

        public ElementParameterFilter(IList<FilterRule> rules, bool inverted) : base(inverted)
        {
            this.rules = rules.ToList();
        }

        public IList<FilterRule> GetRules() => rules.ToList();

        internal override bool Test(Element element) => rules.All(r => r.Passes(element));
    }
}
