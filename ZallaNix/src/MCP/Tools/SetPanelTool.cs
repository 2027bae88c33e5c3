/*
 * Parses set_panel arguments into a list of McpFieldEdit items, each a panel id with a fields
 * object. It passes them to PanelEditService.SetMany inside RevitDispatcher.RunAsync, together
 * with recalc, refreshDisplay, response and stopOnError. ReadEdits accepts either an `edits` array
 * of per-panel values, or panelId / panelIds with one shared fields object.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.MCP.PanelEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `set_panel` — edit panel params. It sets the per-panel values and then recalculates
    /// according to `recalc`.
    ///
    /// Every target panel gets the SAME values (panelId / panelIds + fields). Pass `edits`
    /// instead to give each panel its own.
    /// </summary>
    internal static class SetPanelTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args is rejected first, because ReadEdits and the reads below index args
            // without the null-conditional.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var edits = ReadEdits(args);
            // recalc and response are read as raw strings and are not checked here. They are null
            // when absent, while refreshDisplay and stopOnError default to false.
            var recalc = (string)args["recalc"];
            var refreshDisplay = (bool?)args["refreshDisplay"] ?? false;
            var response = (string)args["response"];
            var stopOnError = (bool?)args["stopOnError"] ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                return PanelEditService.SetMany(ui, edits, recalc, refreshDisplay,
                    response, stopOnError);
            });
        }

        /// <summary>
        /// Target selection, rejected at parse time when malformed. Pass either `edits`
        /// [{ panelId, fields }] (per-panel values) OR panelId / panelIds + `fields` (the same
        /// values on each panel).
        /// </summary>
        private static List<McpFieldEdit> ReadEdits(JObject args)
        {
            var edits = new List<McpFieldEdit>();
            // The "as" casts turn a non-array `edits` into null, which falls through to the shared
            // form. They also turn a non-object `fields` into null, which is then reported as
            // missing.
            var edited = args["edits"] as JArray;
            var single = (long?)args["panelId"];
            var ids = ArgParse.ReadIdList(args["panelIds"]);
            var fields = args["fields"] as JObject;

            // The conflict check uses values, not keys, so an empty panelIds list or a non-object
            // fields does not conflict with `edits`.
            if (edited != null && (single.HasValue || ids.Count > 0 || fields != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass `edits` (per-panel values) OR panelId/panelIds + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (edited != null)
            {
                var i = 0;
                foreach (var t in edited)
                {
                    // The counter is bumped before the checks, so messages use i - 1 for the
                    // zero-based index; the third item is reported as edits[2].
                    i++;
                    if (!(t is JObject o))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            string.Format("edits[{0}] must be an object {{ panelId, fields }}.", i - 1));
                    var id = (long?)o["panelId"];
                    if (!id.HasValue)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            string.Format("edits[{0}] needs a panelId.", i - 1));
                    // The throw expression stops at the first item whose fields value is missing
                    // or is not an object.
                    var fs = o["fields"] as JObject
                        ?? throw new McpException(McpErrorCodes.InvalidParams,
                            string.Format("edits[{0}] (panelId {1}) needs a fields object.", i - 1, id.Value));
                    edits.Add(new McpFieldEdit(id.Value, fs));
                }
                // An empty `edits` array is rejected.
                if (edits.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "`edits` is empty.");
                return edits;
            }

            // This check is reached only when `edits` is absent or not an array.
            if (single.HasValue && ids.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass panelId (one panel) or panelIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (!single.HasValue && ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "panelId, panelIds or edits is required.");
            if (fields == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each panel its own values.)");

            // Every panel gets a reference to the same fields JObject. For example, panelIds
            // [10,11] produce two edits pointing at one object.
            foreach (var id in single.HasValue ? (IEnumerable<long>)new[] { single.Value } : ids)
                edits.Add(new McpFieldEdit(id, fields));
            return edits;
        }
    }
}
