/*
 * Describes one or several circuits. Both selector arguments are read and checked on the calling
 * side and turned into one id list. A single dispatched call then resolves the document and hands
 * that list, the parsed spec and the result cap to CircuitEditService.DescribeMany.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.MCP.CircuitEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>describe_circuit</c> — describe one circuit (<c>circuitId</c>) or several
    /// in one call (<c>circuitIds</c>); <c>spec</c> applies to each.
    /// </summary>
    internal static class DescribeCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var single    = (long?)args?["circuitId"];
            var multi     = ArgParse.ReadIdList(args?["circuitIds"]);
            // Exactly one selector shape is accepted; an empty circuitIds list counts as not
            // given.
            if (single != null && multi.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass circuitId (one circuit) or circuitIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (single == null && multi.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "circuitId or circuitIds is required.");
            // A lone circuitId is wrapped in a one-element list, so the service sees the same
            // shape either way.
            var ids = single != null ? new List<long> { single.Value } : multi;
            var spec = McpDescribeSpec.Parse(args);
            // 50 is the default passed in for when the caller sets no maximum.
            int maxResults = ArgParse.ReadMaxResults(args, 50);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return CircuitEditService.DescribeMany(uidoc, ids, spec, maxResults);
            });
        }
    }
}
