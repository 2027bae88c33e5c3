/*
 * Lists view filter definitions with optional usage data. The filters come either from explicit
 * ids, which are deduplicated and each required to exist, or from every filter in the document,
 * sorted by name and narrowed by an optional case-insensitive substring. When usage is wanted,
 * every view is scanned once to build a map from filter id to the views that apply it. At most
 * maxResults filters are then described, each with its usedIn list, and truncation details are
 * attached to the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// revit.list_view_filters — defs + usage (which views apply each filter, with per-view visibility
    /// and enabled state), and with includeElementCount the evaluated member count.
    /// </summary>
    internal static class ListViewFiltersTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var filterIds = ArgParse.ReadIdList(args?["filterIds"]);
            var nameContains = args?.Value<string>("nameContains");
            bool includeUsage = args?.Value<bool?>("includeUsage") ?? true;
            bool includeElementIds = args?.Value<bool?>("includeElementIds") ?? false;
            // By default the element count is computed only when specific filterIds are requested.
            bool includeElementCount = args?.Value<bool?>("includeElementCount") ?? (filterIds.Count > 0);
            int maxResults = ArgParse.ReadMaxResults(args, 100);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;

                // The id path keeps the request order and ignores nameContains.
                var filters = filterIds.Count > 0
                    ? filterIds.Distinct().Select(id => ViewFilterRules.RequireFilter(doc, id, "filterIds entry")).ToList()
                    : McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>()
                        .Where(f => string.IsNullOrEmpty(nameContains)
                                    || f.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0),
                        f => f.Name);

                // Built in one pass over all views, so each filter's usage is a dictionary lookup
                // instead of a scan of every view.
                var usage = new Dictionary<ElementId, JArray>();
                if (includeUsage)
                {
                    foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
                    {
                        ICollection<ElementId> viewFilters;
                        try
                        {
                            // Views that disallow graphic overrides, or that throw while being
                            // queried, are skipped rather than failing the listing.
                            if (!v.AreGraphicsOverridesAllowed()) continue;
                            viewFilters = v.GetFilters();
                        }
                        catch { continue; }
                        foreach (ElementId fid in viewFilters)
                        {
                            if (!usage.TryGetValue(fid, out var arr)) usage[fid] = arr = new JArray();
                            var use = new JObject
                            {
                                ["viewId"] = v.Id.GetIdValue(),
                                ["viewName"] = v.Name,
                                ["isTemplate"] = v.IsTemplate
                            };
                            // If either call throws, that field is simply absent from this view's
                            // entry.
                            try { use["visible"] = v.GetFilterVisibility(fid); } catch { }
                            try { use["enabled"] = v.GetIsFilterEnabled(fid); } catch { }
                            arr.Add(use);
                        }
                    }
                }

                var described = new JArray();
                foreach (var f in filters.Take(maxResults))
                {
                    var e = ViewFilterRules.Describe(doc, f, includeElementIds, includeElementCount);
                    // A filter that no view applies gets an empty array, so usedIn is present
                    // whenever usage is requested.
                    if (includeUsage) e["usedIn"] = usage.TryGetValue(f.Id, out var u) ? u : new JArray();
                    described.Add(e);
                }

                var output = new JObject { ["count"] = described.Count, ["filters"] = described };
                // The full count is passed alongside the returned count, so a result cut off at
                // maxResults carries the hint to narrow the query.
                ArgParse.AttachTruncation(output, filters.Count, described.Count, "pass nameContains or filterIds");
                return (JToken)output;
            });
        }
    }
}
