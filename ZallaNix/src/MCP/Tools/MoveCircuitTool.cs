/*
 * Moves an electrical circuit to another panel, to another slot in its panel's schedule, or both,
 * and reports what changed. ExecuteAsync validates its arguments, then inside
 * RevitDispatcher.RunAsync checks the optional expectCircuitNumber and expectPanelId guards before
 * touching the model. The reassignment and the slot move each run in their own Transaction
 * committed through McpWriteScope. Both are nested in one TransactionGroup that is assimilated on
 * success and rolled back on any exception. Swaps are found by snapshotting the other circuits'
 * numbers on the target panel with PanelCircuitNumbers before the move and comparing them
 * afterwards. FindOrCreateScheduleView supplies the PanelScheduleView the slot move works through.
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
    /// MCP tool: move a circuit to another panel and/or to another slot in its panel's schedule.
    ///
    ///   * <c>panelId</c> given → the circuit is first reassigned to that panel (<c>SelectPanel</c>).
    ///   * <c>slot</c> given → the circuit is moved inside that panel's schedule view with
    ///     <c>MoveSlotTo</c>, after <c>CanMoveSlotTo</c> has accepted the move.
    ///
    /// If the move displaces other (non-space) circuits, i.e. it would swap circuits, everything
    /// is rolled back and the occupied slot is reported, unless <c>swapIfOccupied</c> is true.
    /// </summary>
    internal static class MoveCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrors.InvalidParams, "request is required.");

            // A missing or null circuitId throws InvalidParams before anything is dispatched to
            // Revit.
            long circuitId = args.Value<long?>("circuitId")
                             ?? throw new McpException(McpErrors.InvalidParams, "circuitId is required.");
            long? panelId = args.Value<long?>("panelId");
            int? slot = args.Value<int?>("slot");
            // At least one target is required; when both are given, the circuit is reassigned
            // first and the slot move then happens in the new panel.
            if (panelId == null && slot == null)
                throw new McpException(McpErrors.InvalidParams,
                    "Provide panelId (move to another panel) and/or slot (move to a slot within the panel).");
            // A null slot passes, but zero or a negative slot is rejected here rather than by
            // Revit.
            if (slot != null && slot.Value <= 0)
                throw new McpException(McpErrors.InvalidParams, "slot must be a positive slot number.");

            bool swapIfOccupied = args.Value<bool?>("swapIfOccupied") ?? false;
            // Optimistic-concurrency guards (read-then-write agents are async: the model may
            // have been re-numbered between listing the panel and issuing this move, which
            // would silently move a different circuit). Both optional, backwards-compatible.
            string expectCircuitNumber = args.Value<string>("expectCircuitNumber");
            // For a circuit with no feeding panel, this guard compares against -1, so any positive
            // expectPanelId fails it.
            long? expectPanelId = args.Value<long?>("expectPanelId");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                // The NotFound message names the element's actual type, or "no such element" when
                // the id resolves to nothing.
                ElectricalSystem circuit = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem
                    ?? throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotACircuit",
                        $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitId.MakeElementId())?.GetType().Name ?? "no such element"}).");
                // Norm strips spaces and the comparison ignores case, so an expected "1, 3"
                // matches a current "1,3" and the move goes ahead.
                if (!string.IsNullOrWhiteSpace(expectCircuitNumber)
                    && !string.Equals(Norm(circuit.CircuitNumber), Norm(expectCircuitNumber), StringComparison.OrdinalIgnoreCase))
                    throw CircuitToolsShared.Fail(McpErrorCodes.StateConflict, "StaleExpectation",
                        $"Circuit {circuitId} is now numbered '{circuit.CircuitNumber}', not '{expectCircuitNumber}' as expected, so " +
                        "nothing was moved. The model has changed since it was read; re-read the panel (list_panel_slots) and re-plan.");
                if (expectPanelId != null
                    && (circuit.BaseEquipment?.Id.GetIdValue() ?? -1) != expectPanelId.Value)
                    throw CircuitToolsShared.Fail(McpErrorCodes.StateConflict, "StaleExpectation",
                        $"Circuit {circuitId} is now fed from {(circuit.BaseEquipment == null ? "no panel" : $"panel {circuit.BaseEquipment.Id.GetIdValue()} ('{circuit.BaseEquipment.Name}')")}, " +
                        $"not panel {expectPanelId.Value} as expected, so nothing was moved. Re-read and re-plan.");

                // targetPanelId is assigned on both branches of the panelId test before use, and
                // the three flags feed the result JSON.
                bool reassigned = false, movedSlot = false, alreadyAtTarget = false;
                JArray swapped = new JArray();
                long targetPanelId;
                // Declared outside the using statement so it stays in scope for AttachWarnings
                // after the group has ended.
                McpWriteScope writeScope = null;

                // All phases (reassign + slot move/swap) run in ONE transaction group: if a later
                // phase fails, the earlier one rolls back too (e.g. a blocked swap would otherwise
                // keep a reassignment the caller never agreed to).
                using (writeScope = new McpWriteScope(uiapp, 1))
                using (TransactionGroup group = new TransactionGroup(doc, "Move circuit"))
                {
                    // Every Transaction below, including one FindOrCreateScheduleView may open, is
                    // committed inside this group, so a rollback of the group undoes all of them.
                    group.Start();
                    try
                    {
                        if (panelId != null)
                        {
                            FamilyInstance panel = doc.GetElement(panelId.Value.MakeElementId()) as FamilyInstance
                                ?? throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "InvalidPanel",
                                    $"panelId {panelId.Value} is not electrical equipment (expected a FamilyInstance panel).");

                            FamilyInstance current = circuit.BaseEquipment;
                            // If the circuit is already fed by the requested panel, no transaction
                            // runs and reassigned stays false, so the DM refresh and the
                            // recalculate note are skipped.
                            if (current == null || current.Id.GetIdValue() != panelId.Value)
                            {
                                using (Transaction tx = new Transaction(doc, "Reassign circuit panel"))
                                {
                                    tx.Start();
                                    try
                                    {
                                        // Any SelectPanel exception is turned into a
                                        // PanelAssignFailure McpException, which the catch below
                                        // handles by rolling back the group.
                                        circuit.SelectPanel(panel);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw CircuitToolsShared.PanelAssignFailure(panel, circuit, ex.Message, "move the circuit to");
                                    }
                                    // Regenerating before the commit means BaseEquipment and
                                    // CircuitNumber reflect the new panel when the slot phase
                                    // reads them.
                                    doc.Regenerate();
                                    writeScope.Commit(tx, "Reassign circuit panel");
                                }
                                reassigned = true;
                            }
                            targetPanelId = panelId.Value;
                        }
                        else
                        {
                            // Without panelId, the circuit must already be fed; otherwise there is
                            // no schedule to move within and NoPanel is raised.
                            FamilyInstance current = circuit.BaseEquipment
                                ?? throw CircuitToolsShared.Fail(McpErrorCodes.StateConflict, "NoPanel",
                                    "The circuit has no feeding panel, so it has no panel-schedule slot to move within. Provide panelId to assign one.");
                            targetPanelId = current.Id.GetIdValue();
                        }

                        if (slot != null)
                        {
                            // A view created here is made in its own transaction inside the group,
                            // so a later failure rolls its creation back as well.
                            PanelScheduleView view = FindOrCreateScheduleView(doc, targetPanelId, out bool viewCreated);

                            // The current slot is the first run of digits in the circuit number;
                            // for example, "12,14" gives 12.
                            int? currentSlot = ParseFirstInt(circuit.CircuitNumber);
                            if (currentSlot == null)
                                throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "CannotResolveSlot",
                                    $"Could not determine the circuit's current slot from its circuit number '{circuit.CircuitNumber}'.");

                            // Same slot: no transaction runs, alreadyAtTarget is true and
                            // slotMoved stays false.
                            if (currentSlot.Value == slot.Value)
                            {
                                alreadyAtTarget = true;
                            }
                            else
                            {
                                IList<int> fromCols = null, fromRows = null;
                                view.GetCellsBySlotNumber(currentSlot.Value, ref fromCols, ref fromRows);
                                if (fromCols == null || fromCols.Count == 0)
                                    throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "SourceSlotNotFound",
                                        $"Slot {currentSlot.Value} (the circuit's current slot) was not found in panel {targetPanelId}'s schedule.");

                                // The first cell reported for the current slot is used as the move
                                // origin.
                                int fromCol = fromCols[0];
                                int fromRow = fromRows[0];

                                // Verify GetCellsBySlotNumber(currentSlot) agrees with GetCircuitIdByCell(fromCol,
                                // fromRow): otherwise MoveSlotTo would pick the WRONG slot when the circuit
                                // spans the panel differently than its number implies, moving a different
                                // circuit than intended.
                                ElementId idAtSource = view.GetCircuitIdByCell(fromCol, fromRow);
                                // Checking the circuit id in that cell stops the move if the cell
                                // holds a different circuit or none.
                                if (idAtSource == null || idAtSource.GetIdValue() != circuitId)
                                    throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "SlotResolveMismatch",
                                        $"The resolved source slot {currentSlot.Value} holds circuit {idAtSource?.GetIdValue().ToString() ?? "none"}, not {circuitId}. " +
                                        "The circuit may span the panel differently than its number implies.");

                                // Snapshot circuit numbers so a swap/move triggered by occupancy can be detected
                                // afterwards (identity is stable; numbers are reassigned on move/recalc).
                                Dictionary<long, string> numbersBefore = PanelCircuitNumbers(doc, targetPanelId, circuitId);

                                IList<int> toCols = null, toRows = null;
                                view.GetCellsBySlotNumber(slot.Value, ref toCols, ref toRows);
                                if (toCols == null || toCols.Count == 0)
                                    throw CircuitToolsShared.Fail(McpErrors.InvalidParams, "TargetSlotNotFound",
                                        $"Slot {slot.Value} is not a valid slot in panel {targetPanelId}'s schedule.");
                                int toCol = toCols[0];
                                // The destination uses the first column entry and the last row
                                // entry returned for the target slot.
                                int toRow = toRows[toRows.Count - 1];

                                // The lock states only feed the CannotMoveSlot error data; they do
                                // not decide anything here.
                                bool sourceLocked = view.IsSlotLocked(fromCol, fromRow);
                                bool targetLocked = view.IsSlotLocked(toCol, toRow);

                                using (Transaction tx = new Transaction(doc, "Move circuit to slot"))
                                {
                                    tx.Start();
                                    // The check runs inside the started transaction; on refusal
                                    // that transaction is rolled back, and the throw then rolls
                                    // back the group, including any reassignment.
                                    if (!view.CanMoveSlotTo(fromCol, fromRow, toCol, toRow))
                                    {
                                        tx.RollBack();
                                        throw new McpException(McpErrorCodes.StateConflict,
                                            $"Revit will not move the circuit to slot {slot.Value}. The target slot must exist and be the right size " +
                                            "for the circuit's pole count. On Revit 2022 the source and target slots must also be unlocked (spares and spaces are created locked).",
                                            new JObject
                                            {
                                                ["kind"] = "CannotMoveSlot",
                                                ["sourceLocked"] = sourceLocked,
                                                ["targetLocked"] = targetLocked,
                                                ["circuitType"] = circuit.CircuitType.ToString()
                                            });
                                    }

                                    try
                                    {
                                        view.MoveSlotTo(fromCol, fromRow, toCol, toRow);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A Revit rejection becomes MoveSlotFailed with Revit's
                                        // message attached.
                                        throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "MoveSlotFailed",
                                            $"Revit rejected moving the circuit to slot {slot.Value}: {ex.Message}.");
                                    }
                                    // Regenerating before the commit makes the circuit numbers
                                    // read below reflect the move.
                                    doc.Regenerate();

                                    writeScope.Commit(tx, "Move circuit to slot");
                                }
                                movedSlot = true;

                                Dictionary<long, string> numbersAfter = PanelCircuitNumbers(doc, targetPanelId, circuitId);
                                bool occupiedSlotDisplaced = false;
                                // A circuit counts as displaced only if it appears in both
                                // snapshots and its number string differs ordinally; circuits
                                // missing from the after snapshot are not recorded.
                                foreach (KeyValuePair<long, string> before in numbersBefore)
                                {
                                    if (numbersAfter.TryGetValue(before.Key, out string afterNumber)
                                        && !string.Equals(afterNumber, before.Value, StringComparison.Ordinal))
                                    {
                                        ElectricalSystem displaced = doc.GetElement(before.Key.MakeElementId()) as ElectricalSystem;
                                        // Only Space circuits count as not occupying a slot. A
                                        // displaced space is still listed in swappedWith but does
                                        // not block the move.
                                        bool spareOrSpace = displaced != null
                                            && displaced.CircuitType == CircuitType.Space;
                                        if (!spareOrSpace)
                                            occupiedSlotDisplaced = true;
                                        swapped.Add(new JObject
                                        {
                                            ["circuitId"] = before.Key,
                                            ["from"] = before.Value,
                                            ["to"] = afterNumber,
                                            ["circuitType"] = displaced?.CircuitType.ToString() ?? ""
                                        });
                                    }
                                }

                                // This throw reaches the McpException catch, which rolls back the
                                // group and so undoes the committed slot move and any
                                // reassignment, matching the "Nothing was changed" message.
                                if (occupiedSlotDisplaced && !swapIfOccupied)
                                {
                                    throw new McpException(McpErrorCodes.StateConflict,
                                        $"Slot {slot.Value} is occupied, so the move would have SWAPPED circuits (" +
                                        $"{string.Join(", ", swapped.Select(s => $"circuit {s["circuitId"]} {s["from"]} -> {s["to"]}"))}" +
                                        "). Nothing was changed. Move the other circuit out first, or pass swapIfOccupied:true if the swap is intended.",
                                        new JObject
                                        {
                                            ["kind"] = "SlotOccupied",
                                            ["wouldSwapWith"] = swapped
                                        });
                                }
                            }
                        }

                        // After a reassignment, refresh DM for the circuit and the elements it feeds.
                        if (reassigned)
                        {
                            List<ElementId> elementIds = new List<ElementId>();
                            // If enumerating circuit.Elements fails, the refresh still runs with
                            // whatever ids were gathered, possibly none, plus the circuit itself.
                            try
                            {
                                foreach (Element element in circuit.Elements)
                                    elementIds.Add(element.Id);
                            }
                            catch { }
                            CircuitToolsShared.RefreshDmAfterCircuitChange(doc, elementIds, new[] { circuit });
                        }
                        // Assimilate merges the committed transactions into a single "Move
                        // circuit" undo entry.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A failed rollback is swallowed so the original McpException reaches the
                        // caller unchanged.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is reported as ServerError with kind RevitApiFailed
                        // after the rollback attempt.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Move circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                JObject result = new JObject
                {
                    ["reassignedPanel"] = reassigned,
                    ["slotMoved"] = movedSlot,
                    ["alreadyAtSlot"] = alreadyAtTarget,
                    ["targetPanelId"] = targetPanelId
                };
                if (swapped.Count > 0)
                    result["swappedWith"] = swapped;
                // The circuit is serialized only while it is still a valid Revit object.
                if (circuit.IsValidObject)
                    result["circuit"] = CircuitToolsShared.CircuitToJson(circuit, true);
                if (reassigned)
                    CircuitToolsShared.NoteNoRecalculateNeeded(result);
                // Warnings gathered by the write scope during the commits are added to the result.
                writeScope.AttachWarnings(result);
                return result;
            });
        }

        // ------------------------------ helpers ------------------------------

        private static string Norm(string s) => (s ?? "").Replace(" ", "").Trim();

        /// <summary>CircuitNumber per circuit id for a panel (used to detect swaps after a move).</summary>
        private static Dictionary<long, string> PanelCircuitNumbers(Document doc, long panelId, long exceptId)
        {
            // On any exception, the entries gathered so far are returned, possibly none; an empty
            // snapshot means no swap can be detected.
            var result = new Dictionary<long, string>();
            try
            {
                FamilyInstance panel = doc.GetElement(panelId.MakeElementId()) as FamilyInstance;
                // A panel with no MEPModel yields an empty dictionary instead of an error.
                if (panel?.MEPModel == null) return result;
                foreach (ElectricalSystem es in panel.MEPModel.GetAssignedElectricalSystems())
                {
                    long id = es.Id.GetIdValue();
                    // Skipping exceptId keeps the moved circuit's own renumbering from being read
                    // as a swap.
                    if (id == exceptId) continue;
                    result[id] = es.CircuitNumber ?? "";
                }
            }
            catch { }
            return result;
        }

        private static int? ParseFirstInt(string s)
        {
            // Null gives an empty string and no match; a digit run too large for int fails
            // TryParse; both return null.
            var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"\d+");
            return m.Success && int.TryParse(m.Value, out int v) ? v : (int?)null;
        }

        internal static PanelScheduleView FindOrCreateScheduleView(Document doc, long panelId, out bool created)
        {
            created = false;
            // Only non-template views are considered, a GetPanel failure skips that view, and the
            // first view whose panel id matches is returned.
            foreach (PanelScheduleView v in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
            {
                if (v.IsTemplate) continue;
                ElementId p = null;
                try { p = v.GetPanel(); } catch { }
                if (p != null && p.GetIdValue() == panelId) return v;
            }

            // When no view exists, one is created and committed directly with tx.Commit rather
            // than through McpWriteScope.
            using (Transaction tx = new Transaction(doc, "Create panel schedule view"))
            {
                tx.Start();
                PanelScheduleView created_view = PanelScheduleView.CreateInstanceView(doc, panelId.MakeElementId());
                tx.Commit();
                created = true;
                return created_view;
            }
        }
    }
}
