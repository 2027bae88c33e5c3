/*
 * Refreshes the one-line symbols for either a panel or a single device. The element is resolved
 * through OneLineToolsShared, and inside OneLineEditShared.Write one of two OneLineDiagram update
 * routines runs. The result reports the symbol ids still listed under "OL_Device" that exist in
 * the document.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Recomputes the symbols generated from an element's one-line parameters. Panel: when
    /// includeDownstream (default true), the panel and its connected devices and downstream panels
    /// (UpdatePanelAndConnectedDeviceData); otherwise, or for a single device, just that element's
    /// symbol (TransferDataFromEquipment).
    /// </summary>
    internal static class RefreshOneLineTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var panelId = args?.Value<long?>("panelId");
            var instanceId = args?.Value<long?>("instanceId");
            // Exactly one id is allowed. Giving both, or giving neither, is rejected before
            // dispatch.
            if (panelId.HasValue == instanceId.HasValue)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "Provide exactly one of panelId or instanceId.");
            }
            // This defaults to true when absent and has no effect on the instanceId path.
            var downstream = args.Value<bool?>("includeDownstream") ?? true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(target);
                var doc = target.Document;
                var model = panelId.HasValue
                    ? OneLineToolsShared.ResolvePanel(doc, panelId.Value)
                    : OneLineToolsShared.ResolveDevice(doc, instanceId.Value);

                return OneLineEditShared.Write(target, "Update One-Line (MCP)", () =>
                {
                    // The count stays 1 unless a panel is refreshed with downstream, in which case
                    // it is the number of panels OrderPanels yields, counted before the update
                    // runs.
                    var panelsRefreshed = 1;
                    if (panelId.HasValue && downstream)
                    {
                        panelsRefreshed = DistributionEquipmentShared.OrderPanels(model).Count();
                        OneLineDiagram.UpdatePanelAndConnectedDeviceData(model);
                    }
                    else
                    {
                        OneLineDiagram.TransferDataFromEquipment(model);
                    }
                    // the symbols generated from this element's parameters
                    var symbolIds = OneLineViewShared.IdList(ElementInfo.GetElementInfoReadOnly(model), "OL_Device")
                        .Where(id => doc.GetElement(id) != null).Select(id => id.GetIdValue());
                    var result = new JObject
                    {
                        [panelId.HasValue ? "panelId" : "instanceId"] = model.Id.GetIdValue(),
                        ["symbolIds"] = McpJson.Ids(symbolIds),
                    };
                    // includeDownstream and panelsRefreshed are reported only for panels, because
                    // a device refresh ignores them.
                    if (panelId.HasValue)
                    {
                        result["includeDownstream"] = downstream;
                        result["panelsRefreshed"] = panelsRefreshed;
                    }
                    return result;
                });
            });
        }
    }
}
