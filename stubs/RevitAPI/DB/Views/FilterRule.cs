// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A test of one parameter's value; an element without the parameter, or with no value in it, fails.</summary>
    public abstract class FilterRule
    {
        public abstract ElementId GetRuleParameter();

        internal abstract bool Passes(Element element);

        /// <summary>The element's parameter with this id: a built-in one by its enum value, else a project or shared one.</summary>
        internal static Parameter Find(Element element, ElementId parameterId) =>
            parameterId.Value < 0 ? element.get_Parameter((BuiltInParameter)parameterId.Value)
                : element.AllParameters.FirstOrDefault(p => p.Id == parameterId);
    }
}
