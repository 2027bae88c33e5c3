// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Updaters registered per document. When a transaction commits, each updater whose triggers
    /// match what changed runs inside it, before the commit completes.
    /// </summary>
    public static class UpdaterRegistry
    {
        private sealed class Registration
        {
            public IUpdater Updater;
            public Document Document;
            public readonly List<(ElementFilter Filter, ChangeType Change)> Triggers = new List<(ElementFilter, ChangeType)>();
        }

        private static readonly List<Registration> registrations = new List<Registration>();

        private static Registration Find(UpdaterId id, Document document) =>
            registrations.FirstOrDefault(r => r.Document == document && r.Updater.GetUpdaterId().Equals(id));

        public static void RegisterUpdater(IUpdater updater, Document document)
        {
            if (Find(updater.GetUpdaterId(), document) != null) throw new Exceptions.ArgumentException("The updater is already registered for the document.");
            registrations.Add(new Registration { Updater = updater, Document = document });
        }

        public static bool IsUpdaterRegistered(UpdaterId id, Document document) => Find(id, document) != null;

        public static void UnregisterUpdater(UpdaterId id, Document document)
        {
            var r = Find(id, document) ?? throw new Exceptions.ArgumentException("The updater is not registered for the document.");
            registrations.Remove(r);
        }

        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change)
        {
            var r = Find(id, document) ?? throw new Exceptions.ArgumentException("The updater is not registered for the document.");
            r.Triggers.Add((filter, change));
        }

        /// <summary>Runs the document's triggered updaters on the changes of the committing transaction.</summary>
        internal static void Run(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            foreach (var r in registrations.Where(r => r.Document == document).ToList())
            {
                bool Hit(ElementId id, System.Func<ChangeType, bool> kind) =>
                    r.Triggers.Any(t => kind(t.Change) && document.GetElement(id) is Element e && t.Filter.Passes(e));
                var a = added.Where(id => Hit(id, c => c.Additions)).ToList();
                var m = modified.Where(id => Hit(id, c => c.Modifications)).ToList();
                // The trigger's filter is not applied to deleted ids: every deleted id goes to any
                // updater that has a deletion trigger. In Revit, a deletion reaches the updater
                // only when it matches the trigger's filter.
                var d = deleted.Where(id => r.Triggers.Any(t => t.Change.Deletions)).ToList();
                if (a.Count + m.Count + d.Count > 0) r.Updater.Execute(new UpdaterData(document, a, m, d));
            }
        }
    }
}
