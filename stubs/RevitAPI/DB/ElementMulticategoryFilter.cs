// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false)
        {
        }

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
            : this(categories.Select(c => new ElementId(c)).ToList(), inverted)
        {
        }

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false)
        {
        }

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted)
        {
            categories = new HashSet<ElementId>(categoryIds);
        }

        internal override bool Test(Element element) => element.Category != null && categories.Contains(element.Category.Id);
    }
}
