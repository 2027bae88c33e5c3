/*
 * Implements describe_electrical_panel. The panelId/panelIds choice, the describe spec and the
 * result cap are all checked before dispatch. On the Revit side, the tool resolves the document,
 * ensures configuration, and returns PanelEditService.DescribeMany's output unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix.MCP.PanelEdit;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `describe_electrical_panel` — describes one or more panels as JSON.
    /// No execute-and-log scope (read). Takes `panelId` (one panel) or
    /// `panelIds` (several) — exactly one of the two, never both.
    /// </summary>
    internal static class DescribePanelTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? panelId = args?.Value<long?>("panelId");
            var panelIds = ArgParse.ReadIdList(args?["panelIds"]);
            // If both selectors are given, the request fails with kind ConflictingSelectors; if
            // neither is given, it fails with a plain InvalidParams error.
            if (panelId.HasValue && panelIds.Count > 0) throw new McpException(McpErrorCodes.InvalidParams,
                "Pass panelId (one panel) or panelIds (several), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            if (!panelId.HasValue && panelIds.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "panelId or panelIds is required.");
            McpDescribeSpec spec = McpDescribeSpec.Parse(args);
            // 50 is passed to ReadMaxResults alongside the arguments, and the result is forwarded
            // unchanged to DescribeMany.
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiapp =>
            {
                    UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                    DocumentTarget.EnsureDmConfigured(uidoc);
                    // A single panelId is wrapped in a one-element list, so DescribeMany always
                    // receives a list.
                    List<long> ids = panelId.HasValue ? new List<long> { panelId.Value } : panelIds;
                    return (JToken)PanelEditService.DescribeMany(uidoc, ids, spec, maxResults);
                });
        }
    }
}
