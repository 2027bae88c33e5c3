/*
 * Deletes one coordination graph by id: the id is checked before any Revit work is queued. A
 * single dispatched call then resolves the target document, runs the EnsureDmConfigured check,
 * looks up the graph element and passes it to the delete service, whose return value becomes the
 * tool's reply.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.CoordinationGraph;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>delete_coordination_graph</c> — delete one coordination graph by id.
    /// </summary>
    internal static class DeleteCoordinationGraphTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var graphId = (long?)args?["graphId"];
            // A missing or null graphId fails here, so a bad request never reaches the dispatcher.
            if (graphId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "graphId is required (from list_coordination_graphs).",
                    new JObject { ["kind"] = "MissingField", ["field"] = "graphId" });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return CoordinationGraphService.Delete(uidoc,
                    CoordinationGraphService.ResolveGraphElement(uidoc.Document, graphId.Value));
            });
        }
    }
}
