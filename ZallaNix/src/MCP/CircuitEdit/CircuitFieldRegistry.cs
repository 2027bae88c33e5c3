/*
 * Describes the single-circuit edit panel as an ordered, static list of field descriptors over the
 * edit view model, plus a dictionary of readers that take the same results straight from an
 * electrical system. Builder methods (Enum, EnumText, Text, Calc) create each descriptor with its
 * getter, setter and visibility or editability delegates. Decorators (Prerequisite, Warn,
 * AtDefault, AtProjectDefault, Tag, Length) set flags on that same instance and return it, so they
 * nest freely. Calculated readbacks resolve the first selected circuit on each call and format
 * amps and percents with the invariant culture. The StoredResults keys repeat the keys of
 * calculated fields, so a write can be checked against values read from the circuit's parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;


namespace ZallaNix.MCP.CircuitEdit
{
    /// <summary>The single-circuit fields on the circuit edit panel, in panel order (top to bottom),
    /// followed by the calculated readbacks, plus the stored-result readers used to verify writes.</summary>
    internal static class CircuitFieldRegistry
    {
        // ---- value shorthand (same value for key and label) ----------------------------------------

        private static FieldValue Same(string s) => new FieldValue(s, s);

        /// <summary>
        /// Reads a text parameter as a display string. A null result and any exception both become
        /// "", so callers cannot tell a missing parameter from an empty one.
        /// </summary>
        private static string EsString(Autodesk.Revit.DB.Electrical.ElectricalSystem es, Guid param)
        {
            try { return DMUtil.GetParamString(es, param) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Builds the label and comparison value for a stored ratio from a single read. For a ratio
        /// of 0.0325, the label is "P2" in the current culture (for example "3.25%") and the value
        /// is "3.25" from PercentOf.
        /// </summary>
        private static FieldValue RatioAsPercent(Autodesk.Revit.DB.Electrical.ElectricalSystem es, Guid param)
        {
            // The parameter is read once here for the label; PercentOf below reads it again to
            // build the comparison value.
            double? ratio = EsDouble(es, param);
            return new FieldValue(ratio.HasValue ? ratio.Value.ToString("P2") : "", PercentOf(es, param));
        }

        /// <summary>
        /// Resolves the circuit that every computed readback in Fields reports on. Only the first
        /// selected circuit is used, even when several are selected.
        /// </summary>
        private static Autodesk.Revit.DB.Electrical.ElectricalSystem Es(EditCircuitsViewModel vm)
        {
            // A null list, an empty selection, or an exception from the view model all give null.
            // The readers downstream then turn that null into "".
            try
            {
                var all = vm.GetSelectedCircuits();
                return (all != null && all.Count > 0) ? all[0].es : null;
            }
            catch { return null; }
        }

        /// <summary>The breaker frame rating in amps: the system's circuit-rating parameter, falling back
        /// to <c>ElectricalSystem.Rating</c> when the parameter is unavailable.</summary>
        private static double? FrameAmps(Autodesk.Revit.DB.Electrical.ElectricalSystem es)
        {
            // With no circuit there is no rating. Amps then renders this null as "".
            if (es == null) return null;
            try
            {
                // The circuit-rating built-in parameter is preferred. Rating is used only when
                // get_Parameter returns null.
                var p = es.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
                // The parameter's AsDouble value is returned as it stands; the code applies no
                // unit conversion here.
                return p != null ? p.AsDouble() : es.Rating;
            }
            catch { return null; }
        }

        /// <summary>
        /// Formats amps with at most two decimals in the invariant culture. For example, 20 gives
        /// "20", 22.5 gives "22.5" and 15.126 gives "15.13". Null, NaN and infinity give "" so a
        /// readback never shows those values. The fault readers use the same formatting.
        /// </summary>
        private static string Amps(double? amps) =>
            amps.HasValue && !double.IsNaN(amps.Value) && !double.IsInfinity(amps.Value)
                ? amps.Value.ToString("0.##", CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// This overload is for field delegates that hold only the view model: it resolves the
        /// first selected circuit and reads from it.
        /// </summary>
        private static double? EsDouble(EditCircuitsViewModel vm, Guid param) => EsDouble(Es(vm), param);

        /// <summary>
        /// This overload is also used by StoredResults, which already holds the circuit.
        /// </summary>
        private static double? EsDouble(Autodesk.Revit.DB.Electrical.ElectricalSystem es, Guid param)
        {
            // No circuit means no value, without calling into DMUtil.
            if (es == null) return null;
            // Any exception from the parameter read is swallowed and becomes null, matching the
            // string reader.
            try { return DMUtil.GetParamDouble(es, param); } catch { return null; }
        }

        /// <summary>
        /// Gives the raw comparison value for the percent readbacks (conduit fill and voltage
        /// drops). The display label comes separately from the view model's text property.
        /// </summary>
        private static string Percent(EditCircuitsViewModel vm, Guid param) => PercentOf(Es(vm), param);

        /// <summary>
        /// Converts a stored ratio to a percent number with no "%" sign, so a comparison does not
        /// depend on culture or symbol.
        /// </summary>
        private static string PercentOf(Autodesk.Revit.DB.Electrical.ElectricalSystem es, Guid param)
        {
            // Null means the circuit or the parameter could not be read.
            double? ratio = EsDouble(es, param);
            // The ratio is scaled by 100 and printed with up to four decimals. For example, 0.0325
            // gives "3.25" and 0.123456 gives "12.3456". NaN and infinity give "".
            return ratio.HasValue && !double.IsNaN(ratio.Value) && !double.IsInfinity(ratio.Value)
                ? (ratio.Value * 100.0).ToString("0.####", CultureInfo.InvariantCulture)
                : "";
        }

        /// <summary>The default label of the size controls.</summary>
        private static string[] SizeAutomatically { get => new[] { "Size automatically" }; }

        /// <summary>The default label of the neutral control.</summary>
        private static string[] SameAsPhase { get => new[] { "Same as Phase" }; }

        /// <summary>The default value of the building angle.</summary>
        private static string[] ZeroDegrees { get => new[] { "0" }; }

        /// <summary>Marks a field that the writer applies before the others.</summary>
        private static McpField<EditCircuitsViewModel> Prerequisite(McpField<EditCircuitsViewModel> f)
        { f.ApplyFirst = true; return f; }

        /// <summary>Attaches a warning the writer reports after the field is written.</summary>
        private static McpField<EditCircuitsViewModel> Warn(McpField<EditCircuitsViewModel> f,
            Func<EditCircuitsViewModel, string> warning)
        { f.PostWriteWarning = warning; return f; }

        /// <summary>Records the labels that identify the control's Revit-side default.</summary>
        private static McpField<EditCircuitsViewModel> AtDefault(McpField<EditCircuitsViewModel> f, string[] labels)
        { f.DefaultLabels = labels; return f; }

        /// <summary>Marks a field whose default follows the project setting.</summary>
        private static McpField<EditCircuitsViewModel> AtProjectDefault(McpField<EditCircuitsViewModel> f)
        { f.DefaultIsProjectDefault = true; return f; }

        /// <summary>Tags a panel control with the writer section it belongs to.</summary>
        private static McpField<EditCircuitsViewModel> Tag(McpField<EditCircuitsViewModel> f, string section)
        {
            // The "length" section is set on four length-area controls. The computed Actual Length
            // is not tagged, so it carries no section.
            f.Section = section;
            // It returns the same instance, so Tag can wrap fields already passed through Length,
            // AtDefault or AtProjectDefault.
            return f;
        }

        // An enum-select control: options + current + set, optionally gated by visibility and editability.
        private static McpField<EditCircuitsViewModel> Enum(string key, string label,
            Func<EditCircuitsViewModel, IEnumerable<string>> options,
            Func<EditCircuitsViewModel, string> current,
            Action<EditCircuitsViewModel, string> set,
            Func<EditCircuitsViewModel, bool> applicable = null,
            Func<EditCircuitsViewModel, bool> editable = null) =>
            new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Enum,
                GetOptions = options, GetCurrentLabel = current, SetValue = set,
                IsApplicable = applicable, IsEditable = editable,
            };

        // The Custom-capable selects (ambient temp, length, make-up): an enum/custom selector whose
        // Custom path applies a typed value rather than a printed option label.
        private static McpField<EditCircuitsViewModel> EnumText(string key, string label,
            Func<EditCircuitsViewModel, IEnumerable<string>> options,
            Func<EditCircuitsViewModel, string> current, Action<EditCircuitsViewModel, string> set,
            string sentinel, Func<EditCircuitsViewModel, string> getText,
            Action<EditCircuitsViewModel, string> setText,
            Func<EditCircuitsViewModel, bool> applicable = null,
            bool customIsNumeric = false) =>
            new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Enum, GetOptions = options,
                GetCurrentLabel = current, SetValue = set,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = sentinel,
                CustomIsNumeric = customIsNumeric,
                GetCustomText = getText, SetCustomText = setText,
                IsApplicable = applicable,
            };

        // A plain read/write text control (description, callouts, custom values...).
        private static McpField<EditCircuitsViewModel> Text(string key, string label,
            Func<EditCircuitsViewModel, string> current, Action<EditCircuitsViewModel, string> set,
            Func<EditCircuitsViewModel, bool> applicable = null,
            Func<EditCircuitsViewModel, bool> editable = null,
            McpFieldKind kind = McpFieldKind.Text) =>
            new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = kind, CustomMode = CustomValueMode.Text,
                CustomIsNumeric = kind == McpFieldKind.Number,
                GetCurrentLabel = current, SetValue = set, IsApplicable = applicable, IsEditable = editable,
            };

        // A read-only calculated control, with an optional display unit and raw value reader.
        private static McpField<EditCircuitsViewModel> Calc(string key, string label,
            Func<EditCircuitsViewModel, string> current,
            Func<EditCircuitsViewModel, bool> applicable = null, string unit = null,
            Func<EditCircuitsViewModel, string> value = null) =>
            new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Calculated, Unit = unit,
                GetCurrentLabel = current, GetCurrentValue = value, IsApplicable = applicable,
            };

        // Length controls store feet but display in the project's length unit.
        private static McpField<EditCircuitsViewModel> Length(McpField<EditCircuitsViewModel> f,
            Func<EditCircuitsViewModel, double?> feet)
        {
            // The unit symbol is read from McpUnits each time the delegate runs, so it follows the
            // project's length unit at read time.
            f.GetUnit = _ => McpUnits.LengthSymbol;
            // The view model reports feet, and McpUnits.Len converts them to the display unit. The
            // type pattern maps a null reading to null instead of converting.
            f.GetNumber = vm => feet(vm) is double ft ? (double?)McpUnits.Len(ft) : null;
            // Input conversion is attached only when the field is not ReadOnly. A read-only length
            // still exposes a display number, but no path turns a typed number into input text.
            if (!f.ReadOnly)
                f.NumberToInput = (vm, v) => McpUnits.DocLengthInput(v, null);
            // The same instance is returned, so Length can sit inside Tag as the circuit-length
            // and make-up entries do.
            return f;
        }

        /// <summary>
        /// Entries run in panel order, and each key identifies its field. Five Text entries pass
        /// their applicability gate positionally (descriptionPrefix, descriptionSuffix,
        /// descriptionReplacement, customCallout and customFeederId); the others name it, while the
        /// Enum, EnumText and Calc entries mostly pass it positionally too. The conductor field is
        /// the only one marked Prerequisite, and it also answers to the alias "wireSize". Neutral
        /// shows Mcp_EffectiveNeutralLabel but writes NeutralSelectedItem, and it reports
        /// Mcp_NeutralIgnoredWarning after a write. The Custom-capable selects switch to typed text
        /// on the sentinels "Custom" or "Fixed". ocpTripAmps and ocpFrameAmps have no applicability
        /// gate. Calculated percent and amp fields pair view-model text with a raw value read from
        /// the circuit.
        /// </summary>
        public static readonly IReadOnlyList<McpField<EditCircuitsViewModel>> Fields =
            new List<McpField<EditCircuitsViewModel>>
            {
                // ============================================================ top level
                Text("description", "Description", vm => vm.DescriptionText, (vm, v) => vm.DescriptionText = v,
                    applicable: vm => vm.DescriptionApplies, editable: vm => !vm.IsSelectedCircuitDescriptionReadOnly),
                Text("descriptionPrefix", "Description Prefix", vm => vm.DescriptionPrefixText, (vm, v) => vm.DescriptionPrefixText = v,
                    vm => vm.DescriptionPrefixIsVisible, editable: vm => !vm.IsSelectedCircuitDescriptionReadOnly),
                Text("descriptionSuffix", "Description Suffix", vm => vm.DescriptionSuffixText, (vm, v) => vm.DescriptionSuffixText = v,
                    vm => vm.DescriptionSuffixIsVisible, editable: vm => !vm.IsSelectedCircuitDescriptionReadOnly),
                Text("descriptionReplacement", "Description Replacement", vm => vm.DescriptionReplacementText, (vm, v) => vm.DescriptionReplacementText = v,
                    vm => vm.DescriptionReplacementIsVisible, editable: vm => !vm.IsSelectedCircuitDescriptionReadOnly),
                Enum("roomNameInCircuit", "Room Name In Circuit", vm => vm.RoomNameInCircuitItemSource, vm => vm.RoomNameInCircuitSelectedItem, (vm, v) => vm.RoomNameInCircuitSelectedItem = v, vm => vm.RoomNameInCircuitIsVisible),

                // ============================================================ OCP section
                AtDefault(Enum("ocpTrip", "OCP Trip", vm => vm.OcpTripItemSource, vm => vm.OcpTripSelectedItem, (vm, v) => vm.OcpTripSelectedItem = v, vm => vm.OcpTripIsVisible), SizeAutomatically),
                Calc("ocpTripAmps", "OCP Trip (computed)", vm => Amps(Es(vm)?.Rating), unit: "A"),
                Enum("ocpFrame", "OCP Frame", vm => vm.OcpFrameItemSource, vm => vm.OcpFrameSelectedItem, (vm, v) => vm.OcpFrameSelectedItem = v, vm => vm.OcpFrameIsVisible),
                Calc("ocpFrameAmps", "OCP Frame (computed)", vm => Amps(FrameAmps(Es(vm))), unit: "A"),

                // ============================================================ wire section
                FieldEngine.Alias(Prerequisite(AtProjectDefault(Enum("conductor", "Wire Size", vm => vm.ConductorItemSource, vm => vm.ConductorSelectedItem, (vm, v) => vm.ConductorSelectedItem = v, vm => vm.ConductorIsVisible))),
                    new[] { "wireSize" }),
                Text("customCallout", "Custom Callout", vm => vm.CustomCalloutText, (vm, v) => vm.CustomCalloutText = v, vm => vm.CustomCalloutIsVisible),
                Text("customFeederId", "Custom Feeder ID", vm => vm.CustomFeederIdText, (vm, v) => vm.CustomFeederIdText = v, vm => vm.CustomFeederIdIsVisible),
                Text("customX1000", "Custom X/1000", vm => vm.CustomX1000Text, (vm, v) => vm.CustomX1000Text = v, vm => vm.CustomX1000IsVisible, kind: McpFieldKind.Number),
                Text("customR1000", "Custom R/1000", vm => vm.CustomR1000Text, (vm, v) => vm.CustomR1000Text = v, vm => vm.CustomR1000IsVisible, kind: McpFieldKind.Number),
                Warn(AtDefault(Enum("neutral", "Neutral", vm => vm.NeutralItemSource, vm => vm.Mcp_EffectiveNeutralLabel(), (vm, v) => vm.NeutralSelectedItem = v, vm => vm.NeutralIsVisible), SameAsPhase),
                    vm => vm.Mcp_NeutralIgnoredWarning()),
                AtDefault(Enum("ground", "Ground", vm => vm.GroundItemSource, vm => vm.GroundSelectedItem, (vm, v) => vm.GroundSelectedItem = v, vm => vm.GroundIsVisible), SizeAutomatically),
                AtDefault(Enum("conduit", "Conduit", vm => vm.ConduitItemSource, vm => vm.ConduitSelectedItem, (vm, v) => vm.ConduitSelectedItem = v, vm => vm.ConduitIsVisible), SizeAutomatically),
                Calc("conduitFill", "Conduit Fill", vm => vm.ConduitFillText, vm => vm.ConduitFillIsVisible, "%",
                     value: vm => Percent(vm, DMP.DMEN_Circuit_ConduitFill)),
                AtProjectDefault(EnumText("ambientTemp", "Ambient Temperature", vm => vm.AmbientTempItemSource, vm => vm.AmbientTempSelectedItem, (vm, v) => vm.AmbientTempSelectedItem = v, "Custom", vm => vm.AmbientTempText, (vm, v) => vm.AmbientTempText = v, vm => vm.AmbientTempIsVisible, customIsNumeric: true)),

                // ============================================================ length section
                Tag(Length(AtProjectDefault(EnumText("circuitLength", "Circuit Length", vm => vm.CircuitLengthItemSource, vm => vm.CircuitLengthSelectedItem, (vm, v) => vm.CircuitLengthSelectedItem = v, "Fixed", vm => vm.CircuitLengthText, (vm, v) => vm.CircuitLengthText = v, vm => vm.CircuitLengthIsVisible)),
                    vm => vm.Mcp_CircuitLengthFeet()), "length"),
                Tag(AtDefault(Text("buildingAngle", "Building Angle", vm => vm.BuildingAngleText, (vm, v) => vm.BuildingAngleText = v, vm => vm.BuildingAngleIsVisible, vm => vm.BuildingAngleIsEnabled, McpFieldKind.Number), ZeroDegrees), "length"),
                Tag(Length(AtProjectDefault(EnumText("circuitMakeup", "Wire Make-Up", vm => vm.CircuitMakeupItemSource, vm => vm.CircuitMakeupSelectedItem, (vm, v) => vm.CircuitMakeupSelectedItem = v, "Custom", vm => vm.CircuitMakeupText, (vm, v) => vm.CircuitMakeupText = v, vm => vm.CircuitMakeupIsVisible)),
                    vm => vm.Mcp_CircuitMakeupFeet()), "length"),
                Tag(AtProjectDefault(Enum("circuitMakeupEachDevice", "Make-Up Each Device", vm => vm.CircuitMakeupEachDeviceItemSource, vm => vm.CircuitMakeupEachDeviceSelectedItem, (vm, v) => vm.CircuitMakeupEachDeviceSelectedItem = v, vm => vm.CircuitMakeupEachDeviceIsVisible)), "length"),
                Length(Calc("actualLength", "Actual Length", vm => vm.ActualLengthText, vm => vm.ActualLengthIsVisible),
                    vm => vm.Mcp_ActualLengthFeet()),
                Text("panelScheduleCircuitNote", "Panel Schedule Circuit Note", vm => vm.Mcp_PanelScheduleCircuitNote(), (vm, v) => vm.PanelScheduleCircuitNoteText = v, vm => vm.PanelScheduleCircuitNoteIsVisible),

                // ============================================================ calculated results
                Calc("feeder", "Wire Callout", vm => vm.FeederText, vm => vm.FeederIsVisible),
                Calc("voltageDrop", "Voltage Drop (this circuit)", vm => vm.VoltageDropText, vm => vm.VoltageDropIsVisible, "%",
                     value: vm => Percent(vm, DMP.DMEN_Circuit_VoltageDrop)),
                Calc("voltageDropTotal", "Voltage Drop (total, from utility)", vm => vm.VoltageDropTotalText, vm => vm.VoltageDropTotalIsVisible, "%",
                     value: vm => Percent(vm, DMP.DMEN_Circuit_VoltageDrop_Total)),
                Calc("fault", "Fault at Device", vm => vm.FaultText, vm => vm.FaultIsVisible, "A",
                     value: vm => Amps(EsDouble(vm, DMP.DMEN_Circuit_FaultAtDevice))),
            };

        // ---- stored-result readers: read straight from the circuit's parameters -------------------
        internal static readonly IReadOnlyDictionary<string, Func<Autodesk.Revit.DB.Electrical.ElectricalSystem, FieldValue>> StoredResults =
            new Dictionary<string, Func<Autodesk.Revit.DB.Electrical.ElectricalSystem, FieldValue>>
            {
                ["ocpTripAmps"] = es => Same(Amps(es.Rating)),
                ["ocpFrameAmps"] = es => Same(Amps(FrameAmps(es))),
                ["feeder"] = es => Same(EsString(es, DMP.DMET_Circuit_WireCallout)),
                ["conduitFill"] = es => new FieldValue(EsString(es, DMP.DMET_Circuit_ConduitFill), PercentOf(es, DMP.DMEN_Circuit_ConduitFill)),
                // Voltage drops are stored as ratios: show them as percents, compare by the percent value.
                ["voltageDrop"] = es => RatioAsPercent(es, DMP.DMEN_Circuit_VoltageDrop),
                ["voltageDropTotal"] = es => RatioAsPercent(es, DMP.DMEN_Circuit_VoltageDrop_Total),
                ["fault"] = es => new FieldValue($"{(string.IsNullOrEmpty(EsString(es, DMP.DMET_Circuit_FaultAtDevice)) ? "0" : EsString(es, DMP.DMET_Circuit_FaultAtDevice))} A", Amps(EsDouble(es, DMP.DMEN_Circuit_FaultAtDevice))),
            };
    }
}
