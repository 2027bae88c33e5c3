/*
 * Handles a set_family_type request. ReadTypeEdits first turns the arguments into an ordered list
 * of type-name and fields pairs, before RevitDispatcher.RunAsync is called, so malformed input is
 * rejected before any document work. The write then runs inside an McpWriteScope, where the family
 * document is resolved from the same arguments and FamilyEditService.SetMany applies the edits
 * with the caller's response and stopOnError options. Warnings collected by the scope are attached
 * to the result before it is returned.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools {
    /// <summary>
    /// set_family_type — fields on NAMED FAMILY TYPES inside one Revit family Document.
    /// Reuses DocumentTarget (familyDocument resolution) and FamilyEditService.
    ///
    /// Input conventions in one tool:
    ///   • single-type:   `{ familyDocument, familyType: "…", fields: { <fieldKey>: value, … },
    ///                        response?, stopOnError? }`
    ///   • several types: `{ familyDocument, familyTypes: [ "…", … ], fields: {…},
    ///                        response?, stopOnError? }` — the same values on each type.
    ///   • multi-type:    `{ familyDocument, edits: [ { familyType: "…", fields: {…} }, … ],
    ///                        response?, stopOnError? }` — use when each type gets DIFFERENT
    ///                        values; can also carry several rows for ONE type.
    /// NAMES, not indices: the same type name may sit at different positions in different families.
    /// </summary>
    internal static class SetFamilyTypeTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var edits = ReadTypeEdits(args);
            string response = args.Value<string>("response");
            // Read as a nullable bool, so a missing or null stopOnError means false instead of an
            // error.
            bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

            return RevitDispatcher.RunAsync(uiapp => {
                // The result is built and warnings are attached inside the using block, so both
                // happen before the scope is disposed.
                using (var scope = new McpWriteScope(uiapp, 1)) {
                    var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args);
                    JObject result = FamilyEdit.FamilyEditService.SetMany(doc, edits, response, stopOnError);
                    scope.AttachWarnings(result);
                    return result;
                }
            });
        }

        /// <summary>Normalizes the supported shapes into ordered (typeName, fields) pairs.
        /// Throws McpException(InvalidParams) on malformed input.</summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, JObject>> ReadTypeEdits(JObject args) {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, JObject>>();
            // The as-casts mean a present but wrongly typed edits or familyTypes value is treated
            // as absent and falls through to the later checks.
            JArray multi = args["edits"] as JArray;
            string familyType = args.Value<string>("familyType");
            var familyTypes = new System.Collections.Generic.List<string>();
            JArray several = args["familyTypes"] as JArray;
            if (several != null) {
                foreach (JToken token in several) {
                    // Only string entries count, and they are trimmed; ["  A ", 3] keeps "A", then
                    // throws on 3.
                    string name = token != null && token.Type == JTokenType.String ? ((string)token)?.Trim() : null;
                    if (string.IsNullOrEmpty(name))
                        throw new McpException(McpErrorCodes.InvalidParams, "familyTypes entries must be family type NAMES (strings).");
                    familyTypes.Add(name);
                }
            }
            // A fields value that is not an object becomes null here and later triggers the
            // fields-required error.
            JObject single = args["fields"] as JObject;

            // Mixing edits with any other selector is rejected. A familyType of spaces counts as
            // given here, because the check is IsNullOrEmpty.
            if (multi != null && (!string.IsNullOrEmpty(familyType) || familyTypes.Count > 0 || single != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass `edits` (per-type values) OR familyType/familyTypes + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (multi != null) {
                int i = 0;
                foreach (JToken token in multi) {
                    // The counter is bumped before the checks, so messages use i - 1; a bad third
                    // entry reports edits[2].
                    i++;
                    var entry = token as JObject;
                    if (entry == null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] must be an object {{ familyType, fields }}.");
                    string entryType = entry.Value<string>("familyType");
                    if (string.IsNullOrWhiteSpace(entryType))
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] needs a familyType name.");
                    JObject entryFields = entry["fields"] as JObject
                                          ?? throw new McpException(McpErrorCodes.InvalidParams,
                                              $"edits[{i - 1}] (familyType '{entryType}') needs a fields object.");
                    // Duplicate type names are kept as separate rows in input order.
                    list.Add(new System.Collections.Generic.KeyValuePair<string, JObject>(entryType.Trim(), entryFields));
                }
                // An empty edits array is an error rather than a no-op write.
                if (list.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "`edits` is empty.");
                return list;
            }

            // Exactly one of familyType or familyTypes must name the targets.
            if (!string.IsNullOrEmpty(familyType) && familyTypes.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass familyType (one name) or familyTypes (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (string.IsNullOrEmpty(familyType) && familyTypes.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "familyType, familyTypes or edits is required — a write has to name the type(s) it changes.");
            if (single == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each type its own values.)");
            var names = !string.IsNullOrEmpty(familyType)
                ? new System.Collections.Generic.List<string> { familyType }
                : familyTypes;
            // Every pair shares the same fields JObject reference; familyTypes ["A","B"] yields
            // two pairs pointing at one object.
            foreach (string name in names)
                list.Add(new System.Collections.Generic.KeyValuePair<string, JObject>(name, single));
            return list;
        }
    }
}
