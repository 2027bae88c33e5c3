/*
 * Creates, edits or deletes a Revit distribution system type from MCP tool arguments. ExecuteAsync
 * reads the action first, then on the Revit dispatcher resolves the document, looks up the
 * existing system, and parses phase, configuration, wires and the two voltages before branching on
 * the action. Every change runs inside McpWriteScope.Write, and the response carries the system's
 * row plus warnings wherever Revit did not keep a requested voltage. IsNone and ClearVoltage
 * handle removing a voltage on edit, which goes through the built-in parameter instead of the
 * voltage property.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Distribution system types (create/edit/delete: name, phase, configuration, wires and the two
    /// connection voltages).
    /// </summary>
    internal static class EditDistributionSystemTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            // The action is read outside RunAsync against the three allowed values, before any
            // Revit work is dispatched.
            string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var es = ElectricalSettingsShared.Settings(doc);
                // current is the existing system resolved from distributionSystemId or name:
                // create treats a match as a name clash, while edit and delete use it as their
                // target.
                var current = ElectricalSettingsShared.Find<DistributionSysType>(doc, args, "distributionSystemId", "distribution system");
                string name = args.Value<string>("name")?.Trim();

                ElectricalPhase? phase = null;
                if (args["phase"] != null)
                {
                    // Accepts single or 1 and three or 3, compared case-insensitively after
                    // trimming; anything else, such as two, throws InvalidParams.
                    string p = args.Value<string>("phase").Trim().ToLowerInvariant();
                    phase = p == "single" || p == "1" ? ElectricalPhase.SinglePhase :
                            p == "three" || p == "3" ? ElectricalPhase.ThreePhase :
                            throw new McpException(McpErrorCodes.InvalidParams, "phase: single or three.");
                }
                ElectricalPhaseConfiguration? config = args["configuration"] == null ? (ElectricalPhaseConfiguration?)null :
                    ElectricalSettingsShared.ParseEnum<ElectricalPhaseConfiguration>(args.Value<string>("configuration"), "configuration");
                // wires is optional, but when given it must be 1 to 4, so 0 or 5 fail before
                // anything is written.
                int? wires = args.Value<int?>("wires");
                if (wires.HasValue && (wires.Value < 1 || wires.Value > 4))
                    throw new McpException(McpErrorCodes.InvalidParams, "wires: 1 to 4.");

                // Voltages: 'none' (or null) clears the connection.
                bool clearLL = IsNone(args["lineToLine"]), clearLG = IsNone(args["lineToGround"]);
                // A voltage is looked up only when its argument is present and is not a clear
                // request; otherwise ll and lg stay null, which means leave unchanged on edit and
                // no voltage on create.
                VoltageType ll = args["lineToLine"] != null && !clearLL ? ElectricalSettingsShared.FindVoltage(doc, args["lineToLine"], "lineToLine") : null;
                VoltageType lg = args["lineToGround"] != null && !clearLG ? ElectricalSettingsShared.FindVoltage(doc, args["lineToGround"], "lineToGround") : null;

                if (action == "create")
                {
                    if (string.IsNullOrEmpty(name)) throw new McpException(McpErrorCodes.InvalidParams, "create needs name (e.g. \"480/277 Wye\").");
                    if (current != null) throw new McpException(McpErrorCodes.InvalidParams, "A distribution system named '" + current.Name + "' already exists; use action 'edit'.",
                        new JObject { ["kind"] = "NameInUse" });
                    if (!phase.HasValue || !wires.HasValue) throw new McpException(McpErrorCodes.InvalidParams, "create needs phase and wires (and configuration for three-phase, lineToLine / lineToGround voltages).");
                    // Without a configuration, single-phase falls back to Undefined and
                    // three-phase to Wye; for example, phase 3 with wires 4 and no configuration
                    // gives a Wye system.
                    var cfg = config ?? (phase == ElectricalPhase.SinglePhase ? ElectricalPhaseConfiguration.Undefined : ElectricalPhaseConfiguration.Wye);
                    DistributionSysType made = null;
                    var data = McpWriteScope.Write(uiapp, doc, "Create distribution system", () =>
                    {
                        // Read back what the create call kept and set each voltage again where it differs.
                        made = es.AddDistributionSysType(name, phase.Value, cfg, wires.Value, ll, lg);
                        // The check compares Ids, so a read-back of null when a voltage was
                        // requested also triggers the retry; if Revit rejects the set, the error
                        // is swallowed and surfaces as a warning after the write.
                        if (ll != null && made.VoltageLineToLine?.Id != ll.Id)
                        {
                            try { made.VoltageLineToLine = ll; }
                            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException) { }
                        }
                        if (lg != null && made.VoltageLineToGround?.Id != lg.Id)
                        {
                            try { made.VoltageLineToGround = lg; }
                            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException) { }
                        }
                        return new JObject();
                    });
                    // made is assigned inside the write lambda, so it is read only after Write has
                    // returned.
                    data["created"] = true;
                    data["distributionSystem"] = ElectricalSettingsShared.DistributionRow(made);
                    var warnings = new JArray();
                    // The Id comparison runs again after the retry, so a warning appears only when
                    // both the create call and the explicit set left a different voltage.
                    if (ll != null && made.VoltageLineToLine?.Id != ll.Id) warnings.Add("lineToLine '" + ll.Name + "' was not kept by Revit.");
                    if (lg != null && made.VoltageLineToGround?.Id != lg.Id) warnings.Add("lineToGround '" + lg.Name + "' was not kept by Revit.");
                    if (warnings.Count > 0)
                    {
                        // Write's result may already hold a warnings array, so new warnings are
                        // appended to it instead of replacing it.
                        var existingW = data["warnings"] as JArray;
                        if (existingW != null) foreach (var w in warnings) existingW.Add(w); else data["warnings"] = warnings;
                    }
                    return data;
                }

                if (current == null) throw new McpException(McpErrorCodes.InvalidParams, "Pass distributionSystemId or name.", new JObject { ["kind"] = "NotFound" });
                // before is captured ahead of any write so the response can show the old state.
                var before = ElectricalSettingsShared.DistributionRow(current);
                if (action == "delete")
                {
                    // A system that is in use is refused up front with StateConflict instead of
                    // attempting the removal.
                    if (current.IsInUse) throw new McpException(McpErrorCodes.StateConflict,
                        "'" + current.Name + "' is assigned to equipment; Revit will not delete a distribution system in use.", new JObject { ["kind"] = "InUse" });
                    var data = McpWriteScope.Write(uiapp, doc, "Delete distribution system", () => { es.RemoveDistributionSysType(current); return new JObject(); });
                    data["deleted"] = before;
                    return data;
                }

                string newName = args.Value<string>("newName")?.Trim();
                // The new name is validated before the write scope opens, so a clash fails before
                // anything changes.
                ElectricalSettingsShared.CheckNewName<DistributionSysType>(doc, newName, current.Id, "distribution system");
                var edited = McpWriteScope.Write(uiapp, doc, "Edit distribution system", () =>
                {
                    // Only the fields that were passed are changed, and a rename to the same name
                    // is skipped.
                    if (!string.IsNullOrEmpty(newName) && newName != current.Name) current.Name = newName;
                    if (phase.HasValue) current.ElectricalPhase = phase.Value;
                    if (config.HasValue) current.ElectricalPhaseConfiguration = config.Value;
                    if (wires.HasValue) current.NumWires = wires.Value;
                    // ll is never set together with clearLL, so each voltage is either assigned,
                    // cleared through its parameter, or left alone.
                    if (ll != null) current.VoltageLineToLine = ll;
                    else if (clearLL) ClearVoltage(current, BuiltInParameter.RBS_DISTRIBUTIONSYS_VLL_PARAM, "lineToLine");
                    if (lg != null) current.VoltageLineToGround = lg;
                    else if (clearLG) ClearVoltage(current, BuiltInParameter.RBS_DISTRIBUTIONSYS_VLG_PARAM, "lineToGround");
                    return new JObject();
                });
                edited["before"] = before;
                edited["after"] = ElectricalSettingsShared.DistributionRow(current);
                var warns = new JArray();
                if (ll != null && current.VoltageLineToLine?.Id != ll.Id) warns.Add("lineToLine '" + ll.Name + "' was not kept by Revit.");
                if (lg != null && current.VoltageLineToGround?.Id != lg.Id) warns.Add("lineToGround '" + lg.Name + "' was not kept by Revit.");
                // Clears are verified too: a voltage that is still set after ClearVoltage returns
                // is reported as a warning, not thrown.
                if (clearLL && current.VoltageLineToLine != null) warns.Add("lineToLine was not cleared by Revit.");
                if (clearLG && current.VoltageLineToGround != null) warns.Add("lineToGround was not cleared by Revit.");
                if (warns.Count > 0)
                {
                    if (edited["warnings"] is JArray w) foreach (var x in warns) w.Add(x); else edited["warnings"] = warns;
                }
                // before["inUse"] is cast to bool?, so a missing or null field counts as not in
                // use.
                if (((bool?)before["inUse"]).GetValueOrDefault()) edited["note"] = "This system is assigned to equipment: the panels using it now carry the changed system. Recalculate (recalculate) if a DorleRa calculation depends on it.";
                return edited;
            });
        }

        /// <summary>
        /// True for an explicit JSON null or the text none in any case, such as " None "; a missing
        /// argument gives false, so leaving out a voltage keeps it unchanged.
        /// </summary>
        private static bool IsNone(JToken t)
            => t != null && (t.Type == JTokenType.Null || string.Equals(t.ToString().Trim(), "none", StringComparison.OrdinalIgnoreCase));

        // Clears a voltage through its parameter; when Revit refuses, the error points at creating a new system instead.
        private static void ClearVoltage(DistributionSysType d, BuiltInParameter bip, string argName)
        {
            // The checks short-circuit in order, so Set runs only on an existing, writable
            // ElementId parameter; a false return from Set also throws VoltageNotClearable, naming
            // the argument.
            var p = d.get_Parameter(bip);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId || !p.Set(ElementId.InvalidElementId))
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit does not allow " + argName + " to be cleared on the existing system '" + d.Name +
                    "'. Create a new system with " + argName + " 'none' (action 'create') and assign it to the equipment instead.",
                    new JObject { ["kind"] = "VoltageNotClearable", ["argument"] = argName });
        }
    }
}
