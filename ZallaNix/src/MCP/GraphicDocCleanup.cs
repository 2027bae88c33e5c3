/*
 * Closes cache documents that were opened while an instance was alive. The constructor records the
 * paths of every document already open. Dispose then closes, without saving, each open document
 * whose path points into the cache folders and was not in that record. An instance is meant to
 * wrap work in a using block. Cache documents the user already had open, and untitled documents
 * with an empty path, are left alone.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    internal sealed class GraphicDocCleanup : IDisposable
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly HashSet<string> _before;

        public GraphicDocCleanup(Autodesk.Revit.ApplicationServices.Application app)
        {
            _app    = app;
            _before = Snapshot(app);
        }

        private static HashSet<string> Snapshot(Autodesk.Revit.ApplicationServices.Application app)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only documents with a non-empty path are recorded, compared case-insensitively. An
            // enumeration failure leaves a partial or empty set, which makes Dispose treat more
            // cache documents as new.
            try { foreach (Document d in app.Documents) if (d != null && d.IsValidObject && !string.IsNullOrEmpty(d.PathName)) set.Add(d.PathName); }
            catch { /* best-effort */ }
            return set;
        }

        /// <summary>
        /// Both folder segments must appear somewhere in the path; their order and position are not
        /// checked.
        /// </summary>
        internal static bool IsCacheDoc(string path) =>
            !string.IsNullOrEmpty(path) &&
            path.IndexOf(@"\DorleRa Software\", StringComparison.OrdinalIgnoreCase) >= 0 &&
            path.IndexOf(@"\Cache\", StringComparison.OrdinalIgnoreCase) >= 0;

        public void Dispose()
        {
            try
            {
                var docs = _app.Documents;

                // Closing is deferred until enumeration ends, so the document set isn't changed
                // while it is being walked.
                var toClose = new List<Document>();
                foreach (Document d in docs)
                {
                    if (d == null || !d.IsValidObject) continue;
                    string p = d.PathName;
                    if (!IsCacheDoc(p)) continue;
                    if (_before.Contains(p)) continue;
                    toClose.Add(d);
                }

                foreach (Document d in toClose)
                {
                    // Close(false) discards unsaved changes, and a failure on one document does
                    // not stop the rest from closing.
                    try { d.Close(false); } catch { }
                }
            }
            catch { /* cleanup is best-effort */ }
        }
    }
}
