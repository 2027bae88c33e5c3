/*
 * Turns a request to set family parameters into a list of per-type rows, then applies them on
 * Revit's dispatcher. ExecuteAsync validates and normalizes the arguments first, so malformed
 * input throws McpException with code -32602 before any Revit work is queued. Inside the
 * dispatched callback, a write scope wraps the work. The family document is resolved,
 * FamilyEditService.SetMany applies every row, and warnings from the scope are attached to the
 * returned outcome.
 */
#nullable disable
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.FamilyEdit;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    // One write tool for family parameters, PER FAMILY TYPE.
    //
    // Family parameters are per-TYPE — the same parameter holds a different value for
    // each family type. This tool writes those values, type by type.
    internal static class SetFamilyTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");

            // Parsing runs here, outside RunAsync, so every input error is reported before a write
            // scope is opened or a document is resolved.
            var edits = ReadTypeEdits(args);
            var response = args.Value<string>("response");
            // A missing or null stopOnError counts as false; what it changes is left to SetMany.
            var stopOnError = args.Value<bool?>("stopOnError") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                using (var write = new McpWriteScope(uiapp, 1))
                {
                    // Resolution needs uiapp, so it can only happen inside the dispatched
                    // callback. The document is chosen from the familyDocument argument.
                    var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                    var outcome = FamilyEditService.SetMany(doc, edits, response, stopOnError);
                    write.AttachWarnings(outcome);
                    return outcome;
                }
            });
        }

        // Two input shapes. Accept the common ones and REFUSE rather than guess.
        //
        //   edits     : [ { familyType, fields: {p: v} }, ... ]   one row per type
        //   familyType: "Wall Outlet..." or familyTypes: ["A","B"],
        //               fields: { p: v }                            same values per type
        //
        // An empty `edits` is refused rather than treated as "nothing to do".
        private static List<KeyValuePair<string, JObject>> ReadTypeEdits(JObject args)
        {
            var result = new List<KeyValuePair<string, JObject>>();

            var edits = args["edits"] as JArray;
            var singular = args.Value<string>("familyType");
            var multi = new List<string>();
            if (args["familyTypes"] is JArray fts)
                foreach (var t in fts)
                {
                    // Non-string tokens, null entries and names that are empty after trimming all
                    // end up null here and are refused. For example, ["A", 5] throws on its second
                    // entry.
                    var s = t != null && t.Type == JTokenType.String ? ((string)t)?.Trim() : null;
                    if (string.IsNullOrEmpty(s))
                        throw new McpException(-32602, "familyTypes entries must be family type NAMES (strings).");
                    multi.Add(s);
                }
            var fields = args["fields"] as JObject;

            // edits rules out every other selector. Even an empty fields object alongside edits is
            // refused as ConflictingSelectors.
            if (edits != null && (!string.IsNullOrEmpty(singular) || multi.Count > 0 || fields != null))
                throw new McpException(-32602,
                    "Pass `edits` (per-type values) OR familyType/familyTypes + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (edits != null)
            {
                int i = 0;
                foreach (var raw in edits)
                {
                    // i is incremented before the checks, so i - 1 is the zero-based index of the
                    // current entry in each error message.
                    i++;
                    if (!(raw is JObject e))
                        throw new McpException(-32602, $"edits[{i - 1}] must be an object {{ familyType, fields }}.");
                    var fam = e.Value<string>("familyType");
                    if (string.IsNullOrWhiteSpace(fam))
                        throw new McpException(-32602, $"edits[{i - 1}] needs a familyType name.");
                    if (!(e["fields"] is JObject f))
                        throw new McpException(-32602, $"edits[{i - 1}] (familyType '{fam}') needs a fields object.");
                    // Each row keeps its own fields object, so different types can receive
                    // different values.
                    result.Add(new KeyValuePair<string, JObject>(fam.Trim(), f));
                }
                // Only reachable when edits is [], because any entry that is not a valid object
                // has already thrown.
                if (result.Count == 0) throw new McpException(-32602, "`edits` is empty.");
                return result;
            }

            if (!string.IsNullOrEmpty(singular) && multi.Count > 0)
                throw new McpException(-32602, "Pass familyType (one name) or familyTypes (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (string.IsNullOrEmpty(singular) && multi.Count == 0)
                throw new McpException(-32602,
                    "familyType, familyTypes or edits is required — a write has to name the type(s) it changes.");
            if (fields == null)
                throw new McpException(-32602,
                    "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each type its own values.)");

            // With familyTypes ["A","B"] and fields {p: v}, this produces two rows that share the
            // same fields JObject instance.
            var names = !string.IsNullOrEmpty(singular) ? new List<string> { singular } : multi;
            foreach (var name in names)
                result.Add(new KeyValuePair<string, JObject>(name, fields));
            return result;
        }
    }
}
