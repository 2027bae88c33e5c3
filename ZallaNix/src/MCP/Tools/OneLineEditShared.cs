using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Shared scaffolding for the one-line editing tools: symbol lookup, editability checks and
    /// the guarded transaction group every edit runs in.</summary>
    internal static class OneLineEditShared
    {
        /// <summary>The open write's scope (null outside a write); <see cref="Commit"/> commits through it.</summary>
        private static McpWriteScope _guard;

        /// <summary>The one-line diagram symbol the agent passed. A missing element, an element that is not
        /// a one-line diagram item and a feeder segment are each rejected with their own kind.</summary>
        public static FamilyInstance ResolveSymbol(Document doc, long id, string field = "symbolId")
        {
            Element el = doc.GetElement(id.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"{field} {id} not found.",
                    new JObject { ["kind"] = "NotFound" });
            FamilyInstance fi = el as FamilyInstance;
            OneLineViewShared.Item item = fi == null ? null : OneLineViewShared.Classify(fi);
            if (item == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"{field} {id} is not a one-line diagram item (see describe_one_line_view for the symbols on a view).",
                    new JObject { ["kind"] = "NotAOneLineSymbol" });
            if (!item.IsSymbol)
                throw new McpException(McpErrorCodes.NotFound,
                    $"{field} {id} is a feeder segment, not an equipment/device symbol. Feeders are redrawn through their symbols (op redraw_feeders).",
                    new JObject { ["kind"] = "NotAOneLineSymbol" });
            return item.Fi;
        }

        public static FamilyInstance RequireModel(FamilyInstance symbol)
        {
            FamilyInstance model = OneLineDiagram.DeviceModelFromOneLine(symbol);
            if (model == null || !model.IsValidObject)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"Symbol {symbol.Id.GetIdValue()} is not linked to a model element (it was deleted, or the symbol was never linked). Remove it with op remove_symbol.",
                    new JObject { ["kind"] = "SymbolUnlinked" });
            return model;
        }

        /// <summary>Throw when the element is not editable, naming the reason and, when another user owns
        /// the element, the owner. A missing or invalid element passes.</summary>
        public static void RequireEditable(Element e, string role)
        {
            if (e == null || !e.IsValidObject || e.IsEditable())
                return;
            Document doc = e.Document;
            string owner = null;
            if (doc.IsWorkshared)
            {
                try
                {
                    string o;
                    if (WorksharingUtils.GetCheckoutStatus(doc, e.Id, out o) == CheckoutStatus.OwnedByOtherUser)
                        owner = o;
                }
                catch { }
            }
            string why = owner != null ? "it is checked out by " + owner
                : e.IsInGroup() ? "it is in a group"
                : "it cannot be checked out (another user owns it, or the central model has a newer version: reload latest)";
            var data = new JObject
            {
                ["kind"] = owner != null ? "OwnedByOtherUser" : "ElementNotEditable",
                ["elementId"] = e.Id.GetIdValue()
            };
            if (owner != null)
                data["owner"] = owner;
            throw new McpException(McpErrorCodes.StateConflict,
                $"The {role} ({e.Id.GetIdValue()}) is not editable: {why}. Nothing was changed.",
                data);
        }

        /// <summary>Checks that the circuit and the upstream and downstream elements each feeder segment
        /// links to are editable.</summary>
        public static void RequireFeederLinksEditable(Document doc, IEnumerable<FamilyInstance> segments)
        {
            var done = new HashSet<ElementId>();
            foreach (FamilyInstance seg in segments)
            {
                if (seg == null || !seg.IsValidObject)
                    continue;
                DMElementInfo linkInfo = ElementInfo.GetElementInfoReadOnly(seg);
                foreach (var target in new[]
                    {
                        (key: "idCircuit", role: "feeder's circuit"),
                        (key: "idPanelUpstream", role: "feeder's upstream panel"),
                        (key: "idDeviceDownstream", role: "feeder's downstream element")
                    })
                {
                    ElementId id = OneLineViewShared.IdOrNull(linkInfo, target.key);
                    if (id == null || !done.Add(id))
                        continue;
                    RequireEditable(doc.GetElement(id), target.role);
                }
            }
        }

        /// <summary>Runs an edit inside a guarded transaction group with the write caches open. Any exception
        /// rolls everything back; an unexpected one is reported as RevitApiFailed.</summary>
        public static JObject Write(UIDocument uidoc, string name, Func<JObject> work)
        {
            Document doc = uidoc.Document;
            McpWriteScope scope;
            JObject result;
            McpWriteScope previous = _guard;
            using (new GraphicDocCleanup(uidoc.Application.Application))
            {
                var guard = new McpWriteScope(uidoc.Application, 1);
                _guard = guard;
                scope = guard;
                using (guard)
                using (new DMUtil.WorkeshareCaches())
                using (new OneLineDiagram.Caches())
                using (McpConnectionCache.Scope connections = McpConnectionCache.Use(doc))
                using (new DistributionEquipment.Caches(true))
                using (new ElementInfo.FamilyInfoCache())
                using (var group = new TransactionGroup(doc, name))
                {
                    group.Start();
                    try
                    {
                        try
                        {
                            result = work();
                            group.Assimilate();
                        }
                        catch (McpException)
                        {
                            connections.Discard();
                            try { group.RollBack(); } catch { }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            connections.Discard();
                            try { group.RollBack(); } catch { }
                            IEnumerable<string> at = (ex.StackTrace ?? "").Split('\n')
                                .Select(l => l.Trim())
                                .Where(l => l.StartsWith("at DorleRa"))
                                .Take(4);
                            throw new McpException(McpErrorCodes.ServerError,
                                name + " failed; nothing was changed (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed", ["at"] = new JArray(at.Cast<object>().ToArray()) });
                        }
                    }
                    finally
                    {
                        _guard = previous;
                    }
                }
            }
            scope.AttachWarnings(result);
            return result;
        }

        /// <summary>Commits an edit's transaction through the open write's scope. Outside a write it is a
        /// plain Commit.</summary>
        public static void Commit(Transaction t)
        {
            if (_guard != null)
                _guard.Commit(t, t.GetName());
            else
                t.Commit();
        }

        /// <summary>The feeder segments attached to a symbol at either end, read from the symbol's own
        /// links, limited to the symbol's view.</summary>
        public static List<FamilyInstance> AttachedFeederSegments(FamilyInstance symbol)
        {
            Document doc = symbol.Document;
            DMElementInfo info = ElementInfo.GetElementInfoReadOnly(symbol);
            var segments = new Dictionary<ElementId, FamilyInstance>();
            foreach (ElementId id in OneLineViewShared.IdList(info, "Link_FeederUpstream")
                .Concat(OneLineViewShared.IdList(info, "Link_FeederDownstream")))
            {
                FamilyInstance seg = doc.GetElement(id) as FamilyInstance;
                if (seg == null || !seg.IsValidObject)
                    continue;
                foreach (FamilyInstance s in OneLineDiagram.FeederFromFeederSegment(seg))
                    if (s != null && s.IsValidObject && s.OwnerViewId == symbol.OwnerViewId)
                        segments[s.Id] = s;
            }
            return segments.Values.ToList();
        }

        /// <summary>Deletes each feeder's whole run of segments, one transaction per run, after removing its
        /// links. Returns the ids of the deleted segments.</summary>
        public static List<long> DeleteFeeders(Document doc, List<FamilyInstance> segments)
        {
            var deleted = new List<long>();
            var symbols = new HashSet<ElementId>();
            foreach (FamilyInstance seg in segments)
            {
                if (!seg.IsValidObject || symbols.Contains(seg.Id))
                    continue;
                // Read the whole run before erasing any of it.
                List<FamilyInstance> run = OneLineDiagram.FeederFromFeederSegment(seg).Where(s => s != null && s.IsValidObject).ToList();
                OneLineDiagram.RemoveFeederLinks(seg);
                using (var t = new Transaction(doc, "Delete feeder segments"))
                {
                    t.Start();
                    foreach (FamilyInstance s in run)
                    {
                        if (!s.IsValidObject || !symbols.Add(s.Id))
                            continue;
                        deleted.Add(s.Id.GetIdValue());
                        doc.Delete(s.Id);
                    }
                    Commit(t);
                }
            }
            return deleted;
        }

        /// <summary>The sorted ids of the feeder segments attached to a symbol, the ids most edit results
        /// report.</summary>
        public static JArray FeederSegmentIds(FamilyInstance symbol)
            => McpJson.Ids(AttachedFeederSegments(symbol).Select(s => s.Id.GetIdValue()).OrderBy(v => v));
    }

    /// <summary>remove_symbol: erase a one-line symbol from its view and remove the model element's link
    /// to it; the model element itself is kept. Feeder segments attached to the symbol are deleted first;
    /// keepFeeders instead clears just the segments' links to this symbol.</summary>
    internal static class RemoveOneLineSymbolTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long symbolId = args?.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required.", null);
            bool keepFeeders = args.Value<bool?>("keepFeeders") ?? false;
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                FamilyInstance symbol = OneLineEditShared.ResolveSymbol(doc, symbolId);
                OneLineEditShared.RequireEditable(OneLineDiagram.DeviceModelFromOneLine(symbol), "model element the symbol is linked to");
                if (!keepFeeders)
                    OneLineEditShared.RequireFeederLinksEditable(doc, OneLineEditShared.AttachedFeederSegments(symbol));
                return OneLineEditShared.Write(uidoc, "Remove from One-Line (MCP)", () =>
                {
                    // Capture everything from the store before it is destroyed.
                    FamilyInstance model = OneLineDiagram.DeviceModelFromOneLine(symbol);
                    List<FamilyInstance> segments = OneLineEditShared.AttachedFeederSegments(symbol);
                    List<long> feedersDeleted = new List<long>();
                    var detached = new List<long>();
                    if (keepFeeders)
                    {
                        using (var t = new Transaction(doc, "Detach feeders"))
                        {
                            t.Start();
                            // Clear only the references to this symbol; both ends of every segment.
                            foreach (FamilyInstance seg in segments)
                            {
                                DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(seg);
                                bool changed = false;
                                if (OneLineViewShared.IdOrNull(info, "Link_Upstream") == symbol.Id)
                                {
                                    info.RemoveId("Link_Upstream");
                                    changed = true;
                                }
                                if (OneLineViewShared.IdOrNull(info, "Link_Downstream") == symbol.Id)
                                {
                                    info.RemoveId("Link_Downstream");
                                    changed = true;
                                }
                                if (changed)
                                {
                                    info.SaveDuringTransaction();
                                    detached.Add(seg.Id.GetIdValue());
                                }
                            }
                            OneLineEditShared.Commit(t);
                        }
                    }
                    else
                    {
                        feedersDeleted = OneLineEditShared.DeleteFeeders(doc, segments);
                    }
                    // The symbol's tags are read before the symbol is erased.
                    JArray tagIds = OneLineViewShared.TagIds(symbol);
                    using (var t = new Transaction(doc, "Delete symbol"))
                    {
                        t.Start();
                        if (model != null && model.IsValidObject)
                        {
                            DMElementInfo modelInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(model);
                            modelInfo.RemoveIdList("OL_Device", symbol.Id);
                            modelInfo.SaveDuringTransaction();
                        }
                        doc.Delete(symbol.Id);
                        OneLineEditShared.Commit(t);
                    }
                    JObject result = new JObject
                    {
                        ["removedSymbolId"] = symbolId,
                        ["modelElementId"] = model == null ? (JToken)JValue.CreateNull() : model.Id.GetIdValue(),
                        ["modelElementKept"] = model != null,
                        ["deletedLabelIds"] = tagIds,
                        ["deletedFeederSegmentIds"] = McpJson.Ids(feedersDeleted)
                    };
                    if (keepFeeders)
                        result["detachedFeederSegmentIds"] = McpJson.Ids(detached);
                    return result;
                });
            });
        }
    }

    /// <summary>redraw_one_line_feeders: re-routes a symbol's feeders from a clean drawing. The attached
    /// segments are deleted first, then the model element's circuits and feeders on the view are erased
    /// and inserted again: custom segment graphics, moved labels and manual routing are not preserved.</summary>
    internal static class RedrawOneLineFeedersTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long symbolId = args?.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required.", null);
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                FamilyInstance symbol = OneLineEditShared.ResolveSymbol(doc, symbolId);
                FamilyInstance model = OneLineEditShared.RequireModel(symbol);
                return OneLineEditShared.Write(uidoc, "Redraw Feeders (MCP)", () =>
                {
                    List<long> deletedSegments = Redraw(doc, symbol, model);
                    return new JObject
                    {
                        ["symbolId"] = symbolId,
                        ["modelElementId"] = model.Id.GetIdValue(),
                        ["erasedSegmentIds"] = McpJson.Ids(deletedSegments),
                        ["feederSegmentIds"] = OneLineEditShared.FeederSegmentIds(symbol),
                        ["note"] = "Feeders were re-routed with default graphics and labels; custom segment graphics, moved labels and manual routing on these feeders are not kept."
                    };
                });
            });
        }

        /// <summary>The redraw core: deletes the symbol's feeder segments, then erases and inserts the model
        /// element's circuits and feeders on the symbol's view. Returns the deleted segment ids.</summary>
        internal static List<long> Redraw(Document doc, FamilyInstance symbol, FamilyInstance model)
        {
            View view = doc.GetElement(symbol.OwnerViewId) as View;
            List<long> deleted = OneLineEditShared.DeleteFeeders(doc, OneLineEditShared.AttachedFeederSegments(symbol));
            OneLineDiagram.EraseCircuitsAndFeeders(model, view);
            OneLineDiagram.InsertCircuitsAndFeeders(model, symbol, view);
            return deleted;
        }
    }

    /// <summary>move_one_line_equipment: moves an equipment symbol with its feeders. Exactly one of offset
    /// (a translation) or location (the new insertion point) is given; the move is kept in the XY plane.</summary>
    internal static class MoveOneLineEquipmentTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long symbolId = args?.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required.", null);
            bool hasOffset = args["offset"] is JObject;
            bool hasLocation = args["location"] is JObject;
            if (hasOffset == hasLocation)
                throw new McpException(McpErrorCodes.InvalidParams, "Provide exactly one of offset {x,y} (a translation) or location {x,y} (the new insertion point), in the document's length unit.", null);
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                FamilyInstance symbol = OneLineEditShared.ResolveSymbol(doc, symbolId);
                XYZ before = DMUtil.InsertionPoint(symbol);
                XYZ offset = hasOffset
                    ? ArgParse.ReadPoint(args["offset"], "offset", true, 0, true)
                    : ArgParse.ReadPoint(args["location"], "location", true, 0, true) - before;
                offset = new XYZ(offset.X, offset.Y, 0);
                return OneLineEditShared.Write(uidoc, "Equipment Move (MCP)", () =>
                {
                    View view = (View)doc.GetElement(symbol.OwnerViewId);
                    OneLineDiagram.MoveEquipment(symbol, offset, view);
                    return new JObject
                    {
                        ["symbolId"] = symbolId,
                        ["offset"] = McpGeom.Point2D(offset),
                        ["before"] = McpGeom.Point2D(before),
                        ["after"] = McpGeom.Point2D(DMUtil.InsertionPoint(symbol)),
                        ["feederSegmentIds"] = OneLineEditShared.FeederSegmentIds(symbol)
                    };
                });
            });
        }
    }
}
