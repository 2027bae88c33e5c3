// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A view filter: the categories it applies to and the element filter (of parameter rules) they must pass.</summary>
    public class ParameterFilterElement : FilterElement
    {
        private List<ElementId> categories = new List<ElementId>();
        private ElementFilter elementFilter;

        private ParameterFilterElement(Document document) : base(document)
        {
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) =>
            Create(document, name, categories, null);

        /// <summary>Filter names are unique in a document.</summary>
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (string.IsNullOrWhiteSpace(name) || document.Elements.OfType<FilterElement>().Any(f => f.Name == name))
                throw new Exceptions.ArgumentException("The name '" + name + "' is empty or already used by a filter.");
            var filter = new ParameterFilterElement(document) { Name = name };
            filter.SetCategories(categories);
            filter.elementFilter = elementFilter;
            return filter;
        }

        /// <summary>Which parameters apply to which categories is Revit's knowledge.</summary>
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter) =>
            throw new NotSupportedException("ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement");

        public ICollection<ElementId> GetCategories() => categories.ToList();

        public void SetCategories(ICollection<ElementId> categories) => this.categories = categories.ToList();

        public ElementFilter GetElementFilter() => elementFilter;

        public void SetElementFilter(ElementFilter elementFilter) => this.elementFilter = elementFilter;

        public void ClearRules() => elementFilter = null;
    }
}
