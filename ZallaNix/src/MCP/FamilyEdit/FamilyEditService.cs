/*
 * Exposes family-type editing to MCP tools by driving the same EditFamilyViewModel the editing
 * form uses. A static registry, built from small factory helpers, maps each field key to
 * view-model getters, setters, option lists and visibility checks. FieldEngine uses that registry
 * both to describe fields and to apply incoming values. Describe and SetMany share one flow: open
 * cache scopes and a TransactionGroup, run the family gates, build and prime a view model for one
 * type, then read or write through the registry. Describe rolls its group back in every path,
 * while SetMany nests one group per type inside an outer group that it either assimilates into a
 * single undo entry or rolls back entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>
    /// Describes and edits family types through the field registry. Serves describe_family_type and set_family_types.
    /// </summary>
    internal static class FamilyEditService
    {
        /// <summary>Enum field.</summary>
        static McpField<EditFamilyViewModel> E(string key, string label,
            Func<EditFamilyViewModel, IEnumerable<string>> opts,
            Func<EditFamilyViewModel, string> get, Action<EditFamilyViewModel, string> set,
            Func<EditFamilyViewModel, bool> applicable = null) => new McpField<EditFamilyViewModel>
        {
            Key = key, Label = label, Kind = McpFieldKind.Enum,
            GetOptions = opts, GetCurrentLabel = get, SetValue = set, IsApplicable = applicable
        };

        /// <summary>Enum field with a custom text value (<see cref="CustomValueMode.ViaCustomText"/>).</summary>
        static McpField<EditFamilyViewModel> C(string key, string label,
            Func<EditFamilyViewModel, IEnumerable<string>> opts,
            Func<EditFamilyViewModel, string> getSel, Action<EditFamilyViewModel, string> setSel,
            Func<EditFamilyViewModel, string> getText, Action<EditFamilyViewModel, string> setText,
            string sentinel, Func<EditFamilyViewModel, bool> applicable = null,
            McpFieldKind kind = McpFieldKind.Text, Func<EditFamilyViewModel, bool> editable = null,
            Func<EditFamilyViewModel, string> locked = null, bool customIsNumeric = false) => new McpField<EditFamilyViewModel>
        {
            Key = key, Label = label, Kind = kind,
            GetOptions = opts, GetCurrentLabel = getSel, SetValue = setSel,
            GetCustomText = getText, SetCustomText = setText,
            CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = sentinel,
            IsApplicable = applicable, IsEditable = editable, LockedReason = locked,
            CustomIsNumeric = customIsNumeric
        };

        /// <summary>Read-only computed field.</summary>
        static McpField<EditFamilyViewModel> RO(string key, string label, Func<EditFamilyViewModel, string> getVal,
            Func<EditFamilyViewModel, bool> applicable = null) => new McpField<EditFamilyViewModel>
        {
            Key = key, Label = label, Kind = McpFieldKind.ReadOnly, GetCurrentLabel = getVal,
            GetCurrentValue = getVal, IsApplicable = applicable
        };

        /// <summary>
        /// Adds a unit and a numeric getter to a field already built by another factory, such as
        /// the read-only "load" field, which gets the unit "VA" and reads its number from
        /// Mcp_LoadVA.
        /// </summary>
        static McpField<EditFamilyViewModel> Quantity(McpField<EditFamilyViewModel> f, string unit, Func<EditFamilyViewModel, double?> number)
        {
            // The field is changed in place and the same instance is returned, so this call can
            // wrap a factory call inline inside the registry initializer.
            f.Unit = unit;
            f.GetNumber = number;
            return f;
        }

        /// <summary>
        /// Shared-parameter name field (<c>parentKey + "Parameter"</c>). It is described only while the parent
        /// field is in shared-parameter mode.
        /// </summary>
        static McpField<EditFamilyViewModel> SP(string parentKey, string label,
            Func<EditFamilyViewModel, bool> applicable = null)
        {
            // The parent key is normalized first, and every lambda below captures this normalized
            // value, so the field key and the view-model lookups always use the same parent key.
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // GetCurrentValue always returns the stored name, but GetCurrentLabel returns an empty
            // string unless the parent is in shared-parameter mode, and IncludeInDescribe hides
            // the field entirely outside that mode.
            return new McpField<EditFamilyViewModel>
            {
                Key = parentKey + "Parameter", Label = label,
                Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
                GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
                GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey) ? vm.Mcp_GetSharedParamName(parentKey) : "",
                SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
                IsApplicable = applicable,
                IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey)
            };
        }

        // =====================  registry =====================
        static readonly List<McpField<EditFamilyViewModel>> Registry = new List<McpField<EditFamilyViewModel>>
        {
            // --- panel general ---
            E("deviceType", "Device Type", vm => vm.DeviceTypeItemSource,
                vm => vm.DeviceTypeSelectedItem, (vm, v) => vm.DeviceTypeSelectedItem = v),
            E("showOnOneLine", "Show on One-Line", vm => vm.ShowOnSingleLineItemSource,
                vm => vm.ShowOnSingleLineSelectedItem, (vm, v) => vm.ShowOnSingleLineSelectedItem = v),
            C("circuitDescription", "Circuit Description", vm => vm.CircuitDescriptionItemSource,
                vm => vm.CircuitDescriptionSelectedItem, (vm, v) => vm.CircuitDescriptionSelectedItem = v,
                vm => vm.CircuitDescriptionText, (vm, v) => vm.CircuitDescriptionText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.CircuitDescriptionIsVisible),
            Quantity(RO("load", "Load", vm => vm.LoadText, vm => vm.LoadIsVisible), "VA", vm => vm.Mcp_LoadVA()),

            E("isolatedGround", "Isolated Ground", vm => vm.IsolatedGroundItemSource,
                vm => vm.IsolatedGroundSelectedItem, (vm, v) => vm.IsolatedGroundSelectedItem = v),
            C("fla", "FLA / BCSC", vm => vm.FlaItemSource, vm => vm.FlaSelectedItem, (vm, v) => vm.FlaSelectedItem = v,
                vm => vm.FlaText, (vm, v) => vm.FlaText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.FlaIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("mca", "MCA", vm => vm.McaItemSource, vm => vm.McaSelectedItem, (vm, v) => vm.McaSelectedItem = v,
                vm => vm.McaText, (vm, v) => vm.McaText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.McaIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("mocp", "MOCP", vm => vm.MocpItemSource, vm => vm.MocpSelectedItem, (vm, v) => vm.MocpSelectedItem = v,
                vm => vm.MocpText, (vm, v) => vm.MocpText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.MocpIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("ocpTrip", "OCP Trip", vm => vm.OcpTripItemSource, vm => vm.OcpTripSelectedItem, (vm, v) => vm.OcpTripSelectedItem = v,
                vm => vm.OcpTripText, (vm, v) => vm.OcpTripText = v,
                "Custom", vm => vm.OcpTripIsVisible),
            C("conductor", "Conductor", vm => vm.ConductorItemSource,
                vm => vm.ConductorSelectedItem, (vm, v) => vm.ConductorSelectedItem = v,
                vm => vm.ConductorText, (vm, v) => vm.ConductorText = v,
                "Custom", vm => vm.ConductorIsVisible),
            C("motorMultiplier", "Motor Multiplier", vm => vm.MotorMultiplierItemSource,
                vm => vm.MotorMultiplierSelectedItem, (vm, v) => vm.MotorMultiplierSelectedItem = v,
                vm => vm.MotorMultiplierText, (vm, v) => vm.MotorMultiplierText = v,
                "Custom", vm => vm.MotorMultiplierIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("motorRatio", "Motor X/R", vm => vm.MotorXRItemSource,
                vm => vm.MotorXRSelectedItem, (vm, v) => vm.MotorXRSelectedItem = v,
                vm => vm.MotorXRText, (vm, v) => vm.MotorXRText = v,
                "Custom", vm => vm.MotorXRIsVisible, McpFieldKind.Number, customIsNumeric: true),
            E("igConductor", "Isolated Ground (Distribution Equipment)", vm => vm.IgConductorItemSource,
                vm => vm.IgConductorSelectedItem, (vm, v) => vm.IgConductorSelectedItem = v, vm => vm.IgConductorIsVisible),
            C("upstreamDescription", "Upstream Description", vm => vm.UpstreamDescriptionItemSource,
                vm => vm.UpstreamDescriptionSelectedItem, (vm, v) => vm.UpstreamDescriptionSelectedItem = v,
                vm => vm.UpstreamDescriptionText, (vm, v) => vm.UpstreamDescriptionText = v,
                "Custom", vm => vm.UpstreamDescriptionIsVisible),
            C("upstreamPrefix", "Upstream Prefix", vm => vm.UpstreamPrefixItemSource,
                vm => vm.UpstreamPrefixSelectedItem, (vm, v) => vm.UpstreamPrefixSelectedItem = v,
                vm => vm.UpstreamPrefixText, (vm, v) => vm.UpstreamPrefixText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.UpstreamPrefixIsVisible),
            C("upstreamSuffix", "Upstream Suffix", vm => vm.UpstreamSuffixItemSource,
                vm => vm.UpstreamSuffixSelectedItem, (vm, v) => vm.UpstreamSuffixSelectedItem = v,
                vm => vm.UpstreamSuffixText, (vm, v) => vm.UpstreamSuffixText = v,
                FamilyOptions.sSharedParameter_StandardInput, vm => vm.UpstreamSuffixIsVisible),

            // --- busbar / distribution ---
            C("neutral", "Neutral", vm => vm.NeutralItemSource, vm => vm.NeutralSelectedItem, (vm, v) => vm.NeutralSelectedItem = v,
                vm => vm.NeutralText, (vm, v) => vm.NeutralText = v,
                "Custom", vm => vm.NeutralIsVisible),
            C("ground", "Ground", vm => vm.GroundItemSource, vm => vm.GroundSelectedItem, (vm, v) => vm.GroundSelectedItem = v,
                vm => vm.GroundText, (vm, v) => vm.GroundText = v,
                "Custom", vm => vm.GroundIsVisible),
            C("busAmps", "Bus Amps", vm => vm.BusAmpsItemSource, vm => vm.BusAmpsSelectedItem, (vm, v) => vm.BusAmpsSelectedItem = v,
                vm => vm.BusAmpsText, (vm, v) => vm.BusAmpsText = v,
                "Custom", vm => vm.BusAmpsIsVisible, McpFieldKind.Number, customIsNumeric: true),

            // --- Main Breaker / enclosed bus ---
            E("mainDisconnectType", "Main Disconnect Type", vm => vm.DisconnectTypeItemSource,
                vm => vm.DisconnectTypeSelectedItem, (vm, v) => vm.DisconnectTypeSelectedItem = v, vm => vm.DisconnectTypeIsVisible),
            C("mainDisconnectTrip", "Main Disconnect Trip", vm => vm.DisconnectTripItemSource,
                vm => vm.DisconnectTripSelectedItem, (vm, v) => vm.DisconnectTripSelectedItem = v,
                vm => vm.DisconnectTripText, (vm, v) => vm.DisconnectTripText = v,
                "Custom", vm => vm.DisconnectTripIsVisible, McpFieldKind.Text,
                vm => vm.DisconnectTripComboBoxIsEnabled, vm => "Locked — Main Disconnect Type is MLO"),
            C("mainDisconnectFrame", "Main Disconnect Frame", vm => vm.DisconnectFrameItemSource,
                vm => vm.DisconnectFrameSelectedItem, (vm, v) => vm.DisconnectFrameSelectedItem = v,
                vm => vm.DisconnectFrameText, (vm, v) => vm.DisconnectFrameText = v,
                "Custom", vm => vm.DisconnectFrameIsVisible, McpFieldKind.Text,
                vm => vm.DisconnectFrameComboBoxIsEnabled, vm => "Locked — Main Disconnect Type is MLO"),

            // --- transformer ---
            C("transformerKva", "Transformer kVA", vm => vm.KvaItemSource,
                vm => vm.KvaSelectedItem, (vm, v) => vm.KvaSelectedItem = v,
                vm => vm.KvaText, (vm, v) => vm.KvaText = v,
                "Custom", vm => vm.KvaIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("transformerKFactor", "Transformer K-Factor", vm => vm.KfactorItemSource,
                vm => vm.KfactorSelectedItem, (vm, v) => vm.KfactorSelectedItem = v,
                vm => vm.KfactorText, (vm, v) => vm.KfactorText = v,
                "Custom", vm => vm.KfactorIsVisible),
            C("transformerImpedance", "Transformer Impedance (%)", vm => vm.ImpedanceItemSource,
                vm => vm.ImpedanceSelectedItem, (vm, v) => vm.ImpedanceSelectedItem = v,
                vm => vm.ImpedanceText, (vm, v) => vm.ImpedanceText = v,
                "Custom", vm => vm.ImpedanceIsVisible, McpFieldKind.Number, customIsNumeric: true),
            C("transformerXr", "Transformer X/R", vm => vm.XrItemSource,
                vm => vm.XrSelectedItem, (vm, v) => vm.XrSelectedItem = v,
                vm => vm.XrText, (vm, v) => vm.XrText = v,
                "Custom", vm => vm.XrIsVisible, McpFieldKind.Number, customIsNumeric: true),

            // --- shared-parameter names ---
            SP("circuitDescription", "Circuit Description Parameter", vm => vm.CircuitDescriptionIsVisible),
            SP("isolatedGround", "Isolated Ground Parameter", vm => vm.IsolatedGroundIsVisible),
            SP("igConductor", "Isolated Ground (Distribution Equipment) Parameter", vm => vm.IgConductorIsVisible),
            SP("showOnOneLine", "Show on One-Line Parameter"),
            SP("fla", "FLA / BCSC Parameter", vm => vm.FlaIsVisible),
            SP("mca", "MCA Parameter", vm => vm.McaIsVisible),
            SP("mocp", "MOCP Parameter", vm => vm.MocpIsVisible),
            SP("ocpTrip", "OCP Trip Parameter", vm => vm.OcpTripIsVisible),
            SP("conductor", "Conductor Parameter", vm => vm.ConductorIsVisible),
            SP("upstreamDescription", "Upstream Description Parameter", vm => vm.UpstreamDescriptionIsVisible),
            SP("upstreamPrefix", "Upstream Prefix Parameter", vm => vm.UpstreamPrefixIsVisible),
            SP("upstreamSuffix", "Upstream Suffix Parameter", vm => vm.UpstreamSuffixIsVisible),
            SP("busAmps", "Bus Amps Parameter", vm => vm.BusAmpsIsVisible),
            SP("mainDisconnectType", "Main Disconnect Type Parameter", vm => vm.DisconnectTypeIsVisible),
            SP("mainDisconnectTrip", "Main Disconnect Trip Parameter", vm => vm.DisconnectTripIsVisible),
            SP("mainDisconnectFrame", "Main Disconnect Frame Parameter", vm => vm.DisconnectFrameIsVisible),
            SP("transformerKva", "Transformer kVA Parameter", vm => vm.KvaIsVisible),
            SP("transformerKFactor", "Transformer K-Factor Parameter", vm => vm.KfactorIsVisible),
            SP("transformerImpedance", "Transformer Impedance Parameter", vm => vm.ImpedanceIsVisible),
            SP("transformerXr", "Transformer X/R Parameter", vm => vm.XrIsVisible),
        };

        // =====================  describe =====================

        /// <summary>
        /// Describes the fields of a family type. A null or empty <paramref name="typeName"/> uses the first type;
        /// an unknown name fails with <c>FamilyTypeNotFound</c>.
        /// </summary>
        public static JObject Describe(Document famDoc, string typeName, McpDescribeSpec spec = null)
        {
            // A null spec falls back to a default McpDescribeSpec, so callers may omit it.
            spec = spec ?? new McpDescribeSpec();
            // The cache scopes are opened before the transaction group and disposed after it, so
            // they stay alive for the whole load, describe and rollback sequence.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var group = new TransactionGroup(famDoc, "Describe family type (MCP)"))
            {
                // The group exists only so that anything written while loading the type into the
                // view model can be discarded afterwards.
                group.Start();
                // Tracks whether the group has already been closed, so the finally block does not
                // call RollBack a second time on the success path.
                var committed = false;
                try
                {
                    // Both gates run inside the try block, so a gate failure still reaches the
                    // finally block and the group is rolled back.
                    FamilyEditGate.GateCommon(famDoc);
                    GateProduct(famDoc);
                    string typeLabel;
                    // Throws FamilyTypeNotFound or EditLoadFailed from BuildAndPrimeVm; either
                    // exception leaves through the finally block with the group rolled back.
                    var vm = BuildAndPrimeVm(famDoc, typeName, out typeLabel);
                    // The result is built before the rollback so it reflects the view model's
                    // loaded state while the group is still open.
                    var result = BuildResult(famDoc, vm, typeLabel, spec);
                    group.RollBack();   // Discard any changes made while loading the type
                    // Set only after the explicit rollback has succeeded.
                    committed = true;
                    return result;
                }
                finally
                {
                    // Covers every exception between Start and the explicit rollback; errors from
                    // RollBack itself are swallowed so the original exception is the one that
                    // propagates.
                    if (!committed) { try { group.RollBack(); } catch { } }
                }
            }
        }

        // =====================  set (batch) =====================

        public static JObject SetMany(Document famDoc, IReadOnlyList<KeyValuePair<string, JObject>> edits, string response = "compact", bool stopOnError = false)
        {
            // Parsing runs before any other check, so a bad response token is reported even when
            // the edits are also invalid.
            var compact = FieldEngine.ParseCompactResponse(response);   // bad token = malformed argument, never a full result
            // A null or empty edit list is rejected before any document work starts.
            if (edits == null || edits.Count == 0)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "At least one family-type edit is required.");
            }
            // A full response re-describes every type, so it is allowed only for a single edit;
            // with three edits and response 'full' the message reports 3 times and the error data
            // carries kind ResponseTooLarge.
            if (!compact && edits.Count > 1)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"response='full' re-describes each type in full, which is {edits.Count} times that here. "
                    + "Use the default compact response and read the result back with describe_family_type.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            }

            // Every edit is validated before any type is resolved or changed, so one empty entry
            // fails the whole call and nothing is written.
            foreach (var e in edits)
            {
                // Both a null value and an empty object {} count as having no fields.
                if (e.Value == null || !e.Value.Properties().Any())
                    throw new McpException(McpErrorCodes.InvalidParams, $"familyType '{e.Key}': fields must contain at least one {{ fieldKey: value }} entry.");

            }

            // Collects per-type successes, failures and rejections, and later turns them into the
            // response JSON.
            var sum = new McpEditCollection();
            // Maps a case-insensitive name to the family's real type name, so a request for "type
            // a" resolves to "Type A".
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Types that are null or have no name are left out of the map and can therefore never
            // be matched.
            foreach (FamilyType ft in famDoc.FamilyManager.Types)
                if (ft != null && !string.IsNullOrEmpty(ft.Name)) map[ft.Name] = ft.Name;
            // Keeps the caller's order; a type named twice is added twice and gets edited twice,
            // in that order.
            var resolved = new List<KeyValuePair<string, JObject>>();
            foreach (var e in edits)
            {
                // Unknown names are recorded as rejections under notFoundFamilyTypes and do not
                // stop the other edits.
                if (map.TryGetValue(e.Key, out var canon)) resolved.Add(new KeyValuePair<string, JObject>(canon, e.Value));
                else sum.Reject("notFoundFamilyTypes", e.Key, "This family has no type of that name — describe_family_type lists them in availableFamilyTypes.");
            }
            // Counts only the matched types, and is set before any edit runs.
            sum.ResolvedCount = resolved.Count;
            // The same four cache scopes as Describe are held for the whole batch, around the
            // outer group.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var group = new TransactionGroup(famDoc, "Set family types (MCP)"))
            {
                group.Start();
                // Set only when stopOnError ends the loop after a failure; it decides between
                // rolling back and assimilating the outer group.
                var abort = false;
                // The gates run inside the first edit's try block, so a gate failure is reported
                // as that edit's failure; the flag becomes true only after both gates pass, so
                // after a failure the next edit runs them again.
                var guardsChecked = false;
                foreach (var edit in resolved)
                {
                    // Starts with the requested, already canonical name so that a failed edit is
                    // still reported under its type.
                    var item = new JObject { ["familyType"] = edit.Key };
                    // Each type gets its own nested group, so a failed edit can be rolled back
                    // alone while earlier successful edits stay inside the outer group.
                    using (var it = new TransactionGroup(famDoc, "Set family type (MCP)"))
                    {
                        it.Start();
                        var committed = false;
                        try
                        {
                            if (!guardsChecked)
                            {
                                FamilyEditGate.GateCommon(famDoc);
                                GateProduct(famDoc);
                                guardsChecked = true;
                            }
                            // This is a real local variable named with an underscore, not a
                            // discard; it receives the loaded type's name and is used below.
                            string _;
                            var vm = BuildAndPrimeVm(famDoc, edit.Key, out _);
                            // Applies the edit's { fieldKey: value } pairs through the registry
                            // and passes a callback that clears the view model's updating flag;
                            // the returned value is reported as "applied".
                            var applied = FieldEngine.ApplyFields(vm, Registry, edit.Value, FamilyEditGate.Options,
                                v => v.Mcp_ClearUpdatingFieldFlag());
                            // In full mode the item is replaced by a describe result at Edit
                            // detail, which is why familyType and applied are written onto it only
                            // after this line.
                            if (!compact) item = BuildResult(famDoc, vm, _, (McpDescribeSpec)McpDetailLevel.Edit);
                            item["familyType"] = _;
                            item["applied"] = applied;
                            // Merges this edit's changes into the outer group instead of
                            // committing them as a separate undo step.
                            it.Assimilate();
                            committed = true;
                            sum.Succeeded(item);
                        }
                        catch (Exception e)
                        {
                            // Discards only this type's partial changes; errors from RollBack are
                            // swallowed so the original failure message is the one recorded.
                            if (!committed) { try { it.RollBack(); } catch { } }
                            // The error data is attached only when the failure is an McpException,
                            // for example the kind values set by the gates and by BuildAndPrimeVm.
                            sum.Failed(item, e.Message, (e as McpException)?.ErrorData);
                            // The break leaves the loop after this inner group is disposed, and
                            // the remaining types are never attempted.
                            if (stopOnError) { abort = true; break; }
                        }
                    }
                }
                // On abort, the edits that had already succeeded are undone as well, and the
                // summary marks every entry as rolled back to match the document.
                if (abort) { try { group.RollBack(); } catch { } sum.MarkAllRolledBack(); }
                else group.Assimilate();   // one call = one undo entry
                // Builds the summary under the "types" key and adds the response mode, stopOnError
                // and the undo note.
                var result = sum.ToJson("types", new JObject
                {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["undo"] = "The whole call is ONE undo entry.",
                });
                // Identity header without the per-type familyType
                foreach (var kv in Identity(famDoc, ""))
                    if (kv.Key != "familyType") result[kv.Key] = kv.Value;
                // Identity is called with an empty type label and its familyType key is skipped,
                // because each entry in types already names its own type.
                return result;
            }
        }

        // =====================  helpers =====================

        /// <summary>Rejects families that have no valid family types to edit.</summary>
        static void GateProduct(Document famDoc)
        {
            // Thrown with kind NoValidTypes, which lets callers tell this case apart from a
            // missing type name.
            if (!EditFamilyModel.HasValidTypes(famDoc))
            {
                throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                    "This family has no valid DorleRa family types to edit.",
                    new JObject { ["kind"] = "NoValidTypes" });
            }
        }

        /// <summary>
        /// Builds the view model, selects the requested type (or the first one) and loads it for editing.
        /// Returns the view model and the selected type's name.
        /// </summary>
        static EditFamilyViewModel BuildAndPrimeVm(Document famDoc, string typeName, out string typeLabel)
        {
            // A fresh model and view model are built on every call, so no selection or field state
            // carries over between calls or between the types of a batch.
            var model = new EditFamilyModel(famDoc);
            var vm = new EditFamilyViewModel(model);
            PanelListItem target = null;
            // A null, empty or whitespace-only name means the first listed type is used.
            var useFirst = string.IsNullOrWhiteSpace(typeName);
            foreach (var item in vm.FamilyTypeListItemSource)
            {
                // Every item's selection is reset here; if several items match the name, each is
                // marked selected and target ends up as the last one.
                var sel = !useFirst && string.Equals(item.type?.Name, typeName, StringComparison.OrdinalIgnoreCase);
                item.IsSelected = sel;
                if (sel) target = item;
            }
            // In this mode the loop above cleared every selection, so only the first item ends up
            // selected; an empty list leaves target null.
            if (useFirst)
            {
                target = vm.FamilyTypeListItemSource.FirstOrDefault();
                if (target != null) target.IsSelected = true;
            }

            // Reached when no item matched the name or the type list is empty.
            if (target == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Family type '{typeName}' not found. Call describe_family_type with no familyType to use the first type; "
                    + "the open_family_* tools return the available familyTypes.",
                    new JObject { ["kind"] = "FamilyTypeNotFound" });
            }

            // The selection is pushed into the view model, isAfterWPFLoaded is set, and only then
            // is SelectionChanged called, so that call sees the flag already set.
            vm.SetSelectedFamilyType();
            vm.isAfterWPFLoaded = true;
            vm.SelectionChanged();
            // Requires exactly one loaded type; zero, or more than one because of duplicate
            // matches, is reported as EditLoadFailed.
            if (vm.SelectedFamilyTypes.Count != 1)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"Family type '{target.type?.Name}' could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });
            }
            // The label comes from the family's own type name, not from the request, so its casing
            // matches the family.
            typeLabel = target.type?.Name ?? "";
            return vm;
        }

        /// <summary>Identity fields of a family document and type.</summary>
        static JObject Identity(Document famDoc, string typeLabel) => new JObject
        {
            ["familyDocument"] = famDoc.Title,
            ["ownerFamilyName"] = FieldEngine.SafeStr(() => DocumentTarget.FamilyNameOf(famDoc)),
            ["familyType"] = typeLabel,
        };

        /// <summary>
        /// Builds the describe payload: identity fields, the list of all type names, the detail
        /// label and the field descriptions from FieldEngine.
        /// </summary>
        static JObject BuildResult(Document famDoc, EditFamilyViewModel vm, string typeLabel, McpDescribeSpec spec)
        {
            // Names keep the order of FamilyTypeListItemSource, and an item with no type is listed
            // as an empty string.
            var types = new JArray();
            foreach (var item in vm.FamilyTypeListItemSource) types.Add(item.type?.Name ?? "");

            var result = new JObject
            {
                ["familyDocument"] = famDoc.Title,
                ["ownerFamilyName"] = FieldEngine.SafeStr(() => DocumentTarget.FamilyNameOf(famDoc)),
                ["familyType"] = typeLabel,
                ["familyTypes"] = types,
                ["detail"] = spec.DetailLabel,
                ["fields"] = FieldEngine.DescribeAll(vm, Registry, FamilyEditGate.Options, spec),
            };
            // Single-line graphics are added only when the detail level is not Standard.
            if (spec.Detail != McpDetailLevel.Standard)
                try
                {
                    // Any exception here is swallowed, so a graphics failure leaves out only this
                    // key and does not fail the describe.
                    result["singleLineGraphics"] = FamilyGraphicsService.DescribeAll(famDoc, typeLabel);
                }
                catch { }
            // The spec adds its own report to the result before it is returned.
            return spec.AttachReport(result);
        }
    }
}
