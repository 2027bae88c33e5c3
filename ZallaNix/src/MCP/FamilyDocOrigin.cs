/*
 * Records, for each family document, whether it was opened from a project (and under which family
 * name) or from disk, in one shared static list. Each Mark call replaces any earlier entry for the
 * same document. Each lookup first drops entries whose document is no longer a valid object. A
 * document that was never marked reads as not from a project, with a null name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    internal static class FamilyDocOrigin
    {
        private static readonly List<Entry> _entries = new List<Entry>();

        private sealed class Entry
        {
            public Document Doc;
            public bool FromProject;
            public string FamilyName;
        }

        public static void MarkFromProject(Document famDoc, string familyName) =>
            Mark(new Entry { Doc = famDoc, FromProject = true, FamilyName = familyName });

        public static void MarkFromDisk(Document famDoc) =>
            Mark(new Entry { Doc = famDoc, FromProject = false });

        public static bool IsFromProject(Document famDoc) => Find(famDoc)?.FromProject == true;

        public static string ProjectFamilyName(Document famDoc)
        {
            var e = Find(famDoc);
            return e != null && e.FromProject ? e.FamilyName : null;
        }

        private static void Mark(Entry entry)
        {
            // Purges dead documents and any earlier entry for this document, so each document has
            // at most one entry and the latest mark wins.
            _entries.RemoveAll(e => !IsAlive(e.Doc) || e.Doc.Equals(entry.Doc));
            _entries.Add(entry);
        }

        private static Entry Find(Document famDoc)
        {
            if (famDoc == null) return null;
            _entries.RemoveAll(e => !IsAlive(e.Doc));
            return _entries.FirstOrDefault(e => e.Doc.Equals(famDoc));
        }

        private static bool IsAlive(Document d)
        {
            // Any exception from the validity check counts as a closed document, so the entry is
            // purged rather than the lookup failing.
            try { return d != null && d.IsValidObject; } catch { return false; }
        }
    }
}
