// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;

        public LogicalAndFilter(IList<ElementFilter> filters) : base(false)
        {
            this.filters = filters.ToList();
        }

        public IList<ElementFilter> GetFilters() => filters.ToList();

        internal override bool Test(Element element) => filters.All(f => f.Passes(element));
    }
}
