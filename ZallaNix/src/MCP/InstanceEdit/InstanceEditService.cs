using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.InstanceEdit
{
    /// <summary>
    /// The device half of the MCP electrical object model: <see cref="DescribeMany"/> and
    /// <see cref="SetMany"/>. Each device is loaded into the editor's own
    /// <see cref="EditInstanceViewModel"/>, so reads and writes go through the same code the editor uses.
    ///
    /// Panels, FACPs and transformers are rejected here; they are handled by the panel tools.
    /// </summary>
    internal static class InstanceEditService
    {
        /// <summary>
        /// Field-engine options for devices. The single-line section is hidden from standard device output.
        /// </summary>
        private static readonly FieldEngineOptions Opts = new FieldEngineOptions
        {
            TargetNoun = "device",
            DescribeToolName = "describe_instance",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "instanceId", "name", "familyName", "typeName", "category", "loadSource"
            },
            StandardHiddenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "singleLine"
            }
        };

        /// <summary>
        /// Describes several devices. Missing ids, elements that are not family instances and
        /// distribution equipment are rejected; every other device is described inside a rolled-back
        /// transaction group, after any pending legacy family data upgrade has been persisted.
        /// </summary>
        public static JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> instanceIds,
                                           McpDescribeSpec spec = null, int maxResults = 50)
        {
            // A null spec falls back to the default detail level.
            spec = spec ?? new McpDescribeSpec();
            var doc = uidoc.Document;
            var col = new McpDescribeCollection();

            var resolved = new List<FamilyInstance>();
            foreach (var instanceId in instanceIds)
            {
                var element = doc.GetElement(DmExtensions.MakeElementId(instanceId));
                if (element == null) { col.Reject("notFoundInstanceIds", instanceId); continue; }
                var fi = DMUtil.GetFamilyInstanceFromElement(element);
                if (fi == null)
                {
                    col.Reject("notAFamilyInstanceIds", instanceId,
                               "Not a family instance, so it has no device fields.");
                    continue;
                }
                if (DistributionEquipment.IsPanel(fi))
                {
                    // Both instanceId and panelId carry the same id, so the caller can pass it
                    // straight to the panel tool.
                    col.Reject("distributionEquipmentIds", new JObject
                    {
                        ["instanceId"] = instanceId,
                        ["panelId"] = instanceId,
                        ["name"] = FieldEngine.SafeStr(() => fi.Name)
                    }, "These are panels / FACPs / transformers. Describe them with " +
                       "describe_electrical_panel instead.");
                    continue;
                }
                resolved.Add(fi);
            }
            col.ResolvedCount = resolved.Count;

            McpWriteScope scope = null;
            var upgraded = new JArray();
            var upgradeChecked = new HashSet<ElementId>();
            // The scope is created inside the using so it is still reachable after disposal, when
            // its warnings are attached to the result.
            using (scope = new McpWriteScope(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (var fi in resolved)
                {
                    // Stops before describing more once the collection reports it is full;
                    // remaining resolved devices are left out of the result.
                    if (col.IsFull(maxResults)) break;
                    // The upgrade is persisted before the device is described, so the description
                    // reads the upgraded family data rather than the legacy form.
                    PersistPendingFamilyUpgrade(doc, fi, upgradeChecked, upgraded);
                    // Each device gets its own copy of the spec, so per-target paging state from
                    // one device does not leak into the next.
                    var pageSpec = spec.CloneForNextTarget();
                    col.Add(DescribeOne(doc, fi, pageSpec), pageSpec);
                }
            }

            var result = col.ToJson("instances", spec,
                "Pass fewer instanceIds, or add fieldKeys so each device costs less.");
            ElectricalLoadSource.HoistNote(result, "instances");
            if (upgraded.Count > 0) result["upgradedFamilies"] = upgraded;
            // Warnings are attached after the scope has been disposed, so everything raised during
            // the whole describe is included.
            scope.AttachWarnings(result);
            return result;
        }

        /// <summary>
        /// Persists a pending upgrade of a family's legacy data when a read path encounters one.
        /// The upgrade runs inside a transaction group: either it is assimilated as a whole or rolled back.
        ///
        /// It is skipped when:
        ///  * the MCP session or the document is read-only, or a transaction is already open;
        ///  * <c>FamilyInfoUpgradePending</c> reports nothing to upgrade;
        ///  * the family is not editable.
        /// A failure rolls the whole thing back and the read continues with the stale data.
        ///
        /// Checked once per family rather than once per instance, since the rewrite is family-wide.
        /// </summary>
        private static void PersistPendingFamilyUpgrade(Document doc, FamilyInstance fi,
            HashSet<ElementId> checkedFamilies, JArray upgraded)
        {
            var family = fi?.Symbol?.Family;
            // HashSet.Add returns false for a family already seen, so each family is checked once
            // per call even when many instances share it.
            if (family == null || !checkedFamilies.Add(family.Id)) return;
            if (McpReadOnly.IsReadOnly() || doc.IsReadOnly) return;
            // A write path already has a transaction open; starting a group here would fail, so
            // the upgrade waits for a later read.
            if (doc.IsModifiable) return;
            if (!ElementInfo.FamilyInfoUpgradePending(family)) return;
            if (!family.IsEditable()) return;

            using (var tg = new TransactionGroup(doc, "Upgrade DorleRa family data (MCP)"))
            {
                tg.Start();
                try
                {
                    // Discard any cached entry so the re-read below sees the upgrade.
                    try { ElementInfo.familyInfoCache?.Remove(family.Id.GetIntValue()); } catch { }
                    ElementInfo.GetFamilyInfo(family);
                    tg.Assimilate();
                }
                catch
                {
                    try { tg.RollBack(); } catch { }
                    return; // nothing changed; describe proceeds on the current (stale) data.
                }
            }

            // Re-checked after the group closes, so the family is reported only when the upgrade
            // actually took effect, not merely when it was attempted.
            if (!ElementInfo.FamilyInfoUpgradePending(family))
                upgraded.Add(new JObject { ["familyId"] = family.Id.GetIdValue(), ["familyName"] = FieldEngine.SafeStr(() => family.Name) });
        }

        /// <summary>
        /// Builds the editor's own <see cref="EditInstanceViewModel"/> for one device, describes it, and
        /// rolls the construction back.
        /// </summary>
        private static JObject DescribeOne(Document doc, FamilyInstance fi, McpDescribeSpec spec)
        {
            JObject result;
            using (var tg = new TransactionGroup(doc, "Describe device (MCP)"))
            {
                tg.Start();
                // describeOnly is passed through but BuildAndPrimeVm does not use it here; the
                // rollback alone keeps the read side-effect free.
                var vm = BuildAndPrimeVm(doc, fi, describeOnly: true);
                result = BuildDescription(vm, fi, spec);
                // Always rolled back: building and priming the view model may write to the
                // document, and a describe must leave no change behind.
                tg.RollBack();
            }
            return result;
        }

        /// <summary>
        /// Applies fields to several devices in ONE Revit transaction group (one undo entry). Each device
        /// is edited by the editor's own <see cref="EditInstanceViewModel"/> inside its own nested group,
        /// so a failing device is rolled back alone; with <paramref name="stopOnError"/> the first failure
        /// rolls back the whole call. Revit warnings and dialogs raised while a device is edited are
        /// attached to that device's result.
        /// </summary>
        public static JObject SetMany(
            UIDocument uidoc,
            IReadOnlyList<McpFieldEdit> edits,
            string response = "compact",
            bool stopOnError = false,
            bool recompute = false)
        {
            bool compact = FieldEngine.ParseCompactResponse(response);
            int edit_count = edits?.Count ?? 0;
            if (edit_count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "At least one device edit is required.", null);

            // A full response re-describes every device, so it is allowed only for a single edit
            // to keep the result size bounded.
            if (!compact && edit_count > 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"response='full' re-describes each device in full, which is {edit_count} times that here. " +
                    "Use the default compact response and read the result back with describe_instance.",
                    new JObject { ["kind"] = "ResponseTooLarge" });

            // recompute:true with no field writes refreshes a device's circuits without changing any field.
            if (!recompute)
            {
                foreach (var e in edits)
                {
                    if (e.Fields == null || !e.Fields.Properties().Any())
                        throw new McpException(McpErrorCodes.InvalidParams, $"instanceId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry " +
                            "(or pass recompute:true to refresh the device's circuits without changing a field).", null);
                }
            }

            var doc = uidoc.Document;
            var col = new McpEditCollection();
            var resolved = new List<KeyValuePair<McpFieldEdit, FamilyInstance>>();
            foreach (var e in edits)
            {
                var element = doc.GetElement(DmExtensions.MakeElementId(e.Id));
                if (element == null) { col.Reject("notFoundInstanceIds", e.Id); continue; }
                var fi = DMUtil.GetFamilyInstanceFromElement(element);
                if (fi == null)
                {
                    col.Reject("notAFamilyInstanceIds", e.Id, "Not a family instance, so it has no device fields.");
                    continue;
                }
                if (DistributionEquipment.IsPanel(fi))
                {
                    col.Reject("distributionEquipmentIds", new JObject
                    {
                        ["instanceId"] = e.Id,
                        ["panelId"] = e.Id,
                        ["name"] = FieldEngine.SafeStr(() => fi.Name)
                    }, "These are panels / FACPs / transformers. Edit them with set_electrical_panel.");
                    continue;
                }
                resolved.Add(new KeyValuePair<McpFieldEdit, FamilyInstance>(e, fi));
            }
            col.ResolvedCount = resolved.Count;

            JObject result;
            using (var warnings = new SuppressRevitWarnings(uidoc.Document.Application, true))
            using (var dialogs = new SuppressRevitDialogs(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var tg = new TransactionGroup(doc, "Set devices (MCP)"))
            {
                tg.Start();
                var halted = false;

                foreach (var pair in resolved)
                {
                    var e = pair.Key;
                    var fi = pair.Value;

                    // Marks taken before this device runs, so only the warnings and dialogs raised
                    // while editing it are sliced into its own result.
                    int warnMark = warnings.InterceptedMessages.Count;
                    int dialogMark = dialogs.InterceptedMessages.Count;

                    var target = new JObject
                    {
                        ["instanceId"] = fi.Id.GetIdValue(),
                        ["name"] = FieldEngine.SafeStr(() => fi.Name)
                    };
                    using (var tgDev = new TransactionGroup(doc, "Set device (MCP)"))
                    {
                        tgDev.Start();
                        var committed = false;
                        try
                        {
                            var vm = BuildAndPrimeVm(doc, fi);
                            // With recompute and no fields, no field is applied and the device
                            // reports an empty applied list.
                            var applied = e.Fields != null && e.Fields.Properties().Any()
                                ? FieldEngine.ApplyFields(vm, InstanceFieldRegistry.Fields, e.Fields, Opts,
                                    v => v.Mcp_ClearUpdatingFieldFlag())
                                : new JArray();
                            var recomputed = recompute ? RecomputeDeviceCircuits(uidoc, fi) : null;
                            if (!compact)
                                target = BuildDescription(vm, fi, McpDetailLevel.Edit);
                            target["applied"] = applied;
                            if (recomputed != null) target["recomputedCircuitIds"] = recomputed;
                            // The device group is folded into the outer group only after the
                            // description is built, so a failure while describing still rolls this
                            // device back.
                            tgDev.Assimilate();
                            // Set right after assimilation so the catch below does not try to roll
                            // back a group that has already been merged.
                            committed = true;
                            McpEditCollection.AttachSlice(target, warnings.InterceptedMessages, warnMark,
                                dialogs.InterceptedMessages, dialogMark);
                            col.Succeeded(target);
                        }
                        catch (Exception ex)
                        {
                            // A device that fails is rolled back alone; earlier successful devices
                            // stay in the outer group unless stopOnError halts the call.
                            if (!committed) { try { tgDev.RollBack(); } catch { } }
                            McpEditCollection.AttachSlice(target, warnings.InterceptedMessages, warnMark,
                                dialogs.InterceptedMessages, dialogMark);
                            col.Failed(target, ex.Message, (ex as McpException)?.ErrorData);
                            if (stopOnError) halted = true;
                        }
                    }

                    // Checked outside the device's using block, so its group is disposed before
                    // the loop stops.
                    if (halted) break;
                }

                // With stopOnError, the first failure discards every device, including ones that
                // already succeeded, and all results are marked rolled back.
                if (halted) { try { tg.RollBack(); } catch { } col.MarkAllRolledBack(); }
                else tg.Assimilate();

                result = new JObject
                {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["undo"] = "The whole call is ONE undo entry."
                };
                if (recompute) result["recompute"] = true;
                var tail = col.ToJson("instances", result);
                ElectricalLoadSource.HoistNote(tail, "instances");
                // Attached while the suppressors are still alive, so the call-wide lists are
                // complete before they are disposed.
                dialogs.AttachWarnings(tail);
                warnings.AttachWarnings(tail);
                return tail;
            }
        }

        /// <summary>
        /// Recomputes the circuits of one device's electrical systems, returning the
        /// ids of the systems that were recomputed.
        /// </summary>
        private static JArray RecomputeDeviceCircuits(UIDocument uidoc, FamilyInstance fi)
        {
            var ids = new JArray();
            var systems = fi.MEPModel?.GetElectricalSystems();
            // A device with no MEP model or no electrical systems returns an empty list rather
            // than null.
            if (systems == null) return ids;
            foreach (var system in systems)
            {
                var id = system.Id.GetIdValue();
                // Only systems whose recompute reports success are listed; a system that was not
                // recomputed is silently left out.
                if (CircuitEdit.CircuitEditService.Recompute(uidoc, system)) ids.Add(id);
            }
            return ids;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Resolve + VM construction
        // ─────────────────────────────────────────────────────────────────────

        private static FamilyInstance ResolveInstance(Document doc, long instanceId)
        {
            var element = doc.GetElement(DmExtensions.MakeElementId(instanceId));
            if (element == null)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} not found.",
                    new JObject { ["kind"] = "NotFound" });
            var fi = DMUtil.GetFamilyInstanceFromElement(element);
            if (fi == null)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} ('{element.Name}') is not a family instance.",
                    new JObject { ["kind"] = "NotAFamilyInstance" });
            // Panels, FACPs and transformers are refused with the panel tool's name, so a caller
            // is pointed to the right tool.
            if (DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                    $"Device {fi.Id.GetIdValue()} ('{fi.Name}') is distribution equipment (a panel / FACP / transformer). "
                    + "Edit it with describe_electrical_panel / set_electrical_panel, not describe_instance / set_instance.",
                    new JObject { ["kind"] = "UseDescribePanel", ["panelId"] = fi.Id.GetIdValue() });
            return fi;
        }

        /// <summary>
        /// Constructs the editor's own <see cref="EditInstanceViewModel"/> for the selected device and
        /// runs its load step, as the Selection panel does after a selection change
        /// (<c>isAfterWPFLoaded</c> + <c>SelectionChanged</c>).
        /// </summary>
        private static EditInstanceViewModel BuildAndPrimeVm(Document doc, FamilyInstance fi, bool describeOnly = false)
        {
            var model = new EditInstanceModel(doc);
            var vm = new EditInstanceViewModel(new List<ElementId> { fi.Id }, model);
            // Both steps are needed: SelectionChanged loads devices only as it does after the
            // editor window has loaded.
            vm.isAfterWPFLoaded = true;
            vm.SelectionChanged();

            // An empty selection means the editor could not load this device, and any field read
            // or write would have nothing to act on.
            if (vm.SelectedDevices.Count == 0)
                throw new McpException(McpErrorCodes.ServerError, $"device {fi.Id.GetIdValue()} could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });

            return vm;
        }

        /// <summary>Read-only description of one device.</summary>
        private static JObject BuildDescription(EditInstanceViewModel vm, FamilyInstance fi, McpDescribeSpec spec)
        {
            var dev = new JObject
            {
                ["instanceId"] = fi.Id.GetIdValue(),
                ["name"] = FieldEngine.SafeStr(() => fi.Name),
                ["familyName"] = FieldEngine.SafeStr(() => fi.Symbol?.FamilyName),
                ["typeName"] = FieldEngine.SafeStr(() => fi.Symbol?.Name),
                ["category"] = FieldEngine.SafeStr(() => fi.Category?.Name),

                ["fields"] = FieldEngine.DescribeAll(vm, InstanceFieldRegistry.Fields, Opts, spec)
            };
            if (!spec.InCollection) dev["detail"] = spec.DetailLabel;

            if (spec.Detail != McpDetailLevel.Standard)
            {
                // Graphics are added only above the default detail level, and a failure here
                // leaves the field description intact.
                try { dev["singleLineGraphics"] = DeviceSingleLineGraphicsService.DescribeAll(fi.Document, fi); }
                catch { /* graphics are diagnostic, not fatal for fields reads */ }
            }

            // With field keys, loadSource appears only when asked for as an identity block;
            // without them, only above the default detail level.
            if (spec.HasFieldKeys ? spec.WantsIdentityBlock("loadSource") : spec.Detail != McpDetailLevel.Standard)
            {
                try { dev["loadSource"] = ElectricalLoadSource.ForDevice(fi); }
                catch { /* diagnostic only, so never fatal for field reads */ }
            }

            return spec.AttachReport(dev);
        }
    }
}
