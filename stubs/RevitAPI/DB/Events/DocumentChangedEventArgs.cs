// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>What a committed transaction added, changed and deleted.</summary>
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> modified, deleted;

        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            this.document = document;
            this.modified = modified;
            this.deleted = deleted;
        }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();

        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();

        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) =>
            modified.Where(id => document.GetElement(id) is Element e && filter.Passes(e)).ToList();
    }
}
