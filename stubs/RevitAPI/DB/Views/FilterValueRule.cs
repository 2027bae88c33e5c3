// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A rule comparing a parameter's value with a constant.</summary>
    public abstract class FilterValueRule : FilterRule
    {
        private readonly ElementId parameter;

        protected FilterValueRule(ElementId parameter)
        {
            this.parameter = parameter;
        }

        public override ElementId GetRuleParameter() => parameter;

        internal override bool Passes(Element element)
        {
            var p = Find(element, parameter);
            return p != null && p.HasValue && Compare(p);
        }

        private protected abstract bool Compare(Parameter p);
    }
}
