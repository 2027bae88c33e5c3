/*
 * Deletes the requested elements from a Revit document inside one transaction group, then reports
 * the electrical circuits that lost all their loads. It snapshots every circuit the target devices
 * are on before the delete, because the devices can no longer be queried once they are gone. After
 * the delete it re-reads each snapshotted circuit by id. When deleteOrphanedCircuits is set, it
 * deletes the empty ones in a second transaction in the same group, so both deletes commit or roll
 * back together. The result lists deleted ids, unresolved ids and orphaned circuits, with a note
 * explaining what happened to them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    internal static class DeleteElementsTool
    {
        /// <summary>
        /// Captures a circuit's identity and panel position while its loads still exist, so it can
        /// still be reported after those devices are deleted.
        /// </summary>
        private sealed class CircuitSnapshot
        {
            public long CircuitId;
            public string CircuitNumber;
            public long PanelId;
            public string PanelName;
            public int StartSlot;
            public int Poles;

            /// <summary>
            /// A panel id or start slot of 0, the default left when a read threw, serializes as
            /// null. becameSpare is fixed at true because ToJson is only called on snapshots that
            /// IsEmptySurvivor has confirmed empty.
            /// </summary>
            public JObject ToJson() => new JObject
            {
                ["circuitId"] = CircuitId,
                ["circuitNumber"] = CircuitNumber ?? "",
                ["panelId"] = PanelId > 0 ? (JToken)PanelId : JValue.CreateNull(),
                ["panelName"] = PanelName ?? "",
                ["startSlot"] = StartSlot > 0 ? (JToken)StartSlot : JValue.CreateNull(),
                ["poles"] = Poles,
                ["becameSpare"] = true
            };
        }

        /// <summary>
        /// The null check and element id parsing happen before dispatch. Everything that touches
        /// the document runs inside the RunAsync callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds");
            // A missing or null flag means false, so circuits left empty are kept as spares by
            // default.
            bool deleteOrphanedCircuits = args.Value<bool?>("deleteOrphanedCircuits") ?? false;
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.ResolveAny(uiapp, args);
                var doc = target.Document;
                var validIds = new List<ElementId>();
                var notFound = new List<long>();
                // Ids that do not resolve go to notFoundElementIds instead of failing the whole
                // request.
                foreach (var id in requestedIds)
                {
                    if (doc.GetElement(id.MakeElementId()) == null) notFound.Add(id);
                    else validIds.Add(id.MakeElementId());
                }

                var deleted = new JArray();
                int deletedCount = 0;
                var orphanedCircuits = new JArray();
                var deletedOrphans = new JArray();
                McpWriteScope scope = null;

                // If no id resolved, no transaction is opened, scope stays null and the result
                // reports zero deletions.
                if (validIds.Count > 0)
                {
                    // This must run before the delete, because the circuits are reached through
                    // the devices being deleted.
                    var carrier = CircuitsCarrying(doc, validIds);

                    using (scope = new McpWriteScope(uiapp, 1))
                    using (var group = new TransactionGroup(doc, "Delete elements"))
                    {
                        group.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Delete elements"))
                            {
                                t.Start();
                                // The returned ids include dependents Revit removed along with the
                                // requested elements, so deletedCount can exceed validIds.Count.
                                var ids = doc.Delete(validIds);
                                scope.Commit(t, "Delete elements");
                                if (ids != null)
                                {
                                    deletedCount = ids.Count;
                                    foreach (var did in ids) deleted.Add(did.GetIdValue());
                                }
                            }

                            // Each circuit is re-read after the delete. A circuit Revit removed
                            // together with its last load no longer resolves, so IsEmptySurvivor
                            // returns false and it is not listed.
                            var examined = carrier.Where(c => IsEmptySurvivor(doc, c.CircuitId)).ToList();
                            foreach (var circuit in examined) orphanedCircuits.Add(circuit.ToJson());

                            if (deleteOrphanedCircuits && examined.Count > 0)
                            {
                                // Drops circuits that no longer exist, so the second Delete
                                // receives only live ids.
                                var toDelete = examined.Select(c => c.CircuitId.MakeElementId())
                                    .Where(id => doc.GetElement(id) != null)
                                    .ToList();
                                if (toDelete.Count > 0)
                                {
                                    using (var t = new Transaction(doc, "Delete orphaned circuits"))
                                    {
                                        t.Start();
                                        var gone = doc.Delete(toDelete);
                                        scope.Commit(t, "Delete orphaned circuits");
                                        // Each orphan id is added both to its own list and to the
                                        // overall deleted list and count.
                                        if (gone != null) foreach (var gid in gone)
                                        {
                                            deletedOrphans.Add(gid.GetIdValue());
                                            deleted.Add(gid.GetIdValue());
                                            deletedCount++;
                                        }
                                    }
                                }
                            }

                            // Assimilate merges both transactions into a single undo entry named
                            // after the group.
                            group.Assimilate();
                        }
                        catch (McpException)
                        {
                            // Errors from RollBack are discarded, so the original McpException
                            // propagates unchanged.
                            try { group.RollBack(); } catch { }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            try { group.RollBack(); } catch { }
                            // Any other failure is wrapped as a ServerError of kind
                            // RevitApiFailed. The count in the message covers only the ids that
                            // resolved.
                            throw new McpException(McpErrorCodes.ServerError,
                                "Delete failed; no elements were deleted (rolled back). " +
                                $"Attempted {validIds.Count} element(s): {ex.Message}",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["deletedCount"] = deletedCount,
                    ["deletedElementIds"] = deleted,
                    ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray()),
                    ["orphanedCircuits"] = orphanedCircuits
                };
                // deletedOrphanedCircuitIds is present whenever the flag was set, even when it is
                // empty.
                if (deleteOrphanedCircuits) result["deletedOrphanedCircuitIds"] = deletedOrphans;
                // With the flag set, the note gives how many circuits were actually deleted.
                // Without it, the note gives how many were kept and still hold their slots.
                if (orphanedCircuits.Count > 0)
                    result["orphanedCircuitNote"] = deleteOrphanedCircuits
                        ? $"{deletedOrphans.Count} circuit(s) were left with no loads by this delete and were " +
                          "deleted too (deleteOrphanedCircuits=true), freeing their panel slots. Any listed in " +
                          "orphanedCircuits but not in deletedOrphanedCircuitIds could not be removed."
                        : $"{orphanedCircuits.Count} circuit(s) were left with no loads by this delete and were KEPT as " +
                          "spares, still occupying their panel slots — that is what Revit's suppressed " +
                          "\"preserve the spare\" prompt decided. Their ids are in orphanedCircuits; pass " +
                          "deleteOrphanedCircuits=true (or delete_elements on those ids) to free the slots. " +
                          "Check the panel's occupancy with list_panel_slots.";
                // scope is null when nothing resolved, so warnings are attached only when a write
                // scope was opened.
                scope?.AttachWarnings(result);
                return (JToken)result;
            });
        }

        /// <summary>Circuits whose load is on the given devices, keyed by circuit id
        /// so a three-phase circuit loses one entry, not three.</summary>
        private static List<CircuitSnapshot> CircuitsCarrying(Document doc, List<ElementId> ids)
        {
            // Several devices on one circuit produce a single snapshot, and one device on several
            // circuits produces one snapshot per circuit.
            var byId = new Dictionary<long, CircuitSnapshot>();
            foreach (var id in ids)
            {
                // Every Revit read is wrapped, so an unreadable element or property skips only
                // that element or field instead of aborting the scan.
                FamilyInstance device = null;
                try { device = doc.GetElement(id) as FamilyInstance; } catch { }
                var mep = device?.MEPModel;
                // Elements that are not family instances with an MEP model, such as walls,
                // contribute no circuits.
                if (mep == null) continue;

                IEnumerable<ElectricalSystem> systems;
                try { systems = mep.GetElectricalSystems(); }
                catch { continue; }
                if (systems == null) continue;

                foreach (var system in systems)
                {
                    if (system == null || !system.IsValidObject) continue;
                    long circuitId;
                    try { circuitId = system.Id.GetIdValue(); }
                    catch { continue; }
                    // The first device seen on a circuit supplies its snapshot. Later devices on
                    // the same circuit add nothing.
                    if (byId.ContainsKey(circuitId)) continue;
                    Element panel = null;
                    try { panel = system.BaseEquipment; } catch { }
                    // Circuits without base equipment are skipped, so only circuits attached to a
                    // panel can be reported.
                    if (panel == null) continue;

                    var snapshot = new CircuitSnapshot { CircuitId = circuitId };
                    try { snapshot.CircuitNumber = system.CircuitNumber; } catch { }
                    try { snapshot.PanelId = panel.Id.GetIdValue(); } catch { }
                    try { snapshot.PanelName = system.PanelName; } catch { }
                    try { snapshot.StartSlot = system.StartSlot; } catch { }
                    // Poles is clamped to at least 1, and falls back to 1 if the read throws. For
                    // example, a reading of 0 becomes 1.
                    try { snapshot.Poles = Math.Max(1, system.PolesNumber); } catch { snapshot.Poles = 1; }
                    byId[circuitId] = snapshot;
                }
            }
            return byId.Values.ToList();
        }

        /// <summary>Whether a surviving circuit has lost its load — the survivor
        /// the "preserve the spare" prompt leaves behind.</summary>
        private static bool IsEmptySurvivor(Document doc, long circuitId)
        {
            ElectricalSystem system;
            // An id that no longer resolves to an electrical system, including one Revit deleted
            // with its loads, returns false so that it is not reported.
            try { system = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem; }
            catch { return false; }
            if (system == null || !system.IsValidObject) return false;

            // Revit's own spare and space circuits.
            try
            {
                // Space and Spare circuits count as empty regardless of their member list.
                if (system.CircuitType == CircuitType.Space || system.CircuitType == CircuitType.Spare)
                    return true;
            }
            catch { }

            try
            {
                var members = system.Elements;
                // For example, a circuit whose only device was just deleted has Elements.Size 0,
                // so this returns true.
                return members == null || members.Size == 0;
            }
            catch
            {
                // A circuit whose members cannot be read is treated as empty, so it is listed, and
                // it is deleted when the flag is set.
                return true;
            }
        }
    }
}
