using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Revit's own failure messages ("warnings" as the Revit UI calls them): overlaps, duplicates,
    /// elements too close together, rooms not in a room-bounding element, and so on. Grouped by
    /// message text and optionally narrowed by element ids or a text filter.
    /// </summary>
    internal static class ListWarningsTool
    {
        /// <param name="args">Optional elementIds (restrict to warnings involving these elements),
        /// textFilter (case-insensitive substring of the message), maxResults (warning groups, default
        /// 50) and maxPerGroup (example elements per group, default 20).</param>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // An empty set means no id filter; duplicates in the list collapse, so the reported
            // filter count is of distinct ids.
            var wanted = new HashSet<long>(ArgParse.ReadIdList(args?["elementIds"]));
            var textFilter = args?.Value<string>("textFilter");
            var maxResults = ArgParse.ReadMaxResults(args, defaultMax: 50);
            // Zero is allowed and yields groups with counts but no example elements, everything
            // reported under moreInGroup.
            var maxPerGroup = args?.Value<int?>("maxPerGroup") ?? 20;
            if (maxPerGroup < 0)
                throw new McpException(McpErrors.InvalidParams, "maxPerGroup cannot be negative.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var all = doc.GetWarnings() ?? new List<FailureMessage>();

                // Group by message text: a warning that hits 40 places is one problem, not 40, and an
                // audit that prints it 40 times is unreadable.
                var groups = new Dictionary<string, List<(FailureMessage msg, List<long> ids,
                    List<long> extras)>>();
                var severity = new Dictionary<string, string>();
                foreach (var m in all)
                {
                    // An empty description still groups: all messages whose text cannot be read
                    // land together under the empty key.
                    var text = "";
                    try { text = m.GetDescriptionText() ?? ""; } catch { /* description can throw */ }
                    var failing = SafeIds(() => m.GetFailingElements());
                    var additional = SafeIds(() => m.GetAdditionalElements());

                    // A warning passes the id filter if any failing or additional element is
                    // wanted, not only a failing one.
                    if (wanted.Count > 0
                        && !failing.Concat(additional).Any(wanted.Contains))
                        continue;
                    if (!string.IsNullOrWhiteSpace(textFilter)
                        && text.IndexOf(textFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    if (!groups.TryGetValue(text, out var list))
                        groups[text] = list = new List<(FailureMessage msg, List<long> ids, List<long> extras)>();
                    list.Add((m, failing, additional));
                    // Severity is taken from the first message in each group; later messages with
                    // the same text are assumed to share it.
                    if (!severity.ContainsKey(text))
                    {
                        try { severity[text] = m.GetSeverity().ToString(); }
                        catch { /* not every message classifies cleanly */ }
                    }
                }

                // Largest group first, then ordinal text, so equal-sized groups keep a stable
                // order between calls.
                var ordered = groups.OrderByDescending(g => g.Value.Count)
                                    .ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
                var rows = new JArray();
                foreach (var g in ordered.Take(maxResults))
                {
                    var row = new JObject { ["message"] = g.Key, ["count"] = g.Value.Count };
                    if (severity.TryGetValue(g.Key, out var sev)) row["severity"] = sev;

                    var instances = new JArray();
                    foreach (var (msg, ids, extras) in g.Value.Take(maxPerGroup))
                    {
                        var inst = new JObject { ["elements"] = new JArray(ids.Select(id => Brief(doc, id))) };
                        if (extras.Count > 0)
                            inst["additionalElements"] = new JArray(extras.Select(id => Brief(doc, id)));
                        instances.Add(inst);
                    }
                    row["warnings"] = instances;
                    // Only added when examples were cut by maxPerGroup, so a missing key means
                    // every instance is listed.
                    if (g.Value.Count > instances.Count) row["moreInGroup"] = g.Value.Count - instances.Count;
                    rows.Add(row);
                }

                var result = new JObject
                {
                    ["totalWarningsInModel"] = all.Count,
                    ["matchedWarnings"] = groups.Values.Sum(g => g.Count),
                    ["groupCount"] = groups.Count,
                    ["groups"] = rows
                };
                if (wanted.Count > 0) result["filteredByElementIds"] = wanted.Count;
                // Truncation is measured in groups, not warnings; cut groups are the smallest
                // ones.
                ArgParse.AttachTruncation(result, groups.Count, rows.Count,
                    "Groups are listed largest first; narrow with elementIds or textFilter.");
                return (JToken)result;
            });
        }

        /// <summary>
        /// Any exception reading the ids gives an empty list, so a warning still appears with no
        /// elements rather than failing the whole call.
        /// </summary>
        private static List<long> SafeIds(Func<ICollection<ElementId>> f)
        {
            // Sorted so each instance lists its elements in a repeatable order.
            try { return (f() ?? new List<ElementId>()).Select(i => i.GetIdValue()).OrderBy(x => x).ToList(); }
            catch { return new List<long>(); }
        }

        /// <summary>A compact, identify-by-id reference with the element's category, name and level
        /// when they are known.</summary>
        private static JObject Brief(Document doc, long id)
        {
            var el = doc.GetElement(id.MakeElementId());
            var row = new JObject { ["elementId"] = id };
            // An id that no longer resolves still yields its id, so the warning stays traceable.
            if (el == null) return row;
            row["category"] = el.Category?.Name;
            try { row["name"] = el.Name; } catch { /* some elements cannot answer cheaply */ }
            var level = ArgParse.ResolveLevelName(doc, el);
            if (!string.IsNullOrEmpty(level)) row["levelName"] = level;
            return row;
        }
    }
}
