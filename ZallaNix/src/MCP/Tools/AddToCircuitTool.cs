/*
 * Validates an add-to-circuit request before dispatching to Revit. Inside the dispatched callback
 * it resolves the target document, confirms the circuit and every device, and adds the devices in
 * one transaction inside a transaction group. Circuit membership is recorded before the add, so
 * any element Revit pulls in beyond the requested ones can be detected after regeneration. Unless
 * merging is allowed, such extra members raise an error before anything is committed. Follow-up
 * updates run after the commit but before the group is assimilated, and warnings collected by the
 * write scope are attached to the returned circuit JSON.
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
    /// add_to_circuit: adds the listed devices to an existing ElectricalSystem via
    /// ElectricalSystem.AddToCircuit(ElementSet). No panel change is made. Errors:
    /// NotACircuit, NoConnector, AddFailed (system type mismatch), WireNetworkMerge.
    /// Whole group rolls back on any failure.
    /// </summary>
    internal static class AddToCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            // Value<long?> yields null for an absent circuitId, which is rejected here rather than
            // silently becoming zero.
            long? circuitIdRaw = args.Value<long?>("circuitId");
            if (circuitIdRaw == null) throw new McpException(McpErrors.InvalidParams, "circuitId is required.");
            long circuitId = circuitIdRaw.Value;
            List<long> ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0) throw new McpException(McpErrors.InvalidParams, "elementIds must contain at least one device ElementId.");
            // Only an explicit true enables merging; an absent, null or false value leaves merges
            // rejected.
            bool allowMerge = args.Value<bool?>("allowWireNetworkMerge") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                Document doc = uiDoc.Document;

                // The pattern test also fails when the id resolves to nothing; the message looks
                // the element up again only to name its type, falling back to "no such element".
                if (doc.GetElement(circuitId.MakeElementId()) is not ElectricalSystem circuit)
                    throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotACircuit",
                        $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitId.MakeElementId())?.GetType().Name ?? "no such element"}).");

                var toAdd = new ElementSet();
                var requestedIds = new List<ElementId>();
                var nonDevices = new List<string>();
                // Every id is checked before any write, so one bad element rejects the whole
                // request, and the error lists each failing id with its reason.
                foreach (long id in ids)
                {
                    Element el = doc.GetElement(id.MakeElementId());
                    if (el == null) { nonDevices.Add($"{id} (not found)"); continue; }
                    // An element qualifies if it has any circuitable connector type; this loop
                    // does not compare that type with the circuit's system type, so a mismatch
                    // surfaces later as AddFailed.
                    if (CircuitToolsShared.CircuitableConnectorTypes(el).Count == 0) { nonDevices.Add($"{id} ('{el.Name}') — {CircuitToolsShared.DescribeNotCircuitable(el)}"); continue; }
                    toAdd.Insert(el);
                    requestedIds.Add(el.Id);
                }

                if (nonDevices.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrors.InvalidParams, "NoConnector",
                        $"Cannot add to circuit {circuitId} ({circuit.SystemType}): {nonDevices.Count} of {ids.Count} " +
                        "element(s) cannot be circuited [" + string.Join("; ", nonDevices) + "]. A device needs an unused electrical connector of a circuitable system type matching the circuit.");

                JObject resultJson = null;
                List<long> unrequestedMembers = new List<long>();
                McpWriteScope scope = null;
                // The scope variable is declared outside the using so it is still reachable after
                // disposal, when its collected warnings are attached to the result.
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    using var group = new TransactionGroup(doc, "Add to circuit");
                    group.Start();
                    try
                    {
                        // Taken before the add so the later comparison can tell newly pulled-in
                        // members from ones that were already on the circuit.
                        HashSet<long> previousMembers = CircuitToolsShared.MembershipSnapshot(circuit);

                        using (var tx = new Transaction(doc, "Add to circuit"))
                        {
                            tx.Start();
                            try
                            {
                                // A false return is turned into an exception so both kinds of
                                // rejection leave through the same AddFailed error.
                                if (!circuit.AddToCircuit(toAdd))
                                    throw new System.InvalidOperationException("AddToCircuit returned false");
                            }
                            catch (System.Exception ex)
                            {
                                throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "AddFailed",
                                    $"Revit rejected adding the device(s) to circuit {circuitId}: {ex.Message}. " +
                                    $"The devices' connector system type must match the circuit ({circuit.SystemType}).");
                            }
                            // Regenerating here makes the membership read below reflect the add.
                            doc.Regenerate();

                            unrequestedMembers = CircuitToolsShared.UnrequestedMembers(circuit, previousMembers, requestedIds);
                            // For example, if the circuit now holds two elements that were neither
                            // requested nor in the snapshot, the count is 2 and, without
                            // allowWireNetworkMerge, this throws while the transaction is still
                            // open, so nothing is committed.
                            if (unrequestedMembers.Count > 0 && !allowMerge)
                                throw CircuitToolsShared.WireNetworkMergeError(doc, circuit, unrequestedMembers, requestedIds, "edit_circuits op add");

                            resultJson = CircuitToolsShared.CircuitToJson(circuit, true);
                            CircuitToolsShared.SeedRevitRatingFromDm(circuit);
                            scope.Commit(tx, "Add to circuit");
                        }

                        // These steps run after the transaction commits but still inside the
                        // group, so a failure here rolls the add back as well.
                        CircuitToolsShared.RefreshDmAfterCircuitChange(doc, requestedIds, new[] { circuit });
                        CircuitToolsShared.NoteNoRecalculateNeeded(resultJson);
                        CircuitToolsShared.NoteAllowedMerge(resultJson, unrequestedMembers);
                        // Assimilate folds the committed transaction into a single undo entry
                        // named after the group.
                        group.Assimilate();
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (System.Exception ex)
                    {
                        // Rollback errors are swallowed so the caller sees the original failure;
                        // McpException passes through unchanged, while any other exception is
                        // wrapped with kind RevitApiFailed.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError, "Add to circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed", });
                    }
                }
                // Reached only on success, because every failure path above rethrows.
                scope.AttachWarnings(resultJson);
                return resultJson;
            });
        }
    }
}
