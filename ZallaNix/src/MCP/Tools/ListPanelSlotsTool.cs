/*
 * Reads a panel's slot map and returns it as JSON to an MCP caller, without writing to the model.
 * ExecuteAsync checks its arguments first, then runs the lookup through RevitDispatcher.RunAsync.
 * That lookup resolves the target document, confirms the element is a panel and reads slot data
 * with CircuitToolsShared.ReadSlots. The summary from SlotSummaryToJson is merged into the top
 * level of the result. A per-slot array is added unless includeSlots is false, and freeOnly
 * narrows that array to free slots.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// MCP tool: list a panel's slot map—which slots are free and which slots are occupied and
    /// by whom. This is the read counterpart of <see cref="MoveCircuitTool"/>.
    /// </summary>
    internal static class ListPanelSlotsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrors.InvalidParams, "request is required.");

            // A missing or null panelId throws InvalidParams before any Revit work is queued.
            long panelId = args.Value<long?>("panelId")
                           ?? throw new McpException(McpErrors.InvalidParams, "panelId is required.");
            // Defaults: the slot array is included and lists every state.
            bool includeSlots = args.Value<bool?>("includeSlots") ?? true;
            bool freeOnly = args.Value<bool?>("freeOnly") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                FamilyInstance panel = doc.GetElement(panelId.MakeElementId()) as FamilyInstance;
                // A missing element, an element that is not a FamilyInstance and a non-panel
                // instance all give the same NotFound error with kind NotAPanel.
                if (panel == null || !DistributionEquipment.IsPanel(panel))
                    throw new McpException(McpErrorCodes.NotFound,
                        $"panelId {panelId} is not a panel / distribution equipment managed by {McpServerHost.Product}.",
                        new JObject { ["kind"] = "NotAPanel" });

                CircuitToolsShared.PanelSlots ps = CircuitToolsShared.ReadSlots(panel);

                JObject result = new JObject
                {
                    ["panelId"] = panelId,
                    ["panelName"] = SafeName(panel),
                };
                // The summary fields sit beside panelId and panelName rather than under a nested
                // key.
                result.Merge(CircuitToolsShared.SlotSummaryToJson(ps));

                if (includeSlots)
                {
                    JArray slots = new JArray();
                    foreach (CircuitToolsShared.SlotInfo s in ps.Slots)
                    {
                        // freeOnly only filters this array, so the merged summary still describes
                        // the whole panel.
                        if (freeOnly && s.State != "free") continue;
                        JObject so = new JObject { ["slot"] = s.Slot, ["state"] = s.State };
                        // Only occupied entries carry circuit details, and null strings become
                        // empty strings.
                        if (s.State != "free")
                        {
                            so["circuitId"] = s.CircuitId;
                            so["circuitNumber"] = s.CircuitNumber ?? "";
                            so["poles"] = s.Poles;
                            so["isStartSlot"] = s.IsStart;
                            so["loadName"] = s.LoadName ?? "";
                        }
                        slots.Add(so);
                    }
                    result["slots"] = slots;
                }

                return result;
            });
        }

        private static JToken SafeName(FamilyInstance panel)
        {
            // Any exception while reading Name gives an empty string, so listing still succeeds.
            try { return panel.Name ?? ""; } catch { return ""; }
        }
    }
}
