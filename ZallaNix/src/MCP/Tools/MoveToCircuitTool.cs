/*
 * Moves a list of devices onto one electrical circuit, either an existing circuit or one created
 * from the devices. Request arguments are checked first. Inside the dispatched Revit callback,
 * every device and the destination system type are then resolved before anything is written. One
 * Transaction inside a TransactionGroup detaches each device from its other circuits of that type,
 * then adds it to the target or creates the circuit, optionally assigns a panel, and checks that
 * no unrequested devices joined. After the commit, DM data is refreshed for the target and source
 * circuits. The group is then assimilated, and a JSON summary is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using DB = Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Moves one or MORE devices onto a single destination circuit in ONE transaction, either
    /// joining an existing circuit or creating a new one from the moved devices' connectors.
    /// Any Revit refusal throws an <c>McpException</c> and the transaction group is rolled back
    /// before the exception is rethrown.
    /// </summary>
    internal static class MoveToCircuitTool
    {
        /// <summary>
        /// Argument errors are thrown before RunAsync is called, so the caller gets them
        /// synchronously from this method rather than as a faulted task.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "elementIds must contain at least one device ElementId.");
            long? targetCircuitId = args.Value<long?>("targetCircuitId");
            bool createNew = args.Value<bool?>("createNew") ?? false;
            long? panelId = args.Value<long?>("panelId");
            string systemTypeName = args.Value<string>("systemType");

            // Exactly one destination is required. Both given (true == true) or neither (false ==
            // false) throws. targetCircuitId=5 with createNew omitted gives true == false, which
            // passes.
            if (targetCircuitId.HasValue == createNew)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide exactly one destination: targetCircuitId (move onto an existing circuit) OR createNew:true (make a new circuit).");
            // An existing target already fixes the panel and type, so these arguments are rejected
            // rather than silently ignored.
            if (!createNew && (panelId.HasValue || !string.IsNullOrEmpty(systemTypeName)))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "panelId and systemType apply only with createNew:true (the target circuit already has them).");
            // Defaults to false. When false, the check after the move rolls everything back if
            // Revit pulled extra devices onto the target.
            bool allowMerge = args.Value<bool?>("allowWireNetworkMerge") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The document is resolved from the request and DM configuration is ensured before
                // any element is read.
                var uidoc = DocumentTarget.Resolve(uiapp, args); DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;

                // ---- resolve + validate EVERY device up front -------------------------------
                var devices = new List<FamilyInstance>();
                var missing = new List<long>();
                // Every id is checked before failing, so the error lists all bad ids, not just the
                // first.
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id.MakeElementId());
                    if (el is FamilyInstance fi) devices.Add(fi);
                    else missing.Add(id);
                }
                if (missing.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotFound",
                        $"{missing.Count} device(s) not found or not a family instance: [{string.Join(",", missing)}].");

                // ---- resolve the destination circuit + its type ---------------------------
                ElectricalSystem targetCircuit = null;
                ElectricalSystemType systemType;
                // The system type comes from one of three sources in priority order: the existing
                // circuit, the parsed systemType name, or the first circuitable connector type of
                // the first device.
                if (targetCircuitId.HasValue)
                {
                    if (doc.GetElement(targetCircuitId.Value.MakeElementId()) is not ElectricalSystem existing)
                        throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotACircuit",
                            $"targetCircuitId {targetCircuitId.Value} is not an ElectricalSystem.");
                    targetCircuit = existing;
                    systemType = existing.SystemType;
                }
                else if (!string.IsNullOrEmpty(systemTypeName))
                {
                    // The ignoreCase flag is true, so "powercircuit" parses the same as
                    // "PowerCircuit".
                    if (!Enum.TryParse(systemTypeName, true, out systemType))
                        throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "BadSystemType",
                            $"Unknown systemType '{systemTypeName}'. Use one of: PowerCircuit, FireAlarm, Data, Security, NurseCall, Communication, Controls, Telephone.");
                }
                else
                {
                    var candidates = CircuitToolsShared.CircuitableConnectorTypes(devices[0]);
                    if (candidates.Count == 0)
                        throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "NoConnector",
                            $"Cannot infer the circuit type: device {devices[0].Id.GetIdValue()} ('{devices[0].Name}') — {CircuitToolsShared.DescribeNotCircuitable(devices[0])}.");
                    // The type is inferred from devices[0] only. The loop below rejects the
                    // request if any other device lacks that type.
                    systemType = candidates[0];
                }

                // Every device must carry a connector of the target type to be circuitable at all.
                var notCircuitable = new List<string>();
                // This runs before any transaction starts, so one unsuitable device fails the
                // whole request with nothing written.
                foreach (var fi in devices)
                {
                    if (!CircuitToolsShared.CircuitableConnectorTypes(fi).Contains(systemType))
                        notCircuitable.Add($"{fi.Id.GetIdValue()} ('{fi.Name}')");
                }
                if (notCircuitable.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrorCodes.InvalidParams, "NoConnector",
                        $"{notCircuitable.Count} device(s) have no {systemType} connector to put on the target circuit: [{string.Join("; ", notCircuitable)}].");

                // ---- move everything in ONE transaction (TransactionGroup wrapper) --------
                // Per device: detach from its prior circuits of the target type, then
                // AddToCircuit (existing target)/Create (new), SelectPanel, then one refreshed
                // serialize of the target.
                var removed = new JArray();
                JObject serialized = null;
                var unrequestedAdded = new List<long>();
                McpWriteScope scope;
                // The scope is declared outside the using so it can still attach warnings to the
                // result after the block ends.
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Move to circuit"))
                {
                    group.Start();
                    try
                    {
                        // Taken before any change so members that join the target afterwards can
                        // be told apart. When creating a new circuit, targetCircuit is still null
                        // here.
                        var preMembership = CircuitToolsShared.MembershipSnapshot(targetCircuit);
                        var requestedElementSet = new ElementSet();
                        var requestedElements = new List<ElementId>();
                        // Keyed by circuit id, so a source circuit shared by several moved devices
                        // is refreshed only once.
                        var sourceCircuitsById = new Dictionary<long, ElectricalSystem>();

                        using (var tx = new Transaction(doc, "Move to circuit"))
                        {
                            tx.Start();
                            foreach (var fi in devices)
                            {
                                var priorCircuits = new List<ElectricalSystem>();
                                try
                                {
                                    // A missing MEPModel or null system list yields no prior
                                    // circuits. Any exception thrown here is swallowed with the
                                    // same result.
                                    var systems = fi.MEPModel?.GetElectricalSystems();
                                    foreach (var s in systems ?? Enumerable.Empty<ElectricalSystem>())
                                    {
                                        // Only circuits of the target type are detached. A device
                                        // on both a power and a data circuit, moving to a data
                                        // circuit, keeps its power circuit.
                                        if (s is null || !s.IsValidObject || s.SystemType != systemType) continue;
                                        priorCircuits.Add(s);
                                    }
                                }
                                catch { /* device may carry no electrical systems */ }

                                // This can only be true when moving onto an existing circuit. In
                                // createNew mode every device is treated as not yet on the target.
                                bool alreadyOnTarget = targetCircuit is not null &&
                                    priorCircuits.Any(s => s.Id == targetCircuit.Id);

                                var removedFromCircuits = new JArray();
                                foreach (var prior in priorCircuits)
                                {
                                    // Already on the target: nothing to detach.
                                    if (targetCircuit is not null && prior.Id == targetCircuit.Id) continue;
                                    var set = new ElementSet();
                                    set.Insert(fi);
                                    try
                                    {
                                        // If Revit refuses, the exception is swallowed and the
                                        // circuit is left out of both the reported list and the
                                        // set of source circuits to refresh.
                                        prior.RemoveFromCircuit(set);
                                        removedFromCircuits.Add(prior.Id.GetIdValue());
                                        sourceCircuitsById[prior.Id.GetIdValue()] = prior;
                                    }
                                    catch
                                    {
                                        // Revit refused to detach this circuit — non-fatal.
                                    }
                                }

                                removed.Add(new JObject
                                {
                                    ["elementId"] = fi.Id.GetIdValue(),
                                    ["removedFromCircuitIds"] = removedFromCircuits,
                                    ["alreadyOnTarget"] = alreadyOnTarget
                                });

                                // Devices already on the target are kept out of AddToCircuit. If
                                // every device is already there, the list is empty and
                                // AddToCircuit is skipped entirely.
                                if (!alreadyOnTarget)
                                {
                                    requestedElementSet.Insert(fi);
                                    requestedElements.Add(fi.Id);
                                }
                            }
                            // Regenerates so the detachments are reflected in the model before the
                            // devices are added or used to create a circuit.
                            doc.Regenerate();

                            if (targetCircuit is not null)
                            {
                                if (requestedElements.Count > 0)
                                {
                                    // A false return is turned into an exception, so both kinds of
                                    // refusal surface as the same AddFailed error and roll back
                                    // the group.
                                    try { if (!targetCircuit.AddToCircuit(requestedElementSet)) throw new InvalidOperationException("AddToCircuit returned false"); }
                                    catch (Exception ex)
                                    {
                                        throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "AddFailed",
                                            $"Revit rejected adding the device(s) to target circuit {targetCircuitId!.Value}: {ex.Message}.");
                                    }
                                }
                            }
                            else
                            {
                                // New circuit: created from the moved devices, then the panel is
                                // assigned; any throw rolls the whole group back.
                                targetCircuit = DB.Electrical.ElectricalSystem.Create(
                                    doc, requestedElements, systemType);
                                // A null result is treated as a failure. The thrown McpException
                                // reaches the outer catch, which rolls back the detachments too.
                                if (targetCircuit is null)
                                    throw CircuitToolsShared.Fail(McpErrorCodes.ServerError, "CreateFailed",
                                        $"Revit could not create a {systemType} circuit from the moved device(s).");

                                if (panelId.HasValue)
                                {
                                    // Only the FamilyInstance type is checked here. A
                                    // non-equipment instance gets past this and fails at
                                    // SelectPanel instead.
                                    var panel = doc.GetElement(panelId.Value.MakeElementId()) as FamilyInstance;
                                    if (panel is null)
                                        throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "InvalidPanel",
                                            $"panelId {panelId.Value} is not electrical equipment (expected a FamilyInstance panel).");
                                    try { targetCircuit.SelectPanel(panel); }
                                    catch (Exception ex)
                                    {
                                        throw CircuitToolsShared.PanelAssignFailure(panel, targetCircuit, ex.Message, "assign the new circuit to");
                                    }
                                }
                            }

                            // ONE refreshed serialize of the (possibly just-created) target.
                            doc.Regenerate();
                            // Finds current members that were neither present before nor
                            // requested, such as devices Revit pulls in along a shared wire
                            // network. Unless merging was allowed, this throws and the whole group
                            // rolls back.
                            unrequestedAdded = CircuitToolsShared.UnrequestedMembers(targetCircuit, preMembership, requestedElements);
                            if (unrequestedAdded.Count > 0 && !allowMerge)
                                throw CircuitToolsShared.WireNetworkMergeError(doc, targetCircuit, unrequestedAdded, requestedElements, "edit_circuits op move_devices");
                            serialized = CircuitToolsShared.CircuitToJson(targetCircuit, true);
                            // Seed the target's Revit rating from DM's data.
                            CircuitToolsShared.SeedRevitRatingFromDm(targetCircuit);
                            // The inner transaction is committed through the write scope. The
                            // group stays open, so later failures can still undo this commit.
                            scope.Commit(tx, "Move to circuit");
                        }

                        // The target comes first, then each distinct source circuit a device was
                        // actually detached from.
                        var syncCircuits = new List<ElectricalSystem> { targetCircuit };
                        syncCircuits.AddRange(sourceCircuitsById.Values);
                        // This runs after the commit but before Assimilate, so an exception here
                        // still rolls back the committed move.
                        CircuitToolsShared.RefreshDmAfterCircuitChange(doc, requestedElements, syncCircuits.ToArray());

                        // Assimilate merges the group's transactions into a single undoable "Move
                        // to circuit" entry.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // The rollback is best effort. The original McpException is rethrown
                        // unchanged with its code and stack.
                        try { group.RollBack(); } catch { /* best effort */ }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { /* best effort */ }
                        // Any other failure, from Revit or the helpers, is wrapped as a
                        // ServerError tagged kind RevitApiFailed after the rollback.
                        throw new McpException(McpErrorCodes.ServerError, "Move to circuit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // movedCount is the number of requested devices, including any that were already
                // on the target. createdNewCircuit simply mirrors the createNew argument.
                var move = new JObject
                {
                    ["movedCount"] = devices.Count,
                    ["targetSystemType"] = systemType.ToString(),
                    ["createdNewCircuit"] = createNew,
                    ["removedFrom"] = removed,
                    ["circuit"] = serialized,
                };
                CircuitToolsShared.NoteNoRecalculateNeeded(move);
                // unrequestedAdded can only be non-empty here when allowWireNetworkMerge was true,
                // because otherwise the move threw before commit.
                CircuitToolsShared.NoteAllowedMerge(move, unrequestedAdded);
                // Warnings the write scope collected during the move are added to the response.
                scope.AttachWarnings(move);
                return (JToken)move;
            });
        }
    }
}
