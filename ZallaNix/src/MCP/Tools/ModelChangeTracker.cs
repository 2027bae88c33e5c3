using System;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Model-version tracking for a single session, feeding recalculate's redundancy check.
    ///
    /// Only writes made through MCP are seen: the tracker keeps its own bookkeeping (the
    /// write counter, the last writing tool, the last recalculation) plus a document
    /// identity, and never reads the model itself. A caller that has edited the model
    /// outside MCP is expected to force-recalc.
    ///
    /// The last recalculation record carries the identity of the document it ran against,
    /// and the check compares that identity, so a record for one project never answers
    /// for another.
    /// </summary>
    internal static class ModelChangeTracker
    {
        /// <summary>
        /// One lock guards every field, so a write, a recorded recalculation and a check are each
        /// seen whole and never interleaved.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// A count of writes rather than a flag; any value above zero makes the recorded
        /// recalculation stale.
        /// </summary>
        private static int _writesSinceRecalc;
        private static string _lastWriteTool;

        private static bool _hasRecalculated;
        private static string _lastScope;    // "whole" or "part"
        private static long? _lastPanelId;
        private static string _lastDocKey;   // identity of the document that call ran against
        private static DateTime _lastRecalcUtc;

        /// <summary>Record a successful write tool. Any write invalidates the recorded
        /// recalculation.</summary>
        public static void NoteWrite(string toolName)
        {
            lock (Sync)
            {
                _writesSinceRecalc++;
                _lastWriteTool = toolName;
            }
        }

        /// <summary>Record a successful recalc completion (now). Resets the write counter and
        /// replaces the recorded recalculation with this one, scoped to
        /// <paramref name="docKey"/>, the document the recalculation actually ran against.</summary>
        public static void NoteRecalculated(string scope, long? panelId, string docKey)
        {
            lock (Sync)
            {
                _writesSinceRecalc = 0;
                _lastWriteTool = null;
                // A recalculation only counts once one has completed; until then IsRedundant is
                // always false.
                _hasRecalculated = true;
                _lastScope = scope;
                _lastPanelId = panelId;
                _lastDocKey = docKey;
                _lastRecalcUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// True only when the last recalculation was recorded against <paramref name="docKey"/> — the document the call is
        /// about to run against — AND covers the requested scope (whole covers any; part(p) covers only part(p)
        /// for the same panel) AND nothing has been written since. A record for a different document never answers
        /// for this one.
        /// </summary>
        public static bool IsRedundant(string scope, long? panelId, string docKey, out JObject lastRecalc)
        {
            lock (Sync)
            {
                lastRecalc = null;
                // Checks run from cheapest to most specific; lastRecalc stays null whenever the
                // answer is false.
                if (!_hasRecalculated) return false;
                if (_writesSinceRecalc > 0) return false;
                if (!string.Equals(_lastDocKey, docKey, StringComparison.Ordinal)) return false;

                // A whole run covers any later scope; a part run covers only a part on the same
                // panel. For example, part(12) covers part(12) but neither part(13) nor whole.
                bool covers = _lastScope == "whole"
                           || (scope == "part" && _lastScope == "part" && _lastPanelId == panelId);
                if (!covers) return false;

                lastRecalc = new JObject
                {
                    ["scope"] = _lastScope,
                    ["secondsAgo"] = (int)Math.Max(0, (DateTime.UtcNow - _lastRecalcUtc).TotalSeconds)
                };
                if (_lastPanelId != null) lastRecalc["panelId"] = _lastPanelId;
                return true;
            }
        }
    }
}
