/*
 * Builds a fixed list of field descriptors that expose the panel-properties view model to the MCP
 * tool layer. Each descriptor pairs a key and label with delegates that read the dialog's current
 * label, options, numeric value or custom text, and write a selection back. BuildFields runs once,
 * from the static field initializer. A local closure stamps each descriptor with the current
 * section string, so the order of section assignments and add calls decides both grouping and list
 * order. Factory helpers fill common shapes, and decorator helpers change an existing descriptor
 * in place and return it. Value getters read only the first selected panel's FamilyInstance and
 * return an empty string or null when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using Display_Strings = ZallaNix.UIForm.PanelEditViewModel.Display_Strings;

namespace ZallaNix.MCP.PanelEdit
{
    /// <summary>
    /// MCP field descriptors for the panel properties dialog. Sections: definition,
    /// scheduleDisplay, singleLine, upstreamConnection(/2), circuitLengths, feeder(/2),
    /// fault, arcFlash, and shared parameters (no section).
    /// </summary>
    internal static class PanelFieldRegistry
    {
        /// <summary>
        /// Built once by the static initializer and shared by every caller. Entries appear in the
        /// order BuildFields adds them. The list is exposed as read-only, but each entry is the
        /// same mutable descriptor object that the decorators below changed.
        /// </summary>
        public static readonly IReadOnlyList<McpField<PanelEditViewModel>> Fields = BuildFields();

        private static List<McpField<PanelEditViewModel>> BuildFields()
        {
            // Collects descriptors in insertion order. Nothing removes duplicates, so keys such as
            // "busAmps" can appear both as a dialog field and, after renaming by SharedParam, as a
            // parameter field.
            List<McpField<PanelEditViewModel>> f = new List<McpField<PanelEditViewModel>>();
            // The closure below captures this variable itself, not its value. Each later
            // reassignment changes the Section of every descriptor added after it, and the final
            // reassignment to null leaves the shared-parameter group with no section.
            string section = "definition";
            // Every descriptor goes through this delegate so Section is set at the moment of
            // adding. A descriptor added with plain f.Add would keep whatever Section it was built
            // with.
            Action<McpField<PanelEditViewModel>> add = delegate(McpField<PanelEditViewModel> field) { field.Section = section; f.Add(field); };

            // Editing depends on the dialog's own enable flag. The field names the
            // RBS_ELEC_PANEL_NAME built-in parameter and is marked as having side effects.
            // Mounting and Enclosure are explicitly marked false.
            add(Text("deviceName", "Device Name", vm => vm.DeviceNameLabel, (vm, v) => vm.DeviceNameLabel = v,
                editable: vm => vm.DeviceNameLabelIsEnabled, revitParameter: "RBS_ELEC_PANEL_NAME", hasSideEffects: true));
            add(ReadOnly("family", "Family", vm => vm.FamilyLabel, kind: McpFieldKind.Text));
            // The type list comes from the dialog's item source. A write goes through
            // FamilyTypeSelectedItem, and the field is tagged with ELEM_TYPE_PARAM and as having
            // side effects.
            add(Enum("familyType", "Type", vm => vm.FamilyTypeItemSource, vm => vm.FamilyTypeSelectedItem, (vm, v) => vm.FamilyTypeSelectedItem = v,
                editable: vm => vm.FamilyTypeIsEnabled, revitParameter: "ELEM_TYPE_PARAM", hasSideEffects: true));
            // Built directly rather than through Enum so the label and gating can follow two
            // dialog rows. Example: if only the Revit-controlled row is visible, the field is
            // applicable but not editable, its label is UpstreamDescRevitText, and LockedReason is
            // "Controlled by Revit". If only the dialog row is visible, it is editable and its
            // label is the selected item.
            add(new McpField<PanelEditViewModel> { Key = "upstreamDescription", Label = "Description in Upstream Equipment", Kind = McpFieldKind.Enum,
                DefaultIsProjectDefault = true, CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = Display_Strings.Custom,
                GetOptions = vm => vm.UpstreamDescItemSource, GetCurrentLabel = vm => vm.IsUpstreamDescRevitVisible ? vm.UpstreamDescRevitText : vm.UpstreamDescSelectedItem, SetValue = (vm, v) => vm.UpstreamDescSelectedItem = v,
                GetCustomText = vm => vm.UpstreamDescCustomText, SetCustomText = (vm, v) => vm.UpstreamDescCustomText = v,
                IsApplicable = vm => vm.IsUpstreamDescVisible || vm.IsUpstreamDescRevitVisible,
                IsEditable = vm => vm.IsUpstreamDescVisible, LockedReason = vm => vm.IsUpstreamDescRevitVisible ? "Controlled by Revit" : null });
            // The machine value is the voltage system's element id as text, not the voltage shown
            // in PrimaryVoltageText. It is empty when no panel is selected or when
            // GetVoltageSystem returns null.
            add(ReadOnly("primaryVoltage", "Primary Voltage", vm => vm.PrimaryVoltageText,
                getCurrentValue: vm => { FamilyInstance fi = First(vm); var sys = fi == null ? null : DistributionEquipment.GetVoltageSystem(fi); return sys == null ? "" : sys.Id.GetIdValue().ToString(); }));
            // Same id-as-value scheme as the primary voltage, using the secondary system. It is
            // applicable only while the dialog shows the secondary voltage row.
            add(ReadOnly("secondaryVoltage", "Secondary Voltage", vm => vm.SecondaryVoltageText, applicable: vm => vm.SecondaryVoltageVisible,
                getCurrentValue: vm => { FamilyInstance fi = First(vm); var sys = fi == null ? null : DistributionEquipment.GetSecondaryVoltageSystem(fi); return sys == null ? "" : sys.Id.GetIdValue().ToString(); }));
            // Load chooses the first delegate for transformers and the second for everything else.
            // A transformer therefore reports GetConnectedAmpsPrimary, and a panel reports
            // GetConnectedAmps.
            add(ReadOnly("connectedLoadAmpsPrimary", "Connected Load Amps (Primary)", vm => vm.ConnectedLoadAmpsPrimary, unit: "A",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetConnectedAmpsPrimary, DistributionEquipment.GetConnectedAmps)));
            // Only one delegate is passed, so Load calls GetConnectedAmps for transformers and
            // panels alike. The row is gated on the dialog's secondary visibility.
            add(ReadOnly("connectedLoadAmpsSecondary", "Connected Load Amps (Secondary)", vm => vm.ConnectedLoadAmpsSecondary, applicable: vm => vm.ConnectedLoadAmpsSecondaryVisible, unit: "A",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetConnectedAmps)));
            add(ReadOnly("connectedLoadKva", "Connected Load kVA", vm => vm.ConnectedLoadkVA, unit: "kVA",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetConnectedKVA)));
            // Mirrors the connected-load pair: transformers use GetCalculatedAmpsPrimary, other
            // equipment uses GetCalculatedAmps.
            add(ReadOnly("calculatedLoadAmpsPrimary", "Calculated Load Amps (Primary)", vm => vm.CalculatedLoadAmpsPrimary, unit: "A",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetCalculatedAmpsPrimary, DistributionEquipment.GetCalculatedAmps)));
            add(ReadOnly("calculatedLoadAmpsSecondary", "Calculated Load Amps (Secondary)", vm => vm.CalculatedLoadAmpsSecondary, applicable: vm => vm.CalculatedLoadAmpsSecondaryVisible, unit: "A",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetCalculatedAmps)));
            add(ReadOnly("calculatedLoadKva", "Calculated Load kVA", vm => vm.CalculatedLoadkVA, unit: "kVA",
                getCurrentValue: vm => Load(vm, DistributionEquipment.GetCalculatedKVA)));

            // A custom value is typed straight into the selected item (ViaSelectedItem) and must
            // be numeric. The machine value is GetBusAmps on the first panel, rather than the
            // combo label. When the combo is disabled, the locked reason says the family fixes the
            // rating.
            add(new McpField<PanelEditViewModel> { Key = "busAmps", Label = "Bus Size / Mains", Kind = McpFieldKind.Enum, Unit = "A",
                CustomMode = CustomValueMode.ViaSelectedItem, CustomIsNumeric = true,
                GetOptions = vm => vm.BusAmpsItemSource, GetCurrentLabel = vm => vm.BusAmpsSelectedItem,
                GetCurrentValue = vm => { FamilyInstance fi = First(vm); return fi == null ? "" : DistributionEquipment.GetBusAmps(fi).ToString(); },
                SetValue = (vm, v) => vm.BusAmpsSelectedItem = v, IsEditable = vm => vm.BusAmpsComboBoxIsEnabled,
                IsApplicable = vm => vm.BusAmpsVisible, LockedReason = vm => vm.BusAmpsComboBoxIsEnabled ? null : "Bus rating is fixed by the family",
                RevitParameter = "RBS_ELEC_MAINS", HasSideEffects = true });
            // The options fall back to an empty sequence when the dialog has no list yet.
            // LabelToValue turns the MLO, breaker and fuse labels into ProtType integers.
            // Applicability and editability share the same visibility flag, so the locked reason
            // only appears when the field is also not applicable.
            add(new McpField<PanelEditViewModel> { Key = "mainDisconnectType", Label = "Main Disconnect Type", Kind = McpFieldKind.Enum, ApplyFirst = true,
                GetOptions = vm => vm.MainDisconnectTypeItemSource ?? System.Linq.Enumerable.Empty<string>(),
                GetCurrentLabel = vm => vm.MainDisconnectTypeSelectedItem, LabelToValue = MainDisconnectLabelToValue, SetValue = (vm, v) => vm.MainDisconnectTypeSelectedItem = v,
                IsApplicable = vm => vm.MainDisconnectTypeVisible, IsEditable = vm => vm.MainDisconnectTypeVisible,
                LockedReason = vm => vm.MainDisconnectTypeVisible ? null : "Not applicable for transformers" });
            // Editing depends on the dialog's enable flag and applicability on its visibility
            // flag. The trip and frame descriptors follow the same pattern with separate flags.
            add(Enum("mainDisconnectTrip", "Main Disconnect Trip", vm => vm.MainDisconnectAmpsTripItemSource, vm => vm.MainDisconnectAmpsTripSelectedItem,
                (vm, v) => vm.MainDisconnectAmpsTripSelectedItem = v, editable: vm => vm.MainDisconnectAmpsTripIsEnabled, applicable: vm => vm.MainDisconnectAmpsTripVisible, unit: "A"));
            add(Enum("mainDisconnectFrame", "Main Disconnect Frame", vm => vm.MainDisconnectAmpsFrameItemSource, vm => vm.MainDisconnectAmpsFrameSelectedItem,
                (vm, v) => vm.MainDisconnectAmpsFrameSelectedItem = v, editable: vm => vm.MainDisconnectAmpsFrameIsEnabled, applicable: vm => vm.MainDisconnectAmpsFrameVisible, unit: "A"));
            // The read side is the raw RBS_ELEC_MOUNTING string, while the write goes to
            // MountingLabel. The value read back can therefore differ from the dialog label until
            // the dialog pushes the label into the parameter.
            add(Text("mounting", "Mounting", vm => MountingRaw(vm), (vm, v) => vm.MountingLabel = v,
                editable: vm => vm.MountingLabelIsEnabled, revitParameter: "RBS_ELEC_MOUNTING", hasSideEffects: false));
            add(Text("enclosure", "Enclosure", vm => vm.EnclosureLabel, (vm, v) => vm.EnclosureLabel = v,
                editable: vm => vm.EnclosureLabelIsEnabled, revitParameter: "RBS_ELEC_ENCLOSURE", hasSideEffects: false));
            add(ReadOnly("lugs", "Lugs", vm => vm.LugsText, applicable: vm => vm.LugsTextVisible));

            // Declared as a Number even though it has an option list. A custom size goes through
            // XFMRkVACustomText with Custom as the sentinel. The machine value is the computed
            // transformer kVA from XfmrKvaValue, not the combo text.
            add(new McpField<PanelEditViewModel> { Key = "xfmrKva", Label = "Size (kVA)", Kind = McpFieldKind.Number, Unit = "kVA",
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = Display_Strings.Custom, CustomIsNumeric = true,
                GetOptions = vm => vm.XFMRkVAItemSource, GetCurrentLabel = vm => vm.XFMRkVASelectedItem,
                GetCurrentValue = XfmrKvaValue, SetValue = (vm, v) => vm.XFMRkVASelectedItem = v, SetCustomText = (vm, v) => vm.XFMRkVACustomText = v,
                IsEditable = vm => vm.XFMRkVAComboBoxIsEnabled, IsApplicable = vm => vm.IsXFMRkVAVisible,
                LockedReason = vm => vm.IsXFMRkVAVisible ? null : "Transformer-only" });
            // The primary row follows kVA visibility and the secondary row follows
            // secondary-voltage visibility. Example: a full-load current of 180.4217 gives the
            // label "180.42 A" (current culture) and the value "180.4217" (invariant).
            add(ReadOnly("xfmrPrimaryFla", "Full-Load Amps (Primary)", vm => FlaLabel(vm, false), applicable: vm => vm.IsXFMRkVAVisible, unit: "A",
                getCurrentValue: vm => Num(XfmrFla(vm, false))));
            add(ReadOnly("xfmrSecondaryFla", "Full-Load Amps (Secondary)", vm => FlaLabel(vm, true), applicable: vm => vm.SecondaryVoltageVisible, unit: "A",
                getCurrentValue: vm => Num(XfmrFla(vm, true))));
            // Same custom-text pattern as kVA but kept as an enum. Both reading and writing the
            // custom text go through XFMRkFactorCustomText.
            add(new McpField<PanelEditViewModel> { Key = "xfmrKFactor", Label = "K-Factor Rating", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = Display_Strings.Custom,
                GetOptions = vm => vm.XFMRkFactorItemSource, GetCurrentLabel = vm => vm.XFMRkFactorSelectedItem, GetCustomText = vm => vm.XFMRkFactorCustomText,
                SetValue = (vm, v) => vm.XFMRkFactorSelectedItem = v, SetCustomText = (vm, v) => vm.XFMRkFactorCustomText = v,
                IsEditable = vm => vm.XFMRkFactorIsEnabled, IsApplicable = vm => vm.XFMRkFactorVisible,
                LockedReason = vm => vm.XFMRkFactorVisible ? null : "Transformer-only" });

            // ---------------- scheduleDisplay ----------------
            section = "scheduleDisplay";
            // Schedule toggles pass neither an editable nor an applicable predicate, so their
            // descriptors carry null for both.
            add(Enum("displayVoltageDropSchedule", "Show in Voltage Drop Schedule", vm => vm.DisplayVDItemSource, vm => vm.DisplayVDSelectedItem, (vm, v) => vm.DisplayVDSelectedItem = v));
            add(Enum("displayFaultSchedule", "Show in Fault Schedule", vm => vm.DisplayFaultItemSource, vm => vm.DisplayFaultSelectedItem, (vm, v) => vm.DisplayFaultSelectedItem = v));

            // ---------------- singleLine ----------------
            section = "singleLine";
            // Editability follows the dialog's enable flag. The field has no applicability
            // predicate.
            add(Enum("displayOneLine", "Show on Single-Line Diagram", vm => vm.DisplayOneLineItemSource, vm => vm.DisplayOneLineSelectedItem, (vm, v) => vm.DisplayOneLineSelectedItem = v,
                editable: vm => vm.DisplayOneLineIsEnabled));

            // ---------------- upstreamConnection ----------------
            section = "upstreamConnection";
            // Custom entry is switched off, so only listed options can be chosen. The three
            // automatic labels are passed as defaults, and the same three also serve the second
            // upstream connection's trip.
            add(Enum("ocpTrip", "OCP Trip", vm => vm.OCPTripItemSource, vm => vm.OCPTripSelectedItem, (vm, v) => vm.OCPTripSelectedItem = v,
                unit: "A", custom: CustomValueMode.None, defaultLabels: new[] { Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs, Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker, Display_Strings.sUpstreamOCPXFMRAutomatic }));
            // The frame defaults are the three automatic frame labels. They are shared with
            // ocpFrame2.
            add(Enum("ocpFrame", "OCP Frame", vm => vm.OCPFrameItemSource, vm => vm.OCPFrameSelectedItem, (vm, v) => vm.OCPFrameSelectedItem = v,
                unit: "A", custom: CustomValueMode.None, defaultLabels: new[] { Display_Strings.sFrameAmpsPanelAutomatic, Display_Strings.sFrameAmpsXFMRAutomatic, Display_Strings.sFrameAmpsXFMRAndPanelAutomatic }));

            // ---------------- upstreamConnection2 ----------------
            section = "upstreamConnection2";
            // Identical in shape to the first upstream pair, but applicable only while the dialog
            // shows the second upstream connection.
            add(Enum("ocpTrip2", "OCP Trip 2", vm => vm.OCPTrip2ItemSource, vm => vm.OCPTrip2SelectedItem, (vm, v) => vm.OCPTrip2SelectedItem = v, applicable: vm => vm.UpstreamConnection2Visible,
                unit: "A", custom: CustomValueMode.None, defaultLabels: new[] { Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs, Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker, Display_Strings.sUpstreamOCPXFMRAutomatic }));
            add(Enum("ocpFrame2", "OCP Frame 2", vm => vm.OCPFrame2ItemSource, vm => vm.OCPFrame2SelectedItem, (vm, v) => vm.OCPFrame2SelectedItem = v, applicable: vm => vm.UpstreamConnection2Visible,
                unit: "A", custom: CustomValueMode.None, defaultLabels: new[] { Display_Strings.sFrameAmpsPanelAutomatic, Display_Strings.sFrameAmpsXFMRAutomatic, Display_Strings.sFrameAmpsXFMRAndPanelAutomatic }));

            // ---------------- circuitLengths ----------------
            section = "circuitLengths";
            // DefaultIsProjectDefault is set through projectDefault. Editing and applicability
            // follow the dialog's method-list flags.
            add(Enum("feederDistanceMethod", "Downstream Feeder Length Calculation Method", vm => vm.FeederDistanceMethodItemSource, vm => vm.FeederDistanceMethodSelectedItem,
                (vm, v) => vm.FeederDistanceMethodSelectedItem = v, editable: vm => vm.FeederDistanceMethodEnabled, applicable: vm => vm.FeederDistanceMethodListVisible, projectDefault: true));
            add(Enum("circuitDistanceMethod", "Branch Circuit Length Calculation Method", vm => vm.CircuitDistanceMethodItemSource, vm => vm.CircuitDistanceMethodSelectedItem,
                (vm, v) => vm.CircuitDistanceMethodSelectedItem = v, editable: vm => vm.CircuitDistanceMethodEnabled, applicable: vm => vm.CircuitDistanceMethodListVisible, projectDefault: true));
            // Because the kind is Number, the Text helper marks custom input numeric. Its single
            // default label is "0".
            add(Text("circuitBuildingAngle", "Building Angle (Branch Circuits)", vm => vm.CircuitBuildingAngleText, (vm, v) => vm.CircuitBuildingAngleText = v,
                editable: vm => vm.CircuitBuildingAngleIsEnabled, kind: McpFieldKind.Number, defaultLabel: "0"));
            // Built directly so it can use ViaCustomText with the Custom sentinel. Length then
            // adds a document length unit and a numeric value taken from the view model's feet
            // figure.
            add(Length(new McpField<PanelEditViewModel> { Key = "circuitMakeup", Label = "Add Branch Circuit Wire Make-Up", Kind = McpFieldKind.Enum,
                    DefaultIsProjectDefault = true, CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = Display_Strings.Custom,
                    GetOptions = vm => vm.CircuitMakeupItemSource, GetCurrentLabel = vm => vm.CircuitMakeupSelectedItem, GetCustomText = vm => vm.CircuitMakeupCustomText,
                    SetValue = (vm, v) => vm.CircuitMakeupSelectedItem = v, SetCustomText = (vm, v) => vm.CircuitMakeupCustomText = v },
                vm => vm.Mcp_CircuitMakeupFeet()));
            add(Enum("circuitMakeupEachDevice", "Add Branch Circuit Wire Make-Up for Each Device", vm => vm.CircuitMakeupEachDeviceItemSource, vm => vm.CircuitMakeupEachDeviceSelectedItem,
                (vm, v) => vm.CircuitMakeupEachDeviceSelectedItem = v, editable: vm => vm.CircuitMakeupEachDeviceEnabled, applicable: vm => vm.CircuitMakeupEachDeviceListVisible, projectDefault: true));

            // ---------------- feeder ----------------
            section = "feeder";
            // Flagged ApplyFirst and project-default. The field has no editable or applicable
            // predicate.
            add(Enum("conductor", "Conductor", vm => vm.ConductorAmpsItemSource, vm => vm.ConductorAmpsSelectedItem, (vm, v) => vm.ConductorAmpsSelectedItem = v,
                projectDefault: true, applyFirst: true));
            // The neutral, ground, IG and conduit fields each pass one default label, which is the
            // dialog's automatic or "same as phase" or "No" entry.
            add(Enum("neutral", "Neutral", vm => vm.SizeNeutralItemSource, vm => vm.SizeNeutralSelectedItem, (vm, v) => vm.SizeNeutralSelectedItem = v,
                editable: vm => vm.SizeNeutralIsEnabled, applicable: vm => vm.SizeNeutralListVisible, defaultLabels: new[] { Display_Strings.sNeutralSameAsPhase }));
            add(Enum("ground", "Ground", vm => vm.SizeGroundItemSource, vm => vm.SizeGroundSelectedItem, (vm, v) => vm.SizeGroundSelectedItem = v,
                editable: vm => vm.SizeGroundIsEnabled, applicable: vm => vm.SizeGroundListVisible, defaultLabels: new[] { Display_Strings.sGroundAutomatic }));
            add(Enum("igConductor", "IG Conductor", vm => vm.IGItemSource, vm => vm.IGSelectedItem, (vm, v) => vm.IGSelectedItem = v,
                editable: vm => vm.IGIsEnabled, applicable: vm => vm.IGListVisible, defaultLabels: new[] { Display_Strings.No }));
            add(Enum("conduit", "Conduit", vm => vm.SizeConduitItemSource, vm => vm.SizeConduitSelectedItem, (vm, v) => vm.SizeConduitSelectedItem = v,
                editable: vm => vm.SizeConduitIsEnabled, applicable: vm => vm.SizeConduitListVisible, defaultLabels: new[] { Display_Strings.sConduitAutomatic }));
            // Uses the literal "Custom" as its sentinel instead of Display_Strings.Custom. The
            // custom text must be numeric and is read and written through AmbientTempCustomText.
            add(Enum("ambientTemp", "Ambient Temperature (°C)", vm => vm.AmbientTempItemSource, vm => vm.AmbientTempSelectedItem, (vm, v) => vm.AmbientTempSelectedItem = v,
                editable: vm => vm.AmbientTempComboBoxIsEnabled, applicable: vm => vm.AmbientTempVisible, unit: "°C", custom: CustomValueMode.Text, customSentinel: "Custom",
                getCustomText: vm => vm.AmbientTempCustomText, setCustomText: (vm, v) => vm.AmbientTempCustomText = v, customIsNumeric: true, projectDefault: true));
            // The custom sentinel is FIXEDSTR, so a fixed length is entered as custom text. The
            // numeric reading comes from FeederFeet for feeder 1, converted by Length into
            // document units.
            add(Length(Enum("feederLength", "Feeder Length", vm => vm.FeederLengthItemSource, vm => vm.FeederLengthSelectedItem, (vm, v) => vm.FeederLengthSelectedItem = v,
                    custom: CustomValueMode.Text, customSentinel: Display_Strings.FIXEDSTR, getCustomText: vm => vm.FeederLengthCustomText, setCustomText: (vm, v) => vm.FeederLengthCustomText = v,
                    projectDefault: true),
                vm => FeederFeet(vm, 1)));
            // Number kind with default "0". It is applicable while the dialog shows the feeder
            // building-angle row.
            add(Text("buildingAngle", "Building Angle (Feeder)", vm => vm.BuildingAngleText, (vm, v) => vm.BuildingAngleText = v,
                editable: vm => vm.BuildingAngleIsEnabled, applicable: vm => vm.BuildingAngleIsVisible, kind: McpFieldKind.Number, defaultLabel: "0"));
            // Applicability follows FeederMakeupCustomIsVisible. The numeric make-up length comes
            // from the view model for feeder 1.
            add(Length(Enum("feederMakeup", "Feeder Make-Up", vm => vm.FeederMakeupItemSource, vm => vm.FeederMakeupSelectedItem, (vm, v) => vm.FeederMakeupSelectedItem = v,
                    editable: vm => vm.FeederMakeupComboBoxIsEnabled, applicable: vm => vm.FeederMakeupCustomIsVisible,
                    custom: CustomValueMode.Text, customSentinel: Display_Strings.Custom, getCustomText: vm => vm.FeederMakeupCustomText, setCustomText: (vm, v) => vm.FeederMakeupCustomText = v,
                    projectDefault: true),
                vm => vm.Mcp_FeederMakeupFeet(1)));
            // No editable or applicable predicate, so the descriptor carries null for both.
            add(Text("conduitRunId", "Conduit Run Id", vm => vm.ConduitRunIdText, (vm, v) => vm.ConduitRunIdText = v, kind: McpFieldKind.Text));
            // This field and the custom callout, run, id, X and R fields below share
            // CustomFeederVisible as their only gate.
            add(Enum("customConduitSize", "Custom Feeder Conduit", vm => vm.CustomConduitSizeItemSource, vm => vm.CustomConduitSizeSelectedItem, (vm, v) => vm.CustomConduitSizeSelectedItem = v,
                applicable: vm => vm.CustomFeederVisible));
            add(Text("customFeederCallout", "Custom Feeder Callout", vm => vm.CustomFeederText, (vm, v) => vm.CustomFeederText = v, applicable: vm => vm.CustomFeederVisible));
            add(Text("customParallelRuns", "Custom Feeder Parallel Runs", vm => vm.CustomParallelRunsText, (vm, v) => vm.CustomParallelRunsText = v, applicable: vm => vm.CustomFeederVisible,
                kind: McpFieldKind.Number));
            add(Text("customFeederId", "Custom Feeder ID", vm => vm.CustomFeederIdText, (vm, v) => vm.CustomFeederIdText = v, applicable: vm => vm.CustomFeederVisible));
            add(Text("customX", "Custom Feeder X (Ohms/1000')", vm => vm.CustomXText, (vm, v) => vm.CustomXText = v, applicable: vm => vm.CustomFeederVisible,
                kind: McpFieldKind.Number));
            add(Text("customR", "Custom Feeder R (Ohms/1000')", vm => vm.CustomRText, (vm, v) => vm.CustomRText = v, applicable: vm => vm.CustomFeederVisible,
                kind: McpFieldKind.Number));
            // Display-only text with no separate machine value.
            add(ReadOnly("fedFrom", "Fed From", vm => vm.FeederFedFromText));
            add(ReadOnly("feederSize", "Feeder Size", vm => vm.FeederSizeText, applicable: vm => vm.FeederSizeTextVisible));
            // PanelPercent multiplies the stored fraction by 100. Example: a stored 0.0312 comes
            // back as "3.12".
            add(ReadOnly("feederVoltageDrop", "Feeder Voltage Drop (from upstream equipment)", vm => vm.FeederVoltageDropText, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_VoltageDrop_Feeder1)));
            // Reads the parameter DMEN_VoltageDrop_Feeder, the same one the feeder-2 total below
            // reads.
            add(ReadOnly("totalVoltageDrop", "Total Voltage Drop (from utility)", vm => vm.TotalVoltageDropText, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_VoltageDrop_Feeder)));
            // Applicable only while the dialog shows conduit fill. The value comes from
            // DMEN_Feeder_ConduitFill.
            add(ReadOnly("conduitFill", "Conduit Fill", vm => vm.ConduitFillText, applicable: vm => vm.ConduitFillTextVisible, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_Feeder_ConduitFill)));

            // ---------------- feeder2 ----------------
            section = "feeder2";
            // Every feeder-2 field gates on Feeder2Visible. Most also combine it inline with the
            // row's own visibility flag.
            add(Enum("conductor2", "Conductor (Feeder 2)", vm => vm.ConductorAmps2ItemSource, vm => vm.ConductorAmps2SelectedItem, (vm, v) => vm.ConductorAmps2SelectedItem = v,
                applicable: vm => vm.Feeder2Visible, projectDefault: true, applyFirst: true));
            add(Enum("neutral2", "Neutral (Feeder 2)", vm => vm.SizeNeutral2ItemSource, vm => vm.SizeNeutral2SelectedItem, (vm, v) => vm.SizeNeutral2SelectedItem = v,
                editable: vm => vm.SizeNeutral2IsEnabled, applicable: vm => vm.Feeder2Visible && vm.SizeNeutral2IsVisible, defaultLabels: new[] { Display_Strings.sNeutralSameAsPhase }));
            add(Enum("ground2", "Ground (Feeder 2)", vm => vm.SizeGround2ItemSource, vm => vm.SizeGround2SelectedItem, (vm, v) => vm.SizeGround2SelectedItem = v,
                editable: vm => vm.SizeGround2IsEnabled, applicable: vm => vm.Feeder2Visible && vm.SizeGround2IsVisible, defaultLabels: new[] { Display_Strings.sGroundAutomatic }));
            add(Enum("igConductor2", "IG Conductor (Feeder 2)", vm => vm.IG2ItemSource, vm => vm.IG2SelectedItem, (vm, v) => vm.IG2SelectedItem = v,
                editable: vm => vm.IG2IsEnabled, applicable: vm => vm.Feeder2Visible && vm.IG2IsVisible, defaultLabels: new[] { Display_Strings.No }));
            add(Enum("conduit2", "Conduit (Feeder 2)", vm => vm.SizeConduit2ItemSource, vm => vm.SizeConduit2SelectedItem, (vm, v) => vm.SizeConduit2SelectedItem = v,
                editable: vm => vm.SizeConduit2IsEnabled, applicable: vm => vm.Feeder2Visible && vm.SizeConduit2IsVisible, defaultLabels: new[] { Display_Strings.sConduitAutomatic }));
            add(Enum("ambientTemp2", "Ambient Temperature (°C) (Feeder 2)", vm => vm.AmbientTemp2ItemSource, vm => vm.AmbientTemp2SelectedItem, (vm, v) => vm.AmbientTemp2SelectedItem = v,
                editable: vm => vm.AmbientTemp2ComboBoxIsEnabled, applicable: vm => vm.Feeder2Visible && vm.AmbientTemp2IsVisible, unit: "°C", custom: CustomValueMode.Text, customSentinel: "Custom",
                getCustomText: vm => vm.AmbientTemp2CustomText, setCustomText: (vm, v) => vm.AmbientTemp2CustomText = v, customIsNumeric: true, projectDefault: true));
            // Same FIXEDSTR custom scheme as feeder 1. FeederFeet is asked for feeder 2, which
            // returns null unless a second upstream panel exists.
            add(Length(Enum("feederLength2", "Feeder Length (Feeder 2)", vm => vm.FeederLength2ItemSource, vm => vm.FeederLength2SelectedItem, (vm, v) => vm.FeederLength2SelectedItem = v,
                    applicable: vm => vm.Feeder2Visible,
                    custom: CustomValueMode.Text, customSentinel: Display_Strings.FIXEDSTR, getCustomText: vm => vm.FeederLength2CustomText, setCustomText: (vm, v) => vm.FeederLength2CustomText = v,
                    projectDefault: true),
                vm => FeederFeet(vm, 2)));
            add(Text("buildingAngle2", "Building Angle (Feeder 2)", vm => vm.BuildingAngle2Text, (vm, v) => vm.BuildingAngle2Text = v,
                editable: vm => vm.BuildingAngle2IsEnabled, applicable: vm => vm.Feeder2Visible && vm.BuildingAngle2IsVisible, kind: McpFieldKind.Number, defaultLabel: "0"));
            // The make-up length is asked of the view model for feeder 2.
            add(Length(Enum("feederMakeup2", "Feeder Make-Up (Feeder 2)", vm => vm.FeederMakeup2ItemSource, vm => vm.FeederMakeup2SelectedItem, (vm, v) => vm.FeederMakeup2SelectedItem = v,
                    editable: vm => vm.FeederMakeup2ComboBoxIsEnabled, applicable: vm => vm.Feeder2Visible && vm.FeederMakeup2CustomIsVisible,
                    custom: CustomValueMode.Text, customSentinel: Display_Strings.Custom, getCustomText: vm => vm.FeederMakeup2CustomText, setCustomText: (vm, v) => vm.FeederMakeup2CustomText = v,
                    projectDefault: true),
                vm => vm.Mcp_FeederMakeupFeet(2)));
            add(Text("conduitRunId2", "Conduit Run Id (Feeder 2)", vm => vm.ConduitRunId2Text, (vm, v) => vm.ConduitRunId2Text = v, applicable: vm => vm.Feeder2Visible, kind: McpFieldKind.Text));
            add(Enum("customConduitSize2", "Custom Feeder Conduit (Feeder 2)", vm => vm.CustomConduitSize2ItemSource, vm => vm.CustomConduitSize2SelectedItem, (vm, v) => vm.CustomConduitSize2SelectedItem = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible));
            add(Text("customFeederCallout2", "Custom Feeder Callout (Feeder 2)", vm => vm.CustomFeeder2Text, (vm, v) => vm.CustomFeeder2Text = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible));
            add(Text("customParallelRuns2", "Custom Feeder Parallel Runs (Feeder 2)", vm => vm.CustomParallelRuns2Text, (vm, v) => vm.CustomParallelRuns2Text = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible, kind: McpFieldKind.Number));
            add(Text("customFeederId2", "Custom Feeder ID (Feeder 2)", vm => vm.CustomFeederId2Text, (vm, v) => vm.CustomFeederId2Text = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible));
            add(Text("customX2", "Custom Feeder X (Ohms/1000') (Feeder 2)", vm => vm.CustomX2Text, (vm, v) => vm.CustomX2Text = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible, kind: McpFieldKind.Number));
            add(Text("customR2", "Custom Feeder R (Ohms/1000') (Feeder 2)", vm => vm.CustomR2Text, (vm, v) => vm.CustomR2Text = v,
                applicable: vm => vm.Feeder2Visible && vm.CustomFeeder2Visible, kind: McpFieldKind.Number));
            add(ReadOnly("fedFrom2", "Fed From (Feeder 2)", vm => vm.FeederFedFrom2Text, applicable: vm => vm.Feeder2Visible));
            add(ReadOnly("feederSize2", "Feeder Size (Feeder 2)", vm => vm.FeederSize2Text, applicable: vm => vm.Feeder2Visible && vm.FeederSize2TextVisible));
            // The per-feeder drop for feeder 2 reads DMEN_VoltageDrop_Feeder2.
            add(ReadOnly("feederVoltageDrop2", "Feeder Voltage Drop (Feeder 2, from upstream equipment)", vm => vm.FeederVoltageDrop2Text, applicable: vm => vm.Feeder2Visible, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_VoltageDrop_Feeder2)));
            add(ReadOnly("totalVoltageDrop2", "Total Voltage Drop (Feeder 2, from utility)", vm => vm.TotalVoltageDrop2Text, applicable: vm => vm.Feeder2Visible, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_VoltageDrop_Feeder)));
            // Applicable only when both Feeder2Visible and ConduitFill2TextIsVisible hold.
            add(ReadOnly("conduitFill2", "Conduit Fill (Feeder 2)", vm => vm.ConduitFill2Text, applicable: vm => vm.Feeder2Visible && vm.ConduitFill2TextIsVisible, unit: "%",
                getCurrentValue: vm => PanelPercent(vm, DMP.DMEN_Feeder2_ConduitFill)));

            // ---------------- fault ----------------
            section = "fault";
            // The machine value is the stored panel-info double "dFaultWithMotor", formatted by
            // Num.
            add(ReadOnly("faultWithMotor", "Total Fault Including Motors", vm => vm.FaultWithMotorText, unit: "A",
                getCurrentValue: vm => PanelDouble(vm, "dFaultWithMotor")));
            // A fixed fault is entered as custom text under FIXEDSTR and must be numeric. The
            // machine value is the stored "dFault" double, not the selected label.
            add(Enum("utilityFault", "Utility Fault At Device", vm => vm.FaultItemSource, vm => vm.FaultSelectedItem, (vm, v) => vm.FaultSelectedItem = v,
                unit: "A", custom: CustomValueMode.Text, customSentinel: Display_Strings.FIXEDSTR, getCustomText: vm => vm.FaultText, setCustomText: (vm, v) => vm.FaultText = v,
                customIsNumeric: true, getCurrentValue: vm => PanelDouble(vm, "dFault")));
            // Editing follows FaultXRRatioIsEnabled, and input must be numeric because the kind is
            // Number.
            add(Text("utilityFaultXR", "Utility Fault X/R Ratio", vm => vm.FaultXRRatioText, (vm, v) => vm.FaultXRRatioText = v,
                editable: vm => vm.FaultXRRatioIsEnabled, kind: McpFieldKind.Number));
            // The machine value is the impedance returned through XFMRImpedance for the
            // transformer's computed kVA, not the text in the dialog.
            add(Enum("xfmrImpedance", "Transformer Impedance %", vm => vm.XFMRImpedanceItemSource, vm => vm.XFMRImpedanceSelectedItem, (vm, v) => vm.XFMRImpedanceSelectedItem = v,
                editable: vm => vm.XFMRImpedanceComboBoxIsEnabled, applicable: vm => vm.XFMRImpedanceIsVisible, unit: "%",
                custom: CustomValueMode.Text, customSentinel: Display_Strings.FIXEDSTR, getCustomText: vm => vm.XFMRImpedanceText, setCustomText: (vm, v) => vm.XFMRImpedanceText = v,
                customIsNumeric: true, getCurrentValue: XfmrImpedanceValue));
            // The machine value comes from XFMRXRRatio through its out parameter.
            add(Enum("xfmrXR", "Transformer X/R Ratio", vm => vm.XFMRXRRatioItemSource, vm => vm.XFMRXRRatioSelectedItem, (vm, v) => vm.XFMRXRRatioSelectedItem = v,
                editable: vm => vm.XFMRXRRatioComboBoxIsEnabled, applicable: vm => vm.XFMRXRRatioIsVisible,
                custom: CustomValueMode.Text, customSentinel: Display_Strings.FIXEDSTR, getCustomText: vm => vm.XFMRXRRatioText, setCustomText: (vm, v) => vm.XFMRXRRatioText = v,
                customIsNumeric: true, getCurrentValue: XfmrXRValue));
            // Unlike the fixed-value fault fields, this uses ViaCustomText with the Custom
            // sentinel. It is tied to RBS_ELEC_SHORT_CIRCUIT_RATING and marked as having side
            // effects.
            add(Enum("aicRating", "AIC Rating", vm => vm.AICRatingItemSource, vm => vm.AICRatingSelectedItem, (vm, v) => vm.AICRatingSelectedItem = v, unit: "A",
                custom: CustomValueMode.ViaCustomText, customSentinel: Display_Strings.Custom, getCustomText: vm => vm.AICRatingText, setCustomText: (vm, v) => vm.AICRatingText = v,
                customIsNumeric: true, revitParameter: "RBS_ELEC_SHORT_CIRCUIT_RATING", hasSideEffects: true, getCurrentValue: AicRatingValue));

            // ---------------- arcFlash ----------------
            section = "arcFlash";
            // A single predicate shared by every arc-flash field except the switch itself.
            Func<PanelEditViewModel, bool> arc = vm => vm.CalculateArcFlash;
            // Passes no applicability predicate, so this field is not gated by CalculateArcFlash.
            // It is marked ApplyFirst, with no custom entry.
            add(Enum("arcCalcFault", "Calculate Arc-Flash", vm => vm.ArcCalcFaultItemSource, vm => vm.ArcCalcFaultSelectedItem, (vm, v) => vm.ArcCalcFaultSelectedItem = v,
                applicable: null, custom: CustomValueMode.None, applyFirst: true));
            // Order -2 here and -1 on enclosure size rank electrode configuration before enclosure
            // size.
            add(ApplyOrder(-2, Enum("arcElectrodeConfiguration", "Electrode Configuration", vm => vm.ArcElectrodeConfigurationItemSource, vm => vm.ArcElectrodeConfigurationSelectedItem,
                (vm, v) => vm.ArcElectrodeConfigurationSelectedItem = v, editable: vm => vm.ArcElectrodeConfigurationIsEnabled, applicable: arc)));
            // Held in a local so CheckWrite can be attached before the field is added.
            McpField<PanelEditViewModel> enclosure = ApplyOrder(-1, Enum("arcEnclosureSize", "Enclosure Size", vm => vm.ArcEnclosureSizeItemSource, vm => vm.ArcEnclosureSizeSelectedItem,
                (vm, v) => vm.ArcEnclosureSizeSelectedItem = v, editable: vm => vm.ArcEnclosureSizeIsEnabled, applicable: arc));
            // Rejects switching to Known without dimensions. Example: current "Typical", write
            // "Known", keys only arcEnclosureSize, returns the message. If the current value is
            // already "Known", the check returns null, so width or height may be sent alone.
            enclosure.CheckWrite = (vm, matched, keys) =>
                matched == "Known" && vm.ArcEnclosureSizeSelectedItem != "Known"
                && !(keys.Contains("arcEnclosureWidth") && keys.Contains("arcEnclosureHeight"))
                    ? "Setting arcEnclosureSize to 'Known' needs arcEnclosureWidth and arcEnclosureHeight in the same call. arcEnclosureDepth is optional and stays 'Typical' unless given."
                    : null;
            add(enclosure);
            // Text descriptors have no sentinel, so ArcSize reports the stored
            // "dArcEnclosureWidth" millimetres, in mm or in, whenever a panel is selected.
            add(ArcSize(Text("arcEnclosureWidth", "Enclosure Width", vm => vm.ArcEnclosureWidthText, (vm, v) => vm.ArcEnclosureWidthText = v, editable: vm => vm.ArcEnclosureWidthIsEnabled, applicable: arc,
                kind: McpFieldKind.Number), "dArcEnclosureWidth"));
            add(ArcSize(Text("arcEnclosureHeight", "Enclosure Height", vm => vm.ArcEnclosureHeightText, (vm, v) => vm.ArcEnclosureHeightText = v, editable: vm => vm.ArcEnclosureHeightIsEnabled, applicable: arc,
                kind: McpFieldKind.Number), "dArcEnclosureHeight"));
            // The sentinel is "Specific". With no in-force delegate, the stored depth is reported
            // only while the dialog shows "Specific", and NeedsNumberForCustom requires a number
            // when switching to it.
            add(NeedsNumberForCustom(ArcSize(Enum("arcEnclosureDepth", "Enclosure Depth", vm => vm.ArcEnclosureDepthItemSource, vm => vm.ArcEnclosureDepthSelectedItem, (vm, v) => vm.ArcEnclosureDepthSelectedItem = v,
                editable: vm => vm.ArcEnclosureDepthIsEnabled, applicable: arc, custom: CustomValueMode.Text, customSentinel: "Specific", getCustomText: vm => vm.ArcEnclosureDepthText,
                setCustomText: (vm, v) => vm.ArcEnclosureDepthText = v, customIsNumeric: true), "dArcEnclosureDepth")));
            // Given ArcGapMm, GetNumber always reports the gap currently in force instead of the
            // stored value. NeedsNumberForCustom still blocks naming "Known" without a number.
            add(NeedsNumberForCustom(ArcSize(Enum("arcGap", "Gap", vm => vm.ArcGapItemSource, vm => vm.ArcGapSelectedItem, (vm, v) => vm.ArcGapSelectedItem = v,
                editable: vm => vm.ArcGapIsEnabled, applicable: arc, custom: CustomValueMode.Text, customSentinel: "Known", getCustomText: vm => vm.ArcGapText,
                setCustomText: (vm, v) => vm.ArcGapText = v, customIsNumeric: true), "dArcGap", ArcGapMm)));
            // Same pattern as Gap, with ArcWorkingDistMm supplying the distance in force.
            add(NeedsNumberForCustom(ArcSize(Enum("arcWorkingDist", "Working Distance", vm => vm.ArcWorkingDistItemSource, vm => vm.ArcWorkingDistSelectedItem, (vm, v) => vm.ArcWorkingDistSelectedItem = v,
                editable: vm => vm.ArcWorkingDistIsEnabled, applicable: arc, custom: CustomValueMode.Text, customSentinel: "Known", getCustomText: vm => vm.ArcWorkingDistText,
                setCustomText: (vm, v) => vm.ArcWorkingDistText = v, customIsNumeric: true), "dArcWorkingDist", ArcWorkingDistMm)));
            add(Enum("arcCalcManually", "Manually Set Arcing Time", vm => vm.ArcCalcManuallyItemSource, vm => vm.ArcCalcManuallySelectedItem, (vm, v) => vm.ArcCalcManuallySelectedItem = v,
                editable: vm => vm.ArcCalcManuallyIsEnabled, applicable: arc, custom: CustomValueMode.None));
            // Both arcing-time fields are numeric text, gated by CalculateArcFlash and their own
            // enable flags.
            add(Text("arcTime100", "Arcing Time @ Maximum Current (sec)", vm => vm.ArcTime100Text, (vm, v) => vm.ArcTime100Text = v, editable: vm => vm.ArcTime100IsEnabled, applicable: arc,
                kind: McpFieldKind.Number));
            add(Text("arcTime85", "Arcing Time @ Reduced Current (sec)", vm => vm.ArcTime85Text, (vm, v) => vm.ArcTime85Text = v, editable: vm => vm.ArcTime85IsEnabled, applicable: arc,
                kind: McpFieldKind.Number));
            // Arcing currents are the stored doubles "dArcCurrent100" and "dArcCurrent85",
            // formatted by Num.
            add(ReadOnly("arcingCurrent100", "Arcing Current (Maximum)", vm => vm.ArcingCurrent100Text, applicable: arc, unit: "A",
                getCurrentValue: vm => PanelDouble(vm, "dArcCurrent100")));
            add(ReadOnly("arcingCurrent85", "Arcing Current (Reduced)", vm => vm.ArcingCurrent85Text, applicable: arc, unit: "A",
                getCurrentValue: vm => PanelDouble(vm, "dArcCurrent85")));
            // The stored energy goes through ArcFlash.JtoCal before formatting. ArcBasis attaches
            // the working distance and gap the result depends on.
            add(ReadOnly("incidentEnergy100", "Incident Energy (Maximum)", vm => vm.ArcIncidentEnergy100Text, applicable: arc, unit: "cal/cm²",
                getCurrentValue: vm => IncidentEnergyCal(vm, "dArcIncidentEnergy100"), getBasis: ArcBasis));
            add(ReadOnly("incidentEnergy85", "Incident Energy (Reduced)", vm => vm.ArcIncidentEnergy85Text, applicable: arc, unit: "cal/cm²",
                getCurrentValue: vm => IncidentEnergyCal(vm, "dArcIncidentEnergy85"), getBasis: ArcBasis));
            // Built directly because its unit is the document length symbol rather than mm or in.
            // The stored millimetres go through mmToFeet and then McpUnits.Len, and the number is
            // null when no panel is selected.
            add(new McpField<PanelEditViewModel> { Key = "fpbDistance", Label = "Flash Protection Boundary Distance", Kind = McpFieldKind.Calculated, GetBasis = ArcBasis,
                GetUnit = vm => McpUnits.LengthSymbol,
                GetCurrentLabel = vm => vm.ArcFPBDistanceText, GetNumber = vm => { FamilyInstance fi = First(vm); return fi == null ? (double?)null : McpUnits.Len(DMUtil.mmToFeet(ElementInfo.GetPanelInfo(fi).GetDouble("dArcFPBDistance"))); },
                SetValue = null, IsEditable = vm => false, IsApplicable = arc, LockedReason = vm => "Read-only (calculated / display value)" });

            // ---------------- shared parameters (no section) ----------------
            section = null;
            // Each shared-parameter field is keyed from the parent's normalized key plus
            // "Parameter". Its gate repeats the parent field's visibility, and the two OCP and
            // single-line entries have no gate.
            add(SharedParam("upstreamDescription", "Description in Upstream Equipment Parameter", vm => vm.IsUpstreamDescVisible || vm.IsUpstreamDescRevitVisible));
            add(SharedParam("busAmps", "Bus Size / Mains Parameter", vm => vm.BusAmpsVisible));
            add(SharedParam("mainDisconnectType", "Main Disconnect Type Parameter", vm => vm.MainDisconnectTypeVisible));
            add(SharedParam("mainDisconnectTrip", "Main Disconnect Trip Parameter", vm => vm.MainDisconnectAmpsTripVisible));
            add(SharedParam("mainDisconnectFrame", "Main Disconnect Frame Parameter", vm => vm.MainDisconnectAmpsFrameVisible));
            add(SharedParam("xfmrKva", "Size (kVA) Parameter", vm => vm.IsXFMRkVAVisible));
            add(SharedParam("xfmrKFactor", "K-Factor Rating Parameter", vm => vm.XFMRkFactorVisible));
            add(SharedParam("ocpTrip", "OCP Trip Parameter"));
            add(SharedParam("ocpFrame", "OCP Frame Parameter"));
            add(SharedParam("ocpTrip2", "OCP Trip 2 Parameter", vm => vm.UpstreamConnection2Visible));
            add(SharedParam("ocpFrame2", "OCP Frame 2 Parameter", vm => vm.UpstreamConnection2Visible));
            add(SharedParam("xfmrImpedance", "Transformer Impedance % Parameter", vm => vm.XFMRImpedanceIsVisible));
            add(SharedParam("xfmrXR", "Transformer X/R Ratio Parameter", vm => vm.XFMRXRRatioIsVisible));
            add(SharedParam("displayOneLine", "Show on Single-Line Diagram Parameter"));
            add(SharedParam("igConductor", "IG Conductor Parameter", vm => vm.IGListVisible));
            add(SharedParam("igConductor2", "IG Conductor (Feeder 2) Parameter", vm => vm.Feeder2Visible && vm.IG2IsVisible));

            // Returns the filled list. Its order is the order of the add calls above.
            return f;
        }


        /// <summary>
        /// Combines two predicates with short-circuit AND, so b is not called when a returns false.
        /// </summary>
        private static Func<PanelEditViewModel, bool> And(Func<PanelEditViewModel, bool> a, Func<PanelEditViewModel, bool> b) { return vm => a(vm) && b(vm); }

        /// <summary>
        /// Every value getter reads only the first selected panel. With several panels selected,
        /// their values reflect that first one. An empty selection yields null.
        /// </summary>
        private static FamilyInstance First(PanelEditViewModel vm) { return vm.SelectedPanels.Count > 0 ? vm.SelectedPanels[0].fi : null; }

        /// <summary>
        /// Builds an Enum-kind descriptor by copying each argument onto the property of the same
        /// meaning. hasSideEffects stays nullable so an omitted argument is stored as null rather
        /// than false.
        /// </summary>
        private static McpField<PanelEditViewModel> Enum(string key, string label, Func<PanelEditViewModel, IEnumerable<string>> options,
            Func<PanelEditViewModel, string> getSel, Action<PanelEditViewModel, string> setSel, Func<PanelEditViewModel, bool> editable = null, Func<PanelEditViewModel, bool> applicable = null, string unit = null,
            CustomValueMode custom = CustomValueMode.None, string customSentinel = null, Func<PanelEditViewModel, string> getCustomText = null, Action<PanelEditViewModel, string> setCustomText = null, Func<string, string> labelToValue = null,
            string revitParameter = null, bool? hasSideEffects = null, Func<PanelEditViewModel, string> getCurrentValue = null, bool customIsNumeric = false, string[] defaultLabels = null,
            bool projectDefault = false, bool applyFirst = false)
        {
            // LockedReason is not set here, so Enum descriptors have none unless a caller adds one
            // later.
            return new McpField<PanelEditViewModel> { Key = key, Label = label, Kind = McpFieldKind.Enum, DefaultLabels = defaultLabels, DefaultIsProjectDefault = projectDefault, ApplyFirst = applyFirst,
                Unit = unit, CustomMode = custom, CustomSentinel = customSentinel, CustomIsNumeric = customIsNumeric,
                GetOptions = options, GetCurrentLabel = getSel, GetCurrentValue = getCurrentValue, SetValue = setSel, GetCustomText = getCustomText, SetCustomText = setCustomText,
                LabelToValue = labelToValue, IsEditable = editable, IsApplicable = applicable, RevitParameter = revitParameter, HasSideEffects = hasSideEffects };
        }

        /// <summary>
        /// Builds a free-text descriptor. CustomMode is always Text, and custom input is numeric
        /// only when the kind is Number.
        /// </summary>
        private static McpField<PanelEditViewModel> Text(string key, string label, Func<PanelEditViewModel, string> getText, Action<PanelEditViewModel, string> setText,
            Func<PanelEditViewModel, bool> editable = null, Func<PanelEditViewModel, bool> applicable = null, McpFieldKind kind = McpFieldKind.Text, string unit = null,
            string revitParameter = null, bool? hasSideEffects = null, string defaultLabel = null)
        {
            // A single default label is wrapped in a one-element array. null stays null.
            return new McpField<PanelEditViewModel> { Key = key, Label = label, Kind = kind, Unit = unit,
                DefaultLabels = defaultLabel == null ? null : new[] { defaultLabel },
                CustomMode = CustomValueMode.Text, CustomIsNumeric = kind == McpFieldKind.Number,
                GetCurrentLabel = getText, SetValue = setText, IsEditable = editable, IsApplicable = applicable,
                RevitParameter = revitParameter, HasSideEffects = hasSideEffects };
        }

        /// <summary>
        /// Builds a display-only descriptor: no setter, IsEditable always false, and a fixed locked
        /// reason. The kind defaults to Calculated.
        /// </summary>
        private static McpField<PanelEditViewModel> ReadOnly(string key, string label, Func<PanelEditViewModel, string> getText,
            Func<PanelEditViewModel, bool> applicable = null, McpFieldKind kind = McpFieldKind.Calculated, string unit = null, Func<PanelEditViewModel, string> getCurrentValue = null,
            Func<PanelEditViewModel, JObject> getBasis = null)
        {
            return new McpField<PanelEditViewModel> { Key = key, Label = label, Kind = kind, Unit = unit, GetCurrentLabel = getText, GetCurrentValue = getCurrentValue,
                GetBasis = getBasis, SetValue = null,
                IsEditable = vm => false, IsApplicable = applicable, LockedReason = vm => "Read-only (calculated / display value)" };
        }

        // parentKey: the dialog's shared-parameter view-model key name
        private static McpField<PanelEditViewModel> SharedParam(string parentKey, string label, Func<PanelEditViewModel, bool> applicable = null)
        {
            // The key is normalized before the lambdas below capture it. Every delegate therefore
            // uses the normalized key, and the descriptor key is that key plus "Parameter".
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // The machine value is always the parameter name. The label and the describe flag show
            // it only in shared-parameter mode, where the label is otherwise "".
            return new McpField<PanelEditViewModel>
            {
                Key = parentKey + "Parameter", Label = label, Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
                GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
                GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey) ? vm.Mcp_GetSharedParamName(parentKey) : "",
                SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
                IsApplicable = applicable, IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey)
            };
        }

        // ---------------------------------------------------------------- custom getters
        private static string MainDisconnectLabelToValue(string label)
        {
            // Maps the three main-disconnect labels to the integer text of their ProtType. Any
            // other label, including null, passes through unchanged.
            if (label == DistributionEquipment.sMainMLO) return ((int)DistributionEquipment.ProtType.MLO).ToString();
            if (label == DistributionEquipment.sMainBreaker) return ((int)DistributionEquipment.ProtType.Breaker).ToString();
            if (label == DistributionEquipment.sMainFuse) return ((int)DistributionEquipment.ProtType.Fuse).ToString();
            return label;
        }

        /// <summary>
        /// Reads RBS_ELEC_MOUNTING directly from the first panel.
        /// </summary>
        private static string MountingRaw(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return "";
            Parameter p = fi.get_Parameter(BuiltInParameter.RBS_ELEC_MOUNTING);
            // A missing parameter or a null string both become "".
            return p?.AsString() ?? "";
        }

        /// <summary>
        /// Invariant culture with up to four decimals and no trailing zeros. Example: 12.3456789
        /// becomes "12.3457", and 40.0 becomes "40".
        /// </summary>
        private static string Num(double d) { return d.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Uses forPanel only when it is supplied and the element is not a transformer. Otherwise
        /// forXfmr applies, which is how single-delegate calls cover both kinds.
        /// </summary>
        private static string Load(PanelEditViewModel vm, Func<FamilyInstance, double> forXfmr, Func<FamilyInstance, double> forPanel = null)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return "";
            Func<FamilyInstance, double> f = forPanel != null && !DistributionEquipment.IsXFMR(fi) ? forPanel : forXfmr;
            return Num(f(fi));
        }

        /// <summary>
        /// Reads a named double from the panel's element info. It is empty when no panel is
        /// selected.
        /// </summary>
        private static string PanelDouble(PanelEditViewModel vm, string key)
        {
            FamilyInstance fi = First(vm);
            return fi == null ? "" : Num(ElementInfo.GetPanelInfo(fi).GetDouble(key));
        }

        /// <summary>
        /// Reads a parameter by GUID and multiplies it by 100 to express it as a percentage.
        /// </summary>
        private static string PanelPercent(PanelEditViewModel vm, Guid param)
        {
            FamilyInstance fi = First(vm);
            return fi == null ? "" : Num(DMUtil.GetParamDouble(fi, param) * 100);
        }

        /// <summary>
        /// Returns 0 with no panel, which FlaLabel turns into an empty label. The secondary side
        /// converts kVA using the secondary line-to-line and line-to-neutral voltages, treating the
        /// equipment as three-phase only when its secondary phase count is 3.
        /// </summary>
        private static double XfmrFla(PanelEditViewModel vm, bool secondary)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return 0;
            double kva = DistributionEquipment.GetXFMRkVA(ElementInfo.GetPanelInfo(fi), fi);
            return secondary
                ? DMUtil.kvaToAmps(kva, DistributionEquipment.GetSecondaryVoltageLineToLine(fi), DistributionEquipment.GetSecondaryVoltageLineToNeutral(fi), DistributionEquipment.GetSecondaryVoltagePhases(fi) == 3)
                : DistributionEquipment.GetXFMRAmps(kva, fi);
        }

        /// <summary>
        /// "N2" follows the current culture, unlike Num. Zero or negative currents give "".
        /// </summary>
        private static string FlaLabel(PanelEditViewModel vm, bool secondary)
        {
            double fla = XfmrFla(vm, secondary);
            return fla > 0 ? fla.ToString("N2") + " A" : "";
        }

        /// <summary>
        /// The stored energy is converted with ArcFlash.JtoCal before invariant formatting.
        /// </summary>
        private static string IncidentEnergyCal(PanelEditViewModel vm, string key)
        {
            FamilyInstance fi = First(vm);
            return fi == null ? "" : Num(ArcFlash.JtoCal(ElementInfo.GetPanelInfo(fi).GetDouble(key)));
        }

        // ---------------------------------------------------------------- length fields
        private static McpField<PanelEditViewModel> Length(McpField<PanelEditViewModel> f, Func<PanelEditViewModel, double?> feet)
        {
            // Length fields report their unit as the document length symbol.
            f.GetUnit = vm => McpUnits.LengthSymbol;
            // Converts the feet figure with McpUnits.Len. A null from the feet delegate stays
            // null.
            f.GetNumber = vm => { double? v = feet(vm); return v.HasValue ? McpUnits.Len(v.Value) : (double?)null; };
            // Only writable descriptors get a number-to-input converter. It formats the number as
            // a document length string.
            if (!f.ReadOnly) f.NumberToInput = (vm, v) => McpUnits.DocLengthInput(v, null);
            return f;
        }

        /// <summary>
        /// Returns a feeder's length in feet, or null. Example: iFeeder 2 on equipment with one
        /// upstream panel returns null at the count check.
        /// </summary>
        private static double? FeederFeet(PanelEditViewModel vm, int iFeeder)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return null;
            try
            {
                // The upstream count guards the index used below. Any exception, such as a feeder
                // list shorter than that count, is swallowed into null.
                if (DistributionEquipment.FindUpstreamPanels(fi).Count < iFeeder) return null;
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fi);
                // Feeders are 1-based here, so feeder 1 is feeders[0].
                return DistributionEquipment.GetFeederLength(fi, ElementInfo.GetPanelInfo(fi), feeders[iFeeder - 1], iFeeder);
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------- arc-flash size fields
        private static McpField<PanelEditViewModel> ArcSize(McpField<PanelEditViewModel> f, string storedMmKey,
            Func<FamilyInstance, double> inForceMm = null)
        {
            // The unit is "mm" for metric length project units and "in" otherwise. It is null with
            // no panel.
            f.GetUnit = vm => { FamilyInstance fi = First(vm); return fi == null ? null : (ZallaNix.Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(fi.Document) ? "mm" : "in"); };
            // Captures the current label getter so the closure below compares against the dialog's
            // selection.
            Func<PanelEditViewModel, string> label = f.GetCurrentLabel;
            // Reports the arc dimension in mm or in. The in-force delegate takes precedence over
            // the stored key.
            f.GetNumber = vm =>
            {
                FamilyInstance fi = First(vm);
                if (fi == null) return (double?)null;
                double mm;
                // Calculated fields report the value in force whatever the dialog selection is.
                if (inForceMm != null) mm = inForceMm(fi);
                else
                {
                    // the stored value is reported only while the custom entry is selected
                    if (!string.IsNullOrEmpty(f.CustomSentinel) && label?.Invoke(vm) != f.CustomSentinel) return (double?)null;
                    // The stored value is in millimetres under the given panel-info key.
                    mm = ElementInfo.GetPanelInfo(fi).GetDouble(storedMmKey);
                }
                // ArcLength converts to the document's mm or in and rounds the result.
                return ArcLength(fi, mm);
            };
            // Numeric input is formatted by DmNumberText, without the document-length handling
            // that Length fields use.
            f.NumberToInput = (vm, v) => McpUnits.DmNumberText(v);
            return f;
        }

        /// <summary>
        /// Sets the descriptor's apply order in place and returns the same object so the call can
        /// wrap an inline factory call.
        /// </summary>
        private static McpField<PanelEditViewModel> ApplyOrder(int order, McpField<PanelEditViewModel> f)
        {
            f.ApplyOrder = order;
            return f;
        }

        private static McpField<PanelEditViewModel> NeedsNumberForCustom(McpField<PanelEditViewModel> f)
        {
            // Captures the label getter present when this runs, so it must wrap a fully built
            // descriptor.
            Func<PanelEditViewModel, string> label = f.GetCurrentLabel;
            // Blocks a write that names the custom sentinel as a plain label when the dialog is
            // not already on it.
            f.CheckWrite = (vm, matched, keys) =>
            {
                // Returns null, allowing the write, when nothing matched, when the match is not
                // the sentinel, or when the dialog already shows the sentinel. Example: arcGap
                // showing something other than "Known" with a write of "Known" gets the message.
                if (matched == null || matched != f.CustomSentinel || label(vm) == f.CustomSentinel) return null;
                // Falls back to "in" when there is no unit, for example with no panel selected.
                string unit = f.GetUnit?.Invoke(vm) ?? "in";
                return "'" + matched + "' needs the value itself: pass " + f.Key + " as a number in " + unit + ", which switches it to '" + matched + "'. Named alone, it would calculate with a stale stored value.";
            };
            return f;
        }

        /// <summary>
        /// Converts millimetres to the document's length unit.
        /// </summary>
        private static double ArcLength(FamilyInstance fi, double mm)
        {
            // Metric projects keep millimetres rounded to 4 decimals. Others convert to inches
            // rounded to 6 decimals.
            bool metric = ZallaNix.Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(fi.Document);
            return metric ? Math.Round(mm, 4) : Math.Round(DMUtil.mmToInch(mm), 6);
        }

        /// <summary>
        /// The line-to-line voltage is divided by 1000 before it is passed to GapMM along with the
        /// panel info.
        /// </summary>
        private static double ArcGapMm(FamilyInstance fi) { return ArcFlash.GapMM(ElementInfo.GetPanelInfo(fi), DistributionEquipment.GetVoltageLineToLine(fi) / 1000.0); }
        /// <summary>
        /// The working distance in millimetres, as calculated from the panel info.
        /// </summary>
        private static double ArcWorkingDistMm(FamilyInstance fi) { return ArcFlash.WorkingDistanceMM(ElementInfo.GetPanelInfo(fi)); }

        /// <summary>
        /// Returns the working distance and gap the arc results depend on, in the document's mm or
        /// in. Each "Default" flag is true exactly when its stored selector integer is 0. It
        /// returns null with no panel.
        /// </summary>
        private static JObject ArcBasis(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return null;
            DMElementInfo i = ElementInfo.GetPanelInfo(fi);
            string unit = ZallaNix.Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(fi.Document) ? "mm" : "in";
            return new JObject
            {
                ["workingDistance"] = ArcLength(fi, ArcWorkingDistMm(fi)), ["workingDistanceDefault"] = i.GetInt("iArcWorkingDist") == 0,
                ["gap"] = ArcLength(fi, ArcGapMm(fi)), ["gapDefault"] = i.GetInt("iArcGap") == 0, ["unit"] = unit
            };
        }

        /// <summary>
        /// Formats the transformer kVA computed from the panel info and instance, rather than the
        /// combo label.
        /// </summary>
        private static string XfmrKvaValue(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            return fi == null ? "" : Num(DistributionEquipment.GetXFMRkVA(ElementInfo.GetPanelInfo(fi), fi));
        }

        /// <summary>
        /// Reads the computed impedance through the out parameter. The method's return value is not
        /// used.
        /// </summary>
        private static string XfmrImpedanceValue(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return "";
            DMElementInfo info = ElementInfo.GetPanelInfo(fi);
            double impedance;
            // The kVA passed in is the same computed value XfmrKvaValue reports.
            DistributionEquipment.XFMRImpedance(info, fi, DistributionEquipment.GetXFMRkVA(info, fi), out impedance);
            return Num(impedance);
        }

        private static string XfmrXRValue(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            if (fi == null) return "";
            double xr;
            // Only the out value is used. The call's return is ignored.
            DistributionEquipment.XFMRXRRatio(ElementInfo.GetPanelInfo(fi), fi, out xr);
            return Num(xr);
        }

        // the rating is stored as text; a leading number is taken as the value
        private static string AicRatingValue(PanelEditViewModel vm)
        {
            FamilyInstance fi = First(vm);
            // Null propagation gives null when there is no panel, no parameter or no string, and
            // all three end as "".
            string raw = fi?.get_Parameter(BuiltInParameter.RBS_ELEC_SHORT_CIRCUIT_RATING)?.AsString();
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // atof reads the number from the text.
            double n = DMUtil.atof(raw);
            // A nonzero number is reported in Num format. A result of 0 returns the trimmed raw
            // text instead, so a rating written as text only is kept as it was typed.
            return n != 0 ? Num(n) : raw.Trim();
        }
    }
}
