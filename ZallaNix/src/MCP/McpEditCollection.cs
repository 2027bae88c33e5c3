using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    // ---- set_<target> request shapes ------------------------------------------------------------

    // One per-row set request: a resolved element id plus the `fields` object.
    internal sealed class McpFieldEdit
    {
        public McpFieldEdit(long id, JObject fields) { Id = id; Fields = fields; }
        public long Id;
        public JObject Fields;
    }

    // set_<target>'s response collection: successes, failures and rejections plus the count bookkeeping.
    // Row order is the insertion order.
    internal sealed class McpEditCollection
    {
        private readonly JArray _rows = new JArray();
        private readonly List<KeyValuePair<string, JToken>> _rejected = new List<KeyValuePair<string, JToken>>();
        private readonly Dictionary<string, string> _bucketNotes = new Dictionary<string, string>(StringComparer.Ordinal);

        public int ResolvedCount;   // full resolved target set, echoed back as totalCount
        /// <summary>
        /// Succeeded and failed rows share one array, so successes are derived as rows minus
        /// FailedCount.
        /// </summary>
        public int FailedCount;     // rows recorded through Failed(); succeeded = rows - failed
        public bool RolledBack;     // batch that rolled back

        public void Succeeded(JObject row) { if (row != null) _rows.Add(row); }

        // A failed row that is still counted. An object errorData is merged into the error sub-object;
        // anything else rides under `data`.
        public void Failed(JObject row, string message, JToken errorData = null)
        {
            // A null row still gets recorded, so a failure is never lost from the count.
            if (row == null) row = new JObject();
            var err = new JObject { ["message"] = message };
            // Properties are deep-cloned so later edits to the caller's token cannot change this
            // row; a property named "message" in errorData overwrites the message.
            if (errorData is JObject errObj) foreach (var p in errObj) err[p.Key] = p.Value?.DeepClone();
            else if (errorData != null) err["data"] = errorData.DeepClone();
            row["error"] = err;
            _rows.Add(row);
            FailedCount++;
        }

        // Rejection buckets, same keys and note convention as McpDescribeCollection.
        public void Reject(string bucketKey, JToken entry, string note = null)
        {
            _rejected.Add(new KeyValuePair<string, JToken>(bucketKey, entry));
            if (!string.IsNullOrEmpty(note) && !_bucketNotes.ContainsKey(bucketKey)) _bucketNotes[bucketKey] = note;
        }

        // Copies the warnings and dialogs collected since the given marks onto the row.
        public static void AttachSlice(JObject row, IReadOnlyList<string> warnings, int warnMark,
                                       IReadOnlyList<string> dialogs, int dlgMark)
        {
            if (row == null) return;
            var arr = new JArray();
            // Marks are the list counts taken before this row ran, so only entries raised during
            // that row are copied; warnings come before dialogs.
            if (warnings != null) for (int i = warnMark; i < warnings.Count; i++) arr.Add(warnings[i]);
            if (dialogs != null) for (int i = dlgMark; i < dialogs.Count; i++) arr.Add(dialogs[i]);
            if (arr.Count > 0) row["warnings"] = arr;
        }

        // Marks every row `rolledBack` and flips the envelope flag together.
        public void MarkAllRolledBack()
        {
            RolledBack = true;
            // Only object rows can take the flag; every row in this collection is added as an
            // object.
            foreach (var row in _rows.OfType<JObject>()) row["rolledBack"] = true;
        }

        public JObject ToJson(string collectionKey, JObject header)
        {
            var o = new JObject
            {
                ["count"] = _rows.Count - FailedCount,
                ["failedCount"] = FailedCount,
                ["totalCount"] = ResolvedCount
            };
            if (RolledBack) o["rolledBack"] = true;
            // Header properties are applied after the counts and can overwrite count, failedCount,
            // totalCount or rolledBack.
            if (header != null) foreach (var p in header) o[p.Key] = p.Value;
            o[collectionKey] = _rows;
            foreach (var g in _rejected.GroupBy(r => r.Key))
            {
                var arr = new JArray();
                foreach (var r in g) arr.Add(r.Value);
                o[g.Key] = arr;
                if (_bucketNotes.TryGetValue(g.Key, out string note)) o[g.Key + "Note"] = note;
            }
            return o;
        }
    }
}
