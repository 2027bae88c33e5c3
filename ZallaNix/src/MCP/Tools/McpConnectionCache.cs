using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Session cache for panel connection data.
    /// Revit ElementIds do not identify a document, so stored entries are kept
    /// per document and dropped when their elements are modified or deleted.
    /// </summary>
    internal static class McpConnectionCache
    {
        static readonly Dictionary<string, Dictionary<int, PanelConnectionFamilyExtract>> _byDoc =
            new Dictionary<string, Dictionary<int, PanelConnectionFamilyExtract>>();
        static Application _app;
        static string _scopeKey;

        /// <summary>Path for saved files; title for untitled documents.</summary>
        static string Key(Document doc) =>
            string.IsNullOrEmpty(doc.PathName) ? ("untitled:" + doc.Title) : doc.PathName;

        /// <summary>
        /// Loads the document-scoped working set into the OneLineDiagram static,
        /// then writes everything (including any newly refreshed entries) back to
        /// the store when disposed.
        /// </summary>
        public static Scope Use(Document doc)
        {
            Subscribe(doc.Application);

            var live = PanelConnectionFamilyExtractCache;
            // With no shared static, the Scope is empty and its Dispose does nothing.
            if (live == null)
                return new Scope(null, null);

            if (!_byDoc.TryGetValue(Key(doc), out var store))
                _byDoc[Key(doc)] = store = new Dictionary<int, PanelConnectionFamilyExtract>();

            // The shared static is emptied and then filled from this document's store only, so
            // entries left by another document or from unpruned changes are not carried over.
            live.Clear();
            foreach (var entry in store) live[entry.Key] = entry.Value;
            _scopeKey = Key(doc);
            return new Scope(live, store);
        }

        static void Subscribe(Application app)
        {
            // Handlers are attached only once per session. The first non-null Application is kept
            // and later calls leave it unchanged.
            if (_app != null || app == null) return;
            _app = app;

            // Modified and deleted elements are dropped from the stored entries and,
            // for the document in use, from the shared static.
            app.DocumentChanged += (s, e) =>
            {
                try
                {
                    var key = Key(e.GetDocument());
                    _byDoc.TryGetValue(key, out var store);
                    // The shared static is pruned only while a scope for this same document is
                    // open, because its ids would match elements in another document.
                    var live = key == _scopeKey ? PanelConnectionFamilyExtractCache : null;
                    // Nothing is enumerated when neither set has entries for this document.
                    if ((store == null || store.Count == 0) && (live == null || live.Count == 0))
                        return;
                    foreach (ElementId id in e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()))
                    {
                        store?.Remove(id.GetIntValue());
                        live?.Remove(id.GetIntValue());
                    }
                }
                catch { }
            };

            // Closing a project discards its stored entries.
            app.DocumentClosing += (s, e) =>
            {
                try { _byDoc.Remove(Key(e.Document)); } catch { }
            };
        }

        internal sealed class Scope : System.IDisposable
        {
            readonly Dictionary<int, PanelConnectionFamilyExtract> _live, _stored;
            bool _discard;
            public Scope(Dictionary<int, PanelConnectionFamilyExtract> live,
                         Dictionary<int, PanelConnectionFamilyExtract> stored)
            { _live = live; _stored = stored; }

            /// <summary>
            /// Skips writing the shared static back into the document store
            /// when this scope is disposed.
            /// </summary>
            public void Discard() => _discard = true;

            public void Dispose()
            {
                if (_live == null) return;
                // Cleared before the discard check, so DocumentChanged stops pruning the shared
                // static even when nothing is written back.
                _scopeKey = null;
                if (_discard) return;
                // Entries are copied into the store and never removed from it, so the store only
                // grows until elements change or the document closes.
                foreach (var entry in _live) _stored[entry.Key] = entry.Value;
            }
        }
    }
}
