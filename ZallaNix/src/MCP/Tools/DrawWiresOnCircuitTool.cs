/*
 * Draws the wiring of existing circuits in one plan view and returns a JSON report with one entry
 * per circuit. ExecuteAsync reads the arguments first, then runs the rest on Revit through
 * RevitDispatcher. It sorts every circuit as not found, failed, skipped or ready before anything
 * changes. The ready circuits are then wired one at a time inside a single outer TransactionGroup,
 * each in its own inner group, so a circuit that fails or changes membership is rolled back alone
 * while the others are kept. The target view is made active before any write, and the previously
 * active view is restored in a finally block when it was switched away from.
 */
using System;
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
    /// Draws the wiring of existing circuits in a plan view with Revit's one-shot
    /// Circuit.NewWires(view, WiringType). A circuit's own wires in the view are replaced when
    /// replaceExisting is passed; wires it shares with other circuits are kept and reported.
    /// </summary>
    internal static class DrawWiresOnCircuitTool
    {
        /// <summary>Thrown when drawing the wiring changed circuit membership and that was not allowed; the circuit is rolled back and reported as failed.</summary>
        private sealed class MergeRefusedException : Exception
        {
            public MergeRefusedException(string message) : base(message) { }
        }

        /// <summary>
        /// Throws McpException on null args before any Revit work is queued. The returned task
        /// completes with the report, or faults with an McpException that either carries a server
        /// error kind or wraps an unexpected Revit failure.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(JsonRpc.InvalidParams, "request is required.");
            // Duplicates collapse here, so [5,5,7] is handled as two circuits and requestedCount
            // reports 2.
            var circuitIds = ArgParse.RequireElementIds(args, "circuitIds").Distinct().ToList();
            long? viewId = (long?)args["viewId"];
            long? wireTypeId = (long?)args["wireTypeId"];
            // Both flags default to false. Without replaceExisting, a circuit that already has
            // wires in the view is skipped. Without allowWireNetworkMerge, any change in circuit
            // membership fails that circuit.
            bool replaceExisting = (bool?)args["replaceExisting"] ?? false;
            bool allowMerge = (bool?)args["allowWireNetworkMerge"] ?? false;
            WiringType wiringType = WireToolsShared.ReadWiringType(args);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var view = WireToolsShared.ResolvePlanView(uidoc, viewId);
                // The resolved type is discarded. The call only validates the id, so a bad wire
                // type fails the request before any circuit is examined or changed.
                if (wireTypeId.HasValue) WireToolsShared.ResolveWireType(doc, wireTypeId, null); // fail fast on a bad wire type

                // Revit draws nothing for a circuit none of whose devices are shown in this view, so
                // such a circuit is failed here, with the views that do show its devices.
                var shownInView = AnnotationShared.ElementsShownIn(doc, view);
                var entries = new List<JObject>();
                // Old wires are kept as ElementIds to pass to Delete; shared wires are kept as
                // plain ids, used only in messages.
                var ready = new List<(long circuitId, JObject entry, List<ElementId> oldWires, List<long> sharedIds)>();
                // Records which circuits each existing wire carries, to tell shared wires from the circuit's own.
                var wcBefore = new WireCircuits();
                var notFound = new List<long>();
                // Once the report is built, every distinct requested id is counted exactly once,
                // in wiredCount, skippedCount, failedCount or notFoundCircuitIds.
                int wiredCount = 0, skippedCount = 0, failedCount = 0;

                foreach (long circuitId in circuitIds)
                {
                    var element = doc.GetElement(circuitId.MakeElementId());
                    // Missing ids get no entry in circuits; they appear only in
                    // notFoundCircuitIds.
                    if (element == null) { notFound.Add(circuitId); continue; }
                    var circuit = element as ElectricalSystem;
                    if (circuit == null)
                    {
                        entries.Add(new JObject { ["circuitId"] = circuitId, ["status"] = "failed",
                            ["reason"] = "Not a circuit (got " + AnnotationShared.Describe(doc, circuitId) + ")." });
                        failedCount++; continue;
                    }
                    // PanelName is read only when the circuit has base equipment; otherwise
                    // panelName is written as null.
                    var entry = new JObject { ["circuitId"] = circuitId, ["circuitNumber"] = McpJson.StrOrNull(() => circuit.CircuitNumber),
                        ["panelName"] = McpJson.StrOrNull(() => circuit.BaseEquipment != null ? circuit.PanelName : null) };
                    entries.Add(entry);

                    // The circuit's devices (panels excluded).
                    var devices = new List<long>();
                    // Errors while enumerating members are swallowed, leaving whatever devices
                    // were collected so far. A circuit with no collected devices passes the
                    // shown-in-view check below and is still attempted.
                    try
                    {
                        foreach (Element cm in circuit.Elements)
                        {
                            var fi = cm as FamilyInstance;
                            if (fi != null && !DistributionEquipment.IsPanel(fi)) devices.Add(fi.Id.GetIdValue());
                        }
                    }
                    catch { }
                    var notShown = devices.Where(d => !shownInView.Contains(d.MakeElementId())).ToList();
                    // Fails only when every device is hidden. With 3 devices and 3 hidden, the
                    // circuit fails. With 2 of 3 hidden, it goes on and lists those 2 in
                    // devicesNotShownInView. With 0 devices, this check never fails the circuit.
                    if (devices.Count > 0 && notShown.Count == devices.Count)
                    {
                        var onViews = WireToolsShared.ViewsShowing(doc, devices.Select(d => d.MakeElementId()).ToList(), view.Id, 8);
                        entry["status"] = "failed";
                        entry["reason"] = $"None of the circuit's {devices.Count} device(s) are shown in view '{view.Name}', so Revit " +
                            $"would draw nothing. {WireToolsShared.SuggestText(onViews)}";
                        entry["viewsShowingDevices"] = onViews;
                        failedCount++; continue;
                    }
                    if (notShown.Count > 0)
                    {
                        entry["devicesNotShownInView"] = McpJson.Ids(notShown);
                        entry["viewsShowingDevices"] = WireToolsShared.ViewsShowing(doc, notShown.Select(d => d.MakeElementId()).ToList(), view.Id, 8);
                    }

                    // Also records, in wcBefore, the circuits each found wire carries; the
                    // shared/own split below reads that back.
                    var existing = WireToolsShared.CircuitWiresInView(doc, view, circuit, wcBefore);
                    // Wires this circuit shares with other circuits are NOT its own — they are reported
                    // and kept.
                    var shared = existing.Where(w => wcBefore.Of(w).Count > 1).ToList();
                    // A wire carrying at most one circuit counts as the circuit's own and is the
                    // only kind that may be deleted.
                    var own = existing.Where(w => wcBefore.Of(w).Count <= 1).ToList();
                    if (shared.Count > 0) entry["sharedWireIds"] = McpJson.Ids(shared.Select(w => w.Id.GetIdValue()));
                    // Any existing wire triggers a skip, even when all of them are shared. For
                    // example, 2 wires with 1 shared and no replaceExisting gives "skipped", with
                    // both ids in existingWireIds.
                    if (existing.Count > 0 && !replaceExisting)
                    {
                        entry["status"] = "skipped";
                        entry["existingWireIds"] = McpJson.Ids(existing.Select(w => w.Id.GetIdValue()));
                        entry["reason"] = $"Circuit already has {existing.Count} wire(s) in this view" +
                            (shared.Count > 0 ? $" ({shared.Count} of them shared with other circuits, in sharedWireIds)" : "") +
                            "; redrawing would put a second set on top. Pass replaceExisting=true to " +
                            "delete its own wires and redraw" +
                            (shared.Count > 0 ? " (shared wires are kept)." : ".");
                        skippedCount++; continue;
                    }
                    // With replaceExisting and only shared wires, oldWires is empty. Nothing is
                    // deleted, and Revit is asked to draw alongside the shared wires.
                    ready.Add((circuitId, entry, own.Select(w => w.Id).ToList(), shared.Select(w => w.Id.GetIdValue()).ToList()));
                }

                // Nothing to write: the report is returned without switching views or opening a
                // transaction.
                if (ready.Count == 0)
                {
                    var none = new JObject { ["viewId"] = view.Id.GetIdValue(), ["viewName"] = view.Name,
                        ["wiringType"] = WireToolsShared.Name(wiringType),
                        ["requestedCount"] = circuitIds.Count,
                        ["wiredCount"] = wiredCount, ["skippedCount"] = skippedCount, ["failedCount"] = failedCount,
                        ["circuits"] = new JArray(entries.Cast<JToken>().ToArray()),
                        ["notFoundCircuitIds"] = McpJson.Ids(notFound) };
                    WireToolsShared.NoteDm(none, WireToolsShared.DmRefresh.NothingWired);
                    return (JToken)none;
                }

                // Revit only draws circuit wiring in the active view, so make the target view active.
                var prevView = uiapp.ActiveUIDocument?.ActiveView;
                // A switch is needed when nothing is active, when a different view is active, or
                // when the active view belongs to another document.
                bool switchedView = prevView == null || prevView.Id != view.Id || !doc.Equals(prevView.Document);
                if (switchedView)
                {
                    DocumentTarget.ActivationResult act; string actWhy;
                    using (new SuppressRevitDialogs(uiapp, (int)TaskDialogResult.CommandLink1))
                        act = DocumentTarget.ActivateView(uiapp, doc, view, out actWhy);
                    // Both the activation result and the view actually active afterwards are
                    // checked. This throw comes before any transaction, so nothing has been
                    // changed.
                    if (act != DocumentTarget.ActivationResult.Applied || uidoc.ActiveView?.Id != view.Id)
                        throw new McpException(JsonRpc.ServerError - 3,
                            $"Revit only draws circuit wiring in the ACTIVE view, and view '{view.Name}' could not be made active " +
                            $"({actWhy ?? act.ToString()}). Activate it with revit_ui op activate_view, then retry.",
                            new JObject { ["kind"] = "ViewNotActivated", ["viewId"] = view.Id.GetIdValue() });
                }

                // Stays null when the write phase throws, so the finally block then adds no
                // view-restore fields.
                JObject res = null;
                try
                {
                    bool mergeFlagged = false;
                    var conductors = new List<ElectricalSystem>();
                    // The scope is used to commit each transaction and, at the end, to attach the
                    // warnings it gathered to the report.
                    using (var scope = new McpWriteScope(uiapp, 1))
                    using (var tg = new TransactionGroup(doc, "Draw circuit wires"))
                    {
                        tg.Start();
                        try
                        {
                            foreach (var (circuitId, entry, oldWires, sharedIds) in ready)
                            {
                                // Fetched again from the document rather than reused from the
                                // first loop, since earlier circuits' deletions and wiring happen
                                // between the two loops.
                                var circuit = (ElectricalSystem)doc.GetElement(circuitId.MakeElementId());
                                // Snapshot the membership of every circuit that may gain a wire — this
                                // circuit plus the other circuits of its devices — BEFORE any mutation.
                                var affected = new List<ElectricalSystem> { circuit };
                                // Besides the circuit itself, the list holds every other circuit
                                // of its devices except those the device itself feeds. Enumeration
                                // errors are swallowed, which can leave only the circuit itself.
                                try
                                {
                                    foreach (Element m in circuit.Elements)
                                    {
                                        var fi = m as FamilyInstance;
                                        if (fi != null && !DistributionEquipment.IsPanel(fi))
                                            affected.AddRange(WireToolsShared.CircuitsOf(fi).Values.Where(c => !WireToolsShared.IsFedBy(c, fi)));
                                    }
                                }
                                catch { }
                                // Taken before any deletion so that MembershipChanges can compare
                                // against the state as it was.
                                var stableBefore = WireToolsShared.Snapshot(affected);

                                List<JObject> circuitChanges = null;
                                List<ElementId> newWireIds = null;
                                // The inner group is either assimilated into the outer group or
                                // rolled back on its own. A rollback undoes this circuit's
                                // deletions and new wires without touching circuits already wired.
                                using (var sweep = new TransactionGroup(doc, "Draw circuit wires"))
                                {
                                    sweep.Start();
                                    try
                                    {
                                        if (oldWires.Count > 0)
                                        {
                                            using (var tdel = new Transaction(doc, "Delete old circuit wires")) { tdel.Start(); doc.Delete(oldWires); scope.Commit(tdel, "Delete old circuit wires"); }
                                            // Looked up again after the deletion; if the circuit
                                            // is gone, the throw lands in the catch below and only
                                            // this circuit fails.
                                            circuit = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem
                                                      ?? throw new InvalidOperationException("the circuit no longer exists after its old wires were deleted");
                                        }
                                        using (var tw = new Transaction(doc, "Draw circuit wires"))
                                        {
                                            tw.Start();
                                            var beforeIds = WireToolsShared.WireIdsInView(doc, view);
                                            circuit.NewWires(view, wiringType); // per-circuit, in this view
                                            // Regenerate before listing so the new wires are
                                            // included. For example, before {10,11} and after
                                            // {10,11,20,21} gives new wires {20,21}.
                                            doc.Regenerate(); // the new wires are found by a before/after diff of the view's wires
                                            newWireIds = WireToolsShared.WireIdsInView(doc, view).Where(id => !beforeIds.Contains(id)).ToList();
                                            // An empty diff is treated as a failure. The exception
                                            // rolls back the inner group, which also restores any
                                            // own wires deleted just above.
                                            if (newWireIds.Count == 0)
                                                throw new InvalidOperationException(sharedIds.Count > 0
                                                    ? "Revit created no wires — the circuit's devices are already on wires shared with other circuits ([" + string.Join(",", sharedIds) + "], kept), and Revit will not rewire them. Draw what is missing with draw_wires ops between_devices / homerun instead."
                                                    : "Revit created no wires (are the circuit's devices shown in this view?)");
                                            if (wireTypeId.HasValue)
                                            {
                                                var tid = wireTypeId.Value.MakeElementId();
                                                // Only the wires found by the diff are retyped;
                                                // shared wires and wires of other circuits keep
                                                // their type.
                                                foreach (var id in newWireIds) doc.GetElement(id)?.ChangeTypeId(tid);
                                            }
                                            scope.Commit(tw, "Draw circuit wires");
                                        }
                                        // Compared after the draw has committed. circuitChanges is
                                        // written to the entry before the refusal, so a refused
                                        // circuit still shows what would have changed.
                                        circuitChanges = WireToolsShared.MembershipChanges(doc, stableBefore);
                                        if (circuitChanges.Count > 0)
                                        {
                                            entry["circuitChanges"] = new JArray(circuitChanges.ToArray());
                                            if (!allowMerge)
                                                throw new MergeRefusedException($"Drawing the wiring changed the membership of {circuitChanges.Count} circuit(s) (see circuitChanges), so this " +
                                                    "circuit was rolled back. Pass allowWireNetworkMerge=true only if that change is what you want.");
                                        }
                                        sweep.Assimilate();
                                    }
                                    catch (Exception se)
                                    {
                                        // Rollback errors are swallowed and the loop moves on.
                                        // Messages from MergeRefusedException and McpException are
                                        // reported as they are; any other exception gets the
                                        // "Revit refused" prefix.
                                        try { sweep.RollBack(); } catch { }
                                        entry["status"] = "failed";
                                        entry["reason"] = se is MergeRefusedException || se is McpException
                                            ? se.Message : "Revit refused to wire this circuit: " + se.Message;
                                        failedCount++; continue;
                                    }
                                }
                                // Ids that no longer resolve to a Wire are dropped, so wireCount
                                // can be lower than the number of ids in the diff.
                                var wires = newWireIds.Select(id => doc.GetElement(id) as Wire).Where(w => w != null).ToList();
                                if (oldWires.Count > 0) entry["replacedWireIds"] = McpJson.Ids(oldWires.Select(id => id.GetIdValue()));
                                entry["status"] = "wired"; entry["wireCount"] = wires.Count;
                                // A fresh WireCircuits, so the reported circuits of each new wire
                                // reflect the state after this circuit's changes.
                                var wcAfter = new WireCircuits();
                                entry["wires"] = new JArray(wires.Select(w => WireToolsShared.WireToJson(w, wcAfter)).ToArray());
                                if (entry["devicesNotShownInView"] != null)
                                    entry["reason"] = "Wired, but the devices in devicesNotShownInView are not shown in this view, so Revit left them out; wire them in a view that shows them (viewsShowingDevices).";
                                // Every wired circuit is collected for RefreshDm. When membership
                                // changed, the affected circuits are added too.
                                conductors.Add(circuit);
                                if (circuitChanges.Count > 0)
                                {
                                    mergeFlagged = true;
                                    conductors.AddRange(affected); // the re-homed circuits need a recalc too
                                }
                                wiredCount++;
                            }
                            // Runs while the outer group is still open, so its changes are
                            // assimilated with the wiring.
                            var dm = WireToolsShared.RefreshDm(uidoc, conductors);
                            tg.Assimilate();
                            res = new JObject { ["viewId"] = view.Id.GetIdValue(), ["viewName"] = view.Name,
                                ["wiringType"] = WireToolsShared.Name(wiringType),
                                ["requestedCount"] = circuitIds.Count,
                                ["wiredCount"] = wiredCount, ["skippedCount"] = skippedCount, ["failedCount"] = failedCount,
                                ["circuits"] = new JArray(entries.Cast<JToken>().ToArray()),
                                ["notFoundCircuitIds"] = McpJson.Ids(notFound) };
                            WireToolsShared.NoteDm(res, dm);
                            if (mergeFlagged)
                            {
                                res["recalculateNeeded"] = true;
                                // Set only when allowMerge was true and at least one wired circuit
                                // changed membership.
                                res["wireNetworkMerge"] = "allowWireNetworkMerge=true was passed and Revit changed circuit membership (see each circuit's circuitChanges). Verify the panel schedule; run recalculate (scope 'part' on the panel) once confirmed.";
                            }
                            scope.AttachWarnings(res);
                        }
                        catch (McpException) { try { tg.RollBack(); } catch { } throw; }
                        catch (Exception ex)
                        {
                            // Other exceptions are wrapped as a RevitApiFailed server error.
                            try { tg.RollBack(); } catch { } // undoes the deletes too (same TransactionGroup) — nothing half-drawn
                            throw new McpException(JsonRpc.ServerError, "Drawing circuit wires failed; nothing was drawn (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                    return res;
                }
                finally
                {
                    // Put the user back on the view they were looking at, and note the outcome on the result.
                    if (switchedView && prevView != null && prevView.IsValidObject)
                    {
                        string backWhy = null; var back = DocumentTarget.ActivationResult.Failed;
                        try { using (new SuppressRevitDialogs(uiapp, (int)TaskDialogResult.CommandLink1)) back = DocumentTarget.ActivateView(uiapp, prevView.Document, prevView, out backWhy); }
                        catch (Exception e2) { backWhy = e2.Message; }
                        if (res != null)
                        {
                            // Any outcome other than Failed counts as restored.
                            res["activeViewRestored"] = back != DocumentTarget.ActivationResult.Failed;
                            res["previousActiveViewId"] = prevView.Id.GetIdValue();
                            if (back == DocumentTarget.ActivationResult.Failed)
                                res["activeViewNote"] = "The plan was made active to draw the wiring and could not be switched back (" + (backWhy ?? "unknown reason") + "); it is still the active view.";
                        }
                    }
                }
            });
        }
    }
}
