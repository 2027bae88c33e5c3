/*
 * Lists the views of a target document, filtered by view type, template inclusion, a name
 * substring and whether the view sits on a sheet. Arguments are read and checked before any Revit
 * work; the document pass then runs inside the Revit dispatcher. Views are sorted by name before
 * filtering, and every match is counted. Only the first maxResults matches are kept as rows, in
 * ids or standard detail. The reply carries both counts and truncation information so a caller can
 * tell when to narrow the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // ============================================================
    //  list_views
    //
    //  Enumerates the project's views: plans, sections, elevations, 3D,
    //  schedules and sheets.
    //
    //  View kinds that cannot be made active are still LISTED.
    // ============================================================
    internal static class ListViewsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The JToken cast with null-conditional reads lets a null args object fall through, so
            // each option takes its default instead of throwing.
            string viewType = ((JToken)args)?.Value<string>("viewType");
            bool includeTemplates = ((JToken)args)?.Value<bool?>("includeTemplates") ?? false;
            string nameFilter = ((JToken)args)?.Value<string>("nameFilter");
            int maxResults = ArgParse.ReadMaxResults(args, 50);

            // "standard" (the default) carries the full row; "ids" keeps the lean
            // {id, name, viewType, isActive} rows.
            string detail = ((((JToken)args)?.Value<string>("detail")) ?? "standard").Trim().ToLowerInvariant();
            // Detail is trimmed and lowercased first, so " IDS " is accepted; any other value is
            // rejected before the document is touched.
            if (detail != "ids" && detail != "standard")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown detail '" + detail + "'. Use 'ids' (id, name, viewType, isActive) or " +
                    "'standard' (default — adds isTemplate, canBePrinted, scale, sheetNumber and the owning level).");
            bool lean = detail == "ids";

            // onSheet:true  -> only views placed on a sheet; onSheet:false -> the
            // views NOT placed on any sheet.
            bool? onSheet = ((JToken)args)?.Value<bool?>("onSheet");

            // The view type is parsed case-insensitively, so "floorplan" matches FloorPlan; a
            // null, empty or whitespace value means no type filter.
            ViewType? filter = null;
            if (!string.IsNullOrWhiteSpace(viewType))
            {
                if (!Enum.TryParse<ViewType>(viewType, ignoreCase: true, out var vt))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Unknown viewType '{viewType}'. Use a Revit ViewType enum name " +
                        "(e.g. FloorPlan, Section, ThreeD, DrawingSheet, Schedule).");
                filter = vt;
            }

            return RevitDispatcher.RunAsync(uiapp => {
                Autodesk.Revit.UI.UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;
                ElementId activeId = uidoc.ActiveView?.Id;

                var views = new JArray();
                int totalMatching = 0;

                // Placement is computed only when a per-view row will carry it.
                var placement = (lean && onSheet == null) ? null : ViewToolsShared.PlacementMap(doc);

                // Natural sort by name.
                List<View> ordered;
                // The comparer is disposed at the end of this block, so ToList must materialise
                // the order inside it; a view whose name throws sorts as an empty string.
                using (var comparer = McpSort.New())
                {
                    ordered = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .OrderBy(v => { try { return v.Name ?? ""; } catch { return ""; } }, comparer)
                        .ToList();
                }
                foreach (View v in ordered)
                {
                    if (!includeTemplates && v.IsTemplate) continue;
                    if (filter.HasValue && v.ViewType != filter.Value) continue;

                    // The match is a case-insensitive substring test against the trimmed filter. A
                    // view whose name cannot be read counts as an empty name and is dropped.
                    if (!string.IsNullOrWhiteSpace(nameFilter))
                    {
                        string n = null;
                        try { n = v.Name; } catch { }
                        if ((n ?? "").IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }

                    if (onSheet != null)
                    {
                        // Sheets and templates are never candidates for this
                        // per-view relationship.
                        if (v is ViewSheet || v.IsTemplate) continue;
                        // Placement is never null here: it is skipped only when onSheet is null,
                        // and this branch runs only when onSheet has a value.
                        bool placed = placement.ContainsKey(v.Id);
                        if (placed != onSheet.Value) continue;
                    }

                    // Matches are counted before the cap check, so counting continues past
                    // maxResults: with 80 matches and maxResults 50, count is 50 and totalCount is
                    // 80.
                    totalMatching++;

                    if (views.Count >= maxResults) continue;

                    JObject row = ViewContextShared.ViewInfo(v, activeId, lean);
                    // The !lean guard keeps the placement map, which is null in ids mode without
                    // onSheet, from being read; each sheet number is read through StrOrNull.
                    if (!lean && placement.TryGetValue(v.Id, out var onSheets))
                        row["onSheets"] = new JArray(onSheets.Select(p =>
                            McpJson.StrOrNull(() => (doc.GetElement(p.SheetId) as ViewSheet)?.SheetNumber)));
                    views.Add(row);
                }

                var result = new JObject
                {
                    ["count"] = views.Count,
                    ["totalCount"] = totalMatching,
                    ["detail"] = detail,
                    ["activeViewId"] = activeId != null ? (JToken)activeId.GetIdValue() : JValue.CreateNull(),
                    ["views"] = views
                };
        
                // Truncation is judged from the matching total against the rows returned, and the
                // hint names the filters that narrow the list.
                ArgParse.AttachTruncation(result, totalMatching, views.Count,
                    "Narrow with viewType (FloorPlan, Section, DrawingSheet, Schedule, ...), " +
                    "nameFilter or onSheet.");
                return (JToken)result;
            });
        }
    }
}
