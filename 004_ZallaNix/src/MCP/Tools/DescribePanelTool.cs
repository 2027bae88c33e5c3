/*
 * Checks that exactly one selector form is present and parses the describe spec and result cap on
 * the calling thread. The lookup then runs through RevitDispatcher.RunAsync. A single panelId is
 * wrapped into a one-element list, so PanelEditService.DescribeMany handles both forms alike, and
 * its return value becomes the tool's result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using ZallaNix.MCP.PanelEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// describe_electrical_panel — the read-only description of one panel (panelId) or several
    /// (panelIds, not both), shaped by McpDescribeSpec and limited by maxResults.
    /// </summary>
    internal static class DescribePanelTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? panelId = args?.Value<long?>("panelId");
            List<long> panelIds = ArgParse.ReadIdList(args?["panelIds"]);
            // Passing both selectors is rejected with kind ConflictingSelectors before the empty
            // check, so neither form is silently preferred.
            if (panelId.HasValue && panelIds.Count > 0)
            {
                throw new McpException(ErrorCodes.InvalidParams,
                    "Pass panelId (one panel) or panelIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            }
            if (!panelId.HasValue && panelIds.Count == 0)
                throw new McpException(ErrorCodes.InvalidParams, "panelId or panelIds is required.");
            var spec = McpDescribeSpec.Parse(args);
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiApp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiApp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                // panelIds is passed through as parsed, so its order and any repeated ids reach
                // DescribeMany unchanged.
                var panelIdList = panelId.HasValue ? new List<long> { panelId.Value } : panelIds;
                return PanelEditService.DescribeMany(uiDoc, panelIdList, spec, maxResults);
            });
        }
    }
}
