/*
 * Keeps one sorted wire size list per open document in a static dictionary guarded by a lock. The
 * list is rebuilt when a version number stored in the document's info differs from the version
 * cached with it. GetList is the single path that reads or fills the cache, and FindById and
 * FindByName scan its result. BumpVersion raises the stored version and drops the entry, so the
 * next GetList rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix {
  // Aggregate cache for WIRE SIZES.
  // Invalidation key = data-level "wire size version" bumped when library changes.
  public static class WireSizeCache {
    private static readonly object _sync = new object();
    /// <summary>
    /// Keyed by the document's path, or by its title while it has no path.
    /// </summary>
    private static readonly Dictionary<string, Entry> _sizesByDoc = new Dictionary<string, Entry>();

    // Bumped when underlying data/tables change
    private static readonly string _versionField = "iWireSizeVersion";

    private sealed class Entry {
      public int Version;
      public List<WireSize> Data;
    }

    // Returns sorted list of WireSize (unsorted source is sorted here)
    public static IReadOnlyList<WireSize> GetList(Document doc) {
      string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
      // The version is read before the lock is taken. A stale entry shows up as a mismatch with
      // the version stored in the entry.
      int ver = GetVersionFromDoc(doc);

      lock (_sync) {
        if (_sizesByDoc.TryGetValue(key, out var e) && e.Version == ver && e.Data != null) {
          // The cached List itself is returned, so every caller shares the same instance.
          return e.Data;
        }

        // (Re)build from storage and sort
        var list = WireSize.GetList(doc);
        list.Sort(WireSize.CompareArea);

        _sizesByDoc[key] = new Entry { Version = ver, Data = list };
        return list;
      }
    }

    // Call whenever the underlying wire size library or sorted order changes.
    public static void BumpVersion(Document doc) {
      using (var t = new Transaction(doc, "Bump wire size version")) {
        // Only a transaction this call started is committed here. Otherwise the increment stays
        // with the transaction that is already open. Example: a stored version of 4 becomes 5.
        bool startedByMe = t.StartIfModifiable(doc);
        var info = ElementInfo.GetDocumentInfo(doc);
        int v = info.GetInt(_versionField);
        info.SetInt(_versionField, v + 1);
        info.SaveDuringTransaction();
        // Dropping the entry means the next GetList rebuilds without relying on the version
        // comparison.
        Clear(doc);
        if (startedByMe) t.CommitIfStarted(doc, true);
      }
    }

    public static void Clear(Document doc) {
      string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
      lock (_sync) {
        _sizesByDoc.Remove(key);
      }
    }

    private static int GetVersionFromDoc(Document doc) {
      DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
      return info.GetInt(_versionField);
    }

    public static WireSize FindById(Document doc, int ixWireSize) {
      // Ids of zero or below return null without touching the cache.
      if (ixWireSize <= 0) return null;
      var list = GetList(doc);
      for (int i = 0; i < list.Count; i++) {
        var ws = list[i];
        if (ws != null && ws.ixWireSize == ixWireSize) return ws;
      }
      return null;
    }
    public static WireSize FindByName(Document doc, string name, bool ignoreCase = true) {
      if (string.IsNullOrWhiteSpace(name)) return null;
      var list = GetList(doc);
      // Matching is ordinal and ignores case by default. If names repeat, the first match in area
      // order wins.
      var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      for (int i = 0; i < list.Count; i++) {
        var ws = list[i];
        if (ws != null && ws.sName != null && string.Equals(ws.sName, name, cmp)) return ws;
      }
      return null;
    }
  }
}
