/*
 * Three MCP tool entry points that create a Revit electrical circuit from devices, add devices to
 * an existing circuit, and remove devices from one. Each checks its JSON arguments on the calling
 * thread, then does its Revit work inside RevitDispatcher.RunAsync after resolving the target
 * document and requiring DM configuration. Writes go through one Transaction nested in a
 * TransactionGroup. McpWriteScope commits the transaction, a DM refresh follows, and the group is
 * assimilated on success or rolled back on any exception. Create and add reject devices pulled in
 * by a wire-network merge unless allowWireNetworkMerge is true, and warnings are attached to the
 * result after the using blocks close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Creates one circuit from a list of devices, optionally assigns it to a panel, and returns
    /// the circuit as JSON with its members.
    /// </summary>
    internal static class CreateCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Argument checks run before dispatch, so a malformed request fails without touching
            // the Revit thread.
            if (args is null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "elementIds must contain at least one device ElementId.");

            long? panelId = args.Value<long?>("panelId");
            string systemTypeName = args.Value<string>("systemType");
            // Only an explicit true enables merging; a missing, null or false value all give
            // false.
            var allowMerge = args.Value<bool?>("allowWireNetworkMerge") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                var doc = uiDoc.Document;

                // Validate every device up front (before opening a transaction) so a bad id or a
                // device without a circuit-able connector fails with a clean error message.
                var elementIds = new List<ElementId>();
                var problems = new List<string>();
                // Holds the connector types of the first circuitable device only; later devices
                // are not compared against it. For ids [10, 11] where device 10 offers FireAlarm,
                // the default type is FireAlarm.
                List<ElectricalSystemType> commonTypes = null;
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id.MakeElementId());
                    if (el is null) { problems.Add($"{id} (not found)"); continue; }
                    var types = CircuitToolsShared.CircuitableConnectorTypes(el);
                    if (types.Count == 0)
                    {
                        problems.Add($"{id} ('{el.Name}') — {CircuitToolsShared.DescribeNotCircuitable(el)}");
                        continue;
                    }
                    if (commonTypes is null) commonTypes = types;
                    elementIds.Add(id.MakeElementId());
                }
                // Every bad id is collected before throwing, so one error lists them all. For
                // example, three ids with one missing give "1 of 3 element(s)".
                if (problems.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "NoConnector",
                        $"Cannot create a circuit: {problems.Count} of {ids.Count} element(s) cannot be circuited " +
                        $"[{string.Join("; ", problems)}]. A device needs an unused electrical connector of a circuitable " +
                        "system type (e.g. FireAlarm or Power) to be circuited.");

                ElectricalSystemType type;
                if (!string.IsNullOrEmpty(systemTypeName))
                {
                    // Parsing ignores case, so "firealarm" and "FireAlarm" both select the same
                    // enum value.
                    if (!Enum.TryParse(systemTypeName, true, out type))
                        throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "BadSystemType",
                            $"Unknown systemType '{systemTypeName}'. Use one of: PowerCircuit, FireAlarm, Data, Security, NurseCall, Communication, Controls, Telephone.");
                }
                else
                {
                    // commonTypes cannot be null here: ids is non-empty and no problems were
                    // found, so at least one device set it.
                    type = commonTypes![0];
                }

                JObject result = null;
                List<long> mergeAddedIds = new List<long>();
                // Declared outside the using so the scope is still reachable after the block to
                // attach warnings.
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Create circuit"))
                {
                    // The group lets the transaction and the later DM refresh be undone together
                    // if any step throws.
                    group.Start();
                    try
                    {
                        ElectricalSystem circuit;
                        using (var t = new Transaction(doc, "Create circuit"))
                        {
                            t.Start();
                            try
                            {
                                circuit = ElectricalSystem.Create(doc, elementIds, type);
                            }
                            catch (Exception ex)
                            {
                                // Revit's exception text is passed to a diagnostic builder that
                                // also receives the devices, type and panel, so the caller gets
                                // context rather than a bare API message.
                                throw CircuitToolsShared.BuildCreateFailureError(doc, elementIds, type, panelId, ex.Message);
                            }
                            // A null result with no exception is reported through the same
                            // builder, without a Revit message.
                            if (circuit is null)
                                throw CircuitToolsShared.BuildCreateFailureError(doc, elementIds, type, panelId);

                            if (panelId.HasValue)
                            {
                                // Only a FamilyInstance passes this check; whether it is really a
                                // panel is left to SelectPanel, whose failure is reported at the
                                // catch below.
                                var subpanelFi = doc.GetElement(panelId.Value.MakeElementId()) as FamilyInstance;
                                if (subpanelFi is null)
                                    throw CircuitToolsShared.Fail(-32002, "InvalidPanel",
                                        $"panelId {panelId.Value} is not electrical equipment (expected a FamilyInstance panel).");
                                try { circuit.SelectPanel(subpanelFi); }
                                catch (Exception spEx)
                                {
                                    throw CircuitToolsShared.PanelAssignFailure(subpanelFi, circuit, spEx.Message, "assign the circuit to");
                                }
                            }
                            // Regenerate before reading membership so that devices absorbed by a
                            // merge show up in circuit.Elements.
                            doc.Regenerate();

                            // Devices absorbed by a wire-network merge on create are rejected unless the caller
                            // passes allowWireNetworkMerge; allowed merges are reported in the result.
                            mergeAddedIds = CircuitToolsShared.UnrequestedMembers(circuit, null, elementIds);
                            // Passing null as the snapshot means any member not in elementIds
                            // counts as unrequested.
                            if (mergeAddedIds.Count > 0 && !allowMerge)
                                throw CircuitToolsShared.WireNetworkMergeError(doc, circuit, mergeAddedIds, elementIds, "edit_circuits op create");

                            // Seeding runs before the commit, so the rating change lands in the
                            // same transaction as the circuit.
                            CircuitToolsShared.SeedRevitRatingFromDm(circuit);
                            scope.Commit(t, "Create circuit");
                        }
                        // The refresh runs only when a panel was assigned. It runs after the
                        // commit but inside the group, so a failure here still rolls back the
                        // created circuit.
                        if (panelId.HasValue)
                        {
                            // A panel assignment recomputes load/ampacity — refresh DM.
                            CircuitToolsShared.RefreshDmAfterCircuitChange(doc, elementIds, new[] { circuit });
                        }
                        // The JSON is built after the refresh, so it reflects the refreshed
                        // values.
                        result = CircuitToolsShared.CircuitToJson(circuit, includeMembers: true);
                        if (panelId.HasValue) CircuitToolsShared.NoteNoRecalculateNeeded(result);
                        CircuitToolsShared.NoteAllowedMerge(result, mergeAddedIds);
                        // Assimilate folds the inner transaction into one undo entry named by the
                        // group.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // Rollback errors are swallowed so that the original MCP error is the one
                        // that propagates.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is rolled back and rewrapped as -32000 with kind
                        // RevitApiFailed, so callers see a uniform error shape.
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Create circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                // result is non-null here, because every failure path above throws instead of
                // falling through.
                scope.AttachWarnings(result);
                return (JToken)result;
            });
        }
    }

    /// <summary>
    /// Adds devices to an existing circuit, with the same validation, merge check and DM refresh as
    /// creation.
    /// </summary>
    internal static class AddToCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Unlike create, a circuit id is mandatory; the device list still has to be non-empty.
            long? circuitIdN = args.Value<long?>("circuitId");
            if (!circuitIdN.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "circuitId is required.");
            long circuitId = circuitIdN.Value;
            var ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "elementIds must contain at least one device ElementId.");

            var allowMerge = args.Value<bool?>("allowWireNetworkMerge") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                var doc = uiDoc.Document;

                // The error message fetches the element a second time to report its actual type,
                // or "no such element" when the id is absent.
                var circuit = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem;
                if (circuit is null)
                    throw CircuitToolsShared.Fail(-32002, "NotACircuit",
                        $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitId.MakeElementId())?.GetType().Name ?? "no such element"}).");

                // Revit's AddToCircuit takes an ElementSet, so ids are kept in a parallel list for
                // the merge check and the refresh.
                var toAdd = new ElementSet();
                var addedIds = new List<ElementId>();
                var problems = new List<string>();
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id.MakeElementId());
                    if (el is null) { problems.Add($"{id} (not found)"); continue; }
                    // This only checks that some circuitable connector exists. A system-type
                    // mismatch with the circuit surfaces later as a Revit rejection in the
                    // AddFailed error.
                    if (CircuitToolsShared.CircuitableConnectorTypes(el).Count == 0)
                    {
                        problems.Add($"{id} ('{el.Name}') — {CircuitToolsShared.DescribeNotCircuitable(el)}");
                        continue;
                    }
                    toAdd.Insert(el);
                    addedIds.Add(el.Id);
                }
                if (problems.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "NoConnector",
                        $"Cannot add to circuit {circuitId} ({circuit.SystemType}): {problems.Count} of {ids.Count} " +
                        $"element(s) cannot be circuited [{string.Join("; ", problems)}]. A device needs an unused " +
                        "electrical connector of a circuitable system type matching the circuit.");

                JObject result = null;
                List<long> mergeAddedIds = new List<long>();
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Add to circuit"))
                {
                    group.Start();
                    try
                    {
                        // Capture the circuit's member set before the add so devices pulled in by a
                        // wire-network merge can be detected and rejected unless allowWireNetworkMerge is passed.
                        var membershipBefore = CircuitToolsShared.MembershipSnapshot(circuit);

                        // Both the add and the merge check happen in this one transaction, so a
                        // rejected merge throws before the commit and leaves membership unchanged.
                        using (var t = new Transaction(doc, "Add to circuit"))
                        {
                            t.Start();
                            try { circuit.AddToCircuit(toAdd); }
                            catch (Exception ex)
                            {
                                throw CircuitToolsShared.Fail(-32000, "AddFailed",
                                    $"Revit rejected adding the device(s) to circuit {circuitId}: {ex.Message}. " +
                                    $"The devices' connector system type must match the circuit ({circuit.SystemType}).");
                            }
                            doc.Regenerate();
                            // Members present in the snapshot or in addedIds are excluded, so only
                            // devices the merge pulled in are returned.
                            mergeAddedIds = CircuitToolsShared.UnrequestedMembers(circuit, membershipBefore, addedIds);
                            if (mergeAddedIds.Count > 0 && !allowMerge)
                                throw CircuitToolsShared.WireNetworkMergeError(doc, circuit, mergeAddedIds, addedIds, "edit_circuits op add");
                            // The JSON is captured inside the transaction, right after the add and
                            // before the rating is seeded.
                            result = CircuitToolsShared.CircuitToJson(circuit, includeMembers: true);
                            CircuitToolsShared.SeedRevitRatingFromDm(circuit);
                            scope.Commit(t, "Add to circuit");
                        }
                        // Membership change recalculates load/ampacity — refresh DM's.
                        CircuitToolsShared.RefreshDmAfterCircuitChange(doc, addedIds, new[] { circuit });
                        CircuitToolsShared.NoteNoRecalculateNeeded(result);
                        CircuitToolsShared.NoteAllowedMerge(result, mergeAddedIds);
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Add to circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                scope.AttachWarnings(result);
                return (JToken)result;
            });
        }
    }

    /// <summary>
    /// Removes requested devices that are actually on the circuit and reports which ids were
    /// removed, not on the circuit, or not found.
    /// </summary>
    internal static class RemoveFromCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? circuitIdN = args.Value<long?>("circuitId");
            if (!circuitIdN.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "circuitId is required.");
            long circuitId = circuitIdN.Value;
            var ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "elementIds must contain at least one device ElementId.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                var doc = uiDoc.Document;

                var circuit = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem;
                if (circuit is null)
                    throw CircuitToolsShared.Fail(-32002, "NotACircuit",
                        $"circuitId {circuitId} is not an ElectricalSystem (got {doc.GetElement(circuitId.MakeElementId())?.GetType().Name ?? "no such element"}).");

                // Identify which requested elements actually belong to this circuit.
                var memberIds = new HashSet<long>();
                // A failure while reading members is swallowed and leaves the set empty. Every id
                // then counts as not on the circuit, which leads to the NothingToRemove error.
                try { foreach (Element e in circuit.Elements) memberIds.Add(e.Id.GetIdValue()); } catch { }

                var toRemove = new ElementSet();
                var removedIds = new List<long>();
                var notMember = new List<long>();
                var notFound = new List<long>();
                // Ids are sorted into three buckets instead of failing on the first bad one.
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id.MakeElementId());
                    if (el is null) { notFound.Add(id); continue; }
                    if (memberIds.Contains(id)) { toRemove.Insert(el); removedIds.Add(id); }
                    else notMember.Add(id);
                }
                // Partial requests are allowed. For ids [5, 6, 7] where 5 is on the circuit, 6 is
                // on another circuit and 7 does not exist, 5 is removed, 6 is reported under
                // notOnCircuit and 7 under notFound. The call fails only when nothing is
                // removable.
                if (removedIds.Count == 0)
                    throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "NothingToRemove",
                        $"None of the {ids.Count} requested element(s) are on circuit {circuitId} " +
                        $"(notOnCircuit: [{string.Join(",", notMember)}], notFound: [{string.Join(",", notFound)}]).");

                JObject result = null;
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Remove from circuit"))
                {
                    group.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Remove from circuit"))
                        {
                            t.Start();
                            try { circuit.RemoveFromCircuit(toRemove); }
                            catch (Exception ex)
                            {
                                // No merge check applies to removal, so a Revit rejection is the
                                // only failure inside the transaction.
                                throw CircuitToolsShared.Fail(-32000, "RemoveFailed",
                                    $"Revit rejected removing the device(s) from circuit {circuitId}: {ex.Message}.");
                            }
                            doc.Regenerate();
                            // The circuit object may no longer be valid after removal; then no
                            // circuit JSON is produced and the "circuit" key is left out of the
                            // output.
                            if (circuit.IsValidObject) result = CircuitToolsShared.CircuitToJson(circuit, includeMembers: true);
                            scope.Commit(t, "Remove from circuit");
                        }
                        // Membership change recalculates load/ampacity — refresh DM's.
                        CircuitToolsShared.RefreshDmAfterCircuitChange(doc, removedIds.Select(v => v.MakeElementId()).ToList(), new[] { circuit });
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Remove from circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                // The output is built after the scope and group are gone, and it wraps the circuit
                // JSON instead of returning it directly.
                var outp = new JObject
                {
                    ["circuitId"] = circuitId,
                    ["requestedCount"] = ids.Count,
                    ["removedCount"] = removedIds.Count,
                    ["removedElementIds"] = new JArray(removedIds.Cast<object>().ToArray()),
                    ["notOnCircuitElementIds"] = new JArray(notMember.Cast<object>().ToArray()),
                    ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray())
                };
                if (result is not null) outp["circuit"] = result;
                // The note is added whether or not the circuit JSON is present, because the
                // refresh above has already run.
                CircuitToolsShared.NoteNoRecalculateNeeded(outp);
                scope.AttachWarnings(outp);
                return (JToken)outp;
            });
        }
    }
}
