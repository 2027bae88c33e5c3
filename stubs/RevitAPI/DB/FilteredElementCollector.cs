// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A query over a document's element table (or over given ids, or over what a view shows:
    /// the elements it owns and the model elements it does not hide). Each call narrows it and returns it.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> query;

        public FilteredElementCollector(Document document)
        {
            query = document.Elements;
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            var ids = elementIds.ToList();
            query = ids.Select(document.GetElement).Where(e => e != null);
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("The id is not a view's.", nameof(viewId));
            query = document.Elements.Where(e => (e.OwnerViewId == viewId || (!e.ViewSpecific && !(e is ElementType) && !(e is View)))
                && !view.IsElementHidden(e.Id) && !(e.Category != null && view.GetCategoryHidden(e.Category.Id)));
        }

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            var before = query;
            query = before.Where(test);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);

        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);


        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var (mine, theirs) = (query, other.query);
            query = mine.Union(theirs).OrderBy(e => e.Id.Value);
            return this;
        }

        /// <summary>
        /// Revit throws when elements are taken from a collector with no filter applied. This stub
        /// has no such check, so with no narrowing call it returns every element of the document or
        /// of the given ids.
        /// </summary>
        public IList<Element> ToElements() => query.ToList();

        public ICollection<ElementId> ToElementIds() => query.Select(e => e.Id).ToList();

        public Element FirstElement() => query.FirstOrDefault();

        public ElementId FirstElementId() => query.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

        public int GetElementCount() => query.Count();

        public IEnumerator<Element> GetEnumerator() => query.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
