/*
 * Creates a new electrical circuit from a list of devices, optionally assigns it to a panel, and
 * returns the circuit as JSON. Request fields are read and checked before dispatching. Inside the
 * dispatched callback, each id is validated and the system type is chosen. Creation, panel
 * assignment, regeneration and the wire-network check then all happen in one transaction within a
 * transaction group. The refresh and result notes run after that commit but before the group is
 * assimilated, so a late failure still undoes the creation, and write-scope warnings are attached
 * to the returned JSON.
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
    /// create_circuit: Revit-native ElectricalSystem.Create over the elementIds[], optionally
    /// followed by an ElectricalSystem.SelectPanel assignment to a panel (panelId) inside the
    /// same transaction. Errors:
    ///  - NoConnector: a requested element is missing or has no unused connector of a circuitable system type.
    ///  - BadSystemType: the systemType string is not a known ElectricalSystemType.
    ///  - InvalidPanel: panelId given but the element is not a FamilyInstance.
    ///  - WireNetworkMerge: Revit pulled unrequested members into the new circuit; detected before
    ///    commit and rolled back unless allowWireNetworkMerge=true.
    /// The whole group rolls back on any failure so the document is left untouched.
    /// </summary>
    internal static class CreateCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            List<long> ids = CircuitToolsShared.ReadIds(args["elementIds"]);
            if (ids.Count == 0) throw new McpException(McpErrors.InvalidParams, "elementIds must contain at least one device ElementId.");
            // Both panelId and systemType are optional; without panelId no panel is assigned, and
            // without systemType the type is inferred from the devices.
            long? panelId = args.Value<long?>("panelId");
            string systemTypeName = args.Value<string>("systemType");
            // Only an explicit true enables merging; absent, null or false keeps the merge check
            // strict.
            bool allowMerge = args.Value<bool?>("allowWireNetworkMerge") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                Document doc = uiDoc.Document;

                // Split requested ids into circuitable devices and leftovers; a requested
                // element no longer in the doc is reported as not found.
                var deviceIds = new List<ElementId>();
                var nonDevices = new List<string>();
                // Set once from the first circuitable device and left unchanged by every later
                // device.
                List<ElectricalSystemType> sharedCircuitTypes = null;
                foreach (long id in ids)
                {
                    Element el = doc.GetElement(id.MakeElementId());
                    if (el == null) { nonDevices.Add($"{id} (not found)"); continue; }
                    List<ElectricalSystemType> circuitable = CircuitToolsShared.CircuitableConnectorTypes(el);
                    if (circuitable.Count == 0) { nonDevices.Add($"{id} ('{el.Name}') — {CircuitToolsShared.DescribeNotCircuitable(el)}"); continue; }
                    if (sharedCircuitTypes == null) sharedCircuitTypes = circuitable;
                    deviceIds.Add(id.MakeElementId());
                }

                // Any missing or non-circuitable element rejects the whole request before a
                // transaction opens, and the message lists each such element with its reason.
                if (nonDevices.Count > 0)
                    throw CircuitToolsShared.Fail(McpErrors.InvalidParams, "NoConnector",
                        $"Cannot create a circuit: {nonDevices.Count} of {ids.Count} element(s) cannot be circuited " +
                        "[" + string.Join("; ", nonDevices) + "]. A device needs an unused electrical connector of a circuitable system type (e.g. FireAlarm or Power) to be circuited.");

                // Resolve the system type: explicit string, else the first device's first
                // circuitable type.
                ElectricalSystemType systemType;
                // An empty string is treated the same as an absent systemType and falls through to
                // inference.
                if (!string.IsNullOrEmpty(systemTypeName))
                {
                    // Parsing ignores case, so "firealarm" matches FireAlarm; Enum.TryParse also
                    // accepts numeric strings, not only the names listed in the message.
                    if (!System.Enum.TryParse<ElectricalSystemType>(systemTypeName, ignoreCase: true, out systemType))
                        throw CircuitToolsShared.Fail(McpErrors.InvalidParams, "BadSystemType",
                            $"Unknown systemType '{systemTypeName}'. Use one of: PowerCircuit, FireAlarm, Data, Security, NurseCall, Communication, Controls, Telephone.");
                }
                else
                {
                    // sharedCircuitTypes is non-null here: ids is non-empty and every id passed
                    // the device check above, so at least one device set it, and a set list has at
                    // least one entry.
                    systemType = sharedCircuitTypes[0];
                }

                JObject resultJson = null;
                List<long> unrequestedMembers = new List<long>();
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    using var group = new TransactionGroup(doc, "Create circuit");
                    group.Start();
                    try
                    {
                        ElectricalSystem circuit;
                        using (var create = new Transaction(doc, "Create circuit"))
                        {
                            create.Start();
                            try
                            {
                                // A thrown exception and a null return both go to the same failure
                                // builder, which gets the Revit message in the first case and null
                                // in the second.
                                circuit = ElectricalSystem.Create(doc, deviceIds, systemType);
                            }
                            catch (System.Exception ex)
                            {
                                throw CircuitToolsShared.BuildCreateFailureError(doc, deviceIds, systemType, panelId, ex.Message);
                            }
                            if (circuit == null)
                                throw CircuitToolsShared.BuildCreateFailureError(doc, deviceIds, systemType, panelId, null);

                            // Panel assignment happens inside this same transaction, before the
                            // wire-network-merge gate, so a rejection rolls both steps back.
                            if (panelId.HasValue)
                            {
                                // A missing panel element also fails this check and is reported as
                                // InvalidPanel.
                                if (doc.GetElement(panelId.Value.MakeElementId()) is not FamilyInstance panel)
                                    throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "InvalidPanel",
                                        $"panelId {panelId.Value} is not electrical equipment (expected a FamilyInstance panel).");
                                try
                                {
                                    circuit.SelectPanel(panel);
                                }
                                catch (System.Exception ex)
                                {
                                    // The Revit message is passed through so the error can explain
                                    // why this panel refused the circuit.
                                    throw CircuitToolsShared.PanelAssignFailure(panel, circuit, ex.Message, "assign the circuit to");
                                }
                            }

                            // Regenerating after both creation and panel assignment lets the
                            // membership check below see the combined result.
                            doc.Regenerate();

                            // A new circuit has no earlier members, so null is passed in place of
                            // a membership snapshot.
                            unrequestedMembers = CircuitToolsShared.UnrequestedMembers(circuit, null, deviceIds);
                            if (unrequestedMembers.Count > 0 && !allowMerge)
                                throw CircuitToolsShared.WireNetworkMergeError(doc, circuit, unrequestedMembers, deviceIds, "edit_circuits op create");

                            // Runs before the commit so the rating write is part of the same
                            // undoable transaction.
                            CircuitToolsShared.SeedRevitRatingFromDm(circuit);
                            scope.Commit(create, "Create circuit");
                        }

                        // The refresh and the no-recalculate note only happen when a panel was
                        // assigned; a new circuit without a panel gets neither.
                        if (panelId.HasValue)
                            CircuitToolsShared.RefreshDmAfterCircuitChange(doc, deviceIds, new[] { circuit });
                        // The JSON is built after the commit, so it reflects the committed circuit
                        // including any panel assignment.
                        resultJson = CircuitToolsShared.CircuitToJson(circuit, true);
                        if (panelId.HasValue) CircuitToolsShared.NoteNoRecalculateNeeded(resultJson);
                        CircuitToolsShared.NoteAllowedMerge(resultJson, unrequestedMembers);
                        // Assimilate merges the committed work into one undo entry named after the
                        // group.
                        group.Assimilate();
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (System.Exception ex)
                    {
                        // Rollback errors are swallowed so the original failure reaches the
                        // caller; non-MCP exceptions are wrapped with kind RevitApiFailed.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError, "Create circuit failed: " + ex.Message,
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
