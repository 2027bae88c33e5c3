// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The triggered changes an updater is given.</summary>
    public class UpdaterData
    {
        private readonly Document document;
        private readonly List<ElementId> added, modified, deleted;

        internal UpdaterData(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified, IEnumerable<ElementId> deleted)
        {
            this.document = document;
            this.added = added.ToList();
            this.modified = modified.ToList();
            this.deleted = deleted.ToList();
        }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetAddedElementIds() => added.ToList();

        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();

        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
    }
}
