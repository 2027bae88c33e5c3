using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.MCP.CircuitEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>set_circuit</c> — edit circuit fields by key: several fields on one circuit
    /// in a single call, the same fields on several circuits at once
    /// (<c>circuitIds</c>), or a different set per circuit (<c>edits</c>). Pass
    /// <c>recompute:true</c> to re-evaluate without changing anything.
    /// </summary>
    internal static class SetCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var recompute = (bool?)args?["recompute"] ?? false;
            // Edits are read before dispatch so malformed input is rejected without touching the
            // model.
            var edits = ReadEdits(args, recompute);
            var response = (string)args?["response"];
            var stopOnError = (bool?)args?["stopOnError"] ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return CircuitEditService.SetMany(uidoc, edits, response, stopOnError, recompute);
            });
        }

        /// <summary>
        /// Two shapes, one or the other — never a mix. `edits` gives each circuit its
        /// own fields. Otherwise `fields` is applied to one circuit with `circuitId` or
        /// to many at once with `circuitIds` (the same values on each).
        /// </summary>
        private static List<McpFieldEdit> ReadEdits(JObject args, bool recompute)
        {
            var edits = new List<McpFieldEdit>();
            var raw   = args["edits"] as JArray;
            var single = (long?)args?["circuitId"];
            var multi  = ArgParse.ReadIdList(args["circuitIds"]);
            var shared = args["fields"] as JObject;
            // An `edits` array rules out every shared-shape key, even an empty circuitIds list
            // being absent is required, so the two shapes never mix.
            if (raw != null && (single != null || multi.Count > 0 || shared != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass `edits` (per-circuit values) OR circuitId/circuitIds + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (raw != null)
            {
                int i = 0;
                foreach (var item in raw)
                {
                    // i is counted before the checks, so i - 1 is the zero-based index of the item
                    // being checked in the messages below.
                    i++;
                    var e = item as JObject;
                    if (e == null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] must be an object {{ circuitId, fields }}.");
                    // A missing or null circuitId fails the pattern and is rejected, so every edit
                    // carries a concrete id.
                    if ((long?)e["circuitId"] is not long circuitId)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] needs a circuitId.");
                    var fields = e["fields"] as JObject;
                    if (fields == null)
                    {
                        // `fields` may be omitted on an edit of a recompute pass —
                        // that circuit gets refreshed, not changed.
                        if (!recompute)
                            throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] (circuitId {circuitId}) needs a fields object.");
                        // Empty fields under recompute means the circuit is re-evaluated with
                        // nothing changed.
                        fields = new JObject();
                    }
                    edits.Add(new McpFieldEdit(circuitId, fields));
                }
                // An empty array is rejected rather than treated as a no-op, even under recompute.
                if (edits.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "`edits` is empty.");
            }
            else
            {
                if (single != null && multi.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "Pass circuitId (one circuit) or circuitIds (several), not both.",
                        new JObject { ["kind"] = "ConflictingSelectors" });
                if (single == null && multi.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "circuitId, circuitIds or edits is required.");
                // A recompute pass may send no fields at all: refresh, change nothing.
                if (shared == null && recompute) shared = new JObject();
                if (shared == null)
                    throw new McpException(McpErrorCodes.InvalidParams, "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each circuit its own values, or recompute:true to refresh without changing a field.)");
                // Every id shares the same fields object; duplicate ids in circuitIds produce
                // duplicate edits.
                foreach (var id in single != null ? new List<long> { single.Value } : multi)
                    edits.Add(new McpFieldEdit(id, shared));
            }
            return edits;
        }
    }
}
