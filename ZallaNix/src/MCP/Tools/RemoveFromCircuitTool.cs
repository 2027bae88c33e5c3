/*
 * Removes listed devices from an existing circuit and returns a report of which ids were removed,
 * which were not on the circuit, and which were missing from the document. The circuit's current
 * members are read into a set before any transaction, and each requested id is sorted into one of
 * three buckets. Only ids found in that set are passed to Revit. Removal, regeneration and capture
 * of the remaining circuit run in one transaction inside a transaction group, with the refresh
 * after commit but before assimilation. The final result wraps the bucket lists, the remaining
 * circuit when it still exists, and the scope's warnings.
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
    /// remove_from_circuit: ElectricalSystem.RemoveFromCircuit(ElementSet) — removes
    /// the listed devices from the system (they remain in the doc, just un-circuited). Ids not on
    /// this circuit are reported back (notOnCircuitElementIds) instead of throwing, unless every
    /// requested id is in one of those buckets (NothingToRemove). notFound ids (not in the doc at
    /// all) are recorded too. Whole group rolls back on a Revit-side failure.
    /// </summary>
    internal static class RemoveFromCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            long? circuitIdRaw = args.Value<long?>("circuitId");
            // Value<long?> returns null for an absent circuitId, which is rejected rather than
            // treated as zero.
            if (circuitIdRaw == null) throw new McpException(McpErrors.InvalidParams, "circuitId is required.");
            long circuitId = circuitIdRaw.Value;
            List<long> ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0) throw new McpException(McpErrors.InvalidParams, "elementIds must contain at least one device ElementId.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                Document doc = uiDoc.Document;

                if (doc.GetElement(circuitId.MakeElementId()) is not ElectricalSystem circuit)
                    throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotACircuit",
                        $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitId.MakeElementId())?.GetType().Name ?? "no such element"}).");

                // Membership is read once before any write; if enumerating circuit.Elements
                // throws, the set stays empty or partial, and the affected ids are then reported
                // as notOnCircuit.
                HashSet<long> members = new HashSet<long>();
                try
                {
                    foreach (Element member in circuit.Elements)
                        members.Add(member.Id.GetIdValue());
                }
                catch { }

                var toRemove = new ElementSet();
                var removedIds = new List<long>();
                var notOnCircuit = new List<long>();
                var notFound = new List<long>();
                // For example, ids [10, 11, 12], where 10 is a member, 11 exists but is not a
                // member and 12 is gone, gives removed [10], notOnCircuit [11] and notFound [12],
                // and the call proceeds.
                foreach (long id in ids)
                {
                    Element el = doc.GetElement(id.MakeElementId());
                    if (el == null) { notFound.Add(id); continue; }
                    if (members.Contains(id)) { toRemove.Insert(el); removedIds.Add(id); }
                    else notOnCircuit.Add(id);
                }

                // The request fails only when no id is removable; a mix of removable and other ids
                // succeeds and reports the rest.
                if (removedIds.Count == 0)
                    throw CircuitToolsShared.Fail(McpErrors.InvalidParams, "NothingToRemove",
                        $"None of the {ids.Count} requested element(s) are on circuit {circuitId} " +
                        $"(notOnCircuit: [{string.Join(",", notOnCircuit)}], notFound: [{string.Join(",", notFound)}]).");

                JObject resultJson = null;
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    using var group = new TransactionGroup(doc, "Remove from circuit");
                    group.Start();
                    try
                    {
                        using (var tx = new Transaction(doc, "Remove from circuit"))
                        {
                            tx.Start();
                            try
                            {
                                // toRemove holds only elements whose ids were in the member set
                                // read above.
                                circuit.RemoveFromCircuit(toRemove);
                            }
                            catch (System.Exception ex)
                            {
                                throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "RemoveFailed",
                                    $"Revit rejected removing the device(s) from circuit {circuitId}: {ex.Message}.");
                            }
                            // Regenerating first lets the validity check below see whether the
                            // circuit survived the removal.
                            doc.Regenerate();

                            // Removing everything leaves an invalid handle; otherwise re-read membership to surface the remainder.
                            if (circuit.IsValidObject)
                                resultJson = CircuitToolsShared.CircuitToJson(circuit, true);
                            // The remaining circuit is captured before this commit, inside the
                            // same transaction as the removal.
                            scope.Commit(tx, "Remove from circuit");
                        }

                        // Removed ids are converted back to ElementIds for the refresh, which runs
                        // after the commit but inside the group, so its failure still rolls back
                        // the removal.
                        CircuitToolsShared.RefreshDmAfterCircuitChange(doc, removedIds.Select(v => v.MakeElementId()).ToList(), new[] { circuit });
                        group.Assimilate();
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (System.Exception ex)
                    {
                        // Rollback errors are swallowed so the original failure reaches the
                        // caller; non-MCP exceptions are wrapped with kind RevitApiFailed.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError, "Remove from circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed", });
                    }
                }

                // Built only on success after the scope closes; the counts come from the buckets
                // sorted before the write, not from reading the document again.
                var result = new JObject
                {
                    ["circuitId"] = circuitId,
                    ["requestedCount"] = ids.Count,
                    ["removedCount"] = removedIds.Count,
                    ["removedElementIds"] = new JArray(removedIds.Cast<object>().ToArray()),
                    ["notOnCircuitElementIds"] = new JArray(notOnCircuit.Cast<object>().ToArray()),
                    ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray()),
                };
                // The circuit key is omitted when the circuit handle became invalid after the
                // removal.
                if (resultJson != null) result["circuit"] = resultJson;
                // The no-recalculate note goes on the outer report, not on the nested circuit
                // JSON.
                CircuitToolsShared.NoteNoRecalculateNeeded(result);
                scope.AttachWarnings(result);
                return result;
            });
        }
    }
}
