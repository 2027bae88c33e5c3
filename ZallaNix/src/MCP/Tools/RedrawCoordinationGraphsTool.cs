/*
 * Redraws existing coordination graphs for one scope. The four selectors are counted on the
 * calling side, and exactly one must be set. A single dispatched call then resolves the document,
 * turns whichever id was given into its element, and passes all four scope values to
 * CoordinationGraphService.Redraw. The selectors that were not given reach Redraw as null or
 * false.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.CoordinationGraph;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>redraw_coordination_graphs</c> — regenerate existing coordination graphs
    /// from live data. Scope is exactly one of <c>graphId</c>, <c>panelId</c>,
    /// <c>instanceId</c>, or <c>all</c>.
    /// </summary>
    internal static class RedrawCoordinationGraphsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var graphId = (long?)args?["graphId"];
            var panelId = (long?)args?["panelId"];
            var instanceId = (long?)args?["instanceId"];
            var all = (bool?)args?["all"] ?? false;
            // Each selector adds one to the count, and all:false counts as not given, so graphId
            // together with all:false passes with a count of 1.
            int given = (graphId.HasValue ? 1 : 0) + (panelId.HasValue ? 1 : 0)
                      + (instanceId.HasValue ? 1 : 0) + (all ? 1 : 0);
            if (given != 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide exactly one of graphId (that graph), panelId / instanceId (every " +
                    "graph that panel or device is on), or all:true.",
                    new JObject { ["kind"] = given == 0 ? "MissingField" : "ConflictingSelectors" });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;

                Element graphElement = graphId.HasValue
                    ? CoordinationGraphService.ResolveGraphElement(doc, graphId.Value) : null;
                // The argument name is passed along with the id, so the lookup knows which field
                // the value came from.
                FamilyInstance panel = panelId.HasValue
                    ? CoordinationGraphToolsShared.ResolveInstance(doc, panelId.Value, "panelId") : null;
                FamilyInstance device = instanceId.HasValue
                    ? CoordinationGraphToolsShared.ResolveInstance(doc, instanceId.Value, "instanceId") : null;
                return CoordinationGraphService.Redraw(uidoc, graphElement, panel, device, all);
            });
        }
    }
}
