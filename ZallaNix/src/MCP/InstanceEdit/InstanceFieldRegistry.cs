/*
 * Builds one static table of field descriptors for the instance editor, each binding a view-model
 * property to delegates for reading its label, options or number, setting it, and deciding whether
 * it applies or is locked, so callers can work with fields by key instead of touching the view
 * model directly. Read-only calculated fields come first, then the family type, then
 * branch-circuit fields gated on BranchCircuitIsVisible. Most branch-circuit fields are followed
 * by a companion text field from SharedParam that carries a shared-parameter name. OCP Trip and
 * Conductor translate displayed rule labels into stored tokens through RuleValue and two lookup
 * tables declared after the field list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;

namespace ZallaNix.MCP.InstanceEdit
{
    /// <summary>
    /// Field definitions for the instance editor. This is the field schema the
    /// selection panel and the MCP share.
    /// </summary>
    internal static class InstanceFieldRegistry
    {
        // Sentinel option that switches the circuit description to its custom text.
        private const string CircuitDescriptionCustom = "Set circuit description in instance";

        /// <summary>
        /// Static initializers run in textual order, so this list is built while BreakerRuleValues
        /// and WireRuleValues are still null. That is harmless only because BreakerRuleValue and
        /// WireRuleValue are stored here as delegates and not called. An entry that read either
        /// dictionary while being constructed would see null.
        /// </summary>
        public static readonly List<McpField<EditInstanceViewModel>> Fields =
            new List<McpField<EditInstanceViewModel>>
        {
            // -------------------------------------------------------------
            //  Read-only.
            // -------------------------------------------------------------
            new McpField<EditInstanceViewModel>
            {
                // Calculated entries supply only read delegates (GetCurrentLabel, plus GetNumber
                // for load) and no SetValue. These first two also set no IsApplicable, unlike the
                // branch-circuit entries further down.
                Key = "deviceType", Label = "Device Type", Kind = McpFieldKind.Calculated,
                GetCurrentLabel = vm => vm.DeviceTypeText
            },
            new McpField<EditInstanceViewModel>
            {
                Key = "familyName", Label = "Family Name", Kind = McpFieldKind.Calculated,
                GetCurrentLabel = vm => vm.FamilyNameText
            },

            // -------------------------------------------------------------
            //  Always available.
            // -------------------------------------------------------------
            new McpField<EditInstanceViewModel>
            {
                Key = "familyType", Label = "Family Type", Kind = McpFieldKind.Enum,
                GetOptions = vm => vm.FamilyTypeItemSource,
                GetCurrentLabel = vm => vm.FamilyTypeSelectedItem,
                SetValue = (vm, v) => vm.FamilyTypeSelectedItem = v,
                IsEditable = vm => vm.FamilyTypeIsEnabled,
                LockedReason = vm => "The selected devices are not all the same family"
            },
            // -------------------------------------------------------------
            //  Branch circuit (applicable only when the branch circuit section is visible).
            // -------------------------------------------------------------
            new McpField<EditInstanceViewModel>
            {
                Key = "circuitDescription", DefaultIsFamilyDefault = true, Label = "Circuit Description", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText,
                CustomSentinel = CircuitDescriptionCustom,
                GetOptions = vm => vm.CircuitDescriptionItemSource,
                GetCurrentLabel = vm => vm.CircuitDescriptionSelectedItem,
                GetCustomText = vm => vm.CircuitDescriptionText,
                SetValue = (vm, v) => vm.CircuitDescriptionSelectedItem = v,
                SetCustomText = (vm, v) => vm.CircuitDescriptionText = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible,
                IsEditable = vm => !vm.CircuitDescriptionControlledByRevitIsVisible,
                LockedReason = vm => "Circuit descriptions are controlled by Revit (project setting)"
            },
            SharedParam("circuitDescription", "Circuit Description Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "load", Label = "Load", Kind = McpFieldKind.Calculated, Unit = "VA",
                GetCurrentLabel = vm => vm.LoadText,
                GetNumber = vm => FieldEngine.ParseNumber(vm.LoadVA),
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            new McpField<EditInstanceViewModel>
            {
                Key = "isolatedGround", DefaultIsFamilyDefault = true, Label = "Isolated Ground", Kind = McpFieldKind.Enum,
                GetOptions = vm => vm.IsolatedGroundItemSource,
                GetCurrentLabel = vm => vm.IsolatedGroundSelectedItem,
                SetValue = (vm, v) => vm.IsolatedGroundSelectedItem = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("isolatedGround", "Isolated Ground Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "showOnOneLine", DefaultIsFamilyDefault = true, Label = "Show on Single-Line Diagram", Kind = McpFieldKind.Enum, Section = "singleLine",
                GetOptions = vm => vm.ShowOnOneLineItemSource,
                GetCurrentLabel = vm => vm.ShowOnOneLineSelectedItem,
                SetValue = (vm, v) => vm.ShowOnOneLineSelectedItem = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible,
                IsEditable = vm => vm.ShowOnOneLineIsEnabled,
                LockedReason = vm => "Locked — the device is already drawn on the single-line diagram"
            },
            SharedParam("showOnOneLine", "Show on Single-Line Diagram Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "fla", DefaultLabels = new[] { "N/A" }, Label = "FLA / BCSC", Kind = McpFieldKind.Enum,
                Unit = "A",
                CustomMode = CustomValueMode.ViaCustomText,
                CustomSentinel = "Custom",
                CustomIsNumeric = true,
                GetOptions = vm => vm.FLAItemSource,
                GetCurrentLabel = vm => vm.FLASelectedItem,
                GetCustomText = vm => vm.FLAText,
                SetValue = (vm, v) => vm.FLASelectedItem = v,
                SetCustomText = (vm, v) => vm.FLAText = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("fla", "FLA / BCSC Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "mca", DefaultLabels = new[] { "N/A" }, Label = "MCA", Kind = McpFieldKind.Enum,
                Unit = "A",
                CustomMode = CustomValueMode.ViaCustomText,
                CustomSentinel = "Custom",
                CustomIsNumeric = true,
                GetOptions = vm => vm.MCAItemSource,
                GetCurrentLabel = vm => vm.MCASelectedItem,
                GetCustomText = vm => vm.MCAText,
                SetValue = (vm, v) => vm.MCASelectedItem = v,
                SetCustomText = (vm, v) => vm.MCAText = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("mca", "MCA Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "mocp", DefaultLabels = new[] { "N/A" }, Label = "MOCP", Kind = McpFieldKind.Enum,
                Unit = "A",
                CustomMode = CustomValueMode.ViaCustomText,
                CustomSentinel = "Custom",
                CustomIsNumeric = true,
                GetOptions = vm => vm.MOCPItemSource,
                GetCurrentLabel = vm => vm.MOCPSelectedItem,
                GetCustomText = vm => vm.MOCPText,
                SetValue = (vm, v) => vm.MOCPSelectedItem = v,
                SetCustomText = (vm, v) => vm.MOCPText = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("mocp", "MOCP Parameter",
                vm => vm.BranchCircuitIsVisible),
            // OCP Trip: numeric custom values are entered as plain text
            // (CustomMode = Text); rule labels are mapped back to their
            // persisted tokens through LabelToValue.
            new McpField<EditInstanceViewModel>
            {
                Key = "ocpTrip", Label = "OCP Trip", Kind = McpFieldKind.Enum,
                Unit = "A",
                CustomMode = CustomValueMode.Text,
                CustomIsNumeric = true,
                GetOptions = vm => vm.OCPTripItemSource,
                GetCurrentLabel = vm => vm.OCPTripSelectedItem,
                LabelToValue = BreakerRuleValue,
                SetValue = (vm, v) => vm.OCPTripSelectedItem = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("ocpTrip", "OCP Trip Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "conductor", Label = "Conductor", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.Text,
                GetOptions = vm => vm.ConductorItemSource,
                GetCurrentLabel = vm => vm.ConductorSelectedItem,
                LabelToValue = WireRuleValue,
                SetValue = (vm, v) => vm.ConductorSelectedItem = v,
                IsApplicable = vm => vm.BranchCircuitIsVisible
            },
            SharedParam("conductor", "Conductor Parameter",
                vm => vm.BranchCircuitIsVisible),
            new McpField<EditInstanceViewModel>
            {
                Key = "motorMultiplier", Label = "Motor Multiplier", Kind = McpFieldKind.Calculated,
                GetCurrentLabel = vm => vm.MotorMultiplierText,
                IsApplicable = vm => vm.MotorMultiplierIsVisible
            },
            new McpField<EditInstanceViewModel>
            {
                Key = "motorRatio", Label = "Motor X/R Ratio", Kind = McpFieldKind.Calculated,
                GetCurrentLabel = vm => vm.MotorRaioText,
                IsApplicable = vm => vm.MotorRaioIsVisible
            },
        };

        // ---- Rule labels (OCP Trip / Conductor) ----------------------------
        // The combos show rule labels; LabelToValue maps a displayed label
        // (also when marked as family default) back to its persisted token.
        private static readonly Dictionary<string, string> BreakerRuleValues
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Size automatically (based upon load)",                                             "auto" },
            { "Motor-compressor, <= MOCP                                                   NEC 440.22(C)", "mocp-440.22c" },
            { "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)", "bcsc-175-440.22a" },
            { "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)", "bcsc-225-440.22a-ex2" },
            { "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52",   "fla-175-430.52" },
            { "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)", "fla-225-430.52c1b2" },
            { "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52",   "fla-250-430.52" }
        };

        /// <summary>
        /// Keys are compared with StringComparer.Ordinal, so a label matches only if its case,
        /// punctuation and internal run of padding spaces are identical to the combo text. For
        /// example, "Size based upon loads" yields "by-loads", while the same words with different
        /// spacing pass through untranslated. The "auto" token also appears in the breaker table,
        /// so a token alone does not show which table produced it.
        /// </summary>
        private static readonly Dictionary<string, string> WireRuleValues
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Size automatically (based upon breaker, or loads if breaker based upon motor)", "auto" },
            { "Multimotor, >= MCA                                     NEC 440.35",          "mca-440.35" },
            { "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33",     "bcsc-440.32-33" },
            { "Size based upon loads",                                                      "by-loads" },
            { "Size based upon breaker",                                                    "by-breaker" },
        };

        /// <summary>
        /// Assigned as LabelToValue on the ocpTrip field, so RuleValue reads BreakerRuleValues only
        /// when that delegate is invoked, after all static initializers have finished.
        /// </summary>
        private static string BreakerRuleValue(string label) => RuleValue(BreakerRuleValues, label);
        /// <summary>
        /// Assigned as LabelToValue on the conductor field and resolved against WireRuleValues in
        /// the same deferred way.
        /// </summary>
        private static string WireRuleValue(string label) => RuleValue(WireRuleValues, label);

        /// <summary>
        /// Maps a displayed label to its persisted token, and returns any label it cannot map
        /// unchanged. Because OCP Trip accepts free numeric text, a typed value such as "30" is not
        /// a key, so it comes back as "30" and is stored as entered.
        /// </summary>
        private static string RuleValue(Dictionary<string, string> map, string label)
        {
            // A null label returns null and an empty label returns empty, with no lookup and no
            // family-default check.
            if (string.IsNullOrEmpty(label)) return label;
            // A label carrying the family-default marker cannot match a table key directly. The
            // marker is therefore stripped, the inner label is looked up, and the token is
            // re-prefixed so the default status survives translation.
            if (DMFamily.IsFamilyDefault(label))
            {
                // For example, the marked form of "Size automatically (based upon load)" strips to
                // that plain label, finds "auto", and returns "familyDefault:auto".
                string inner = DMFamily.RemoveFamilyDefault(label);
                string innerValue;
                // When the stripped label is not in the table, the whole original marked label is
                // returned, not the stripped inner text. An unknown default therefore keeps its
                // marker for whoever handles it next.
                return map.TryGetValue(inner, out innerValue)
                    ? "familyDefault:" + innerValue
                    : label;
            }
            string value;
            // For an unmarked label, the direct lookup gives the token. For instance, "Size based
            // upon breaker" in the wire table gives "by-breaker".
            return map.TryGetValue(label, out value) ? value : label;
        }
        /// <summary>
        /// Builds the companion text field for a parent field. It holds the shared-parameter name
        /// that the view model keeps per parent key, and it reads and writes that name only through
        /// the view model's Mcp_ methods. The applicable delegate is passed through unchanged, so
        /// the companion shows or hides with the same condition as its parent.
        /// </summary>
        private static McpField<EditInstanceViewModel> SharedParam(string parentKey, string label, Func<EditInstanceViewModel, bool> applicable)
        {
            // The parameter is overwritten with the normalized key before any lambda below is
            // created. The captured variable therefore holds the normalized form for the Key and
            // for all four view-model calls. Moving this line after the initializer would make the
            // lambdas see a later value of the variable, not the value passed in. The label
            // argument is not normalized.
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // GetCurrentValue returns the stored name whatever the mode, while GetCurrentLabel
            // returns an empty string unless the parent is in shared-parameter mode.
            // IncludeInDescribe uses the same mode check, so a field that is applicable but not in
            // that mode is left out of descriptions and shows an empty label, yet still exposes
            // its raw value and can be set.
            return new McpField<EditInstanceViewModel>
            {
                Key = parentKey + "Parameter",
                Label = label,
                Kind = McpFieldKind.Text,
                CustomMode = CustomValueMode.Text,
                GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
                GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey)
                    ? vm.Mcp_GetSharedParamName(parentKey)
                    : "",
                SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
                IsApplicable = applicable,
                IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey),
            };
        }
    }
}
