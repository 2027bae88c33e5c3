using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>create_sheets</c> — add blank drawing sheets to the active / <c>documentPath</c> document, all inside one transaction.
    /// </summary>
    /// <remarks>
    /// <para>A sheet needs a title block type for Revit to draw anything, but creating one without is legitimate,
    /// so a missing default does not fail the call: the sheets come back without one and the note says how to
    /// give them one. When the caller asks for a title block the project has not loaded, that IS an error:
    /// silently substituting a different family would be guessing.</para>
    /// </remarks>
    internal static class CreateSheetsTool
    {
        /// <summary>Runs <c>create_sheets</c> and returns the created sheets.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var sheetsTok = args["sheets"];
            // Anything but a non-empty array is refused here, so the loops below can assume at
            // least one row.
            if (!(sheetsTok is JArray items) || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "sheets is required: [{number?, name?, titleBlockTypeId?}, ...] (at least one).");
            if (items.Count > 200)
                throw new McpException(McpErrorCodes.InvalidParams, "sheets: at most 200 per call.");
            // Three states: absent means take the first loaded title block, null or a value of
            // zero or less means no block at all, and a positive id must resolve or the call
            // fails.
            var defaultTbTok = args["titleBlockTypeId"];

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Read outside RunAsync but resolved inside it, because the type lookup needs the
                // document that the dispatcher resolves.
                var defaultTb = defaultTbTok != null
                    ? (defaultTbTok.Type == JTokenType.Null || defaultTbTok.Value<long>() <= 0
                        ? null : SheetShared.RequireTitleBlockType(doc, defaultTbTok.Value<long>(), "titleBlockTypeId"))
                    : SheetShared.TitleBlockTypes(doc).FirstOrDefault();

                // Validate every item before the transaction: a bad number or family id in the middle of the
                // list must not leave a sub-set of the sheets created behind.
                var taken = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
                // (number, name, type): number null means "let Revit number it".
                var plan = new List<(string Number, string Name, FamilySymbol Type)>();
                // Every clash is collected before the error is thrown, so one reply names all the
                // refused numbers rather than only the first.
                var clashes = new List<string>();
                for (var i = 0; i < items.Count; i++)
                {
                    var row = items[i] as JObject
                              ?? throw new McpException(McpErrorCodes.InvalidParams, $"sheets[{i}] must be an object.");
                    var number = row.Value<string>("number");
                    if (!string.IsNullOrWhiteSpace(number))
                    {
                        number = number.Trim();
                        // The set is seeded with existing sheet numbers and compared ignoring
                        // case, so "a1" and "A1" clash. A blank or missing number is never added,
                        // which lets several rows be auto-numbered.
                        if (!taken.Add(number)) clashes.Add(number);   // also catches a duplicate inside the list
                    }
                    var tokTb = row["titleBlockTypeId"];
                    // A row's own titleBlockTypeId uses the same three states as the default, and
                    // an explicit null here overrides a non-null default.
                    var tb = tokTb != null
                        ? (tokTb.Type == JTokenType.Null || tokTb.Value<long>() <= 0
                            ? null : SheetShared.RequireTitleBlockType(doc, tokTb.Value<long>(), $"sheets[{i}].titleBlockTypeId"))
                        : defaultTb;
                    plan.Add((number, row.Value<string>("name"), tb));
                }
                if (clashes.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Sheet number(s) already in use: " + string.Join(", ", clashes) + ". Nothing was created.",
                        new JObject { ["kind"] = "DuplicateSheetNumber", ["numbers"] = new JArray(clashes.ToArray()) });

                return McpWriteScope.Write(uiapp, doc, "Create sheets", () =>
                {
                    var created = new List<ViewSheet>();
                    foreach (var (number, name, tb) in plan)
                    {
                        // Activate the type before the sheet uses it.
                        if (tb != null && !tb.IsActive) tb.Activate();
                        // With InvalidElementId the sheet is created without a title block.
                        var sheet = ViewSheet.Create(doc, tb?.Id ?? ElementId.InvalidElementId);
                        // The number was trimmed during validation; assigning it after Create
                        // keeps Revit's automatic number whenever none was given.
                        if (!string.IsNullOrWhiteSpace(number)) sheet.SheetNumber = number;
                        if (!string.IsNullOrWhiteSpace(name)) sheet.Name = name.Trim();
                        created.Add(sheet);
                    }
                    // Regenerate before the summaries are built, so they read the new numbers and
                    // title blocks.
                    doc.Regenerate();
                    var result = new JObject
                    {
                        ["createdCount"] = created.Count,
                        ["sheets"] = new JArray(created.Select(s => SheetShared.SheetSummary(doc, s)).ToArray())
                    };
                    // The note only appears when the caller gave no default and the project has no
                    // title block type. An explicit null default means "none on purpose" and gets
                    // no note.
                    if (defaultTb == null && defaultTbTok == null)
                        result["note"] = "This project has no title block family loaded, so the sheets have none. " +
                                         "manage_families op load_file a title block, then edit_sheets op edit " +
                                         "titleBlockTypeId.";
                    return result;
                });
            });
        }
    }
}
