using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.MCP.InstanceEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edit any device: one (<c>instanceId</c>), a list (<c>instanceIds</c>, the same
    /// fields on each), or <c>edits</c> (a different set per device), with field keys
    /// as in <c>describe_instance</c>. Pass <c>recompute:true</c> to re-evaluate
    /// without changing anything.
    /// </summary>
    internal static class SetInstanceTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var recompute = (bool?)args?["recompute"] ?? false;
            // Edits are read before dispatch so malformed input fails without touching the model.
            var edits = ReadEdits(args, recompute);
            var response = (string)args?["response"];
            var stopOnError = (bool?)args?["stopOnError"] ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return InstanceEditService.SetMany(uidoc, edits, response, stopOnError, recompute);
            });
        }

        /// <summary>
        /// Two shapes, one or the other — never a mix. `edits` gives each device
        /// its own fields. Otherwise `fields` is applied to one device with `instanceId`
        /// or to many at once with `instanceIds` (the same values on each).
        /// </summary>
        private static List<McpFieldEdit> ReadEdits(JObject args, bool recompute)
        {
            var edits = new List<McpFieldEdit>();
            var raw    = args["edits"] as JArray;
            var single = (long?)args?["instanceId"];
            var multi  = ArgParse.ReadIdList(args["instanceIds"]);
            var shared = args["fields"] as JObject;
            // An `edits` array rules out instanceId, a non-empty instanceIds and fields, so the
            // two shapes never mix.
            if (raw != null && (single != null || multi.Count > 0 || shared != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass `edits` (per-device values) OR instanceId/instanceIds + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (raw != null)
            {
                int i = 0;
                foreach (var item in raw)
                {
                    // i is incremented first, so i - 1 is the zero-based index of the current item
                    // in the messages below.
                    i++;
                    var e = item as JObject;
                    if (e == null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] must be an object {{ instanceId, fields }}.");
                    // A missing or null instanceId fails the pattern and is rejected, so every
                    // edit carries a concrete id.
                    if ((long?)e["instanceId"] is not long instanceId)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] needs a instanceId.");
                    var fields = e["fields"] as JObject;
                    if (fields == null)
                    {
                        // `fields` may be omitted on an edit of a recompute pass —
                        // that device gets refreshed, not changed.
                        if (!recompute)
                            throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i - 1}] (instanceId {instanceId}) needs a fields object.");
                        // Empty fields under recompute means the device is re-evaluated with
                        // nothing changed.
                        fields = new JObject();
                    }
                    edits.Add(new McpFieldEdit(instanceId, fields));
                }
                // An empty array is rejected rather than treated as a no-op, even under recompute.
                if (edits.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "`edits` is empty.");
            }
            else
            {
                if (single != null && multi.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "Pass instanceId (one device) or instanceIds (several), not both.",
                        new JObject { ["kind"] = "ConflictingSelectors" });
                if (single == null && multi.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "instanceId, instanceIds or edits is required.");
                // A recompute pass may send no fields at all: refresh, change nothing.
                if (shared == null && recompute) shared = new JObject();
                if (shared == null)
                    throw new McpException(McpErrorCodes.InvalidParams, "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each device its own values, or recompute:true to refresh without changing a field.)");
                // Every id shares one fields object; duplicate ids in instanceIds produce
                // duplicate edits.
                foreach (var id in single != null ? new List<long> { single.Value } : multi)
                    edits.Add(new McpFieldEdit(id, shared));
            }
            return edits;
        }
    }
}
