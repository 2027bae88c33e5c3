/*
 * Checks one-line diagram detail components against the electrical model and returns a JSON report
 * of what no longer matches. ExecuteAsync parses the arguments and resolves the document, an
 * optional view and an optional root panel, then runs Find through RevitDispatcher inside two
 * cache scopes. Find sorts each classified item into one of three lists: symbols with no live
 * model element, circuit segments whose circuit is gone, and feeders whose ends disagree with
 * their circuit (through CheckEnds). A shared set of flagged ids stops the twin segments of one
 * feeder from being reported twice. With a view, AddMissing then adds panels and feeders absent
 * from that view; each list is capped at max while its count keeps the full total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Read-only checker over the current model: it reports one-line diagram problems and repairs nothing.
    internal static class FindOneLineIssuesTool
    {
        /// <summary>
        /// Fallback cap handed to ArgParse.ReadMaxResults when the arguments give no maximum.
        /// </summary>
        private const int DefaultMax = 200;

        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            int max = ArgParse.ReadMaxResults(args, DefaultMax);
            // The null-conditional read makes a missing args object behave like an absent panelId.
            long? panelId = args?.Value<long?>("panelId");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                // A null view selects the project-wide scan in Find and skips AddMissing entirely.
                var view = OneLineViewShared.ResolveView(doc, args, false);
                // panelId names the root of the diagram to check the view against: it is only
                // meaningful alongside viewId.
                if (panelId.HasValue && view == null)
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "panelId only applies with viewId: it names the root of the diagram to check that view against.");
                }
                // The root is resolved only when panelId is given; it only changes how AddMissing
                // walks the panel hierarchy.
                var root = panelId.HasValue ? OneLineToolsShared.ResolvePanel(doc, panelId.Value) : null;
                // Find builds the whole JObject before returning, so every cached lookup it
                // depends on happens while both scopes are still open.
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(true))
                {
                    return Find(doc, view, root, max);
                }
            });
        }

        private static JObject Find(Document doc, View view, FamilyInstance root, int max)
        {
            IEnumerable<OneLineViewShared.Item> items;
            // Items come either from one view or from every detail-component family instance in
            // the project; Classify yields null for instances it does not recognise, and those are
            // dropped.
            if (view != null)
            {
                items = OneLineViewShared.ItemsOnView(view).Values;
            }
            else
            {
                items = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_DetailComponents)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Select(OneLineViewShared.Classify)
                    .Where(i => i != null)
                    .ToList();
            }

            var symbols = new JArray();
            int symbolCount = 0;
            var feeders = new JArray();
            // Counts broken feeders once per group of linked segments, not once per segment.
            int deletedCircuitCount = 0;
            // Elements a flagged feeder uses (its Link_Feeder lists on BOTH ends): a segment is
            // reported once, not again for the twin the same broken feeder carries.
            var flagged = new HashSet<ElementId>();
            var mismatched = new JArray();
            int mismatchCount = 0;

            foreach (var item in items)
            {
                if (item.IsSymbol)
                {
                    // End-of-line symbols and symbols whose linked model still resolves are not
                    // problems; only the rest are counted.
                    if (item.IsEol) continue;
                    if (OneLineViewShared.LinkedModel(item) != null) continue;
                    symbolCount++;
                    // The counter keeps rising after the array is full, so with max 200 and 350
                    // orphan symbols the count reads 350 while 200 entries are listed.
                    if (symbols.Count < max)
                    {
                        symbols.Add(new JObject
                        {
                            ["symbolId"] = item.Fi.Id.GetIdValue(),
                            ["viewId"] = item.Fi.OwnerViewId.GetIdValue(),
                            ["reason"] = OneLineViewShared.LinkDeleted(item.Info, "idOneLineDevice") ? "ModelElementDeleted" : "NoLink",
                            ["label"] = Label(item.Fi),
                        });
                    }
                    continue;
                }

                var circuitRef = OneLineViewShared.IdOrNull(item.Info, "idCircuit");
                // A circuit counts as deleted when its link is marked deleted, or when an id is
                // stored but no circuit resolves from it.
                bool deleted = OneLineViewShared.LinkDeleted(item.Info, "idCircuit")
                    || (circuitRef != null && OneLineViewShared.LinkedCircuit(item) == null);
                if (deleted)
                {
                    // A twin segment already recorded through another segment's Link_Feeder list
                    // is skipped here.
                    if (flagged.Contains(item.Fi.Id)) continue;
                    var listed = new List<ElementId> { item.Fi.Id };
                    // Only ids that still exist are kept. All of them are flagged before the cap
                    // check, so twins stay suppressed even after the feeders array is full.
                    listed.AddRange(OneLineViewShared.IdList(item.Info, "Link_Feeder")
                        .Where(id => doc.GetElement(id) != null));
                    foreach (var id in listed) flagged.Add(id);
                    deletedCircuitCount++;
                    if (feeders.Count >= max) continue;
                    var downstream = doc.GetElement(OneLineViewShared.IdOrNull(item.Info, "idDeviceDownstream") ?? ElementId.InvalidElementId) as FamilyInstance;
                    bool relinkedByRecalculate = false;
                    // The recalculation check runs only for feeders whose downstream device still
                    // exists; any exception in it leaves the flag false.
                    if (item.IsFeeder && downstream != null)
                    {
                        // Counts match -> the feeder is re-pointed at the root's circuit on recalculation.
                        try { relinkedByRecalculate = DistributionEquipment.FindFeeders(downstream).Count >= OneLineViewShared.ConnectionNumber(item); }
                        catch { }
                    }
                    feeders.Add(new JObject
                    {
                        ["kind"] = item.IsBranchCircuit ? "branchCircuit" : "feeder",
                        ["segmentIds"] = McpJson.Ids(listed.Distinct().Select(id => id.GetIdValue())),
                        ["viewId"] = item.Fi.OwnerViewId.GetIdValue(),
                        ["downstreamModelId"] = downstream == null ? (JToken)JValue.CreateNull() : downstream.Id.GetIdValue(),
                        ["relinkedByRecalculate"] = relinkedByRecalculate,
                    });
                    continue;
                }
                // A segment with no circuit id at all is neither deleted nor checked, and a
                // segment already flagged through a twin is not checked again.
                if (circuitRef == null || flagged.Contains(item.Fi.Id)) continue;

                // CheckEnds flags this segment and its linked twins as well, so each feeder's ends
                // are checked once.
                CheckEnds(doc, item, flagged, mismatched, max, ref mismatchCount);
            }

            var result = new JObject
            {
                ["scope"] = view == null ? "project" : "view",
                ["viewId"] = view == null ? (JToken)JValue.CreateNull() : view.Id.GetIdValue(),
                ["counts"] = new JObject
                {
                    ["symbolsWithDeletedModel"] = symbolCount,
                    ["feedersWithDeletedCircuit"] = deletedCircuitCount,
                    ["mismatchedFeeders"] = mismatchCount,
                },
                ["symbolsWithDeletedModel"] = symbols,
                ["feedersWithDeletedCircuit"] = feeders,
                ["mismatchedFeeders"] = mismatched,
            };
            // AddMissing writes into this same result: two more counts, two arrays and a note.
            if (view != null) AddMissing(doc, view, root, max, result);
            return result;
        }

        // Separate signal from the two above: a panel with nothing on this diagram is absent from
        // symbolsWithDeletedModel/feedersWithDeletedCircuit entirely, so it is looked for here.
        // The scan runs only when a view was asked for.
        private static void AddMissing(Document doc, View view, FamilyInstance root, int max, JObject result)
        {
            // Panels whose symbols are on this view.
            var displayed = new List<FamilyInstance>();
            // Only symbols whose linked model is a panel count here; a panel drawn by several
            // symbols is added once per symbol.
            foreach (var item in OneLineViewShared.ItemsOnView(view).Values.Where(i => i.IsSymbol))
            {
                var model = OneLineViewShared.LinkedModel(item);
                if (model != null && DistributionEquipment.IsPanel(model)) displayed.Add(model);
            }
            // A panel or feeder source counts as on the view when OneLineDiagram finds a device
            // for it in this view.
            bool OnView(FamilyInstance model) => OneLineDiagram.DeviceFromModel(model, view.Id) != null;

            var missingPanels = new JArray();
            int missingPanelCount = 0;
            var seen = new HashSet<ElementId>();
            var queue = new Queue<FamilyInstance>();
            // Root scopes the walk to its own diagram; without one every displayed panel is a seed.
            if (root != null) queue.Enqueue(root);
            else foreach (var panel in displayed) queue.Enqueue(panel);
            while (queue.Count > 0)
            {
                var panel = queue.Dequeue();
                // The seen set makes each panel processed once, even when it is both a seed and
                // another panel's child, or is reached from two parents.
                if (!seen.Add(panel.Id)) continue;
                bool onView = OnView(panel);
                if (!onView)
                {
                    missingPanelCount++;
                    if (missingPanels.Count < max)
                    {
                        // The panel feeding it, taken from the first of its feeders that has one.
                        var upstream = DistributionEquipment.FindFeeders(panel)
                            .Select(es => es.BaseEquipment)
                            .FirstOrDefault(b => b != null);
                        missingPanels.Add(new JObject
                        {
                            ["panelId"] = panel.Id.GetIdValue(),
                            ["panelName"] = PanelConnectivityShared.PanelName(panel),
                            ["upstreamPanelId"] = upstream == null ? (JToken)JValue.CreateNull() : upstream.Id.GetIdValue(),
                            ["upstreamOnView"] = upstream != null && OnView(upstream),
                            // Nonzero means the panel IS on another diagram: an OL_Device entry is
                            // the stronger "already diagrammed" signal even though onView is false.
                            ["onOtherViews"] = OneLineViewShared.IdList(ElementInfo.GetElementInfoReadOnly(panel), "OL_Device")
                                .Count(id => doc.GetElement(id) is FamilyInstance fi && fi.OwnerViewId != view.Id),
                        });
                    }
                }
                // Without a root the walk stops at a panel missing from this view, so panels hanging
                // off an undiagrammed panel are not reached. With a root the whole hierarchy is walked.
                if (onView || root != null)
                {
                    foreach (var child in DistributionEquipment.FindDownstreamPanels(panel)) queue.Enqueue(child);
                }
            }

            // Feeders of displayed panels, fed from a panel on this view, that no symbol on this
            // view draws.
            var missingFeeders = new JArray();
            int missingFeederCount = 0;
            foreach (var panel in displayed)
            {
                foreach (var circuit in DistributionEquipment.FindFeeders(panel))
                {
                    var basePanel = circuit.BaseEquipment;
                    // Feeders whose source panel is unknown or not on this view are skipped, so
                    // only links between two drawn panels are reported.
                    if (basePanel == null || !OnView(basePanel)) continue;
                    // A non-empty result means some symbol on this view already draws the circuit.
                    if (OneLineDiagram.FeederFromCircuit(circuit, view.Id).Count > 0) continue;
                    missingFeederCount++;
                    // As with the other lists, the count includes entries beyond the cap.
                    if (missingFeeders.Count >= max) continue;
                    missingFeeders.Add(new JObject
                    {
                        ["circuitId"] = circuit.Id.GetIdValue(),
                        ["circuitNumber"] = PanelConnectivityShared.CircuitNumber(circuit),
                        ["upstreamPanelId"] = basePanel.Id.GetIdValue(),
                        ["downstreamPanelId"] = panel.Id.GetIdValue(),
                    });
                }
            }

            ((JObject)result["counts"])["missingPanels"] = missingPanelCount;
            ((JObject)result["counts"])["missingFeeders"] = missingFeederCount;
            result["missingPanels"] = missingPanels;
            result["missingFeeders"] = missingFeeders;
            result["missingNote"] =
                "Branch-circuit devices are not checked: generate_one_line draws panels only, and "
                + "which devices belong on a diagram is the user's choice (insert_device_on_single_line).";
        }

        /// <summary>
        /// Flags the segment and its existing Link_Feeder ids, then checks only feeders: branch
        /// circuits return right after flagging. Reasons are tried in order: no upstream symbol,
        /// then no downstream symbol, then an upstream symbol whose model differs from the
        /// circuit's base equipment. The first that applies is reported. When the upstream model or
        /// the base panel cannot be determined, no mismatch is reported.
        /// </summary>
        private static void CheckEnds(Document doc, OneLineViewShared.Item item, HashSet<ElementId> seen,
            JArray list, int max, ref int count)
        {
            var listed = new List<ElementId> { item.Fi.Id };
            listed.AddRange(OneLineViewShared.IdList(item.Info, "Link_Feeder").Where(id => doc.GetElement(id) != null));
            foreach (var id in listed) seen.Add(id);
            if (!item.IsFeeder) return;

            var circuit = OneLineViewShared.LinkedCircuit(item);
            FamilyInstance FromLink(string key)
                => doc.GetElement(OneLineViewShared.IdOrNull(item.Info, key) ?? ElementId.InvalidElementId) as FamilyInstance;
            var up = FromLink("Link_Upstream");
            var down = FromLink("Link_Downstream");

            string reason = null;
            if (up == null) reason = "NoUpstreamSymbol";
            else if (down == null) reason = "NoDownstreamSymbol";
            else
            {
                var model = OneLineDiagram.DeviceModelFromOneLine(up);
                FamilyInstance basePanel = null;
                // A circuit that is not an ElectricalSystem, or a failing BaseEquipment read,
                // leaves basePanel null, so the panel comparison is skipped.
                try { basePanel = (circuit as ElectricalSystem)?.BaseEquipment; }
                catch { }
                if (model != null && basePanel != null && model.Id != basePanel.Id) reason = "UpstreamIsNotTheCircuitsPanel";
            }
            if (reason == null) return;

            // Counted before the cap check, so mismatchCount keeps the full total.
            count++;
            if (list.Count >= max) return;
            list.Add(new JObject
            {
                ["segmentIds"] = McpJson.Ids(listed.Distinct().Select(id => id.GetIdValue())),
                ["viewId"] = item.Fi.OwnerViewId.GetIdValue(),
                ["circuitId"] = circuit == null ? (JToken)JValue.CreateNull() : circuit.Id.GetIdValue(),
                ["circuitNumber"] = PanelConnectivityShared.CircuitNumber(circuit),
                ["reason"] = reason,
                ["upstreamSymbolId"] = up == null ? (JToken)JValue.CreateNull() : up.Id.GetIdValue(),
                ["downstreamSymbolId"] = down == null ? (JToken)JValue.CreateNull() : down.Id.GetIdValue(),
            });
        }

        /// <summary>
        /// Tries four parameters in a fixed order and returns the first usable text; null when none
        /// yields any.
        /// </summary>
        private static string Label(FamilyInstance fi)
        {
            foreach (var spec in new Guid[] { DMP.Panel_Name, DMP.DMET_Instance_CircuitDescription, DMP.Panel, DMP.Circuit_Number })
            {
                string v = null;
                try { v = DMUtil.GetParamString(fi, spec); } catch { /* label is cosmetic */ }
                // Strips "?" tokens set off by a space and trims, so "? LP-1" becomes "LP-1"; a
                // value that is only "?" is passed over for the next parameter.
                v = v?.Replace("? ", "").Replace(" ?", "").Trim();
                if (!string.IsNullOrEmpty(v) && v != "?") return v;
            }
            return null;
        }
    }
}
