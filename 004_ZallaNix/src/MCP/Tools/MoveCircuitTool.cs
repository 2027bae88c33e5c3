/*
 * Moves an electrical circuit to another panel, to another slot on its panel, or both, with every
 * edit made inside one Revit transaction group on the dispatcher callback. ExecuteAsync checks the
 * arguments before dispatching, then checks the circuit and any caller expectations. It reassigns
 * the panel with SelectPanel, then for a slot move finds or creates a schedule view, maps the
 * current and target slot numbers to cells, and calls MoveSlotTo. Snapshots of the other circuits'
 * numbers on the panel, taken before and after the move by PanelCircuitNumbers, show which
 * circuits were displaced. A non-space displacement without swapIfOccupied throws, which rolls
 * back the whole group. On success the group is assimilated and the result carries the flags, the
 * swap list, the circuit JSON and any warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Mep;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.UI;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// <c>move_circuit</c> — reassign a circuit to a DIFFERENT PANEL and/or a different
/// SLOT within its panel; companion to <c>apply_panel_slot_plan</c>.
/// <para/>
/// The two concerns use different Revit APIs:
/// <list type="bullet">
/// <item><description><b>Panel</b> — <c>ElectricalSystem.SelectPanel(panel)</c>.</description></item>
/// <item><description><b>Slot</b> — <c>PanelScheduleView.MoveSlotTo(sourceCol, sourceRow,
/// targetCol, targetRow)</c>: resolve the circuit's current slot and the target slot's
/// cells in ONE schedule view, then move.</description></item>
/// </list>
/// <para/>
/// The current slot is derived from the circuit number. We validate
/// <c>GetCircuitIdByCell(srcCol,srcRow)==id</c> up front and fail closed otherwise.
/// <para/>
/// All edits run in a <c>TransactionGroup</c> with nested <c>Transaction</c>s; any
/// failure rolls the group back.
/// </summary>
internal static class MoveCircuitTool
{
    /// <summary>Strip whitespace for comparing circuit numbers / ids ("1 , 3 , 5" → "1,3,5").</summary>
    private static string Norm(string s) => (s ?? "").Replace(" ", "").Trim();

    /// <summary>Map of circuitId → circuitNumber for every circuit currently feeding the panel.</summary>
    private static Dictionary<long, string> PanelCircuitNumbers(Document doc, long panelId, long exceptId)
    {
        // Any failure, a missing panel or a null MEPModel leaves this map empty, so a failed
        // snapshot makes the before/after comparison report no displacement.
        var map = new Dictionary<long, string>();
        try
        {
            var panel = doc.GetElement(panelId.MakeElementId()) as FamilyInstance;
            if (panel?.MEPModel != null)
            {
                foreach (ElectricalSystem c in panel.MEPModel.GetAssignedElectricalSystems())
                {
                    long id = c.Id.GetIdValue();
                    // Leaving out the circuit being moved keeps its own renumbering from counting
                    // as a displaced circuit.
                    if (id == exceptId)
                    {
                        continue;
                    }
                    // A null number is stored as "" so the ordinal before/after comparison never
                    // meets null.
                    map[id] = c.CircuitNumber ?? "";
                }
            }
        }
        catch
        {
        }
        return map;
    }

    /// <summary>First integer run in a circuit-number label (3-pole layouts number circuits "1, 3, 5").</summary>
    private static int? ParseFirstInt(string s)
    {
        var m = Regex.Match(s ?? "", @"\d+");
        // Input with no digits, or a digit run too large for int (TryParse fails), yields null,
        // which the slot move reports as CannotResolveSlot.
        return m.Success && int.TryParse(m.Value, out var v) ? v : (int?)null;
    }

    /// <summary>Find any existing panel-schedule view for this panel, else create a new
    /// instance view. Moving a slot needs a schedule view.</summary>
    internal static PanelScheduleView FindOrCreateScheduleView(Document doc, long panelId, out bool created)
    {
        created = false;
        // Templates are skipped, and a view whose GetPanel throws keeps owner null and is skipped
        // too; the first match in collector order wins.
        foreach (PanelScheduleView sv in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
        {
            if (sv.IsTemplate)
            {
                continue;
            }
            ElementId owner = null;
            try
            {
                owner = sv.GetPanel();
            }
            catch
            {
            }
            if (owner != null && owner.GetIdValue() == panelId)
            {
                return sv;
            }
        }
        // The new view needs its own transaction; when called from the move, this runs inside the
        // open group, so a later group rollback also discards the created view.
        using var tx = new Transaction(doc, "Create panel schedule view");
        tx.Start();
        var created2 = PanelScheduleView.CreateInstanceView(doc, panelId.MakeElementId());
        tx.Commit();
        // The move itself discards this flag.
        created = true;
        return created2;
    }

    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "request is required.");
        }
        long? circuitId = args.Value<long?>("circuitId");
        if (circuitId == null)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "circuitId is required.");
        }
        long circuitIdV = circuitId.Value;
        long? panelId = args.Value<long?>("panelId");
        // Either argument alone is enough: panelId alone changes only the panel, and slot alone
        // moves within the circuit's current panel.
        int? slot = args.Value<int?>("slot");
        if (panelId == null && slot == null)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "Provide panelId (move to another panel) and/or slot (move to a slot within the panel).");
        }
        // Zero and negative slots are rejected here, before any Revit work is dispatched.
        if (slot != null && slot.Value <= 0)
        {
            throw new McpException(McpJsonRpc.InvalidParams, "slot must be a positive slot number.");
        }
        bool swapIfOccupied = args.Value<bool?>("swapIfOccupied") ?? false;
        // An empty or whitespace expectCircuitNumber is ignored by the stale check below.
        string? expectCircuitNumber = args.Value<string>("expectCircuitNumber");
        long? expectPanelId = args.Value<long?>("expectPanelId");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            var uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            Document doc = uidoc.Document;

            // The error message fetches the element again only to report its actual type name.
            if (!(doc.GetElement(circuitIdV.MakeElementId()) is ElectricalSystem circuit))
            {
                throw CircuitToolsShared.Fail(-32002, "NotACircuit",
                    $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitIdV.MakeElementId())?.GetType().Name ?? "no such element"}).");
            }

            // Stale-expectation guard: if the circuit's number / panel no longer matches what
            // the caller read, the model changed since the read — fail CLOSED without touching
            // anything. Numbers compared whitespace-normalised ("1, 3, 5" == "1,3,5").
            if (!string.IsNullOrWhiteSpace(expectCircuitNumber)
                && !string.Equals(Norm(circuit.CircuitNumber), Norm(expectCircuitNumber), StringComparison.OrdinalIgnoreCase))
            {
                throw CircuitToolsShared.Fail(-32003, "StaleExpectation",
                    $"Circuit {circuitId} is now numbered '{circuit.CircuitNumber}', not '{expectCircuitNumber}' as expected, so " +
                    "nothing was moved. The model has changed since it was read; re-read the panel (list_panel_slots) and re-plan.");
            }
            // A circuit with no feeding panel compares as -1, so any expectPanelId fails this
            // check.
            if (expectPanelId != null && (circuit.BaseEquipment?.Id.GetIdValue() ?? -1L) != expectPanelId.Value)
            {
                throw CircuitToolsShared.Fail(-32003, "StaleExpectation",
                    $"Circuit {circuitId} is now fed from {(circuit.BaseEquipment == null ? "no panel" : $"panel {circuit.BaseEquipment.Id.GetIdValue()} ('{circuit.BaseEquipment.Name}')")}, " +
                    $"not panel {expectPanelId.Value} as expected, so nothing was moved. Re-read and re-plan.");
            }

            // alreadyAtSlot is set when the current first number already equals slot; in that case
            // nothing is edited and slotMoved stays false.
            bool reassigned = false, slotMoved = false, alreadyAtSlot = false;
            var swappedWith = new JArray();   // circuits displaced by the slot move (empty if none)
            long targetPanelId;

            // Nested transactions are committed through this scope, and the warnings it holds are
            // attached to the result at the end.
            using var mcp = new McpWriteScope(uiapp, 1);
            using var grp = new TransactionGroup(doc, "Move circuit");
            // Every nested transaction from here on, including schedule-view creation, falls under
            // this group, so one rollback undoes them all.
            grp.Start();
            try
            {
                // ---- 1. panel reassignment ----
                if (panelId != null)
                {
                    if (!(doc.GetElement(panelId.Value.MakeElementId()) is FamilyInstance newPanel))
                    {
                        throw CircuitToolsShared.Fail(-32002, "InvalidPanel", $"panelId {panelId.Value} is not electrical equipment (expected a FamilyInstance panel).");
                    }
                    var cur = circuit.BaseEquipment;
                    // When the circuit is already on the target panel, SelectPanel is skipped and
                    // reassigned stays false, so the refresh and the no-recalculate note are
                    // skipped as well.
                    bool onTarget = cur != null && cur.Id.GetIdValue() == panelId.Value;
                    if (!onTarget)
                    {
                        using (var tx = new Transaction(doc, "Reassign circuit panel"))
                        {
                            tx.Start();
                            try
                            {
                                circuit.SelectPanel(newPanel);
                            }
                            catch (Exception ex)
                            {
                                // The throw leaves the started transaction uncommitted, so
                                // disposing it rolls it back, and the outer catch then rolls back
                                // the group.
                                throw CircuitToolsShared.PanelAssignFailure(newPanel, circuit, ex.Message, "move the circuit to");
                            }
                            // Regenerating here means the slot step reads the circuit number and
                            // panel state as they are after the reassignment.
                            doc.Regenerate();
                            mcp.Commit(tx, "Reassign circuit panel");
                        }
                        reassigned = true;
                    }
                    targetPanelId = panelId.Value;
                }
                else
                {
                    // With no panelId, a slot move needs the circuit to already have a feeding
                    // panel.
                    var cur = circuit.BaseEquipment ?? throw CircuitToolsShared.Fail(-32003, "NoPanel", "The circuit has no feeding panel, so it has no panel-schedule slot to move within. Provide panelId to assign one.");
                    targetPanelId = cur.Id.GetIdValue();
                }

                // ---- 2. slot move (within the resolved panel) ----
                if (slot != null)
                {
                    // The view belongs to targetPanelId, which after a reassignment is the new
                    // panel.
                    var view = FindOrCreateScheduleView(doc, targetPanelId, out _);
                    // Resolve the source slot from the circuit's CURRENT number, in ONE schedule view.
                    var curNum = ParseFirstInt(circuit.CircuitNumber);
                    if (curNum == null)
                    {
                        throw CircuitToolsShared.Fail(-32000, "CannotResolveSlot",
                            $"Could not determine the circuit's current slot from its circuit number '{circuit.CircuitNumber}'.");
                    }
                    // Only the first integer is compared; for example, a circuit numbered "1, 3,
                    // 5" with slot 1 counts as already there.
                    if (curNum.Value == slot.Value)
                    {
                        alreadyAtSlot = true;
                    }
                    else
                    {
                        IList<int> srcCols = null, srcRows = null;
                        // The lists come back filled with the cells that make up the slot; the
                        // source uses the first column and the first row.
                        view.GetCellsBySlotNumber(curNum.Value, ref srcCols, ref srcRows);
                        if (srcCols == null || srcCols.Count == 0)
                        {
                            throw CircuitToolsShared.Fail(-32000, "SourceSlotNotFound",
                                $"Slot {curNum.Value} (the circuit's current slot) was not found in panel {targetPanelId}'s schedule.");
                        }
                        int srcCol = srcCols[0], srcRow = srcRows[0];
                        // If the resolved source cell doesn't hold OUR circuit, fail closed —
                        // never move a different circuit.
                        var holder = view.GetCircuitIdByCell(srcCol, srcRow);
                        // An empty cell (null holder) fails the same way as a cell held by another
                        // circuit.
                        if (holder == null || holder.GetIdValue() != circuitId.Value)
                        {
                            throw CircuitToolsShared.Fail(-32000, "SlotResolveMismatch",
                                $"The resolved source slot {curNum.Value} holds circuit {(holder?.GetIdValue().ToString()) ?? "none"}, not {circuitId.Value}. " +
                                $"The circuit may span the panel differently than its number implies.");
                        }
                        IList<int> dstCols = null, dstRows = null;
                        view.GetCellsBySlotNumber(slot.Value, ref dstCols, ref dstRows);
                        if (dstCols == null || dstCols.Count == 0)
                        {
                            throw CircuitToolsShared.Fail(McpJsonRpc.InvalidParams, "TargetSlotNotFound", $"Slot {slot.Value} is not a valid slot in panel {targetPanelId}'s schedule.");
                        }
                        // The target cell pairs the first reported column with the last reported
                        // row, unlike the source, which takes the first of each.
                        int dstCol = dstCols[0], dstRow = dstRows[dstRows.Count - 1];

                        // Lock states are read before the transaction so they can be cleared for
                        // the check and the move, then restored afterwards.
                        bool srcLocked = view.IsSlotLocked(srcCol, srcRow);
                        bool dstLocked = view.IsSlotLocked(dstCol, dstRow);
                        // The before-snapshot is taken outside the move transaction and, like the
                        // after-snapshot, leaves out the moving circuit.
                        var allCktsBefore = PanelCircuitNumbers(doc, targetPanelId, circuitId.Value);

                        using (var tx = new Transaction(doc, "Move circuit to slot"))
                        {
                            tx.Start();
                            if (srcLocked)
                            {
                                view.SetLockSlot(srcCol, srcRow, false);
                            }
                            if (dstLocked)
                            {
                                view.SetLockSlot(dstCol, dstRow, false);
                            }
                            if (!view.CanMoveSlotTo(srcCol, srcRow, dstCol, dstRow))
                            {
                                // The unlocks are already applied, so the transaction is rolled
                                // back explicitly before throwing; the group rollback follows in
                                // the outer catch.
                                tx.RollBack();
                                throw new McpException(-32003,
                                    $"Revit will not move the circuit to slot {slot.Value}. The target slot must exist and be the right size " +
                                    $"for the circuit's pole count.",
                                    new JObject
                                    {
                                        ["kind"] = "CannotMoveSlot",
                                        ["sourceLocked"] = srcLocked,
                                        ["targetLocked"] = dstLocked,
                                        ["circuitType"] = circuit.CircuitType.ToString()
                                    });
                            }
                            try
                            {
                                view.MoveSlotTo(srcCol, srcRow, dstCol, dstRow);
                            }
                            catch (Exception ex)
                            {
                                throw CircuitToolsShared.Fail(-32000, "MoveSlotFailed",
                                    $"Revit rejected moving the circuit to slot {slot.Value}: {ex.Message}.");
                            }
                            // Locks are re-applied crosswise: a lock that was on the source now
                            // sits on the destination cell, and a destination lock moves to the
                            // source cell.
                            if (srcLocked)
                            {
                                view.SetLockSlot(dstCol, dstRow, true);
                            }
                            if (dstLocked)
                            {
                                view.SetLockSlot(srcCol, srcRow, true);
                            }
                            // Regenerating makes the circuit numbers current before the
                            // after-snapshot is read.
                            doc.Regenerate();
                            mcp.Commit(tx, "Move circuit to slot");
                        }
                        slotMoved = true;

                        // Which OTHER circuits changed number = the displaced occupants (a swap).
                        var allCktsAfter = PanelCircuitNumbers(doc, targetPanelId, circuitId.Value);
                        bool unexpectedDisplacement = false;   // a circuit other than a space was displaced
                        foreach (var kv in allCktsBefore)
                        {
                            // Example: before {42:"7"} and after {42:"3"} records circuit 42 from
                            // 7 to 3, while a circuit that left the panel or kept its number is
                            // skipped.
                            if (!allCktsAfter.TryGetValue(kv.Key, out var after) || string.Equals(after, kv.Value, StringComparison.Ordinal))
                            {
                                continue;     // unchanged, or no longer on this panel
                            }
                            var other = doc.GetElement(kv.Key.MakeElementId()) as ElectricalSystem;
                            // Only Space circuits may be displaced silently; a missing element
                            // counts as not allowed.
                            bool allowed = other != null && other.CircuitType == CircuitType.Space;
                            if (!allowed)
                            {
                                unexpectedDisplacement = true;
                            }
                            // Displaced Space circuits are listed too, so swappedWith can be
                            // non-empty on a successful move with no swapIfOccupied.
                            swappedWith.Add(new JObject { ["circuitId"] = kv.Key, ["from"] = kv.Value, ["to"] = after, ["circuitType"] = other?.CircuitType.ToString() ?? "" });
                        }

                        // A circuit was displaced and the caller did not allow a swap — fail
                        // closed; the whole group is rolled back.
                        if (unexpectedDisplacement && !swapIfOccupied)
                        {
                            // The throw is caught below, and the group rollback undoes the slot
                            // move even though its transaction was already committed.
                            throw new McpException(-32003,
                                $"Slot {slot.Value} is occupied, so the move would have SWAPPED circuits (" +
                                string.Join(", ", swappedWith.Select(s => $"circuit {s["circuitId"]} {s["from"]} -> {s["to"]}")) +
                                "). Nothing was changed. Move the other circuit out first, or pass swapIfOccupied:true if the swap is intended.",
                                new JObject { ["kind"] = "SlotOccupied", ["wouldSwapWith"] = swappedWith });
                        }
                    }
                }

                // After a panel reassignment, refresh DM for the circuit and its elements.
                if (reassigned)
                {
                    // If enumerating the circuit's elements throws, the ids gathered so far are
                    // still passed to the refresh.
                    var touched = new List<ElementId>();
                    try
                    {
                        foreach (Element e in circuit.Elements)
                        {
                            touched.Add(e.Id);
                        }
                    }
                    catch
                    {
                    }
                    CircuitToolsShared.RefreshDmAfterCircuitChange(doc, touched, new[] { circuit });
                }
                // Assimilate merges the nested transactions into a single undo entry.
                grp.Assimilate();
            }
            catch (McpException)
            {
                try
                {
                    // Rollback errors are swallowed so the original McpException is what reaches
                    // the caller.
                    grp.RollBack();
                }
                catch
                {
                }
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    grp.RollBack();
                }
                catch
                {
                }
                // Non-MCP exceptions are wrapped with kind RevitApiFailed after the group
                // rollback.
                throw new McpException(-32000, $"Move circuit failed: {ex.Message}",
                    new JObject { ["kind"] = "RevitApiFailed" });
            }

            // targetPanelId is always assigned here, because both branches of step 1 either set it
            // or throw.
            var result = new JObject { ["reassignedPanel"] = reassigned, ["slotMoved"] = slotMoved, ["alreadyAtSlot"] = alreadyAtSlot, ["targetPanelId"] = targetPanelId };
            if (swappedWith.Count > 0)
            {
                result["swappedWith"] = swappedWith;
            }
            // The circuit is serialised only while its Revit object is still valid.
            if (circuit.IsValidObject)
            {
                result["circuit"] = CircuitToolsShared.CircuitToJson(circuit, true);
            }
            // A panel reassign is a pure association change; say so on the reassign path.
            if (reassigned)
            {
                CircuitToolsShared.NoteNoRecalculateNeeded(result);
            }
            // Surface any warnings Revit produced during the edit.
            mcp.AttachWarnings(result);
            return (JToken)result;
        });
    }
}
