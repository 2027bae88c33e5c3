using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Mep;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.UI;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// <c>list_panel_slots</c> — the panel's slot-position map, read off the panel's
/// slots (no transactions, nothing edited).
/// <para/>
/// Each slot carries a <c>state</c>; slots that are not <c>free</c> also carry the
/// circuit id, <c>circuitNumber</c>, <c>poles</c>, whether it is the start slot and
/// the load name. <c>includeSlots</c> (default true) adds the per-slot list and
/// <c>freeOnly</c> limits it to free slots. <c>panelId</c> stays in the response for
/// cross-checking before you move.
/// </summary>
internal static class ListPanelSlotsTool
{
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "request is required.");
        }
        long? panelId = args.Value<long?>("panelId");
        if (panelId == null)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "panelId is required.");
        }
        bool includeSlots = args.Value<bool?>("includeSlots") ?? true;
        bool freeOnly = args.Value<bool?>("freeOnly") ?? false;

        return RevitDispatcher.RunAsync(uiapp =>
        {
            var uidoc = DocumentTarget.Resolve(uiapp, args);
            Document doc = uidoc.Document;

            // Both the element class and panel status are checked, so other equipment instances
            // are rejected.
            if (!(doc.GetElement(panelId.Value.MakeElementId()) is FamilyInstance panel) || !DistributionEquipment.IsPanel(panel))
            {
                throw new McpException(-32002, $"panelId {panelId.Value} is not a panel / distribution equipment managed by {McpServerHost.Product}.",
                    new JObject { ["kind"] = "NotAPanel" });
            }

            var panelSlots = CircuitToolsShared.ReadSlots(panel);

            var result = new JObject
            {
                ["panelId"] = panelId.Value,
                ["panelName"] = SafeName(panel)
            };
            // Merge adds the summary fields beside panelId and panelName in the same object.
            result.Merge(CircuitToolsShared.SlotSummaryToJson(panelSlots));

            if (includeSlots)
            {
                var slotsArr = new JArray();
                foreach (var s in panelSlots.Slots)
                {
                    // freeOnly only matters when includeSlots is true; the summary always counts
                    // every slot.
                    if (freeOnly && s.State != "free")
                    {
                        continue;
                    }
                    var so = new JObject { ["slot"] = s.Slot, ["state"] = s.State };
                    // Free slots carry only slot and state; all other states add the occupant's
                    // details, with null names written as empty strings.
                    if (s.State != "free")
                    {
                        so["circuitId"] = s.CircuitId;
                        so["circuitNumber"] = s.CircuitNumber ?? "";
                        so["poles"] = s.Poles;
                        so["isStartSlot"] = s.IsStart;
                        so["loadName"] = s.LoadName ?? "";
                    }
                    slotsArr.Add(so);
                }
                result["slots"] = slotsArr;
            }
            return (JToken)result;
        });
    }

    /// <summary>
    /// Reading Name can throw, so the listing still succeeds and returns an empty name.
    /// </summary>
    private static JToken SafeName(FamilyInstance panel)
    {
        try
        {
            return panel.Name ?? "";
        }
        catch
        {
            return "";
        }
    }
}
