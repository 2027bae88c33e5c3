/*
 * Deletes the requested elements from the resolved document inside one transaction group, then
 * finds the panel-fed circuits the delete left without loads. Requested ids are split into those
 * that resolve and those that do not. CircuitsCarrying snapshots the circuits of the resolved
 * elements before anything is removed. After the delete, IsEmptySurvivor re-checks each snapshot,
 * and with deleteOrphanedCircuits the empty ones are removed in a second transaction. Both
 * transactions are merged into one undo step, or the whole group is rolled back on any failure.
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
    /// delete_elements — remove elements from the target document by id.
    ///
    /// Reports every id that Document.Delete removed, the ids that were not found, and the panel-fed
    /// circuits that were left with no loads by the delete. With deleteOrphanedCircuits those circuits
    /// are deleted as well.
    /// </summary>
    internal static class DeleteElementsTool
    {
        /// <summary>
        /// Arguments are checked on the calling thread, and all document work runs inside the
        /// RevitDispatcher callback, whose result becomes the task's value.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpJsonRpc.ErrInvalidParams, "request is required.");

            var requestedIds = ArgParse.RequireElementIds(args, "elementIds");
            // An absent or null deleteOrphanedCircuits means false, so orphaned circuits are then
            // only reported and kept.
            var deleteOrphanedCircuits = args.Value<bool?>("deleteOrphanedCircuits") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;

                var found = new List<ElementId>();
                var notFound = new List<long>();
                foreach (var id in requestedIds)
                {
                    // Duplicate requested ids are not merged here, so each occurrence is looked up
                    // and added again.
                    if (doc.GetElement(id.MakeElementId()) != null) found.Add(id.MakeElementId());
                    else notFound.Add(id);
                }

                var deleted = new JArray();
                var deletedCount = 0;
                var orphaned = new JArray();
                var removedExtra = new JArray();
                // It is declared outside the if so warnings can be attached at the end. It stays
                // null when nothing resolved, and then no write-scope warnings are added.
                McpWriteScope? scope = null;

                // With no resolvable ids no transaction is opened, and the response reports zero
                // deletions with every id listed as not found.
                if (found.Count > 0)
                {
                    // Taken BEFORE the delete — afterwards a removed system is just a dead element.
                    var carrying = CircuitsCarrying(doc, found);

                    using (scope = new McpWriteScope(uiapp, uidocIndex: 1))
                    using (var group = new TransactionGroup(doc, "Delete elements"))
                    {
                        group.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Delete elements"))
                            {
                                t.Start();
                                // Document.Delete returns every id it removed, including dependent
                                // elements deleted along with the requested ones, so deletedCount
                                // can exceed found.Count.
                                var removed = doc.Delete(found);
                                scope.Commit(t, "Delete elements");
                                if (removed != null)
                                {
                                    deletedCount = removed.Count;
                                    foreach (var id in removed)
                                        deleted.Add(id.GetIdValue());
                                }
                            }

                            // Circuits that just lost their last load.
                            var survivors = carrying.Where(c => IsEmptySurvivor(doc, c.CircuitId)).ToList();
                            // Every empty surviving circuit is reported here, whether or not it is
                            // deleted next.
                            foreach (var circuit in survivors) orphaned.Add(circuit.ToJson());

                            if (deleteOrphanedCircuits && survivors.Count > 0)
                            {
                                // Deleted in a separate transaction, after the requested elements.
                                var circuitIds = survivors.Select(c => c.CircuitId.MakeElementId())
                                    .Where(id => doc.GetElement(id) != null).ToList();
                                // Circuits that no longer resolve are filtered out first, and if
                                // none remain no second transaction is started.
                                if (circuitIds.Count > 0)
                                {
                                    using var t = new Transaction(doc, "Delete orphaned circuits");
                                    t.Start();
                                    var removedCircuits = doc.Delete(circuitIds);
                                    scope.Commit(t, "Delete orphaned circuits");
                                    if (removedCircuits != null)
                                        foreach (var id in removedCircuits)
                                        {
                                            removedExtra.Add(id.GetIdValue());
                                            // Each removed circuit goes into the main deleted list
                                            // and count, and separately into removedExtra for
                                            // deletedOrphanedCircuitIds.
                                            deleted.Add(id.GetIdValue());
                                            deletedCount++;
                                        }
                                }
                            }

                            // Assimilate merges both transactions into a single undo entry named
                            // after the group.
                            group.Assimilate();
                        }
                        catch (McpException) { try { group.RollBack(); } catch {} throw; }
                        catch (Exception ex)
                        {
                            // Rolling back the group also undoes the first transaction, so a
                            // failure while deleting circuits still leaves nothing deleted. An
                            // exception from RollBack itself is swallowed so that the original
                            // error is the one reported.
                            try { group.RollBack(); } catch {}
                            throw new McpException(-32000,
                                $"Delete failed; no elements were deleted (rolled back). " +
                                $"Attempted {found.Count} element(s): {ex.Message}",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                var response = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["deletedCount"] = deletedCount,
                    ["deletedElementIds"] = deleted,
                    ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray()),
                    ["orphanedCircuits"] = orphaned,
                };
                // deletedOrphanedCircuitIds appears only when the flag was passed, even if it is
                // empty.
                if (deleteOrphanedCircuits)
                    response["deletedOrphanedCircuitIds"] = removedExtra;
                // The note's count is the number of circuits actually removed, so any gap between
                // orphaned and removedExtra marks circuits that could not be deleted.
                if (orphaned.Count > 0)
                    response["orphanedCircuitNote"] = deleteOrphanedCircuits
                        ? $"{removedExtra.Count} circuit(s) were left with no loads by this delete and were " +
                          $"deleted too (deleteOrphanedCircuits=true), freeing their panel slots. Any listed " +
                          $"in orphanedCircuits but not in deletedOrphanedCircuitIds could not be removed."
                        : $"{orphaned.Count} circuit(s) were left with no loads by this delete and were KEPT as " +
                          $"spares, still occupying their panel slots — that is what Revit's suppressed " +
                          $"\"preserve the spare\" prompt decided. Their ids are in orphanedCircuits; pass " +
                          $"deleteOrphanedCircuits=true (or delete_elements on those ids) to free the slots. " +
                          $"Check the panel's occupancy with list_panel_slots.";
                scope?.AttachWarnings(response);
                return response;
            });
        }

        // ============================================================================================
        // Circuit bookkeeping
        //
        // Taken BEFORE the delete: once the equipment is gone its circuits can no longer be reached
        // from it. Those circuits that are left with no loads afterwards are reported as orphaned.
        // ============================================================================================

        private sealed class CircuitSnapshot
        {
            /// <summary>
            /// Values captured while the circuit could still be reached from its equipment. Fields
            /// that could not be read keep null or 0.
            /// </summary>
            public long CircuitId;
            public string CircuitNumber;
            public long PanelId;
            public string PanelName;
            public int StartSlot;
            public int Poles;

            /// <summary>
            /// Zero or negative panel ids and start slots are written as null. becameSpare is
            /// always true because only circuits that passed IsEmptySurvivor are serialized.
            /// </summary>
            public JObject ToJson() => new JObject
            {
                ["circuitId"] = CircuitId,
                ["circuitNumber"] = CircuitNumber ?? "",
                ["panelId"] = PanelId > 0 ? (JToken)PanelId : JValue.CreateNull(),
                ["panelName"] = PanelName ?? "",
                ["startSlot"] = StartSlot > 0 ? (JToken)StartSlot : JValue.CreateNull(),
                ["poles"] = Poles,
                ["becameSpare"] = true,
            };
        }

        /// <summary>
        /// The panel-fed electrical circuits attached to the given components, gathered before a delete.
        /// </summary>
        private static List<CircuitSnapshot> CircuitsCarrying(Document doc, List<ElementId> ids)
        {
            // Keyed by circuit id, so a circuit feeding several deleted components is snapshotted
            // only once.
            var byId = new Dictionary<long, CircuitSnapshot>();

            foreach (var id in ids)
            {
                FamilyInstance? comp = null;
                // A failure reading an element, its MEP model or its systems skips that element
                // rather than aborting the delete.
                try { comp = doc.GetElement(id) as FamilyInstance; } catch { }
                if (comp?.MEPModel == null) continue;

                IEnumerable<ElectricalSystem>? systems = null;
                try { systems = comp.MEPModel.GetElectricalSystems(); }
                catch { continue; }
                if (systems == null) continue;

                foreach (var sys in systems)
                {
                    if (sys == null || !sys.IsValidObject) continue;
                    long cid;
                    try { cid = sys.Id.GetIdValue(); } catch { continue; }
                    if (byId.ContainsKey(cid)) continue;

                    Element? panel = null;
                    try { panel = sys.BaseEquipment; } catch { }
                    if (panel == null) continue;   // not a panel-fed circuit; nothing to report

                    var snap = new CircuitSnapshot { CircuitId = cid };
                    // Each property is read in its own try, so one unreadable field keeps its
                    // default while the rest still fill in.
                    try { snap.CircuitNumber = sys.CircuitNumber; } catch { }
                    try { snap.PanelId = panel.Id.GetIdValue(); } catch { }
                    try { snap.PanelName = sys.PanelName; } catch { }
                    try { snap.StartSlot = sys.StartSlot; } catch { }
                    // Poles is at least 1: a reported 0 becomes 1, and so does a read failure.
                    try { snap.Poles = Math.Max(1, sys.PolesNumber); } catch { snap.Poles = 1; }
                    byId[cid] = snap;
                }
            }
            return byId.Values.ToList();
        }

        /// <summary>Is this circuit still there with nothing connected — a spare <i>in name only</i>?</summary>
        private static bool IsEmptySurvivor(Document doc, long circuitId)
        {
            ElectricalSystem? sys;
            try { sys = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem; }
            catch { return false; }
            // A circuit that was removed along with its loads no longer resolves, so it is not
            // reported as orphaned.
            if (sys == null || !sys.IsValidObject) return false;

            // A circuit Revit kept as a spare or a space has lost its loads.
            try
            {
                if (sys.CircuitType == CircuitType.Spare
                 || sys.CircuitType == CircuitType.Space)
                    return true;
            }
            catch { }

            try
            {
                var elements = sys.Elements;
                // A null, empty or unreadable element set counts as empty. A circuit still
                // carrying one remaining load returns false here.
                return elements == null || elements.Size == 0;
            }
            catch { return true; }
        }
    }
}
