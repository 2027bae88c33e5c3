/*
 * Swaps the graphic of one equipment symbol on a one-line diagram. Arguments are read before
 * dispatch. On the Revit side the symbol and its linked model element are resolved and checked
 * first. The rest runs in one guarded write: the graphic is resolved, the family is swapped, the
 * choice is recorded, the model data is copied to the symbol, and the feeders are optionally
 * redrawn. Any exception inside that write rolls the whole group back.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>modify_one_line_graphic: switches an equipment symbol's graphic in place, records the
    /// chosen graphic on the symbol and transfers the model element's data to it. Feeders are redrawn only
    /// when redrawFeeders is set.</summary>
    internal static class SwapOneLineGraphicTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args also throws here, so the later args reads never see null.
            long symbolId = args?.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required.", null);
            string graphic = args.Value<string>("graphic");
            string graphicType = args.Value<string>("graphicType");
            bool redrawFeeders = args.Value<bool?>("redrawFeeders") ?? false;
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                FamilyInstance symbol = OneLineEditShared.ResolveSymbol(doc, symbolId);
                FamilyInstance model = OneLineEditShared.RequireModel(symbol);
                bool isPanel = DistributionEquipment.IsPanel(model);
                // Family and type are captured before the write so the result can set them against
                // the values after the swap.
                string beforeFamily = OneLineViewShared.FamilyName(symbol);
                string beforeType = OneLineViewShared.TypeName(symbol);
                return OneLineEditShared.Write(uidoc, "Modify Graphic (MCP)", () =>
                {
                    var (file, dwgType, groupId, resolved) =
                        ZallaNix.MCP.OneLineGeneration.OneLineGenerationService.ResolveGraphic(uidoc, model, isPanel, graphic, graphicType);
                    // The returned flag picks which note the result carries.
                    bool changed = OneLineDiagram.UpdateGraphicFamily(symbol, file, dwgType);
                    using (var t = new Transaction(doc, "Record graphic"))
                    {
                        t.Start();
                        DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(symbol);
                        info.SetInt("Graphic_GroupId", groupId);
                        info.SetString("Graphic_File", file);
                        info.SaveDuringTransaction();
                        OneLineDiagram.TransferData(model, symbol, true);
                        OneLineEditShared.Commit(t);
                    }
                    // This runs after the record commits, so feeders are re-inserted against the
                    // new graphic; the erased segment ids it returns are dropped here.
                    if (redrawFeeders)
                        RedrawOneLineFeedersTool.Redraw(doc, symbol, model);
                    var result = new JObject
                    {
                        ["symbolId"] = symbolId,
                        ["changed"] = changed,
                        ["graphic"] = resolved,
                        ["file"] = file,
                        ["type"] = string.IsNullOrEmpty(dwgType) ? "Default" : dwgType,
                        ["before"] = new JObject { ["family"] = beforeFamily, ["type"] = beforeType },
                        ["after"] = new JObject { ["family"] = OneLineViewShared.FamilyName(symbol), ["type"] = OneLineViewShared.TypeName(symbol) },
                        ["redrewFeeders"] = redrawFeeders
                    };
                    // The note branches are exclusive: an unchanged symbol reports a refresh even
                    // when feeders were redrawn.
                    if (!changed)
                        result["note"] = "The symbol already used this graphic and type; its data was refreshed and its labels left as they were.";
                    else if (!redrawFeeders)
                        result["note"] = "Labels were replaced from the graphic. Feeders were not redrawn: if the new graphic's connection points differ, call op redraw_feeders.";
                    return result;
                });
            });
        }

    }
}
