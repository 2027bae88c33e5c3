/*
 * Describes one or several devices by instance id. The two selector arguments are checked and
 * normalised into one id list before anything is dispatched. A single Revit call then resolves the
 * document, runs the EnsureDmConfigured check and passes the ids, the spec and the result cap to
 * InstanceEditService.DescribeMany.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.MCP.InstanceEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>describe_instance</c> — describe one device (<c>instanceId</c>) or several
    /// in one call (<c>instanceIds</c>); <c>spec</c> applies to each.
    /// </summary>
    internal static class DescribeInstanceTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var single    = (long?)args?["instanceId"];
            var multi     = ArgParse.ReadIdList(args?["instanceIds"]);
            // Giving both instanceId and a non-empty instanceIds list is rejected as conflicting;
            // an empty list counts as not given.
            if (single != null && multi.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass instanceId (one device) or instanceIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (single == null && multi.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "instanceId or instanceIds is required.");
            // A single instanceId becomes a one-element list, so DescribeMany handles both request
            // shapes alike.
            var ids = single != null ? new List<long> { single.Value } : multi;
            var spec = McpDescribeSpec.Parse(args);
            // 50 is the fallback cap handed to ReadMaxResults.
            int maxResults = ArgParse.ReadMaxResults(args, 50);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return InstanceEditService.DescribeMany(uidoc, ids, spec, maxResults);
            });
        }
    }
}
