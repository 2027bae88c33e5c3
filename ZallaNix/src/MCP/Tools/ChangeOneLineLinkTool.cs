/*
 * Handles the change_link request. Arguments are checked before any document access. On the Revit
 * thread, through RevitDispatcher, the code resolves the symbol, the new model element and the
 * element the symbol links to now. Before any write it rejects the call if the link would not
 * change, if the new element already has a symbol on this view, or if an element the edit touches
 * is not editable. Relink then makes every link-data change inside one transaction and redraws
 * segment graphics only after the commit. It returns a JSON summary with notes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// op 'change_link' — point a one-line symbol at a different model element. The old element's link
    /// data is cleared and the new one's written; the symbol's upstream feeder segments are re-pointed at
    /// the new element's feeder circuits and their graphics redrawn, its downstream segments are detached,
    /// and, for a panel, the panel's feeder segments on this view are attached to the symbol.
    /// </summary>
    internal static class ChangeOneLineLinkTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The null-conditional makes a null args fail here with InvalidParams, so the later
            // args.Value calls never see null.
            long symbolId = args?.Value<long?>("symbolId")
                            ?? throw new McpException(JsonRpcError.InvalidParams, "symbolId is required.");
            long? panelId = args.Value<long?>("panelId");
            long? instanceId = args.Value<long?>("instanceId");
            // Equal HasValue flags mean both ids were given or neither was, and either case is
            // rejected. For example, panelId 5 with no instanceId gives true == false, which
            // passes.
            if ((panelId.HasValue) == (instanceId.HasValue))
                throw new McpException(JsonRpcError.InvalidParams,
                    "Provide exactly one of panelId or instanceId (the element the symbol should represent).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                FamilyInstance symbol = OneLineEditShared.ResolveSymbol(doc, symbolId, "symbolId");
                // A panelId selects the panel resolver; otherwise the instanceId goes to the
                // device resolver.
                FamilyInstance modelNew = panelId.HasValue
                    ? OneLineToolsShared.ResolvePanel(doc, panelId.Value)
                    : OneLineToolsShared.ResolveDevice(doc, instanceId.Value);
                // modelOld is null when the symbol is not linked yet. The later null checks and
                // the null oldModelElementId in the result handle that case.
                FamilyInstance modelOld = OneLineDiagram.DeviceModelFromOneLine(symbol);
                if (modelOld != null && modelOld.Id == modelNew.Id)
                    throw new McpException(JsonRpcError.InvalidParams,
                        $"Symbol {symbolId} is already linked to {modelNew.Id.GetIdValue()}.",
                        new JObject { ["kind"] = "AlreadyLinked" });
                // An element appears once per view.
                FamilyInstance existingOnView = OneLineDiagram.DeviceFromModel(modelNew, symbol.OwnerViewId);
                // The error carries existingSymbolId so the caller can remove that symbol first.
                if (existingOnView != null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{OneLineViewShared.ModelName(modelNew)}' is already on this view as symbol " +
                        $"{existingOnView.Id.GetIdValue()}; an element appears once per view. Remove that symbol " +
                        "first (op remove_symbol).",
                        new JObject { ["kind"] = "AlreadyInserted", ["existingSymbolId"] = existingOnView.Id.GetIdValue() });
                // Both editability checks run before Write, so a locked element stops the request
                // before anything changes.
                OneLineEditShared.RequireEditable(modelNew, "new element");
                OneLineEditShared.RequireEditable(modelOld, "element the symbol is linked to now");
                // Upstream feeder segments the symbol carries; they are re-pointed at the new element.
                List<FamilyInstance> upstreamFeeders = OneLineViewShared.IdList(
                        ElementInfo.GetElementInfoReadOnly(symbol), "Link_FeederUpstream")
                    .Select(id => doc.GetElement(id) as FamilyInstance).Where(s => s != null).ToList();
                OneLineEditShared.RequireFeederLinksEditable(doc, upstreamFeeders);
                // Re-pointing them links the new element's feeder circuits, which must be editable too.
                if (upstreamFeeders.Count > 0)
                {
                    // Up to two circuits come back, and either may be null. Relink later uses
                    // circuitA for connection number 1 and circuitB for connection number 2.
                    OneLineDiagram.FindUpstreamCircuits(modelNew, out ElectricalSystem circuitA, out ElectricalSystem circuitB);
                    foreach (ElectricalSystem circuit in new[] { circuitA, circuitB })
                    {
                        if (circuit == null) continue;
                        OneLineEditShared.RequireEditable(circuit, "new element's feeder circuit");
                        OneLineEditShared.RequireEditable(circuit.BaseEquipment, "new element's upstream panel");
                    }
                }
                // Relink does the edits, and its JObject becomes the result of the request.
                return OneLineEditShared.Write(uidoc, "Change Link (MCP)", () => Relink(doc, symbol, modelOld, modelNew));
            });
        }

        /// <summary>
        /// Does all link-data edits inside its own transaction and assumes the checks in
        /// ExecuteAsync have passed. It returns the summary sent back to the caller.
        /// </summary>
        private static JObject Relink(Document doc, FamilyInstance symbol, FamilyInstance modelOld,
            FamilyInstance modelNew)
        {
            ElementId ownerView = symbol.OwnerViewId;
            // Same lookup as in ExecuteAsync. Here it picks the circuit each upstream segment is
            // re-pointed at.
            OneLineDiagram.FindUpstreamCircuits(modelNew, out ElectricalSystem circuitA, out ElectricalSystem circuitB);

            var upstreamFeeders = new JArray();
            var detachedDownstream = new JArray();
            var attachedIds = new JArray();
            // Segments re-pointed at the new element; their graphics are redrawn after the transaction.
            var changedFeeders = new List<(FamilyInstance Segment, FamilyInstance OldUpstream)>();
            using (Transaction transaction = new Transaction(doc, "Change Link"))
            {
                transaction.Start();
                DMElementInfo symbolInfo = ElementInfo.GetOneLineInstanceDeviceInfo(symbol);
                // If the old element is null or no longer valid, there is no back-link to clear.
                if (modelOld != null && modelOld.IsValidObject)
                {
                    DMElementInfo oldInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(modelOld);
                    // Drops the symbol from the old element's OL_Device list so that element no
                    // longer points back at it.
                    oldInfo.RemoveIdList("OL_Device", symbol.Id);
                    oldInfo.SaveDuringTransaction();
                }
                // The link is kept on both sides: the symbol's idOneLineDevice here, and the new
                // element's OL_Device list just below.
                symbolInfo.SetId("idOneLineDevice", modelNew.Id);
                symbolInfo.SetBool("bOneLineDevice", true);
                DMElementInfo newInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(modelNew);
                newInfo.SetIdList("OL_Device", symbol.Id);
                // Collects the upstream panel, upstream symbol and circuit infos that the linking
                // calls modify by ref. They are saved together near the end of the transaction.
                var changedInfos = new List<DMElementInfo>();

                // Re-point the feeders the symbol currently carries upstream at the new element's circuits,
                // chosen by each segment's connection number.
                foreach (ElementId feederId in symbolInfo.GetIdList("Link_FeederUpstream"))
                {
                    // Ids whose element is gone or is not a FamilyInstance are skipped.
                    if (!(doc.GetElement(feederId) is FamilyInstance segment))
                        continue;

                    DMElementInfo segInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(segment);

                    // Clear this segment's link data off its old circuit and both its endpoints.
                    foreach ((string circuitField, string upstreamDataField) in new[]
                        { ("idCircuit", "OL_Feeder"),
                          ("idPanelUpstream", "OL_Circuit"),
                          ("idDeviceDownstream", "OL_Feeder") })
                    {
                        // Each pair names a segment field and the list on the linked element that
                        // holds this segment's id. idCircuit maps to the circuit's OL_Feeder,
                        // idPanelUpstream to the panel's OL_Circuit, and idDeviceDownstream to the
                        // device's OL_Feeder.
                        var oldLinked = doc.GetElement(segInfo.GetId(circuitField));
                        // The element type decides which info accessor is used. A missing element,
                        // or one that is neither a circuit nor a FamilyInstance, gives null and is
                        // skipped.
                        DMElementInfo oldInfoDm = oldLinked is ElectricalSystem oldSystem
                            ? ElementInfo.GetCircuitInfo(oldSystem)
                            : (oldLinked is FamilyInstance oldFi
                                ? ElementInfo.GetPanelOrFamilyInstanceInfo(oldFi) : null);
                        if (oldInfoDm == null)
                            continue;
                        oldInfoDm.RemoveIdList(upstreamDataField, segment.Id);
                        oldInfoDm.SaveDuringTransaction();
                    }

                    // Any value other than 2, unset included, counts as 1. For example,
                    // iConnectionNumber 3 becomes 1 and uses circuitA.
                    int connectionNumber = segInfo.GetInt("iConnectionNumber") == 2 ? 2 : 1;
                    ElectricalSystem system = connectionNumber == 1 ? circuitA : circuitB;
                    // With no circuit for this connection, upstream is null. symbolUp, panelUpInfo
                    // and circuitInfo are then null too and are passed to LinkCircuitUpstream as
                    // null.
                    FamilyInstance upstream = system?.BaseEquipment;
                    // symbolUp is the upstream panel's symbol on this symbol's view, or null if
                    // that panel is not drawn here.
                    FamilyInstance symbolUp = upstream == null ? null : OneLineDiagram.DeviceFromModel(upstream, ownerView);
                    DMElementInfo panelUpInfo = upstream == null ? null
                        : ElementInfo.GetPanelOrFamilyInstanceInfo(upstream);
                    DMElementInfo symbolUpInfo = symbolUp == null ? null
                        : ElementInfo.GetOneLineInstanceDeviceInfo(symbolUp);
                    DMElementInfo circuitInfo = system == null ? null : ElementInfo.GetCircuitInfo(system);

                    OneLineDiagram.LinkCircuitUpstream(upstream, segment, system,
                        ref segInfo, ref panelUpInfo, ref circuitInfo);
                    // Points the segment's downstream end at the new element and adds the segment
                    // to the new element's OL_Feeder list.
                    segInfo.SetId("idDeviceDownstream", modelNew.Id);
                    newInfo.SetIdList("OL_Feeder", segment.Id);

                    // Reads the segment's Link_Upstream after LinkCircuitUpstream has run.
                    // FixUpstreamFeederLink gets it together with the new upstream symbol, and the
                    // status below compares the two.
                    var oldUpstream = doc.GetElement(segInfo.GetId("Link_Upstream")) as FamilyInstance;
                    OneLineDiagram.FixUpstreamFeederLink(oldUpstream, symbolUp,
                        ref symbolUpInfo, ref segInfo, segment.Id);
                    segInfo.SaveDuringTransaction();

                    // Only non-null infos are queued. An info shared by several segments is added,
                    // and later saved, once per segment.
                    foreach (DMElementInfo changed in new[] { panelUpInfo, symbolUpInfo, circuitInfo })
                        if (changed != null) changedInfos.Add(changed);
                    // Stores the segment with the upstream panel of its chosen circuit (null if
                    // none) for the redraw after commit.
                    changedFeeders.Add((segment, upstream));
                    // There is one JSON entry per connection number. Later segments with the same
                    // number join the first entry's segmentIds and keep the status set from the
                    // first segment. For example, two number-1 segments share one entry.
                    var feederEntry = upstreamFeeders.Children<JObject>()
                        .FirstOrDefault(o => (int)o["connectionNumber"] == connectionNumber);
                    if (feederEntry == null)
                    {
                        // Status order: no circuit gives NoFeeder; a circuit whose panel has no
                        // symbol on this view gives UpstreamNotOnView; a previous upstream symbol
                        // different from the new one gives UpstreamChanged. Otherwise the status
                        // is Relinked, which includes a segment with no previous upstream.
                        feederEntry = new JObject
                        {
                            ["connectionNumber"] = connectionNumber,
                            ["circuitId"] = system == null ? (JToken)JValue.CreateNull() : system.Id.GetIdValue(),
                            ["status"] = system == null ? "NoFeeder"
                                : symbolUp == null ? "UpstreamNotOnView"
                                : oldUpstream != null && oldUpstream.Id != symbolUp.Id ? "UpstreamChanged" : "Relinked",
                            ["segmentIds"] = new JArray()
                        };
                        upstreamFeeders.Add(feederEntry);
                    }
                    ((JArray)feederEntry["segmentIds"]).Add(segment.Id.GetIdValue());
                }

                // Detach the segments fed from the symbol; their circuits stay with the old element.
                foreach (ElementId segId in symbolInfo.GetIdList("Link_FeederDownstream"))
                {
                    if (!(doc.GetElement(segId) is FamilyInstance seg))
                        continue;
                    var segDetach = ElementInfo.GetOneLineInstanceElectricalSystemInfo(seg);
                    // Only the upstream link is removed. The segment keeps its idCircuit, which is
                    // reported in the result.
                    segDetach.RemoveId("Link_Upstream");
                    segDetach.SaveDuringTransaction();
                    detachedDownstream.Add(new JObject
                    {
                        ["segmentId"] = seg.Id.GetIdValue(),
                        ["circuitId"] = OneLineViewShared.IdValue(OneLineViewShared.IdOrNull(segDetach, "idCircuit"))
                    });
                }
                // Clears the list after the loop. The symbol then has no downstream segments until
                // the panel branch below adds back the ones it finds.
                symbolInfo.ClearIdList("Link_FeederDownstream");

                // A panel symbol also holds the feeders downstream of it; attach the ones on this view.
                if (DistributionEquipment.IsPanel(modelNew) && modelNew.MEPModel != null)
                {
                    foreach (ElectricalSystem system in modelNew.MEPModel.GetAssignedElectricalSystems())
                    {
                        var systemInfo = ElementInfo.GetCircuitInfo(system);
                        foreach (ElementId feederId in systemInfo.GetIdList("OL_Feeder"))
                        {
                            var seg = doc.GetElement(feederId) as FamilyInstance;
                            // Segments on other views are skipped because the symbol belongs to
                            // one view only.
                            if (seg == null || seg.OwnerViewId != ownerView)
                                continue;
                            var segInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(seg);
                            segInfo.SetId("Link_Upstream", symbol.Id);
                            segInfo.SaveDuringTransaction();
                            symbolInfo.SetIdList("Link_FeederDownstream", seg.Id);
                            OneLineDiagram.TransferData(system, seg, false);
                            attachedIds.Add(seg.Id.GetIdValue());
                        }
                    }
                }

                // Deferred saves of the infos changed while re-pointing upstream segments,
                // followed by the symbol and the new element.
                foreach (DMElementInfo changed in changedInfos) changed.SaveDuringTransaction();
                symbolInfo.SaveDuringTransaction();
                newInfo.SaveDuringTransaction();

                // Push the new element's data onto the symbol.
                OneLineDiagram.TransferData(modelNew, symbol, true);

                // Finishes the transaction; the redraw below works on the committed data.
                OneLineEditShared.Commit(transaction);
            }

            // Graphics of the re-pointed segments: wire type + OCP/feeder-id labels. Needs the committed
            // link data, hence after the transaction.
            foreach ((FamilyInstance segment, FamilyInstance oldUpstream) in changedFeeders)
            {
                // A foreach iteration variable cannot be passed by ref, so the segment is copied
                // to a local first.
                FamilyInstance s = segment;
                // Segments that are no longer valid after the commit are skipped.
                if (!s.IsValidObject) continue;
                OneLineDiagram.UpdateOCPFeederGraphic(ref s, oldUpstream, modelNew, true);
                OneLineDiagram.UpdateFeederIdFeederGraphic(ref s, true);
            }

            // oldModelElementId is written as an explicit JSON null when the symbol had no link
            // before.
            var result = new JObject
            {
                ["symbolId"] = symbol.Id.GetIdValue(),
                ["oldModelElementId"] = modelOld == null ? (JToken)JValue.CreateNull() : modelOld.Id.GetIdValue(),
                ["modelElementId"] = modelNew.Id.GetIdValue(),
                ["modelName"] = OneLineViewShared.ModelName(modelNew),
                ["upstreamFeeders"] = upstreamFeeders,
                ["detachedDownstreamFeeders"] = detachedDownstream,
                ["attachedFeederSegmentIds"] = attachedIds
            };
            var notes = new List<string>();
            // Added only when segments were detached; they keep their drawing and circuit but have
            // no upstream symbol.
            if (detachedDownstream.Count > 0)
                notes.Add("detachedDownstreamFeeders are still drawn but no longer connected: their circuits are " +
                          "fed from the old element. Delete them with op remove_feeder, or leave them if the old " +
                          "element's feeders belong elsewhere.");
            // Any entry whose status is not Relinked triggers the redraw hint.
            if (upstreamFeeders.Any(u => (string)u["status"] != "Relinked"))
                notes.Add("Some upstream feeders no longer match the drawing (status NoFeeder / UpstreamNotOnView / " +
                          "UpstreamChanged); op redraw_feeders on this symbol draws them from the model.");
            // The notes key is present only when there is a note. Cast to object makes each string
            // a separate array item.
            if (notes.Count > 0) result["notes"] = new JArray(notes.Cast<object>().ToArray());
            return result;
        }

    }
}
