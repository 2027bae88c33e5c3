/*
 * Builds a read-only JSON description of sheets in the resolved document. The argument checks run
 * before Revit is touched; the rest runs through RevitDispatcher. Sheets come from the given ids
 * or, if none are given, from the active view when it is a sheet. For each sheet it gathers the
 * viewports and schedule instances under "placed", then its revisions, additional revisions and
 * current revision. The title block and viewport type catalogues are appended unless includeTypes
 * is false.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>describe_sheet</c> — the detail of the requested sheets (or the active sheet): the viewports and
    /// schedule instances placed on each, its revisions, additional revisions and current revision, plus the
    /// model's title block and viewport type catalogues.
    /// </summary>
    internal static class DescribeSheetTool
    {
        /// <summary>Runs <c>describe_sheet</c> and returns the sheet sections.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var sheetIds = ArgParse.ReadIdList(args?["sheetIds"]);
            // The limit is checked before dispatch, so a request with 51 ids fails without
            // reaching the document.
            if (sheetIds.Count > 50) throw new McpException(McpErrorCodes.InvalidParams, "sheetIds: at most 50 per call.");
            // A missing flag, or null args, means the catalogues are included.
            var includeTypes = args?.Value<bool?>("includeTypes") ?? true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var sheets = sheetIds.Select(id => SheetShared.RequireSheet(doc, id, "sheetIds entry")).ToList();
                var result = new JObject();
                // The active sheet is used only when no ids were given; with ids, the active view
                // is ignored. Otherwise the list stays empty and count is 0.
                if (sheets.Count == 0 && uidoc.ActiveView is ViewSheet active) sheets.Add(active);
                else if (sheets.Count == 0)
                    result["note"] = "No sheetIds and the active view is not a sheet, so only the type lists " +
                                     "are returned. list_views viewType:'DrawingSheet' lists the sheets.";
                var list = new JArray();
                foreach (var sheet in sheets)
                {
                    var o = SheetShared.SheetSummary(doc, sheet);
                    var placed = new JArray();
                    foreach (var id in sheet.GetAllViewports())
                        if (doc.GetElement(id) is Viewport vp) placed.Add(SheetShared.ViewportJson(doc, vp));
                    foreach (var ssi in SheetShared.ScheduleInstances(doc, sheet))
                        placed.Add(SheetShared.ScheduleInstanceJson(doc, ssi, sheet));
                    o["placed"] = placed;
                    // Every revision on the sheet, with its number on the sheet where Revit gives one.
                    var clouds = new JArray();
                    foreach (var id in sheet.GetAllRevisionIds())
                    {
                        if (!(doc.GetElement(id) is Revision revision)) continue;
                        var row = SheetShared.RevisionJson(doc, revision);
                        // Any exception from GetRevisionNumberOnSheet is swallowed, so that row
                        // just lacks numberOnSheet.
                        try { row["numberOnSheet"] = sheet.GetRevisionNumberOnSheet(id); } catch { /* n/a */ }
                        clouds.Add(row);
                    }
                    o["revisions"] = clouds;
                    o["additionalRevisionIds"] = McpJson.Ids(sheet.GetAdditionalRevisionIds().Select(i => i.GetIdValue()));
                    var current = sheet.GetCurrentRevision();
                    // When the sheet has no valid current revision, the field is JSON null rather
                    // than an id.
                    o["currentRevisionId"] = ViewToolsShared.IsValidId(current) ? current.GetIdValue() : (JToken)JValue.CreateNull();
                    list.Add(o);
                }
                result["count"] = list.Count;
                result["sheets"] = list;
                if (includeTypes)
                {
                    result["titleBlockTypes"] = SheetShared.TitleBlockTypesJson(doc);
                    result["viewportTypes"] = SheetShared.ViewportTypesJson(doc);
                }
                return result;
            });
        }
    }
}
