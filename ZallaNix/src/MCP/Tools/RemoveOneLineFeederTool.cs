/*
 * Handles remove_feeder. It requires a segmentId and resolves it on the Revit thread to a one-line
 * item. It rejects a missing element, a non-FamilyInstance, anything Classify does not recognize,
 * and symbols. It then deletes through OneLineEditShared.DeleteFeeders inside a write and returns
 * the ids that call reports as deleted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// op 'remove_feeder' — delete a one-line feeder given any of its segments. Only the one-line
    /// representation is removed; the model circuits stay assigned.
    /// </summary>
    internal static class RemoveOneLineFeederTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long segmentId = args?.Value<long?>("segmentId")
                             ?? throw new McpException(JsonRpcError.InvalidParams,
                                 "segmentId is required (any segment of the feeder).");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                Element element = doc.GetElement(segmentId.MakeElementId());
                if (element == null)
                    throw new McpException(McpErrorCodes.NotFound, $"segmentId {segmentId} not found.",
                        new JObject { ["kind"] = "NotFound" });
                var fi = element as FamilyInstance;
                OneLineViewShared.Item item = fi != null ? OneLineViewShared.Classify(fi) : null;
                // Classify also recognizes symbols, so the IsSymbol test narrows the input to
                // feeder segments. The message names the describe_one_line_view field that lists
                // valid segment ids.
                if (item == null || item.IsSymbol)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"segmentId {segmentId} is not a one-line feeder segment (describe_one_line_view " +
                        "feeders[].segments[].segmentId).",
                        new JObject { ["kind"] = "NotAFeederSegment" });

                return OneLineEditShared.Write(uidoc, "Remove Feeder (MCP)", () =>
                    new JObject
                    {
                        ["deletedSegmentIds"] = McpJson.Ids(OneLineEditShared.DeleteFeeders(doc, new List<FamilyInstance> { item.Fi }))
                    });
            });
        }
    }
}
