using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>edit_sheets</c> — change existing sheets: renumber a sheet, rename it, swap or remove its title block,
    /// or edit its additional revisions (<c>revisionIds</c> sets the whole list; <c>addRevisionIds</c> /
    /// <c>removeRevisionIds</c> change it).
    /// </summary>
    /// <remarks>
    /// <para>A title block swap on a sheet that already has blocks changes the type of each existing
    /// FamilyInstance (<c>Element.ChangeTypeId</c>); on a sheet without one it places a new block at the
    /// origin.</para>
    /// </remarks>
    internal static class EditSheetsTool
    {
        /// <summary>Runs <c>edit_sheets</c> and reports the sheets as they now read.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var sheetsTok = args["sheets"];
            if (!(sheetsTok is JArray items) || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "sheets is required: [{sheetId, number?, name?, titleBlockTypeId?, revisionIds?, addRevisionIds?, removeRevisionIds?}, ...].");
            if (items.Count > 200)
                throw new McpException(McpErrorCodes.InvalidParams, "sheets: at most 200 per call.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Resolve and validate everything before the transaction.
                var edits = items.Select((t, i) =>
                {
                    var row = t as JObject ?? throw new McpException(McpErrorCodes.InvalidParams,
                        $"sheets[{i}] must be an object.");
                    // A missing sheetId and one that cannot be read as a long are both rejected.
                    if (!(row.Value<long?>("sheetId") is long sid))
                        throw new McpException(McpErrorCodes.InvalidParams, $"sheets[{i}].sheetId is required.");
                    var sheet = SheetShared.RequireSheet(doc, sid, $"sheets[{i}].sheetId");
                    // The full-list and delta forms cannot be mixed, because the full list would
                    // make the deltas ambiguous.
                    if (row["revisionIds"] != null && (row["addRevisionIds"] != null || row["removeRevisionIds"] != null))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"sheets[{i}]: pass revisionIds (the whole list) OR addRevisionIds / removeRevisionIds, not both.");
                    // Every revision id is checked up front, so the edits below never run with an
                    // unresolved revision.
                    foreach (var key in new[] { "revisionIds", "addRevisionIds", "removeRevisionIds" })
                        foreach (var rid in ArgParse.ReadIdList(row[key]))
                            SheetShared.RequireRevision(doc, rid, $"sheets[{i}].{key} entry");
                    var tokTb = row["titleBlockTypeId"];
                    // Only a positive id is checked here. Null, zero or a negative value mean
                    // "remove the title blocks" and need no lookup.
                    if (tokTb != null && tokTb.Type != JTokenType.Null && tokTb.Value<long>() > 0)
                        SheetShared.RequireTitleBlockType(doc, tokTb.Value<long>(), $"sheets[{i}].titleBlockTypeId");
                    return (Row: row, Sheet: sheet);
                }).ToList();

                return McpWriteScope.Write(uiapp, doc, "Edit sheets", () =>
                {
                    var results = new JArray();
                    foreach (var (row, sheet) in edits)
                    {
                        var changed = new JArray();
                        if (row["number"] != null)
                        {
                            var number = row.Value<string>("number")?.Trim();
                            // Uniqueness is not checked before the transaction, so a refused
                            // number ends the call with an exception. The message says nothing was
                            // changed, which depends on McpWriteScope rolling back the edits
                            // already made.
                            try { sheet.SheetNumber = number; }
                            catch (Exception ex)
                            {
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"Sheet number '{number}' was refused: {ex.Message} (sheet numbers must be unique). Nothing was changed.",
                                    new JObject { ["kind"] = "DuplicateSheetNumber" });
                            }
                            changed.Add("number");
                        }
                        if (row["name"] != null)
                        {
                            // The name is assigned untrimmed, unlike in create_sheets; an explicit
                            // null is passed straight to Revit.
                            sheet.Name = row.Value<string>("name");
                            changed.Add("name");
                        }
                        // Title block: change the type of the existing blocks or, with a type and none on the
                        // sheet, place one; with no type value, take the blocks off.
                        var tokTb = row["titleBlockTypeId"];
                        if (tokTb != null)
                        {
                            var existing = SheetShared.TitleBlocks(doc, sheet);
                            if (tokTb.Type == JTokenType.Null || tokTb.Value<long>() <= 0)
                            {
                                // The removal deletes every title block instance on the sheet, not
                                // just one.
                                if (existing.Count > 0) doc.Delete(existing.Select(t => t.Id).ToList());
                            }
                            else
                            {
                                // Looked up again inside the transaction because validation kept
                                // only the row and the sheet, not the type.
                                var type = SheetShared.RequireTitleBlockType(doc, tokTb.Value<long>(), "titleBlockTypeId");
                                // The symbol must be active before an instance can use it.
                                if (!type.IsActive) type.Activate();
                                if (existing.Count > 0)
                                    foreach (var block in existing) block.ChangeTypeId(type.Id);
                                else doc.Create.NewFamilyInstance(XYZ.Zero, type, sheet);
                            }
                            changed.Add("titleBlockTypeId");
                        }
                        // Additional revisions: the whole list when revisionIds is given, else add/remove
                        // individually.
                        if (row["revisionIds"] != null || row["addRevisionIds"] != null || row["removeRevisionIds"] != null)
                        {
                            // Starting from the current additional list makes add/remove
                            // incremental. Starting from revisionIds replaces the list, and the
                            // empty add/remove lists then change nothing.
                            var wanted = row["revisionIds"] != null
                                ? ArgParse.ReadIdList(row["revisionIds"]).Select(DmExtensions.MakeElementId).ToList()
                                : sheet.GetAdditionalRevisionIds().ToList();
                            foreach (var add in ArgParse.ReadIdList(row["addRevisionIds"]).Select(DmExtensions.MakeElementId))
                                if (!wanted.Contains(add)) wanted.Add(add);
                            var remove = ArgParse.ReadIdList(row["removeRevisionIds"]).Select(DmExtensions.MakeElementId).ToList();
                            // Removal is applied after adding, so an id in both lists ends up
                            // removed. Distinct drops duplicates passed in revisionIds.
                            wanted = wanted.Where(id => !remove.Contains(id)).Distinct().ToList();
                            sheet.SetAdditionalRevisionIds(wanted);
                            changed.Add("revisions");
                        }
                        // Regenerate per sheet so the summary reflects the new number, title block
                        // and revisions.
                        doc.Regenerate();
                        var summary = SheetShared.SheetSummary(doc, sheet);
                        summary["changed"] = changed;
                        summary["additionalRevisionIds"] = McpJson.Ids(sheet.GetAdditionalRevisionIds().Select(i => i.GetIdValue()));
                        // Revisions on the sheet that are not additional ones: listed so the caller can see
                        // what it did and did not change.
                        var clouds = sheet.GetAllRevisionIds().Except(sheet.GetAdditionalRevisionIds()).ToList();
                        if (clouds.Count > 0)
                            summary["revisionsFromClouds"] = McpJson.Ids(clouds.Select(i => i.GetIdValue()));
                        results.Add(summary);
                    }
                    return new JObject { ["count"] = results.Count, ["sheets"] = results };
                });
            });
        }
    }
}
