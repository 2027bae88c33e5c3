/*
 * Describes and sets parameters of Revit branch, Spare and Space circuits for MCP tool calls,
 * reusing the panel editor's view model without opening its window. Both bulk entry points first
 * resolve each requested id, sending missing elements, non-circuits and feeders to reject buckets,
 * then work on the survivors under shared caches. Branch circuits go through BuildAndPrimeVm and
 * the field registry, so describing and setting read and write the same fields. Spare and Space
 * circuits skip the view model and use the small field set in DescribeSpare and ApplySpareFields.
 * Branch describes run in a transaction group that is rolled back, while each set is assimilated
 * into one outer group per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.CircuitEdit
{
    /// <summary>
    /// Describe / set branch- and spare-circuit parameters through the shared generic field engine
    /// (<see cref="CircuitFieldRegistry"/>), without opening a panel. Feeders are rejected and have to be
    /// edited through their downstream panel.
    /// </summary>
    internal static class CircuitEditService
    {
        /// <summary>
        /// Held true, so a Spare shows and accepts ocpTrip alongside description; the separate
        /// !isSpace checks keep ocpTrip off Space circuits either way.
        /// </summary>
        private static readonly bool SpareSupportsOcp = true;

        /// <summary>
        /// Shared by describe and apply. IdentityKeys lists exactly the keys Identity emits,
        /// compared case-insensitively, and the length section is listed as a standard hidden
        /// section.
        /// </summary>
        private static readonly FieldEngineOptions Opts = new FieldEngineOptions
        {
            TargetNoun = "circuit",
            DescribeToolName = "describe_circuit",
            IdentityKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "circuitId", "circuitNumber", "connectedToPanel", "panelId", "panelName",
                "isSpare", "circuitType",
            },
            StandardHiddenSections = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "length" },
        };

        /// <summary>
        /// Bulk describe of many circuits inside one write scope and one set of shared caches;
        /// stops adding circuits once the collection is full.
        /// </summary>
        public static JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> circuitIds,
            McpDescribeSpec spec = null, int maxResults = 50)
        {
            // A null spec becomes a default one, so nothing below has to null-check it.
            spec = spec ?? new McpDescribeSpec();
            var doc = uidoc.Document;
            var collection = new McpDescribeCollection();

            // Resolve first: exact ElectricalSystem →
            // feeder and unassigned rejection → survivors.
            var resolved = new List<ElectricalSystem>();
            // Each id ends up either in one reject bucket or in resolved. Duplicate ids are not
            // merged, so a circuit listed twice is described twice.
            foreach (long rawId in circuitIds)
            {
                var element = doc.GetElement(rawId.MakeElementId());
                if (element == null) { collection.Reject("notFoundCircuitIds", rawId); continue; }
                if (!(element is ElectricalSystem es)) { collection.Reject("notACircuitIds", rawId, "Not a circuit (Revit ElectricalSystem)."); continue; }
                // A feeder whose downstream instance comes back null is not rejected here; it
                // falls through and is handled like a branch circuit.
                if (Circuit.IsFeeder(es, out FamilyInstance downstream) && downstream != null)
                {
                    collection.Reject("feederCircuits", new JObject
                    {
                        ["circuitId"] = rawId,
                        ["downstreamPanelId"] = downstream.Id.GetIdValue(),
                        ["downstreamPanelName"] = FieldEngine.SafeStr(() => downstream.Name),
                    }, McpServerHost.Product + " edits feeders through the downstream panel, not the circuit — use describe_electrical_panel / set_electrical_panel on the panel named here.");
                    continue;
                }
                // Spare and Space circuits are kept even without a panel because DescribeSpare
                // reads only the circuit itself; a branch circuit without BaseEquipment would
                // otherwise throw inside BuildAndPrimeVm.
                if (!IsSpareOrSpace(es) && es.BaseEquipment == null)
                {
                    collection.Reject("unassignedCircuitIds", rawId, "Not connected to a panel, so it has nothing to describe. Assign it to a panel first.");
                    continue;
                }
                resolved.Add(es);
            }
            // Counted before the maxResults cap is applied, so it can exceed the number of
            // circuits actually described.
            collection.ResolvedCount = resolved.Count;

            // Declared outside the using statement so its warnings can still be attached to the
            // envelope after the block ends.
            McpWriteScope scope = null;
            using (scope = new McpWriteScope(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (var es in resolved)
                {
                    // Checked before each circuit; once IsFull reports the cap (50 by default),
                    // the remaining resolved circuits are not described.
                    if (collection.IsFull(maxResults)) break;
                    // DescribeSpare records default-omitted and not-applicable notes on the spec
                    // it receives, so each circuit gets its own clone and those notes stay with
                    // that circuit's entry.
                    var childSpec = spec.CloneForNextTarget();
                    collection.Add(
                        // Spare/Space circuits are described from their own limited field set.
                        IsSpareOrSpace(es) ? DescribeSpare(es, childSpec) : DescribeOne(uidoc, es, childSpec),
                        childSpec);
                }
            }
            // The last argument is advice text for the caller on shrinking the result.
            var envelope = collection.ToJson("circuits", spec, "Pass fewer circuitIds, or add fieldKeys so each circuit costs less.");
            scope.AttachWarnings(envelope);
            return envelope;
        }

        /// <summary>Describe one circuit, always rolled back — never persists.</summary>
        private static JObject DescribeOne(UIDocument uidoc, ElectricalSystem es, McpDescribeSpec spec)
        {
            // Anything the view model writes while loading happens inside this group and is undone
            // by the RollBack below, so a describe leaves the document as it was.
            using (var tg = new TransactionGroup(uidoc.Document, "Describe circuit (MCP)"))
            {
                tg.Start();
                var vm = BuildAndPrimeVm(uidoc, es, loadWithoutUpdate: true);
                var result = BuildDescription(vm, es, spec);
                // Runs after the registry description, so stored values read from the
                // ElectricalSystem overwrite the values shown for matching rows.
                ApplyStoredResults(result, es, spec.FieldShape);
                // The result is a standalone JObject, so it stays valid after the rollback.
                tg.RollBack();
                return result;
            }
        }

        /// <summary>
        /// Splice <see cref="CircuitFieldRegistry.StoredResults"/> onto the description's field rows.
        /// Lean writes the value into the row's lean bucket; full writes the detailed value object.
        /// </summary>
        private static void ApplyStoredResults(JObject row, ElectricalSystem es, McpFieldShape shape)
        {
            // StoredResults maps a field key to a function that reads a FieldValue from the
            // circuit; rows whose key has no entry keep whatever the description produced.
            var stored = CircuitFieldRegistry.StoredResults;
            if (stored.Count == 0) return;
            var fields = row["fields"] as JArray;
            if (fields == null) return;
            foreach (var f in fields.OfType<JObject>())
            {
                var key = f.Value<string>("key");
                // Rows without a key are skipped rather than failing the describe.
                if (key == null || !stored.TryGetValue(key, out var valueOf)) continue;
                FieldValue v;
                // A reader that throws leaves that row as described instead of failing the whole
                // describe.
                try { v = valueOf(es); }
                catch { continue; }
                // Rows that carry a unit also get a Number parsed from the text value, so unit
                // fields report a number as well as a label.
                if (f["unit"] != null) v.Number = FieldEngine.ParseNumber(v.Value);
                // Lean writes into the row's lean bucket; any other shape replaces current with
                // the full value object.
                if (shape == McpFieldShape.Lean) v.WriteLean(f);
                else f["current"] = v.ToJson();
            }
        }

        /// <summary>
        /// Set many circuits, each in its own TransactionGroup, all inside one outer group so the whole
        /// call is one undo entry. With <paramref name="recompute"/> each branch circuit is also
        /// recomputed, and an edit may carry no fields at all. Revit warnings and dialogs are suppressed
        /// for the run and reported per circuit.
        /// </summary>
        public static JObject SetMany(UIDocument uidoc, IReadOnlyList<McpFieldEdit> edits, string response = "compact", bool stopOnError = false, bool recompute = false)
        {
            // Compact is the default. With full, each successful branch circuit is re-described at
            // edit detail after its change.
            bool compact = FieldEngine.ParseCompactResponse(response);
            if (edits == null || edits.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "At least one circuit edit is required.");
            // Full responses are allowed for a single edit only; for example, three edits with
            // response='full' fail here before any circuit is resolved.
            if (!compact && edits.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"response='full' re-describes each circuit in full, which is {edits.Count} times that here. " +
                    "Use the default compact response and read the result back with describe_circuit.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // Without recompute, every edit is checked up front, so one empty field set rejects
            // the whole call before anything changes.
            if (!recompute)
                foreach (var e in edits)
                    if (e.Fields == null || !e.Fields.Properties().Any())
                        throw new McpException(McpErrorCodes.InvalidParams, $"circuitId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry " +
                            "(or pass recompute:true to refresh the circuit without changing a field).");

            var doc = uidoc.Document;
            var collection = new McpEditCollection();

            // Resolve first; feeders are rejected here.
            var resolved = new List<KeyValuePair<McpFieldEdit, ElectricalSystem>>();
            // Unlike DescribeMany, unassigned branch circuits are not rejected here. They reach
            // BuildAndPrimeVm, which throws, and are then reported as a failure for that circuit
            // alone.
            foreach (var e in edits)
            {
                var element = doc.GetElement(e.Id.MakeElementId());
                if (element == null) { collection.Reject("notFoundCircuitIds", e.Id); continue; }
                if (!(element is ElectricalSystem es)) { collection.Reject("notACircuitIds", e.Id, "Not a circuit (Revit ElectricalSystem)."); continue; }
                if (Circuit.IsFeeder(es, out FamilyInstance downstream) && downstream != null)
                {
                    collection.Reject("feederCircuits", new JObject
                    {
                        ["circuitId"] = e.Id,
                        ["downstreamPanelId"] = downstream.Id.GetIdValue(),
                        ["downstreamPanelName"] = FieldEngine.SafeStr(() => downstream.Name),
                    }, McpServerHost.Product + " edits feeders through the downstream panel, not the circuit — use set_electrical_panel on the panel named here.");
                    continue;
                }
                resolved.Add(new KeyValuePair<McpFieldEdit, ElectricalSystem>(e, es));
            }
            collection.ResolvedCount = resolved.Count;

            // The warning and dialog suppressors bracket the whole set.
            using (var suppressWarnings = new SuppressRevitWarnings(uidoc.Document.Application, true))   // validation modals
            using (var suppressDialogs = new SuppressRevitDialogs(uidoc.Application, 1))                // dialog-swallow channel
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var outerGroup = new TransactionGroup(doc, "Set circuits (MCP)"))
            {
                // Each circuit's group is assimilated into this outer group. On success the call
                // becomes one undo entry, and on stopOnError everything done so far can be rolled
                // back together.
                outerGroup.Start();
                bool stopped = false;

                foreach (var pair in resolved)
                {
                    var fieldEdit = pair.Key;
                    var es = pair.Value;
                    // Message counts taken before this circuit's work, so AttachSlice attaches
                    // only the warnings and dialogs raised while this circuit was processed.
                    int warnMarker = suppressWarnings.InterceptedMessages.Count;
                    int dialogMarker = suppressDialogs.InterceptedMessages.Count;
                    bool spare = IsSpareOrSpace(es);
                    // Built before any change. In compact mode it is the row returned, so its
                    // values reflect the circuit as it was before the edit.
                    var identity = Identity(es, spare);
                    bool hasFields = fieldEdit.Fields != null && fieldEdit.Fields.Properties().Any();

                    using (var tg = new TransactionGroup(doc, "Set circuit (MCP)"))
                    {
                        tg.Start();
                        // Set only after Assimilate succeeds, so the catch block rolls back only a
                        // group that is still open.
                        bool committed = false;
                        try
                        {
                            JArray applied;
                            if (spare)
                            {
                                // Spare/Space circuits only take the fields DescribeSpare shows;
                                // they have no wiring to recompute.
                                applied = hasFields ? ApplySpareFields(es, fieldEdit.Fields) : new JArray();
                                // recomputed=false tells the caller the recompute request was
                                // skipped for this Spare or Space.
                                if (recompute) identity["recomputed"] = false;
                            }
                            else
                            {
                                var vm = BuildAndPrimeVm(uidoc, es);
                                // ApplyFields receives a callback that clears the view model's
                                // updating-field flag; with recompute and no fields, nothing is
                                // applied and applied stays empty.
                                applied = hasFields
                                    ? FieldEngine.ApplyFields(vm, CircuitFieldRegistry.Fields, fieldEdit.Fields, Opts,
                                        v => v.Mcp_ClearUpdatingFieldFlag())
                                    : new JArray();
                                if (recompute)
                                {
                                    // The flag is cleared before recomputing, the same order
                                    // Recompute uses.
                                    vm.Mcp_ClearUpdatingFieldFlag();
                                    vm.Mcp_RecomputeSelectedCircuits();
                                }
                                // In full mode the identity row is replaced by a full description
                                // at edit detail; recomputed and applied are then added to that
                                // new row.
                                if (!compact) identity = BuildDescription(vm, es, (McpDescribeSpec)McpDetailLevel.Edit);
                                if (recompute) identity["recomputed"] = true;
                            }
                            identity["applied"] = applied;
                            // Merges this circuit's changes into the outer group instead of
                            // leaving them as a separate undo step.
                            tg.Assimilate();
                            committed = true;

                            // Attach the intercepted messages after the group has been assimilated.
                            McpEditCollection.AttachSlice(identity, suppressWarnings.InterceptedMessages, warnMarker, suppressDialogs.InterceptedMessages, dialogMarker);
                            collection.Succeeded(identity);
                        }
                        catch (Exception ex)
                        {
                            // A failure after Assimilate finds the group already ended, so only an
                            // unfinished group is rolled back, and a RollBack that throws is
                            // ignored.
                            if (!committed) { try { tg.RollBack(); } catch { /* already ended */ } }
                            McpEditCollection.AttachSlice(identity, suppressWarnings.InterceptedMessages, warnMarker, suppressDialogs.InterceptedMessages, dialogMarker);
                            collection.Failed(identity, ex.Message, (ex as McpException)?.ErrorData);
                            // With stopOnError the loop ends at the first failure; circuits
                            // already assimilated are undone through the outer group below.
                            if (stopOnError) { stopped = true; break; }
                        }
                    }
                }

                // MarkAllRolledBack records that earlier successes were undone as well, so the
                // report does not claim them as applied.
                if (stopped) { try { outerGroup.RollBack(); } catch { } collection.MarkAllRolledBack(); }
                else outerGroup.Assimilate();

                var env = new JObject
                {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["undo"] = "The whole call is ONE undo entry.",
                };
                if (recompute) env["recompute"] = true;
                var shaped = collection.ToJson("circuits", env);
                // Both suppressors add the messages they swallowed during the run to the final
                // result.
                suppressDialogs.AttachWarnings(shaped);   // the warnings the run hid — report, don't drop
                suppressWarnings.AttachWarnings(shaped);
                return shaped;
            }
        }

        /// <summary>
        /// Recompute one branch circuit without opening its panel: loads the circuit and recomputes
        /// only the selected circuit.
        /// </summary>
        /// <returns>true if the circuit was recomputed; false for a null, Spare, Space or feeder circuit.</returns>
        internal static bool Recompute(UIDocument uidoc, ElectricalSystem es)
        {
            // Spare and Space circuits have no wiring to recompute, so they return false just like
            // a null circuit.
            if (es == null || IsSpareOrSpace(es)) return false;
            // Never recompute a feeder.
            if (Circuit.IsFeeder(es, out var downstream) && downstream != null) return false;
            // Unlike DescribeOne, the view model loads with update, and this method opens no
            // transaction group of its own.
            var vm = BuildAndPrimeVm(uidoc, es, loadWithoutUpdate: false);
            vm.Mcp_ClearUpdatingFieldFlag();
            vm.Mcp_RecomputeSelectedCircuits();
            return true;
        }

        /// <summary>
        /// Spare and Space circuits have a limited edit set (description, plus OCP trip on a Spare).
        /// </summary>
        private static bool IsSpareOrSpace(ElectricalSystem es)
            => es.CircuitType == CircuitType.Spare || es.CircuitType == CircuitType.Space;

        /// <summary>
        /// Throws when the circuit is a feeder, pointing the caller at the downstream panel instead.
        /// </summary>
        private static void GateBranchOnly(ElectricalSystem es)
        {
            // Uses the same test as the feederCircuits rejection in the bulk methods, but raises
            // an exception that carries the downstream panel id in its data.
            if (Circuit.IsFeeder(es, out var downstream) && downstream != null)
                throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                    $"Circuit {es.Id.GetIdValue()} is a feeder to '{downstream.Name}'. {McpServerHost.Product} edits feeders through the " +
                    $"downstream panel, not the circuit — use {"describe_electrical_panel"} / {"set_electrical_panel"} on panel {downstream.Id.GetIdValue()} ('{downstream.Name}').",
                    new JObject { ["kind"] = "FeederEditViaPanel", ["downstreamPanelId"] = downstream.Id.GetIdValue() });
        }

        /// <summary>
        /// Builds the Spare/Space description directly from the ElectricalSystem, with no view
        /// model or transaction. description comes from LoadName, and on a Spare ocpTrip comes from
        /// Rating.
        /// </summary>
        private static JObject DescribeSpare(ElectricalSystem es, McpDescribeSpec spec)
        {
            // Edit detail produces full field descriptors; any other detail level produces the
            // shorter form.
            bool full = spec.Detail == McpDetailLevel.Edit;
            bool isSpace = es.CircuitType == CircuitType.Space;
            var fields = new JArray();

            // `description` is the load name of the spare/space slot.
            var fieldKeys = new List<string> { "description" };
            var description = new FieldDescriptor
            {
                Key = "description", Label = "Description", Kind = McpFieldKind.Text,
                AllowFreeText = true, Editable = true,
                Current = new FieldValue(FieldEngine.SafeStr(() => es.LoadName), FieldEngine.SafeStr(() => es.LoadName)),
            };
            // The description row is dropped when it sits at its default unless defaults were
            // requested. If it was wanted, the omission is noted on the spec so the caller knows a
            // row was hidden.
            if (Want("description") && (spec.IncludeDefaults || !FieldEngine.IsAtDefaultValue(description, null, false, false)))
                fields.Add(description.ToJson(full, spec.FieldShape));
            else if (Want("description"))
                spec.NoteDefaultOmitted();

            // OCP trip rating, read from ElectricalSystem.Rating; Spare only, never on a Space.
            if (SpareSupportsOcp && !isSpace)
            {
                fieldKeys.Add("ocpTrip");
                // Rating is formatted with at most two decimals, for example 20 becomes "20" and
                // 12.5 becomes "12.5". Unlike description, this row is shown whenever it is
                // wanted, even at its default.
                var ocpTrip = new FieldDescriptor
                {
                    Key = "ocpTrip", Label = "OCP Trip (A)", Kind = McpFieldKind.Number,
                    AllowFreeText = true, Editable = true,
                    Current = new FieldValue(FieldEngine.SafeStr(() => es.Rating.ToString("0.##")), FieldEngine.SafeStr(() => es.Rating.ToString("0.##"))),
                };
                if (Want("ocpTrip")) fields.Add(ocpTrip.ToJson(full, spec.FieldShape));
            }

            // Requested keys this circuit lacks are reported as not applicable. For example,
            // ocpTrip on a Space is reported this way, because fieldKeys holds only description
            // for a Space.
            if (spec.HasFieldKeys)
                foreach (var key in spec.FieldKeys)
                    if (!fieldKeys.Any(k => string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase)))
                        spec.NoteNotApplicable(key);

            var result = Identity(es, isSpare: true);
            result["note"] = isSpace
                ? "This is a Space (empty slot); only its description (load name) can be set."
                : SpareSupportsOcp ? "This is a Spare; only its description (load name) and OCP trip rating can be set."
                                   : "This is a Spare; only its description (load name) can be set.";
            result["fields"] = fields;
            return spec.AttachReport(result);

            // With no fieldKeys every field is wanted; otherwise a key must match one of them,
            // ignoring case.
            bool Want(string key) => !spec.HasFieldKeys || spec.FieldKeys.Any(k => string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Apply an edit to a Spare/Space circuit. Accepts exactly the fields <see cref="DescribeSpare"/>
        /// shows; any other key is reported as an error.
        /// </summary>
        private static JArray ApplySpareFields(ElectricalSystem es, JObject fieldsObj)
        {
            var doc = es.Document;
            bool isSpace = es.CircuitType == CircuitType.Space;
            var applied = new JArray();
            var errors = new JArray();
            // Validate all supplied fields before opening the transaction.
            var validOps = new List<(string canonicalKey, System.Action applyAction)>();

            foreach (var prop in fieldsObj.Properties())
            {
                // Canonical fixes the case of known keys, so "OCPTRIP" matches and is reported as
                // ocpTrip; unknown keys pass through unchanged into the error text.
                string key = Canonical(prop.Name);
                // A JSON null becomes an empty string, so {"description": null} clears the load
                // name.
                string raw = prop.Value.Type == JTokenType.Null ? "" : prop.Value.ToString();

                if (key == "description")
                {
                    // If the same field arrives twice under different casing, both writes run in
                    // order and the later value wins.
                    validOps.Add((key, () => es.LoadName = raw));
                    applied.Add(new JObject
                    {
                        ["key"] = key, ["requested"] = raw, ["appliedLabel"] = raw,
                    });
                }
                else if (key == "ocpTrip" && SpareSupportsOcp && !isSpace)
                {
                    // Parsed with the invariant culture, so "12.5" is accepted and "12,5" is not.
                    // NaN, infinities and negatives are refused, while 0 is allowed.
                    if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double amps)
                        || double.IsNaN(amps) || double.IsInfinity(amps) || amps < 0)
                    {
                        errors.Add(new JObject { ["key"] = key, ["message"] = $"'{raw}' is not a valid OCP trip rating; it must be a non-negative number of amps." });
                    }
                    else
                    {
                        validOps.Add((key, () => ApplySpareOcp(es, amps)));
                        applied.Add(new JObject
                        {
                            ["key"] = key, ["requested"] = raw, ["appliedLabel"] = raw,
                        });
                    }
                }
                else
                {
                    errors.Add(new JObject { ["key"] = key, ["message"] = isSpace
                        ? $"'{key}' cannot be set on a Space; only 'description' is editable."
                        : SpareSupportsOcp ? $"'{key}' cannot be set on a Spare; editable fields are 'description' and 'ocpTrip'."
                              : $"'{key}' cannot be set on a Spare; only 'description' is editable." });
                }
            }

            // Any error aborts the whole edit with every error listed, before the transaction
            // opens, so no field is partly written.
            if (errors.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "One or more fields could not be set.", new JObject { ["kind"] = "SetValidation", ["errors"] = errors });

            // Apply only after all values have been validated.
            using (var tx = new Transaction(doc, "Set spare circuit"))
            {
                tx.Start();
                foreach (var (_, apply) in validOps)
                    apply();
                tx.Commit();
            }

            return applied;
        }

        /// <summary>
        /// Returns the canonical casing for the two Spare keys and leaves any other key as given.
        /// </summary>
        private static string Canonical(string key)
        {
            if (string.Equals(key, "description", System.StringComparison.OrdinalIgnoreCase)) return "description";
            if (string.Equals(key, "ocpTrip", System.StringComparison.OrdinalIgnoreCase)) return "ocpTrip";
            return key;
        }

        /// <summary>
        /// Set an OCP trip rating on a Spare: the rating, then the frame size matched from the amps,
        /// then the modified time stamp.
        /// </summary>
        internal static void ApplySpareOcp(ElectricalSystem es, double amps)
        {
            // The frame size is derived from the same amps just written to Rating, and the time
            // stamp is updated after both.
            es.Rating = amps;
            Circuit.SetFrameSize(es, amps);
            BuiltInCategoryExtensions.SetModifiedTimeStamp(es);
        }

        /// <summary>Builds the circuit edit view model for the circuit's panel and loads just this circuit.</summary>
        private static EditCircuitsViewModel BuildAndPrimeVm(UIDocument uidoc, ElectricalSystem es, bool loadWithoutUpdate = false)
        {
            var doc = uidoc.Document;
            var panelInstance = es.BaseEquipment;
            // A branch circuit with no panel cannot be loaded, because the view model is built
            // around the panel instance.
            if (panelInstance == null)
                throw new McpException(McpErrorCodes.InvalidParams, $"circuit {es.Id.GetIdValue()} is not connected to a panel, so it has nothing to edit. Assign it to a panel first (edit_circuits ops create / add).", new JObject { ["kind"] = "Unassigned" });

            var model = new EditCircuitsModel(doc);
            var vm = new EditCircuitsViewModel(model, panelInstance.Id);
            // Only this panel is selected and only this circuit is queued, so the load touches
            // nothing else on the panel.
            vm.SelectPanels(new List<ElementId> { panelInstance.Id });
            vm.circuitsToLoadOnInit = new List<ElectricalSystem> { es };

            // Open the specific circuit rather than the panel's default first circuit.
            vm.SelectDefaultFirstCircuit = false;
            vm.Mcp_LoadWithoutUpdate = loadWithoutUpdate;
            // These flags are set before the property-change broadcast and
            // UpdateCircuitInformation, which run in that order.
            vm.isAfterWPFLoaded = true;

            vm.RaisePropertyChanged_all();

            vm.UpdateCircuitInformation();
            // An empty selection after the update means the circuit did not load. This is raised
            // as a server error here instead of failing later during field access.
            if (vm.GetSelectedCircuits().Count == 0)
                throw new McpException(McpErrorCodes.ServerError, $"circuit {es.Id.GetIdValue()} could not be loaded for editing.", new JObject { ["kind"] = "EditLoadFailed" });

            return vm;
        }

        private static JObject Identity(ElectricalSystem es, bool isSpare)
        {
            // panelId and panelName become JSON nulls rather than being omitted when there is no
            // panel, so every row carries the same keys.
            var panel = es.BaseEquipment;
            bool connected = panel != null;
            return new JObject
            {
                ["circuitId"] = es.Id.GetIdValue(),
                ["circuitNumber"] = FieldEngine.SafeStr(() => es.CircuitNumber),
                ["connectedToPanel"] = connected,
                ["panelId"] = connected ? (JToken)panel.Id.GetIdValue() : JValue.CreateNull(),
                ["panelName"] = connected ? (JToken)FieldEngine.SafeStr(() => es.PanelName) : JValue.CreateNull(),
                ["isSpare"] = isSpare,
                ["circuitType"] = es.CircuitType.ToString(),
            };
        }

        /// <summary>Serializes through the same field registry the edit applies through.</summary>
        private static JObject BuildDescription(EditCircuitsViewModel vm, ElectricalSystem es, McpDescribeSpec spec)
        {
            // isSpare is false because this path serves only branch circuits; spares are described
            // by DescribeSpare.
            var result = Identity(es, false);
            // detail is added only when the spec is not part of a collection, so rows inside a
            // bulk result omit it.
            if (!spec.InCollection) result["detail"] = spec.DetailLabel;
            result["fields"] = FieldEngine.DescribeAll(vm, CircuitFieldRegistry.Fields, Opts, spec);
            return spec.AttachReport(result);
        }
    }
}
