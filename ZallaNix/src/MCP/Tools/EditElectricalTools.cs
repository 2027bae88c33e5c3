/*
 * Changes a Revit document's electrical settings. One tool rewrites the general ElectricalSetting
 * values and the default circuit naming scheme, and the other creates, edits or deletes voltage
 * definitions. Both read and validate their arguments first, then make the change inside
 * McpWriteScope.Write. They return before and after rows built by ElectricalSettingsShared, so the
 * caller sees what changed. Amperes and volts from the caller are converted to Revit internal
 * units with UnitUtils just before they are written.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_electrical_general — phase names, default circuit rating, offset, sequence, load
    /// calculation method, default naming scheme.
    /// </summary>
    internal static class EditElectricalGeneralTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                ElectricalSetting es = ElectricalSettingsShared.Settings(doc);
                // The before row is captured ahead of any change so it can be returned next to the
                // after row.
                JObject before = ElectricalSettingsShared.General(doc);

                // Enum arguments are parsed outside the write, so a bad value throws before the
                // document is touched. An absent key stays null and leaves that setting unchanged.
                CircuitSequence? seq = args["circuitSequence"] == null ? (CircuitSequence?)null :
                    ElectricalSettingsShared.ParseEnum<CircuitSequence>(args.Value<string>("circuitSequence"), "circuitSequence");
                CircuitLoadCalculationMethod? calc = args["loadCalculationMethod"] == null ? (CircuitLoadCalculationMethod?)null :
                    ElectricalSettingsShared.ParseEnum<CircuitLoadCalculationMethod>(args.Value<string>("loadCalculationMethod"), "loadCalculationMethod");
                // The offset can arrive through more than one argument form, read by the two
                // helpers. If both yield a value the call is rejected; otherwise whichever one is
                // set is used.
                double? offset = ProjectSettingsShared.InchesOrMm(args, "circuitPathOffset");
                double? metric = McpUnits.ReadLength(args["circuitPathOffset"], "circuitPathOffset");
                if (metric != null && offset != null)
                    throw new McpException(McpErrorCodes.InvalidParams, "Pass one of circuitPathOffset, " +
                        "circuitPathOffsetInches or circuitPathOffsetMm, not several.", null);
                offset = offset ?? metric;
                // Zero or negative ratings are refused, while an absent rating stays null and the
                // setting keeps its value.
                double? rating = args.Value<double?>("circuitRatingAmps");
                if (rating != null && rating <= 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "circuitRatingAmps must be greater than 0.", null);

                // Null means the default scheme is not being changed. A passed id must name a
                // circuit naming scheme in this document, or the call fails before any write.
                ElementId scheme = null;
                if (args["defaultCircuitNamingSchemeId"] != null)
                {
                    scheme = args.Value<long>("defaultCircuitNamingSchemeId").MakeElementId();
                    if (!CircuitNamingSchemeSettings.IsValidCircuitNamingSchemeId(doc, scheme))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "defaultCircuitNamingSchemeId is not a circuit naming scheme " +
                            "(describe_electrical_settings sections ['circuit_naming']).", null);
                }

                // Each property is assigned only when its argument was given, so a call with just
                // phaseNameA changes only that name.
                JObject result = McpWriteScope.Write(uiapp, doc, "Edit electrical settings", () =>
                {
                    if (args["phaseNameA"] != null) es.CircuitNamePhaseA = args.Value<string>("phaseNameA");
                    if (args["phaseNameB"] != null) es.CircuitNamePhaseB = args.Value<string>("phaseNameB");
                    if (args["phaseNameC"] != null) es.CircuitNamePhaseC = args.Value<string>("phaseNameC");
                    // The rating arrives in amperes and is converted to Revit internal units
                    // before assignment.
                    if (rating != null)
                        es.CircuitRating = UnitUtils.ConvertToInternalUnits(rating.Value, UnitTypeId.Amperes);
                    if (offset != null) es.CircuitPathOffset = offset.Value;
                    if (seq != null) es.CircuitSequence = seq.Value;
                    if (calc != null) es.CircuitLoadCalculationMethod = calc.Value;
                    if (scheme != null)
                        CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(doc).CircuitNamingSchemeId = scheme;
                    return new JObject();
                });

                result["before"] = before;
                // The after row is read once the write has returned, so it shows the values now
                // stored in the document.
                result["after"] = ElectricalSettingsShared.General(doc);
                return result;
            });
        }
    }

    /// <summary>
    /// edit_voltage — create / edit / delete a voltage definition. Only the name and the
    /// volts / min / max values are writable; you may not delete one in use.
    /// </summary>
    internal static class EditVoltageTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            // The allowed actions are passed to ElectricalSettingsShared.Action before any Revit
            // work is queued.
            string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                ElectricalSetting es = ElectricalSettingsShared.Settings(doc);
                // v is the existing definition the arguments point to, or null when they match
                // none. Create requires it to be null; edit and delete require it to be set.
                VoltageType v = ElectricalSettingsShared.Find<VoltageType>(doc, args, "voltageId", "voltage definition");
                string name = args.Value<string>("name")?.Trim();
                string newName = args.Value<string>("newName")?.Trim();
                double? volts = args.Value<double?>("volts");
                double? min = args.Value<double?>("minVolts");
                double? max = args.Value<double?>("maxVolts");

                if (action == "create")
                {
                    if (string.IsNullOrEmpty(name))
                        throw new McpException(McpErrorCodes.InvalidParams, "create needs name (e.g. \"277\").", null);
                    if (v != null)
                        throw new McpException(McpErrorCodes.InvalidParams, "A voltage definition named '" + v.Name +
                            "' already exists; use action 'edit'.", new JObject { ["kind"] = "NameInUse" });
                    if (volts == null)
                        throw new McpException(McpErrorCodes.InvalidParams, "create needs volts (and optionally minVolts / maxVolts; default ±10%).", null);
                    // Missing bounds default to ±10% of volts, rounded to three places: volts 277
                    // gives minVolts 249.3 and maxVolts 304.7.
                    double mn = min ?? System.Math.Round(volts.Value * 0.9, 3), mx = max ?? System.Math.Round(volts.Value * 1.1, 3);
                    Check(volts.Value, mn, mx);
                    // made is assigned inside the write lambda so the new definition can be turned
                    // into a row after the write returns.
                    VoltageType made = null;
                    JObject r = McpWriteScope.Write(uiapp, doc, "Create voltage", () =>
                    { made = es.AddVoltageType(name, ToV(volts.Value), ToV(mn), ToV(mx)); return new JObject(); });
                    r["created"] = true;
                    r["voltage"] = ElectricalSettingsShared.VoltageRow(made);
                    return r;
                }

                if (v == null)
                    throw new McpException(McpErrorCodes.InvalidParams, "Pass voltageId or name (the voltage definition).",
                        new JObject { ["kind"] = "NotFound" });
                JObject before = ElectricalSettingsShared.VoltageRow(v);

                if (action == "delete")
                {
                    // A definition in use is refused up front with StateConflict rather than being
                    // passed to RemoveVoltageType.
                    if (v.IsInUse)
                        throw new McpException(McpErrorCodes.StateConflict, "'" + v.Name + "' is used by a distribution system or " +
                            "an element; Revit will not delete a voltage in use.", new JObject { ["kind"] = "InUse" });
                    JObject a = McpWriteScope.Write(uiapp, doc, "Delete voltage", () =>
                    { es.RemoveVoltageType(v); return new JObject(); });
                    a["deleted"] = before;
                    return a;
                }

                // CheckNewName receives the new name and this definition's id, and runs before
                // anything is written.
                ElectricalSettingsShared.CheckNewName<VoltageType>(doc, newName, v.Id, "voltage definition");
                // Values not passed fall back to the before row, so the range is always checked as
                // a whole. For example, passing only maxVolts 130 for a row with volts 120 and
                // minVolts 108 checks 108 ≤ 120 ≤ 130.
                double value = volts ?? (double)before["volts"], lo = min ?? (double)before["minVolts"],
                       hi = max ?? (double)before["maxVolts"];
                Check(value, lo, hi);
                JObject edited = McpWriteScope.Write(uiapp, doc, "Edit voltage", () =>
                {
                    // The rename is skipped when newName is empty or equal to the current name.
                    if (!string.IsNullOrEmpty(newName) && newName != v.Name) v.Name = newName;
                    // SetVoltageValue writes all three values together, so it runs only if any of
                    // them was passed, taking the others from the fallbacks above.
                    if (volts != null || min != null || max != null) v.SetVoltageValue(ToV(value), ToV(lo), ToV(hi));
                    return new JObject();
                });
                edited["before"] = before;
                edited["after"] = ElectricalSettingsShared.VoltageRow(v);
                return edited;
            });
        }

        /// <summary>
        /// Converts volts to Revit internal units for AddVoltageType and SetVoltageValue.
        /// </summary>
        private static double ToV(double volts) => UnitUtils.ConvertToInternalUnits(volts, UnitTypeId.Volts);

        /// <summary>
        /// Throws BadVoltage unless volts is above zero, minVolts does not exceed volts and
        /// maxVolts is not below volts. For example, min 250, volts 240, max 260 fails on the
        /// minimum side.
        /// </summary>
        private static void Check(double v, double min, double max)
        {
            if (!(v > 0 && !(min > v)) || max < v)
                throw new McpException(McpErrorCodes.InvalidParams, string.Format(
                    "Voltages must satisfy 0 < minVolts ≤ volts ≤ maxVolts (got {0} ≤ {1} ≤ {2}).", min, v, max),
                    new JObject { ["kind"] = "BadVoltage" });
        }
    }
}
