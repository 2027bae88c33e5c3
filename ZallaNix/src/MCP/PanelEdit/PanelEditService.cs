/*
 * Describes and edits electrical panels and transformers for the MCP panel tools. Each id is
 * resolved to a family instance, loaded into a panel edit view model, and its fields are read or
 * written through FieldEngine using PanelFieldRegistry and the shared options. DescribeMany
 * describes each panel inside a transaction group that is rolled back, with batch-wide caches
 * open. SetMany validates its arguments first, then applies each edit in its own transaction group
 * nested inside one umbrella group, so the whole call is a single undo entry. BuildVm and then
 * PrimeVm must run before any field is read or written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Electrical;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.PanelEdit
{
    /// <summary>
    /// The work behind the <c>*_electrical_panel</c> tools: panels can be DESCRIBED,
    /// or a batch of panels can be CHANGED. Both go through the panel edit view model,
    /// and the field registry <see cref="PanelFieldRegistry"/> drives reading and writing.
    /// </summary>
    static class PanelEditService
    {
        // ------------------------------------------------------------------ shared options
        private static readonly FieldEngineOptions Opts = new FieldEngineOptions
        {
            TargetNoun = "panel",
            DescribeToolName = "describe_electrical_panel",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "panelId", "panelName", "isTransformer", "slotSummary", "utilization",
            },
            ReadOnlyText = "Read-only",
            AlwaysReadCurrent = true,
            HonorLockedReasonOnLock = true,
            StandardHiddenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "scheduleDisplay", "singleLine", "circuitLengths", "arcFlash",
            },
        };

        // ====================================================================== DESCRIBE

        public static JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> panelIds,
                                           McpDescribeSpec spec = null, int maxResults = 50)
        {
            // A null spec falls back to default description settings; a clone of it is made for
            // each panel further down.
            spec = spec ?? new McpDescribeSpec();
            Document doc = uidoc.Document;
            var summary = new McpDescribeCollection();

            // Ids are resolved before any scope or cache opens. An id only counts when it is a
            // FamilyInstance that IsPanel accepts, and each rejected id is recorded under its
            // reason key rather than stopping the batch.
            var resolved = new List<FamilyInstance>();
            foreach (long id in panelIds)
            {
                Element e = doc.GetElement(id.MakeElementId());
                if (e == null)
                { summary.Reject("notFoundPanelIds", id); continue; }
                var fi = e as FamilyInstance;
                // For example, an id of a wall lands in notDistributionEquipmentIds with the hint
                // text, while an id missing from the document lands in notFoundPanelIds.
                if (fi == null || !DistributionEquipment.IsPanel(fi))
                {
                    summary.Reject("notDistributionEquipmentIds", id,
                        "Not a panel / transformer managed by " + McpServerHost.Product + ", so it carries no panel fields. " +
                        "A device is describe_instance's; a circuit is describe_circuit's.");
                    continue;
                }
                resolved.Add(fi);
            }
            // This is the number of accepted ids, even when maxResults later stops the loop before
            // all of them are described.
            summary.ResolvedCount = resolved.Count;

            JObject body;
            // Declared outside the using so that the warnings it gathered can still be attached to
            // the body after the scopes close.
            McpWriteScope suppression = null;
            using (suppression = new McpWriteScope(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            // Read the graphics off their cached lists: one pass of the project,
            // however many panels are being described.
            using (new OneLineDiagram.Caches())
            // One description batch, one tree-wide comparison reused for every node.
            using (new DistributionEquipment.Caches(true))
            // Read each family's information once for the whole batch.
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (var fi in resolved)
                {
                    // Checked before each panel, so once the collection reports it is full for
                    // maxResults, the remaining resolved panels are left undescribed.
                    if (summary.IsFull(maxResults)) break;
                    // Each panel gets a fresh clone, so per-target state from one description does
                    // not carry over to the next.
                    McpDescribeSpec target = spec.CloneForNextTarget();
                    summary.Add(DescribeOne(uidoc, fi, target), target);
                }
            }

            // The panels are serialised under the "panels" key, and the advice string is handed to
            // the collection to pass on to the caller.
            body = summary.ToJson("panels", spec,
                "Pass fewer panelIds, or add fieldKeys so each panel costs less.");
            suppression.AttachWarnings(body);
            return body;
        }

        /// <summary>
        /// A panel/transformer read through the codebase's own <see cref="PanelEditViewModel"/>
        /// inside a transaction group that is ALWAYS rolled back, with the display refresh
        /// suppressed.
        /// </summary>
        private static JObject DescribeOne(UIDocument uidoc, FamilyInstance fi, McpDescribeSpec spec)
        {
            Document doc = uidoc.Document;
            // Built before the transaction group starts, so a panel that cannot be loaded throws
            // without leaving a group open.
            PanelEditViewModel vm = BuildVm(uidoc, fi.Id.GetIdValue());

            // Priming and reading go through the view model and may touch the document; rolling
            // back afterwards leaves the model exactly as it was.
            using (TransactionGroup tg = new TransactionGroup(doc, "Describe panel (MCP)"))
            {
                tg.Start();
                PrimeVm(vm);
                vm.Mcp_SetSuppressDisplayRefresh(suppress: true);

                JObject detail = BuildDescription(vm, fi, spec);
                // The rollback comes only after the description has been fully built from the
                // primed view model.
                tg.RollBack();
                return detail;
            }
        }

        // ======================================================================== SET

        public static JObject SetMany(UIDocument uidoc, IReadOnlyList<McpFieldEdit> edits,
                                      string recalc, bool refreshDisplay,
                                      string response = "compact", bool stopOnError = false)
        {
            // Parsed first because compact decides whether each panel is re-described in full
            // after its edit.
            bool compact = FieldEngine.ParseCompactResponse(response);
            // A full panel description is large, so a batch of them is rejected before
            // anything is committed.
            if (edits == null || edits.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "At least one panel edit is required.");
            // Only a 'full' response with more than one edit is refused; a 'full' response for a
            // single panel is allowed.
            if (!compact && edits.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"response='full' re-describes each panel in full (~32 kB each), which is {edits.Count} times " +
                    "that here. Use the default compact response and, if you need the resulting state, read it back " +
                    "with describe_electrical_panel (panelIds + fieldKeys).",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // Every edit is checked before any edit is applied, so a single empty fields object
            // fails the whole call.
            foreach (McpFieldEdit e in edits)
                if (e.Fields == null || !e.Fields.Properties().Any())
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"panelId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry.");
            // An empty recalc means "panel", and matching ignores case: "PANEL" becomes "panel",
            // while "all" is rejected just below.
            recalc = string.IsNullOrEmpty(recalc) ? "panel" : recalc.ToLowerInvariant();
            if (recalc != "none" && recalc != "panel")
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Unknown recalc '{recalc}'. Use 'panel' (default) or 'none'. " +
                    "For project-wide recalculation, run the calculate command after your edits.");

            Document doc = uidoc.Document;
            var collection = new McpEditCollection();

            // Unresolvable ids are rejected individually, and the remaining edits still run.
            var resolved = new List<KeyValuePair<McpFieldEdit, FamilyInstance>>();
            foreach (McpFieldEdit edit in edits)
            {
                Element e = doc.GetElement(edit.Id.MakeElementId());
                if (e == null) { collection.Reject("notFoundPanelIds", edit.Id); continue; }
                var fi = e as FamilyInstance;
                if (fi == null || !DistributionEquipment.IsPanel(fi))
                {
                    collection.Reject("notDistributionEquipmentIds", edit.Id,
                        "Not a panel / transformer managed by " + McpServerHost.Product +
                        ". Devices are set_instance's, circuits are set_circuit's.");
                    continue;
                }
                resolved.Add(new KeyValuePair<McpFieldEdit, FamilyInstance>(edit, fi));
            }
            collection.ResolvedCount = resolved.Count;

            // Set only when stopOnError catches a failure; it decides whether the umbrella group
            // is rolled back or kept.
            bool halt = false;
            // Both interceptors gather messages for the whole batch, so each panel's share is
            // taken from counts recorded before that panel starts.
            using (var warnings = new SuppressRevitWarnings(uidoc.Document.Application, true))
            using (var dialogs = new SuppressRevitDialogs(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            // Serve the single-line graphics lookups off the cached lists.
            using (new OneLineDiagram.Caches())
            // Freeze the panel↔feeder comparison for the batch instead of redoing it per panel.
            using (new DistributionEquipment.Caches(true))
            // Read each family's information once for the whole batch.
            using (new ElementInfo.FamilyInfoCache())
            {
                // Every per-panel group is assimilated into this one, which is what turns the
                // whole call into one undo entry.
                using (TransactionGroup umbrella = new TransactionGroup(doc, "Set panels (MCP)"))
                {
                    umbrella.Start();
                    foreach (var item in resolved)
                    {
                        McpFieldEdit edit = item.Key;
                        FamilyInstance fi = item.Value;

                        // For example, if there are 3 warnings before this panel and 5 after it,
                        // AttachSlice gives this panel only the last two.
                        int warningsBefore = warnings.InterceptedMessages.Count;
                        int dialogsBefore = dialogs.InterceptedMessages.Count;
                        // Starts with identity only, so a failed edit still reports which panel it
                        // concerned.
                        var sliceOnly = new JObject
                        {
                            ["panelId"] = fi.Id.GetIdValue(),
                            ["panelName"] = FieldEngine.SafeStr(() => fi.Name),
                        };

                        // A per-panel group lets a failure on this panel be rolled back without
                        // undoing panels that already succeeded.
                        using (TransactionGroup tg = new TransactionGroup(doc, "Set panel (MCP)"))
                        {
                            tg.Start();
                            bool assimilated = false;
                            try
                            {
                                PanelEditViewModel vm = BuildVm(uidoc, edit.Id);
                                PrimeVm(vm);
                                // refreshDisplay true turns the suppression off; false keeps the
                                // display from refreshing during the edit.
                                vm.Mcp_SetSuppressDisplayRefresh(!refreshDisplay);

                                // Fields are written through the registry. The callback clears the
                                // view model's updating-field flag, and ApplyFields decides when
                                // to call it.
                                JArray applied = FieldEngine.ApplyFields(vm, PanelFieldRegistry.Fields, edit.Fields, Opts,
                                    (v) => v.Mcp_ClearUpdatingFieldFlag());

                                // Runs in its own transaction inside the panel's group. Panel
                                // parameters are updated first, then arc flash is calculated with
                                // a TimeCurrentCurve that is disposed right after, and both share
                                // the calc flag by reference.
                                if (recalc == "panel")
                                {
                                    using (Transaction recalcTx = new Transaction(doc, "Recalculate panel (MCP)"))
                                    {
                                        recalcTx.Start();
                                        bool calc = false;
                                        DistributionEquipment.UpdatePanelParameters(
                                            fi, ref calc, null, null);
                                        using (var curve = new TimeCurrentCurve())
                                        {
                                            ArcFlash.Calculate(fi, curve, ref calc);
                                        }
                                        recalcTx.Commit();
                                    }
                                }

                                // Re-described after the recalculation, so a full response shows
                                // the recalculated values.
                                if (!compact)
                                    sliceOnly = BuildDescription(vm, fi, McpDetailLevel.Edit);
                                sliceOnly["applied"] = applied;
                                // Once this group is merged into the umbrella, the assimilated
                                // flag stops the catch block from trying to roll it back.
                                tg.Assimilate();
                                assimilated = true;

                                // Intercepted messages are Revit's exact dialog text / warning
                                // descriptions — surfaced verbatim, never summarised.
                                McpEditCollection.AttachSlice(
                                    sliceOnly, warnings.InterceptedMessages, warningsBefore, dialogs.InterceptedMessages, dialogsBefore);
                                collection.Succeeded(sliceOnly);
                            }
                            catch (Exception ex)
                            {
                                // Errors from the rollback are swallowed so that the original
                                // exception is the one reported.
                                if (!assimilated) { try { tg.RollBack(); } catch { } }
                                McpEditCollection.AttachSlice(
                                    sliceOnly, warnings.InterceptedMessages, warningsBefore, dialogs.InterceptedMessages, dialogsBefore);
                                // Structured error data is attached only when the exception is an
                                // McpException.
                                collection.Failed(sliceOnly, ex.Message, (ex as McpException)?.ErrorData);
                                // Breaking out leaves later panels unprocessed; they are reported
                                // neither as succeeded nor as failed.
                                if (stopOnError) { halt = true; break; }
                            }
                        }
                    }

                    if (halt)
                    {   // Nobody asked the earlier slices to be saved on their own.
                        // On a halt, panels that already succeeded are undone too, and every
                        // result is marked as rolled back.
                        try { umbrella.RollBack(); } catch { }
                        collection.MarkAllRolledBack();
                    }
                    else { umbrella.Assimilate(); }
                }

                // recalculateNeeded is true only for recalc 'none', and the explanatory text
                // matches whichever mode ran.
                JObject extra = new JObject
                {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["recalc"] = recalc,
                    ["displayRefreshed"] = refreshDisplay,
                    ["recalculateNeeded"] = recalc == "none",
                    ["dorleRaDataRefreshed"] = recalc == "panel"
                        ? "Each edited panel's parameters (feeder/wire sizes, OCP, voltages) were updated in place — " +
                          "this edit needs no recalculate. A recalculate is only for project-wide fault / voltage-drop " +
                          "numbers, downstream effects, or a fully synced single-line."
                        : "recalc='none' was requested, so nothing was pushed to these panels' parameters yet. " +
                          "Re-set them with recalc='panel', or run recalculate once if the change has downstream / project-wide effects.",
                    ["undo"] = "The whole call is ONE undo entry.",
                };
                JObject body = collection.ToJson("panels", extra);
                // Attached while the interceptors are still in scope, before the using blocks
                // dispose them.
                warnings.AttachWarnings(body);
                dialogs.AttachWarnings(body);
                return body;
            }
        }

        // ================================================================== detail parts

        /// <summary>Utilization = load ÷ current limit, in the same quantity on both sides.</summary>
        private static JObject UtilizationJson(FamilyInstance fi, bool isTransformer)
        {
            // Any value read through Safe may be NaN, which the final check below filters out.
            double load, limit; string loadField, limitField, unit;
            if (isTransformer)
            {
                // A transformer is measured as calculated kVA against its kVA rating.
                load = Safe(() => DistributionEquipment.GetCalculatedKVA(fi));
                loadField = "calculatedLoadKva";
                limit = Safe(() => DistributionEquipment.GetXFMRkVA(ElementInfo.GetPanelInfo(fi), fi));
                limitField = "xfmrKva";
                unit = "kVA";
            }
            else
            {
                load = Safe(() => DistributionEquipment.GetCalculatedAmps(fi));
                loadField = "calculatedLoadAmpsPrimary";
                unit = "A";
                // A main disconnect trip lower than the bus rating becomes the limit.
                limit = Safe(() => DistributionEquipment.GetBusAmps(fi));
                limitField = "busAmps";
                int mainType = (int)Safe(() => DistributionEquipment.GetMainDisconnectType(ElementInfo.GetPanelInfo(fi), fi));
                // Only for main disconnect types 5 and 6 is the trip rating considered. Example:
                // with bus 225 A and trip 200 A, the limit becomes 200 A and the field is
                // mainDisconnectTrip; a trip of 0 or NaN keeps the bus rating.
                if (mainType == 5 || mainType == 6)
                {
                    bool displayError = false;
                    double trip = Safe(() => DistributionEquipment.GetMainDisconnectTrip(fi, ref displayError));
                    if (trip > 0 && (limit <= 0 || trip < limit))
                    { limit = trip; limitField = "mainDisconnectTrip"; }
                }
            }
            // A result is returned only for a positive limit and a finite load. Example: 150 A
            // against 200 A gives value 0.75.
            if (limit <= 0 || double.IsNaN(load) || double.IsInfinity(load)) return null;
            return new JObject
            {
                ["value"] = Round4(load / limit),
                ["load"] = Round4(load), ["loadField"] = loadField,
                ["limit"] = Round4(limit), ["limitField"] = limitField,
                ["unit"] = unit,
            };
        }

        /// <summary>
        /// Any exception becomes NaN, so callers can test the result instead of catching.
        /// </summary>
        private static double Safe(Func<double> get) { try { return get(); } catch { return double.NaN; } }
        /// <summary>
        /// Rounds to four places with halves away from zero, so 0.123456 becomes 0.1235 and 0.00005
        /// becomes 0.0001.
        /// </summary>
        private static double Round4(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

        private static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            Element e = doc.GetElement(panelId.MakeElementId());
            if (e == null)
                throw new McpException(McpErrorCodes.NotFound, $"panelId {panelId} not found.",
                    new JObject { ["kind"] = "NotFound" });
            var fi = e as FamilyInstance;
            if (fi == null || !DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.NotFound,
                    $"panelId {panelId} ('{e.Name}') is not a panel / distribution equipment managed by {McpServerHost.Product}.",
                    new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        private static PanelEditViewModel BuildVm(UIDocument uidoc, long panelId)
        {
            // A new model and view model are built on every call; nothing is shared between
            // panels.
            PanelEditModel model = new PanelEditModel(uidoc);
            PanelEditViewModel vm = new PanelEditViewModel(model, panelId.MakeElementId());
            vm.SelectPanels(new List<ElementId> { panelId.MakeElementId() });
            // If selecting the single panel leaves the selection empty, a ServerError of kind
            // EditLoadFailed is thrown.
            if (vm.SelectedPanels.Count == 0)
                throw new McpException(McpErrorCodes.ServerError, $"panelId {panelId} could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });
            return vm;
        }

        /// <summary>
        /// Marks the view model as loaded, the gate the form opens once it is built, and
        /// raises every property so a headless caller sees the same state.
        /// </summary>
        private static void PrimeVm(PanelEditViewModel vm)
        {
            // Both DescribeOne and SetMany call this straight after BuildVm and before any field
            // is read or written.
            vm.isAfterWPFLoaded = true;
            vm.RaisePropertyChanged_all();
        }

        private static JObject BuildDescription(PanelEditViewModel vm, FamilyInstance fi, McpDescribeSpec spec)
        {
            // Identity values come first, then every registry field described according to the
            // spec and shared options.
            JObject d = new JObject
            {
                ["panelId"] = fi.Id.GetIdValue(),
                ["panelName"] = FieldEngine.SafeStr(() => fi.Name),
                ["isTransformer"] = FieldEngine.SafeBool(() => DistributionEquipment.IsXFMR(fi), false),
                ["fields"] = FieldEngine.DescribeAll(vm, PanelFieldRegistry.Fields, Opts, spec),
            };
            // The detail label is added only when the panel is described on its own, not as part
            // of a collection.
            if (!spec.InCollection) d["detail"] = spec.DetailLabel;

            // The slot summary is included only when the spec asks for it, and a failure simply
            // leaves the key out.
            if (spec.WantsIdentityBlock("slotSummary"))
            {
                try { d["slotSummary"] = CircuitToolsShared.SlotSummaryToJson(CircuitToolsShared.ReadSlots(fi)); }
                catch { /* descriptive only */ }
            }
            // Single-line graphics are added for every detail level except Standard.
            if (spec.Detail != McpDetailLevel.Standard)
            {
                // The single-line graphics of this panel (read-only).
                try { d["singleLineGraphics"] = SingleLineGraphicsService.DescribeAll(vm.Model, fi.Document, fi); }
                catch { /* optional */ }
            }

            // utilization: load ÷ limit (>1 means the panel is overloaded).
            try
            {
                // If IsXFMR fails it defaults to false, so the panel is then measured in amps.
                JObject u = UtilizationJson(fi, FieldEngine.SafeBool(() => DistributionEquipment.IsXFMR(fi), false));
                if (u != null) d["utilization"] = u;
            }
            catch { /* descriptive only */ }

            // The spec gets the last word on the finished description through AttachReport.
            return spec.AttachReport(d);
        }
    }
}
