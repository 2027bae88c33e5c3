// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A named set of elements a view can filter on.</summary>
    public class SelectionFilterElement : FilterElement
    {
        private HashSet<ElementId> ids = new HashSet<ElementId>();

        private SelectionFilterElement(Document document, string name) : base(document)
        {
            Name = name;
        }

        public static SelectionFilterElement Create(Document document, string name) => new SelectionFilterElement(document, name);

        public ICollection<ElementId> GetElementIds() => ids.ToList();

        private void Change(IEnumerable<ElementId> next)
        {
            Document.CheckModifiable("SelectionFilterElement");
            var old = ids;
            Document.Record(() => ids = old, this);
            ids = new HashSet<ElementId>(next);
        }

        public void SetElementIds(ICollection<ElementId> idsToSet) => Change(idsToSet);

        public void AddSet(ICollection<ElementId> idsToAdd) => Change(ids.Union(idsToAdd));

        public void RemoveSet(ICollection<ElementId> idsToRemove) => Change(ids.Except(idsToRemove));
    }
}
