/*
 * Serves JSON tool calls that read and edit three Revit document data tables: wire ampacity rows,
 * named wire sizing options, and the per-option standard ticks that link the two. Each editing
 * entry resolves the target document from args, does its writes through DMTable objects saved in
 * inner transactions, and wraps them in one TransactionGroup that is assimilated on success and
 * rolled back on any exception. It then answers with a fresh Describe dump plus an applied block.
 * Standard rows and element data name an ampacity row by its string key (breaker amps plus
 * description), so a key change runs SetSxField, then ClearConflictingStandards, then RepointKey,
 * in that order. Sizing options are referenced by integer id from standard rows, panels and
 * circuits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// Reads and edits the wire ampacity tables:
    ///
    ///     WireAmpacity                 (one row per conductor; the key is breaker trip amps + description)
    ///     WireSizingOption             (named sizing options, one of them active)
    ///     WireSizingOptionStandard     (branch circuit / equipment / feeder standard ticks, one row per sizing option and wire ampacity)
    ///
    /// Name- and key-bearing changes are checked against the live store, refused while still in use where a reference would dangle,
    /// and a changed ampacity key is re-pointed on every panel, circuit, branch circuit device and standard row that names it.
    /// </summary>
    internal static class WireAmpacityService
    {
        /// <summary>
        /// Stored in the ground wire size fields to mean no ground wire; RequireWireSize accepts it
        /// only for those fields and only in this exact casing.
        /// </summary>
        private const string GroundNone = "None";

        // ────────────────────────────────────────────────────────────────────
        //  Read
        // ────────────────────────────────────────────────────────────────────

        /// <summary>args: { sizingOptionId?, detail?, breakerAmps? }. `detail` is 'options', 'ids', 'standard' (default) or 'complete'.</summary>
        public static JToken List(UIApplication uiapp, JObject args)
        {
            // Resolves the Revit document that holds the tables from args; the read is a plain
            // Describe with no transaction, so List never writes.
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            return Describe(dmDoc, args.Value<int?>("sizingOptionId"),
                args.Value<string>("detail"), args.Value<int?>("breakerAmps"));
        }

        /// <summary>
        /// args: { sizingOptionId?, detail? ('options'|'ids'|'standard'|'complete'), breakerAmps? }. The standards cover the requested
        /// sizing option (default the active one); detail='complete' covers all of them, because the ticks are per option.
        /// Standards are keyed by (sizingOptionId, sxWireAmpacity).
        /// </summary>
        private static JToken Describe(Document dmDoc, int? optionFilter, string detail, int? breakerAmpsFilter)
        {
            // Blank or missing detail means 'standard'; any other value is trimmed and lower-cased
            // first, so ' Complete ' is accepted as 'complete', and the error message echoes the
            // normalised text.
            detail = string.IsNullOrWhiteSpace(detail) ? "standard" : detail.Trim().ToLowerInvariant();
            if (detail != "options" && detail != "ids" && detail != "standard" && detail != "complete")
            {
                throw CustomizationCommon.BadArg(
                    "detail must be 'options', 'ids', 'standard' or 'complete' (got '" + detail + "').");
            }
            // With 'options' the method returns before the ampacity and standard tables are read
            // at all.
            bool optionsOnly = detail == "options";

            // Options and the active id are read before the filter check, so an unknown
            // sizingOptionId is refused with every existing id=name pair listed in the message.
            IDictionary<int, string> options = ReadOptions(dmDoc);
            int activeId = ActiveOptionId(dmDoc);
            if (optionFilter.HasValue && !options.ContainsKey(optionFilter.Value))
            {
                throw CustomizationCommon.Refuse("SizingOptionNotFound",
                    "No wire sizing option with sizingOptionId " + optionFilter.Value + ". Existing: " +
                    string.Join(", ", options.Select(p => p.Key + "=" + p.Value).ToArray()) + ".");
            }
            List<int> optionIds;
            // Picks the options that each row's standards array covers: every option in id order
            // for 'complete', else the requested one, else the active one. If the stored active id
            // names no existing option, the list stays empty and every standards array comes out
            // empty.
            if (detail == "complete") optionIds = options.Keys.OrderBy(k => k).ToList();
            else if (optionFilter.HasValue) optionIds = new List<int>() { optionFilter.Value };
            else optionIds = options.ContainsKey(activeId) ? new List<int>() { activeId } : new List<int>();

            // The option summary lists every option whatever the filter, and marks the one whose
            // id equals the stored active id.
            JArray optionList = new JArray();
            foreach (KeyValuePair<int, string> p in options.OrderBy(p => p.Key))
            {
                optionList.Add(new JObject()
                {
                    ["sizingOptionId"] = p.Key,
                    ["name"] = p.Value,
                    ["isActive"] = p.Key == activeId,
                });
            }

            if (optionsOnly)
            {
                return new JObject()
                {
                    ["documentTitle"] = dmDoc.Title,
                    ["activeSizingOptionId"] = activeId,
                    ["sizingOptionCount"] = optionList.Count,
                    ["sizingOptions"] = optionList,
                    ["detail"] = detail,
                };
            }

            // Standards are read once into a dictionary keyed by StandardKey, so each (option,
            // row) lookup below is a dictionary hit rather than a table scan.
            IDictionary<string, StandardRow> standards = ReadStandards(dmDoc);
            List<WireAmpacity> all = WireAmpacity.GetList(dmDoc);
            // The breakerAmps filter keeps only the rows of one breaker trip; the unfiltered list
            // stays in all, so totalAmpacityCount can report the full size next to the filtered
            // count.
            List<WireAmpacity> wires = breakerAmpsFilter.HasValue
                ? all.Where(w => w.iAmpacity == breakerAmpsFilter.Value).ToList()
                : all;

            JArray ampacities = new JArray();
            foreach (WireAmpacity w in wires)
            {
                // Standard rows and element data hold this string key, not ampacityId, so it is
                // computed once per row and reused for every option lookup.
                string key = w.sxWireAmpacity();
                JObject entry = new JObject()
                {
                    ["ampacityId"] = w.ixWireAmpacity,
                    ["key"] = key,
                    ["breakerAmps"] = w.iAmpacity,
                    ["sortOrder"] = w.iSortOrder,
                    ["wireSize"] = w.sxWireSize,
                };
                // 'ids' stops each entry at the identifiers, sort rank and wire size; the
                // electrical fields and standards come only with 'standard' and 'complete'.
                if (detail != "ids")
                {
                    entry["wireAmpacityAmps"] = w.iWireAmpacity;
                    entry["description"] = w.sDescription ?? "";
                    entry["tempRatingC"] = w.iTempRating;
                    entry["serviceGroundWireSize"] = w.sxWireSizeSvcGround;
                    entry["equipmentGroundWireSize"] = w.sxWireSizeEquGround;
                    entry["parallelRuns"] = w.iParallelRuns;
                    entry["conduitSizeGroup"] = w.sxConduitSizeGroup;
                    entry["reactanceX"] = w.dX;
                    entry["resistanceR"] = w.dR;

                    // The standard ticks are per sizing option, one entry for each option covered by this dump.
                    JArray perOption = new JArray();
                    // One tick object per covered option, in the same order as
                    // standardsForSizingOptionIds.
                    foreach (int oid in optionIds)
                    {
                        // When the pair has no standard row, s keeps the struct default and the
                        // has && guards make all three ticks false.
                        StandardRow s;
                        bool has = standards.TryGetValue(StandardKey(oid, key), out s);
                        JObject tick = new JObject()
                        {
                            ["sizingOptionId"] = oid,
                            ["branchCircuit"] = has && s.Branch,
                            ["equipment"] = has && s.Equipment,
                            ["feeder"] = has && s.Feeder,
                        };
                        // Only the missing case is marked, so a caller can tell an absent row from
                        // a row whose ticks are all off.
                        if (!has) tick["hasStandardRow"] = false;
                        perOption.Add(tick);
                    }
                    entry["standards"] = perOption;
                }
                ampacities.Add(entry);
            }

            JObject result = new JObject()
            {
                ["documentTitle"] = dmDoc.Title,
                ["activeSizingOptionId"] = activeId,
                ["sizingOptionCount"] = optionList.Count,
                ["sizingOptions"] = optionList,
                ["detail"] = detail,
                ["ampacityCount"] = ampacities.Count,
            };
            // The filter and the total are reported only when a filter was applied, so an
            // unfiltered dump has no breakerAmpsFilter field.
            if (breakerAmpsFilter.HasValue)
            {
                result["breakerAmpsFilter"] = breakerAmpsFilter.Value;
                result["totalAmpacityCount"] = all.Count;
            }
            if (detail != "ids")
            {
                // Tells the caller which option ids the standards arrays hold, and in what order.
                result["standardsForSizingOptionIds"] = new JArray(optionIds.ToArray());
                // With a single option, or with 'complete', the arrays already cover every option,
                // so no note is added.
                if (detail != "complete" && options.Count > 1)
                {
                    // The ticks are per sizing option, so say which options this dump covers.
                    result["standardsNote"] = "`standards` covers only sizing option " +
                        string.Join(", ", optionIds.Select(o => o.ToString()).ToArray()) + " of " + options.Count + ". The tick boxes are " +
                        "PER OPTION — pass sizingOptionId for a different one, or detail='complete' for all of them.";
                }
            }
            // Pairs with no standard row read as all ticks false.
            List<string> untouched = wires.Select(w => w.sxWireAmpacity())
                .SelectMany(k => options.Keys.Where(o => !standards.ContainsKey(StandardKey(o, k)))
                    .Select(o => k + " / option " + o))
                .Take(10).ToList();
            // untouched checks every sizing option, not just the ones the arrays cover, and keeps
            // at most the first ten (key / option) pairs so the warning stays short; an option
            // missing rows for 30 ampacities reports only ten of them.
            if (untouched.Count > 0)
            {
                result["warnings"] = new JArray("Some (ampacity, sizing option) pairs have no standard " +
                    "row, so their tick boxes read as false and edit_wire_settings op ampacity_standard " +
                    "will create the row on first write: " + string.Join(", ", untouched.ToArray()));
            }
            // ampacities is added last, so the counts, notes and warnings come first in the
            // serialised object.
            result["ampacities"] = ampacities;
            return result;
        }

        // ────────────────────────────────────────────────────────────────────
        //  Sizing options
        // ────────────────────────────────────────────────────────────────────

        /// <summary>args: { action: 'add'|'copy'|'rename'|'delete'|'setActive', ... }. Each action runs inside one TransactionGroup, so a refused or failed action rolls back as a whole.</summary>
        public static JToken EditSizingOptions(UIApplication uiapp, JObject args)
        {
            // Each sub-action builds its own DMTable objects and commits its own Transaction; the
            // group below merges that work into one undo step or discards it.
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            string action = CustomizationCommon.RequiredName(args, "action");

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Edit wire sizing options"))
            {
                tg.Start();
                try
                {
                    JObject applied;
                    // action is matched case-sensitively, so 'SetActive' or 'Add' falls to the
                    // default branch and is refused.
                    switch (action)
                    {
                        case "add": applied = AddOption(dmDoc, args); break;
                        case "copy": applied = CopyOption(dmDoc, args); break;
                        case "rename": applied = RenameOption(dmDoc, args); break;
                        case "delete": applied = DeleteOption(dmDoc, args); break;
                        case "setActive": applied = SetActiveOption(dmDoc, args); break;
                        default:
                            throw CustomizationCommon.BadArg(
                                "Unknown action '" + action + "'. Valid: add, copy, rename, delete, setActive.");
                    }
                    // Assimilate merges the committed inner transaction into one undo entry;
                    // Describe runs afterwards, so the dump shows the saved state.
                    tg.Assimilate();

                    JObject result = (JObject)Describe(dmDoc, null, "options", null);
                    result["applied"] = applied;
                    return result;
                }
                catch
                {
                    // A failure inside RollBack is swallowed, so the bare throw rethrows the
                    // original exception, with its stack, to the caller.
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>args: { name? }. Adds a sizing option (a blank name gets a unique default, a name already in use is refused) and seeds one standard row for every wire ampacity; the first row of each breaker trip is seeded as the standard.</summary>
        private static JObject AddOption(Document dmDoc, JObject args)
        {
            // Edits go to these table objects first and reach the document only through
            // SaveDuringTransaction in the transaction below.
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            DMTable tblSizingOptionStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> existing = tblSizingOption.GetMapString("sName");

            string name = args.Value<string>("name");
            // A blank name is replaced by EnsureUniqueName built on 'New Sizing Option' and the
            // existing names. A supplied name is trimmed and must not match any existing name
            // ignoring case; -1 means no option is exempt from that check.
            name = string.IsNullOrWhiteSpace(name)
                ? DMUtil.EnsureUniqueName("New Sizing Option", existing.Values.ToList(), 1)
                : name.Trim();
            RejectDuplicateOptionName(existing, name, -1);

            // The new option is stored in both directions: sName maps id to name and
            // sxSizingOption maps name back to id, so rename and delete must keep both in step.
            int newId = tblSizingOption.GetNextIndexStr("sName");
            tblSizingOption.SetField("sName", newId, name);
            tblSizingOption.SetField("sxSizingOption", name, newId);

            List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);
            // Starting lastTrip one below the first row's breaker amps makes that row count as
            // first of its trip: a first row at 15 A gives lastTrip 14, so firstOfTrip is true. An
            // empty ampacity list skips the loop and seeds no standard rows.
            int lastTrip = wires.Count > 0 ? wires[0].iAmpacity - 1 : 0;
            int trips = 0;
            foreach (WireAmpacity w in wires)
            {
                // A new trip starts whenever iAmpacity differs from the previous row, so rows of
                // one trip must arrive next to each other; for trips 15, 15, 20 the first and
                // third rows are seeded as standard and trips ends at 2.
                bool firstOfTrip = w.iAmpacity != lastTrip;
                if (firstOfTrip) { lastTrip = w.iAmpacity; trips++; }

                // Each ampacity gets its own fresh index in the standard table, and the row links
                // the new option id to the ampacity key.
                int ixSizingStd = tblSizingOptionStd.GetNextIndexInt("ixWireSizingOption");
                tblSizingOptionStd.SetField("ixWireSizingOption", ixSizingStd, newId);
                tblSizingOptionStd.SetField("sxWireAmpacity", ixSizingStd, w.sxWireAmpacity());
                // The first row of each breaker trip is the standard for branch circuit, equipment and feeder.
                bool standard = firstOfTrip;
                tblSizingOptionStd.SetField("bStandardBranchCircuit", ixSizingStd, standard);
                tblSizingOptionStd.SetField("bStandardEquipment", ixSizingStd, standard);
                tblSizingOptionStd.SetField("bStandardFeeder", ixSizingStd, standard);
            }

            // One transaction saves both tables, so the option is not written without its seeded
            // standard rows.
            using (Transaction t = new Transaction(dmDoc, "Created new sizing option"))
            {
                t.Start();
                tblSizingOption.SaveDuringTransaction();
                tblSizingOptionStd.SaveDuringTransaction();
                t.Commit();
            }

            // standardRowsCreated equals the number of ampacity rows, because the loop writes
            // exactly one standard row for each.
            return new JObject()
            {
                ["action"] = "add",
                ["sizingOptionId"] = newId,
                ["name"] = name,
                ["standardRowsCreated"] = wires.Count,
                ["breakerTripsSeededStandard"] = trips,
            };
        }

        /// <summary>args: { sizingOptionId, newName? }. Copies a sizing option with every one of its standard ticks; a blank new name defaults to the source name plus the new id, and a name already in use is refused.</summary>
        private static JObject CopyOption(Document dmDoc, JObject args)
        {
            int sourceId = CustomizationCommon.RequiredInt(args, "sizingOptionId");
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            DMTable tblSizingOptionStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> existing = tblSizingOption.GetMapString("sName");

            string sourceName;
            // The source must exist in the sName map; its name is needed both for the default new
            // name and for the transaction label.
            if (!existing.TryGetValue(sourceId, out sourceName))
            {
                throw CustomizationCommon.Refuse("SizingOptionNotFound",
                    "No wire sizing option with sizingOptionId " + sourceId + ".");
            }

            // The new id is taken before the name because the default name uses it: copying
            // 'Copper' when the next id is 3 gives 'Copper 3'. That default is still checked
            // against every existing name.
            int newId = tblSizingOption.GetNextIndexStr("sName");
            string name = args.Value<string>("newName");
            name = string.IsNullOrWhiteSpace(name) ? sourceName + " " + newId : name.Trim();
            RejectDuplicateOptionName(existing, name, -1);

            tblSizingOption.SetField("sName", newId, name);
            tblSizingOption.SetField("sxSizingOption", name, newId);

            // Ticks are looked up in the ReadStandards snapshot under the source option id, so
            // only the source's own rows are consulted.
            IDictionary<string, StandardRow> standards = ReadStandards(dmDoc);
            int copied = 0;
            // The copy walks the current ampacity list, not the source's standard rows. Every
            // ampacity gets a row in the new option, a pair missing in the source is copied with
            // all ticks off, and source rows whose key names no current ampacity are not copied.
            foreach (WireAmpacity w in WireAmpacity.GetList(dmDoc))
            {
                string key = w.sxWireAmpacity();
                StandardRow s;
                bool had = standards.TryGetValue(StandardKey(sourceId, key), out s);

                int ixSizingStd = tblSizingOptionStd.GetNextIndexInt("ixWireSizingOption");
                tblSizingOptionStd.SetField("ixWireSizingOption", ixSizingStd, newId);
                tblSizingOptionStd.SetField("sxWireAmpacity", ixSizingStd, key);
                tblSizingOptionStd.SetField("bStandardBranchCircuit", ixSizingStd, had && s.Branch);
                tblSizingOptionStd.SetField("bStandardEquipment", ixSizingStd, had && s.Equipment);
                tblSizingOptionStd.SetField("bStandardFeeder", ixSizingStd, had && s.Feeder);
                copied++;
            }

            using (Transaction t = new Transaction(dmDoc, "Copied sizing option \"" + sourceName + "\""))
            {
                t.Start();
                tblSizingOption.SaveDuringTransaction();
                tblSizingOptionStd.SaveDuringTransaction();
                t.Commit();
            }

            return new JObject()
            {
                ["action"] = "copy",
                ["sizingOptionId"] = newId,
                ["name"] = name,
                ["copiedFromSizingOptionId"] = sourceId,
                ["copiedFromName"] = sourceName,
                ["standardRowsCopied"] = copied,
            };
        }

        /// <summary>args: { sizingOptionId, newName }. Renames the option and moves its name key to the new name.</summary>
        private static JObject RenameOption(Document dmDoc, JObject args)
        {
            int id = CustomizationCommon.RequiredInt(args, "sizingOptionId");
            string newName = CustomizationCommon.RequiredName(args, "newName");

            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> existing = tblSizingOption.GetMapString("sName");

            string oldName;
            if (!existing.TryGetValue(id, out oldName))
            {
                throw CustomizationCommon.Refuse("SizingOptionNotFound",
                    "No wire sizing option with sizingOptionId " + id + ".");
            }
            // Passing the option's own id exempts it, so a case-only change such as 'copper' to
            // 'Copper' is allowed.
            RejectDuplicateOptionName(existing, newName, id);

            // Both halves of the name mapping change: sName for the id, and the name-keyed
            // sxSizingOption entry moved from the old name to the new one. Standard rows, panels
            // and circuits refer to the option by id, so they are left as they are.
            tblSizingOption.SetField("sName", id, newName);
            tblSizingOption.UpdateKeyStrInt("sxSizingOption", oldName, newName);

            using (Transaction t = new Transaction(dmDoc, "Renamed sizing option \"" + newName + "\""))
            {
                t.Start();
                tblSizingOption.SaveDuringTransaction();
                t.Commit();
            }

            return new JObject()
            {
                ["action"] = "rename",
                ["sizingOptionId"] = id,
                ["name"] = newName,
                ["previousName"] = oldName,
            };
        }

        /// <summary>
        /// args: { sizingOptionId }. Refuses the last option and any option a panel or circuit still uses; removes the option with its
        /// standard rows and, when it was the active one, makes the lowest remaining id active.
        /// </summary>
        private static JObject DeleteOption(Document dmDoc, JObject args)
        {
            int id = CustomizationCommon.RequiredInt(args, "sizingOptionId");
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            DMTable tblSizingOptionStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> existing = tblSizingOption.GetMapString("sName");

            string name;
            if (!existing.TryGetValue(id, out name))
            {
                throw CustomizationCommon.Refuse("SizingOptionNotFound",
                    "No wire sizing option with sizingOptionId " + id + ".");
            }
            // Checked before the usage scan, so the last option is refused even when nothing uses
            // it.
            if (existing.Count <= 1)
            {
                throw CustomizationCommon.Refuse("LastSizingOption",
                    "Cannot delete the last wire sizing option — every project needs one for wire sizing to resolve.");
            }

            // Users are gathered as readable labels for the refusal message. A panel matches
            // through either of its two conductor option fields and is listed once even when both
            // match.
            List<string> users = new List<string>();
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(dmDoc, false, false, false))
            {
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                if (panelInfo.GetInt("iSizeConductorOption") == id ||
                    panelInfo.GetInt("iSizeConductorOption2") == id)
                {
                    string label = "panel " + panel.Name;
                    if (!users.Contains(label)) users.Add(label);
                }
            }
            foreach (Element circEl in Circuit.FindAllCircuits(dmDoc))
            {
                // Elements that are not an ElectricalSystem are skipped, because circuit info is
                // read only from those.
                ElectricalSystem circuit = circEl as ElectricalSystem;
                if (circuit == null) continue;
                DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
                if (circuitInfo.GetInt("iSizeConductorOption") == id)
                {
                    string label = "circuit " + circuit.PanelName + "(" + circuit.CircuitNumber + ")";
                    if (!users.Contains(label)) users.Add(label);
                }
            }
            // The usage check runs before any removal, so a refused delete changes neither table.
            CustomizationCommon.RefuseIfUsed("Wire sizing option", name, users,
                "SizingOptionInUse");

            // The option's own standard rows go with it.
            tblSizingOption.RemoveFieldString("sName", id);
            // Removes the name-keyed half of the two-way mapping, matching the id-keyed sName
            // entry removed just above.
            tblSizingOption.RemoveFieldSx("sxSizingOption", name);
            int removedStandards = 0;
            // Every standard row is scanned; the five fields of each row whose option id equals
            // the deleted id are removed, and rows of other options are kept.
            foreach (KeyValuePair<int, int> row in tblSizingOptionStd.GetMapInt("ixWireSizingOption"))
            {
                if (row.Value != id) continue;
                tblSizingOptionStd.RemoveFieldInt("ixWireSizingOption", row.Key);
                tblSizingOptionStd.RemoveFieldString("sxWireAmpacity", row.Key);
                tblSizingOptionStd.RemoveFieldBool("bStandardBranchCircuit", row.Key);
                tblSizingOptionStd.RemoveFieldBool("bStandardEquipment", row.Key);
                tblSizingOptionStd.RemoveFieldBool("bStandardFeeder", row.Key);
                removedStandards++;
            }

            // Deleting the active option makes the lowest remaining id active.
            int active = tblSizingOption.GetFieldInt("ixSizingOptionActive");
            bool reassignedActive = false;
            // When the deleted option was active, the lowest id still in sName becomes active:
            // deleting active option 1 with options 2 and 5 left makes 2 active. The last-option
            // guard above is what leaves another id for First to return.
            if (active == id)
            {
                active = tblSizingOption.GetMapString("sName").Keys.OrderBy(k => k).First();
                tblSizingOption.SetField("ixSizingOptionActive", active);
                reassignedActive = true;
            }

            // One transaction writes the removal, the standard row removals and any change of the
            // active option together.
            using (Transaction t = new Transaction(dmDoc, "Removed sizing option \"" + name + "\""))
            {
                t.Start();
                tblSizingOption.SaveDuringTransaction();
                tblSizingOptionStd.SaveDuringTransaction();
                t.Commit();
            }

            JObject result = new JObject()
            {
                ["action"] = "delete",
                ["sizingOptionId"] = id,
                ["name"] = name,
                ["standardRowsRemoved"] = removedStandards,
            };
            // The reassignment is reported only when the active option actually changed.
            if (reassignedActive)
            {
                result["activeSizingOptionReassignedTo"] = active;
            }
            return result;
        }

        /// <summary>args: { sizingOptionId }. Makes the option the active one; nothing else changes.</summary>
        private static JObject SetActiveOption(Document dmDoc, JObject args)
        {
            int id = CustomizationCommon.RequiredInt(args, "sizingOptionId");
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> existing = tblSizingOption.GetMapString("sName");

            string name;
            if (!existing.TryGetValue(id, out name))
            {
                throw CustomizationCommon.Refuse("SizingOptionNotFound",
                    "No wire sizing option with sizingOptionId " + id + ".");
            }

            // The old active id is read before it is overwritten so the reply can report it;
            // making the already active option active still saves, and reports the same id as
            // previous.
            int previous = tblSizingOption.GetFieldInt("ixSizingOptionActive");
            tblSizingOption.SetField("ixSizingOptionActive", id);

            using (Transaction t = new Transaction(dmDoc, "Changed current wire sizing option"))
            {
                t.Start();
                tblSizingOption.SaveDuringTransaction();
                t.Commit();
            }

            return new JObject()
            {
                ["action"] = "setActive",
                ["sizingOptionId"] = id,
                ["name"] = name,
                ["previousActiveSizingOptionId"] = previous,
            };
        }

        // ────────────────────────────────────────────────────────────────────
        //  Wire ampacities
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// args: { breakerAmps, wireSize, wireAmpacityAmps?, description?, tempRatingC?
        /// (60/75/90), serviceGroundWireSize?, equipmentGroundWireSize?, parallelRuns?, conduitSizeGroup?,
        /// reactanceX?, resistanceR?, copyFromAmpacityId? }.
        ///
        /// Fields not supplied come from `copyFromAmpacityId` when given, else from defaults. The key is breaker amps plus
        /// description and must be unique. Every sizing option gets a standard row for the new ampacity with every tick off.
        /// </summary>
        public static JToken AddAmpacity(UIApplication uiapp, JObject args)
        {
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Add wire ampacity"))
            {
                tg.Start();
                try
                {
                    // tblOption is only read, for its option ids; only tblAmp and tblOptionStd are
                    // saved below.
                    DMTable tblAmp = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    DMTable tblOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    DMTable tblOptionStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);

                    // Optional copy source for the fields the caller leaves out.
                    WireAmpacity template = null;
                    // With copyFromAmpacityId, each field missing from args falls back to the
                    // template row, otherwise to the defaults below; an unknown template id is
                    // refused before anything is written.
                    int? copyFrom = args.Value<int?>("copyFromAmpacityId");
                    if (copyFrom.HasValue)
                    {
                        template = wires.FirstOrDefault(w => w.ixWireAmpacity == copyFrom.Value);
                        if (template == null)
                        {
                            throw CustomizationCommon.Refuse("WireAmpacityNotFound",
                                "No wire ampacity with ampacityId " + copyFrom.Value + " to copy from.");
                        }
                    }

                    int? optAmps = args.Value<int?>("breakerAmps");
                    // breakerAmps can come from the template; with neither source it becomes 0,
                    // and the check below refuses it.
                    int breakerAmps = optAmps.HasValue ? optAmps.Value :
                        (template != null ? template.iAmpacity : 0);
                    if (breakerAmps <= 0)
                    {
                        throw CustomizationCommon.BadArg("breakerAmps is required and must be greater than zero (it is the breaker trip rating, and it forms the row's key).");
                    }

                    // An explicitly supplied description, even an empty one, wins over the
                    // template's, and a null template description ends as empty. Copying a row
                    // without changing either breakerAmps or description rebuilds its key, which
                    // is then refused as a duplicate.
                    string description = args.Value<string>("description") ??
                        (template != null ? template.sDescription : "") ?? "";
                    description = description.Trim();

                    // The key is breaker amps and description together.
                    string key = WireAmpacity.sxWireAmpacity(breakerAmps, description);
                    // Keys are compared ignoring case, so a description that differs only in case
                    // counts as the same key.
                    if (wires.Any(w => string.Equals(w.sxWireAmpacity(), key, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw CustomizationCommon.Refuse("DuplicateWireAmpacity",
                            "A wire ampacity with key '" + key + "' already exists. The key is breakerAmps plus " +
                            "description, so give this row a distinct description to sit alongside the existing one.");
                    }

                    optAmps = args.Value<int?>("parallelRuns");
                    // parallelRuns is resolved before wireAmpacityAmps because the default
                    // ampacity divides by it; the check keeps that divisor at 1 or more.
                    int parallelRuns = optAmps.HasValue ? optAmps.Value : (template != null ? template.iParallelRuns : 1);
                    if (parallelRuns < 1)
                    {
                        throw CustomizationCommon.BadArg("parallelRuns must be at least 1.");
                    }
                    optAmps = args.Value<int?>("wireAmpacityAmps");
                    // The default conductor ampacity is the breaker amps split across the runs and
                    // rounded down: 400 A over 2 runs gives 200, and 125 A over 2 gives 62. With a
                    // template, the template's value is taken instead.
                    int wireAmpacityAmps = optAmps.HasValue ? optAmps.Value :
                        (template != null ? template.iWireAmpacity : (int)Math.Floor((double)breakerAmps / parallelRuns));
                    if (wireAmpacityAmps <= 0)
                    {
                        throw CustomizationCommon.BadArg("wireAmpacityAmps must be greater than zero.");
                    }

                    optAmps = args.Value<int?>("tempRatingC");
                    // Defaults to 75 without a template; whatever value results must be 60, 75 or
                    // 90.
                    int tempRatingC = optAmps.HasValue ? optAmps.Value : (template != null ? template.iTempRating : 75);
                    RejectBadTempRating(tempRatingC);

                    string wireSize = args.Value<string>("wireSize") ?? (template != null ? template.sxWireSize : null);
                    if (string.IsNullOrWhiteSpace(wireSize))
                    {
                        throw CustomizationCommon.BadArg("wireSize is required (a wire size NAME from list_wire_sizes).");
                    }
                    // The main wire size is checked by exact-case name against the project's wire
                    // sizes and stored trimmed; unlike the ground sizes it cannot be "None".
                    RequireWireSize(dmDoc, wireSize.Trim(), "wireSize", false);

                    // Ground sizes default to "None" without a template, and a null template value
                    // also becomes "None" before validation.
                    string serviceGround = args.Value<string>("serviceGroundWireSize") ??
                        (template != null ? template.sxWireSizeSvcGround : GroundNone);
                    serviceGround = (serviceGround ?? GroundNone).Trim();
                    RequireWireSize(dmDoc, serviceGround, "serviceGroundWireSize", true);
                    string equipGround = args.Value<string>("equipmentGroundWireSize") ??
                        (template != null ? template.sxWireSizeEquGround : GroundNone);
                    equipGround = (equipGround ?? GroundNone).Trim();
                    RequireWireSize(dmDoc, equipGround, "equipmentGroundWireSize", true);

                    string conduitGroup = args.Value<string>("conduitSizeGroup") ??
                        (template != null ? template.sxConduitSizeGroup : null);
                    // A conduit size group is required, whether it comes from args or from the
                    // template.
                    if (string.IsNullOrWhiteSpace(conduitGroup))
                    {
                        throw CustomizationCommon.BadArg("conduitSizeGroup is required (a group NAME from list_conduit_sizes).");
                    }
                    // The stored group name is the one CanonicalGroupName returns rather than the
                    // caller's text; a null result turns into a GroupNotFound refusal through the
                    // throw expression.
                    conduitGroup = CustomizationCommon.CanonicalGroupName(dmDoc, ElectricalSchemas.GetConduitSizeGroupSchema(), conduitGroup.Trim())
                        ?? throw CustomizationCommon.Refuse("GroupNotFound",
                            "No conduit size group named '" + conduitGroup.Trim() + "'. See list_conduit_sizes.");

                    // Reactance and resistance default to 0 without a template and are not
                    // range-checked.
                    double reactanceX = args.Value<double?>("reactanceX") ?? (template != null ? template.dX : 0);
                    double resistanceR = args.Value<double?>("resistanceR") ?? (template != null ? template.dR : 0);

                    // The new row's id is the next index of the iSortOrder column and is returned
                    // as ampacityId; it is separate from the sort rank computed below.
                    int newId = tblAmp.GetNextIndexInt("iSortOrder");

                    // Sort rank: last within the breaker trip block.
                    int sortOrder = wires.Where(w => w.iAmpacity == breakerAmps).Select(w => w.iSortOrder).DefaultIfEmpty(-1).Max() + 1;

                    // The sort rank above is one past the highest rank in the same trip, or 0 for
                    // a trip with no rows: ranks 0 and 1 at 20 A give 2. The key entry maps key to
                    // id, while every other field is keyed by id.
                    tblAmp.SetField("sxWireAmpacity", key, newId);
                    tblAmp.SetField("iAmpacity", newId, breakerAmps);
                    tblAmp.SetField("iWireAmpacity", newId, wireAmpacityAmps);
                    tblAmp.SetField("iTempRating", newId, tempRatingC);
                    tblAmp.SetField("iSortOrder", newId, sortOrder);
                    // Wire size and the two ground sizes are stored by name.
                    tblAmp.SetField("sxWireSize", newId, wireSize.Trim());
                    tblAmp.SetField("sxWireSizeSvcGround", newId, serviceGround);
                    tblAmp.SetField("sxWireSizeEquGround", newId, equipGround);
                    tblAmp.SetField("iParallelRuns", newId, parallelRuns);
                    tblAmp.SetField("sxConduitSizeGroup", newId, conduitGroup);
                    tblAmp.SetField("sDescription", newId, description);
                    tblAmp.SetField("dX", newId, reactanceX);
                    tblAmp.SetField("dR", newId, resistanceR);

                    // One standard row per sizing option, every tick off.
                    int standardRows = 0;
                    // Every existing option gets a row for the new key with all ticks off, so
                    // Describe reports no missing pair for it and no trip gains a second standard.
                    foreach (KeyValuePair<int, string> option in tblOption.GetMapString("sName"))
                    {
                        int ixSizingStd = tblOptionStd.GetNextIndexInt("ixWireSizingOption");
                        tblOptionStd.SetField("ixWireSizingOption", ixSizingStd, option.Key);
                        tblOptionStd.SetField("sxWireAmpacity", ixSizingStd, key);
                        tblOptionStd.SetField("bStandardBranchCircuit", ixSizingStd, false);
                        tblOptionStd.SetField("bStandardEquipment", ixSizingStd, false);
                        tblOptionStd.SetField("bStandardFeeder", ixSizingStd, false);
                        standardRows++;
                    }

                    // One transaction saves the ampacity row and its standard rows together.
                    using (Transaction t = new Transaction(dmDoc, "Created new wire ampacity " + key))
                    {
                        t.Start();
                        tblAmp.SaveDuringTransaction();
                        tblOptionStd.SaveDuringTransaction();
                        t.Commit();
                    }
                    tg.Assimilate();

                    // The reply lists only the new row's breaker trip, so it shows the row beside
                    // its siblings.
                    JObject result = (JObject)Describe(dmDoc, null, "standard", breakerAmps);
                    result["applied"] = new JObject()
                    {
                        ["ampacityId"] = newId,
                        ["key"] = key,
                        ["breakerAmps"] = breakerAmps,
                        ["sortOrder"] = sortOrder,
                        ["standardRowsCreated"] = standardRows,
                        ["note"] = "Added with every standard tick OFF. Use edit_wire_settings " +
                                   "op ampacity_standard to make it the standard for its breaker " +
                                   "trip in a given sizing option.",
                    };
                    return result;
                }
                catch
                {
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>args: { ampacityId, breakerAmps?, description?, wireAmpacityAmps?, tempRatingC?, parallelRuns?, wireSize?, serviceGroundWireSize?, equipmentGroundWireSize?, conduitSizeGroup?, reactanceX?, resistanceR? }. Only the supplied fields move.</summary>
        public static JToken EditAmpacity(UIApplication uiapp, JObject args)
        {
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            int id = CustomizationCommon.RequiredInt(args, "ampacityId");

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Edit wire ampacity"))
            {
                tg.Start();
                try
                {
                    List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);
                    // The row is found in a fresh GetList snapshot; the same list later serves the
                    // duplicate check, renumbering and conflict clearing.
                    WireAmpacity wire = wires.FirstOrDefault(w => w.ixWireAmpacity == id);
                    if (wire == null)
                    {
                        throw CustomizationCommon.Refuse("WireAmpacityNotFound",
                            "No wire ampacity with ampacityId " + id + ". Call list_wire_ampacities for current ids.");
                    }

                    DMTable tblAmp = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    // The old key and amps are kept because the stored row and the standard table
                    // still use them until the saves below.
                    string oldKey = wire.sxWireAmpacity();
                    int oldAmps = wire.iAmpacity;

                    JObject applied = new JObject() { ["ampacityId"] = id, ["previousKey"] = oldKey };
                    bool changed = false;
                    int? optAmps;

                    // The key parts are resolved first, so a duplicate key is refused before anything is written.
                    int breakerAmps = args.Value<int?>("breakerAmps") ?? wire.iAmpacity;
                    // Key parts fall back to the stored values; an explicit empty description
                    // clears it, and both parts are trimmed before the key is built.
                    string description = (args.Value<string>("description") ?? wire.sDescription ?? "").Trim();
                    if (breakerAmps <= 0)
                    {
                        throw CustomizationCommon.BadArg("breakerAmps must be greater than zero.");
                    }
                    string newKey = WireAmpacity.sxWireAmpacity(breakerAmps, description);
                    // The comparison is exact, so a case-only change counts as a key change and
                    // goes through the rename and re-pointing steps.
                    bool keyChanged = newKey != oldKey;

                    // The row itself is excluded; otherwise a case-only change would clash with
                    // its own old key under the case-insensitive match.
                    if (keyChanged && wires.Any(w => w.ixWireAmpacity != id &&
                        string.Equals(w.sxWireAmpacity(), newKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw CustomizationCommon.Refuse("DuplicateWireAmpacity",
                            "A wire ampacity with key '" + newKey + "' already exists. That combination of breaker " +
                            "trip and description is taken.");
                    }

                    // breakerAmps and description count as changes only when they differ from the
                    // stored values, while the fields further down count whenever they are
                    // supplied, even with the current value.
                    if (breakerAmps != wire.iAmpacity)
                    {
                        tblAmp.SetField("iAmpacity", id, breakerAmps);
                        applied["breakerAmps"] = breakerAmps;
                        changed = true;
                    }
                    if (description != (wire.sDescription ?? ""))
                    {
                        tblAmp.SetField("sDescription", id, description);
                        applied["description"] = description;
                        changed = true;
                    }

                    // Each numeric field is validated before it is written, so a bad value is
                    // refused and the group rollback discards any fields already set on tblAmp.
                    optAmps = args.Value<int?>("wireAmpacityAmps");
                    if (optAmps.HasValue)
                    {
                        if (optAmps.Value <= 0)
                        {
                            throw CustomizationCommon.BadArg("wireAmpacityAmps must be greater than zero.");
                        }
                        tblAmp.SetField("iWireAmpacity", id, optAmps.Value);
                        applied["wireAmpacityAmps"] = optAmps.Value;
                        changed = true;
                    }

                    optAmps = args.Value<int?>("tempRatingC");
                    if (optAmps.HasValue)
                    {
                        RejectBadTempRating(optAmps.Value);
                        tblAmp.SetField("iTempRating", id, optAmps.Value);
                        applied["tempRatingC"] = optAmps.Value;
                        changed = true;
                    }

                    optAmps = args.Value<int?>("parallelRuns");
                    if (optAmps.HasValue)
                    {
                        if (optAmps.Value < 1)
                        {
                            throw CustomizationCommon.BadArg("parallelRuns must be at least 1.");
                        }
                        tblAmp.SetField("iParallelRuns", id, optAmps.Value);
                        applied["parallelRuns"] = optAmps.Value;
                        changed = true;
                    }

                    string optName;
                    // A supplied wire size is validated and stored trimmed; the two ground fields
                    // also accept "None", the main size does not.
                    if ((optName = args.Value<string>("wireSize")) != null)
                    {
                        RequireWireSize(dmDoc, optName.Trim(), "wireSize", false);
                        tblAmp.SetField("sxWireSize", id, optName.Trim());
                        applied["wireSize"] = optName.Trim();
                        changed = true;
                    }
                    if ((optName = args.Value<string>("serviceGroundWireSize")) != null)
                    {
                        RequireWireSize(dmDoc, optName.Trim(), "serviceGroundWireSize", true);
                        tblAmp.SetField("sxWireSizeSvcGround", id, optName.Trim());
                        applied["serviceGroundWireSize"] = optName.Trim();
                        changed = true;
                    }
                    if ((optName = args.Value<string>("equipmentGroundWireSize")) != null)
                    {
                        RequireWireSize(dmDoc, optName.Trim(), "equipmentGroundWireSize", true);
                        tblAmp.SetField("sxWireSizeEquGround", id, optName.Trim());
                        applied["equipmentGroundWireSize"] = optName.Trim();
                        changed = true;
                    }
                    if ((optName = args.Value<string>("conduitSizeGroup")) != null)
                    {
                        // As in AddAmpacity, the stored group name is the canonical one, and an
                        // unknown group is refused.
                        string canonical = CustomizationCommon.CanonicalGroupName(dmDoc, ElectricalSchemas.GetConduitSizeGroupSchema(), optName.Trim())
                            ?? throw CustomizationCommon.Refuse("GroupNotFound",
                                "No conduit size group named '" + optName.Trim() + "'.");
                        tblAmp.SetField("sxConduitSizeGroup", id, canonical);
                        applied["conduitSizeGroup"] = canonical;
                        changed = true;
                    }

                    // Reactance and resistance are written whenever supplied, with no range check.
                    double? optNum = args.Value<double?>("reactanceX");
                    if (optNum.HasValue)
                    {
                        tblAmp.SetField("dX", id, optNum.Value);
                        applied["reactanceX"] = optNum.Value;
                        changed = true;
                    }
                    optNum = args.Value<double?>("resistanceR");
                    if (optNum.HasValue)
                    {
                        tblAmp.SetField("dR", id, optNum.Value);
                        applied["resistanceR"] = optNum.Value;
                        changed = true;
                    }

                    // Nothing has been saved yet, so this refusal and the group rollback leave the
                    // document as it was.
                    if (!changed)
                    {
                        throw CustomizationCommon.BadArg("edit_wire_settings op edit_ampacity needs at least one " +
                            "field to change: breakerAmps, description, wireAmpacityAmps, tempRatingC, parallelRuns, wireSize, " +
                            "serviceGroundWireSize, equipmentGroundWireSize, conduitSizeGroup, reactanceX, resistanceR.");
                    }

                    // A changed key is renamed in the ampacity table here; references to it are re-pointed after the save.
                    JArray clearedStandards = null;
                    // SetSxField renames the key-to-id entry in the ampacity table only; the
                    // standard table is left as it is here, because ClearConflictingStandards
                    // below still finds the row's standard rows under oldKey.
                    if (keyChanged)
                    {
                        tblAmp.SetSxField("sxWireAmpacity", oldKey, newKey, id);
                        applied["key"] = newKey;
                    }

                    // A trip change moves the row to the end of the new trip's block and drops any
                    // of its ticks already held in the new trip, before the ampacity table is
                    // saved.
                    if (breakerAmps != oldAmps)
                    {
                        // wires is the snapshot read before any edit, so every row's iAmpacity
                        // there is still its stored trip.
                        RenumberSortOrders(tblAmp, wires, id, breakerAmps, oldAmps);
                        // ClearConflictingStandards commits its own transaction inside the group
                        // when it clears anything.
                        clearedStandards = ClearConflictingStandards(dmDoc, id, oldKey, newKey, breakerAmps, wires);
                        applied["movedToBreakerTrip"] = breakerAmps;
                    }

                    using (Transaction t = new Transaction(dmDoc, "Updated wire ampacity " + newKey))
                    {
                        t.Start();
                        tblAmp.SaveDuringTransaction();
                        t.Commit();
                    }

                    // Panels, circuits, devices and standard rows that name the old key follow it.
                    if (keyChanged)
                    {
                        // RepointKey runs after the ampacity table is saved and rewrites the
                        // standard rows and every listed element field that holds oldKey, in its
                        // own transaction.
                        RepointKey(dmDoc, oldKey, newKey);
                    }
                    tg.Assimilate();

                    // Describe is filtered to the row's new trip, so a row moved between trips is
                    // shown among its new neighbours.
                    JObject result = (JObject)Describe(dmDoc, null, "standard", breakerAmps);
                    if (clearedStandards != null && clearedStandards.Count > 0)
                    {
                        applied["clearedStandardTicks"] = clearedStandards;
                    }
                    result["applied"] = applied;
                    return result;
                }
                catch
                {
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// args: { ampacityId }. Refuses the last row and any row a panel, circuit or branch circuit device still references;
        /// otherwise removes the row and its standard rows in every sizing option.
        /// </summary>
        public static JToken DeleteAmpacity(UIApplication uiapp, JObject args)
        {
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            int id = CustomizationCommon.RequiredInt(args, "ampacityId");

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Delete wire ampacity"))
            {
                tg.Start();
                try
                {
                    List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);
                    WireAmpacity wire = wires.FirstOrDefault(w => w.ixWireAmpacity == id);
                    if (wire == null)
                    {
                        throw CustomizationCommon.Refuse("WireAmpacityNotFound",
                            "No wire ampacity with ampacityId " + id + ". Call list_wire_ampacities for current ids.");
                    }
                    // Checked after the id lookup, so an unknown id is reported as not found even
                    // when only one row exists.
                    if (wires.Count <= 1)
                    {
                        throw CustomizationCommon.Refuse("LastWireAmpacity",
                            "Cannot delete the last wire ampacity — wire sizing has nothing to resolve against without one.");
                    }

                    string key = wire.sxWireAmpacity();
                    // Usage is checked by key on panels, circuits and branch circuit devices
                    // before any field is removed.
                    List<string> users = CollectAmpacityUsers(dmDoc, key);
                    CustomizationCommon.RefuseIfUsed("Wire ampacity", key, users,
                        "WireAmpacityInUse");

                    DMTable tblAmp = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    DMTable tblStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));

                    // The key-to-id entry is removed by key and the other twelve fields by id, so
                    // the whole row goes.
                    tblAmp.RemoveFieldSx("sxWireAmpacity", key);
                    tblAmp.RemoveFieldInt("iAmpacity", id);
                    tblAmp.RemoveFieldInt("iWireAmpacity", id);
                    tblAmp.RemoveFieldInt("iTempRating", id);
                    tblAmp.RemoveFieldInt("iSortOrder", id);
                    tblAmp.RemoveFieldString("sxWireSize", id);
                    tblAmp.RemoveFieldString("sxWireSizeSvcGround", id);
                    tblAmp.RemoveFieldString("sxWireSizeEquGround", id);
                    tblAmp.RemoveFieldInt("iParallelRuns", id);
                    tblAmp.RemoveFieldString("sxConduitSizeGroup", id);
                    tblAmp.RemoveFieldString("sDescription", id);
                    tblAmp.RemoveFieldDouble("dX", id);
                    tblAmp.RemoveFieldDouble("dR", id);

                    int removedStandards = 0;
                    // Standard rows are matched to the key by exact string comparison; every
                    // option's row for the key is removed.
                    foreach (KeyValuePair<int, string> row in tblStd.GetMapString("sxWireAmpacity"))
                    {
                        if (row.Value != key) continue;
                        tblStd.RemoveFieldInt("ixWireSizingOption", row.Key);
                        tblStd.RemoveFieldString("sxWireAmpacity", row.Key);
                        tblStd.RemoveFieldBool("bStandardBranchCircuit", row.Key);
                        tblStd.RemoveFieldBool("bStandardEquipment", row.Key);
                        tblStd.RemoveFieldBool("bStandardFeeder", row.Key);
                        removedStandards++;
                    }

                    using (Transaction t = new Transaction(dmDoc, "Deleted wire ampacity " + key))
                    {
                        t.Start();
                        tblAmp.SaveDuringTransaction();
                        tblStd.SaveDuringTransaction();
                        t.Commit();
                    }
                    tg.Assimilate();

                    // wire still holds the deleted row's values from the snapshot, so the reply
                    // lists its former trip.
                    JObject result = (JObject)Describe(dmDoc, null, "standard", wire.iAmpacity);
                    result["applied"] = new JObject()
                    {
                        ["ampacityId"] = id,
                        ["key"] = key,
                        ["standardRowsRemoved"] = removedStandards,
                    };
                    return result;
                }
                catch
                {
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// args: { ampacityId, direction: 'up'|'down' }. Swaps the row's iSortOrder with its neighbour's; a move across a
        /// breaker trip block is refused, since rows are sorted by breaker trip first.
        /// </summary>
        public static JToken MoveAmpacity(UIApplication uiapp, JObject args)
        {
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            int id = CustomizationCommon.RequiredInt(args, "ampacityId");
            // direction is lower-cased before the check, so 'Up' and 'UP' are accepted.
            string direction = CustomizationCommon.RequiredName(args, "direction").ToLowerInvariant();
            if (direction != "up" && direction != "down")
            {
                throw CustomizationCommon.BadArg("direction must be 'up' or 'down'.");
            }

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Move wire ampacity"))
            {
                tg.Start();
                try
                {
                    List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);
                    // The neighbour is chosen by position in the list GetList returns, not by sort
                    // rank.
                    int index = wires.FindIndex(w => w.ixWireAmpacity == id);
                    if (index < 0)
                    {
                        throw CustomizationCommon.Refuse("WireAmpacityNotFound",
                            "No wire ampacity with ampacityId " + id + ". Call list_wire_ampacities for current ids.");
                    }

                    WireAmpacity wire = wires[index];
                    int otherIndex = direction == "up" ? index - 1 : index + 1;
                    // Stepping past either end of the list is refused before the trip check.
                    if (otherIndex < 0 || otherIndex >= wires.Count)
                    {
                        throw CustomizationCommon.Refuse("MoveOutOfRange",
                            "'" + wire.sxWireAmpacity() + "' is already " + (direction == "up" ? "first" : "last") +
                            " in the list.");
                    }

                    WireAmpacity other = wires[otherIndex];
                    // Only a neighbour with the same breaker amps may swap: the first 20 A row
                    // cannot move up past the last 15 A row.
                    if (other.iAmpacity != wire.iAmpacity)
                    {
                        throw CustomizationCommon.Refuse("MoveCrossesBreakerTrip",
                            "'" + wire.sxWireAmpacity() + "' is already " + (direction == "up" ? "first" : "last") +
                            " within its " + wire.iAmpacity + " A breaker trip block. Rows are sorted by breaker trip first, so moving " +
                            "up/down only reorders rows that share a trip rating — to change which trip a row belongs to, set its breakerAmps with edit_wire_settings op edit_ampacity.");
                    }

                    DMTable tblAmp = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    // The two rows swap sort ranks: a row at rank 1 moving up past rank 0 ends at
                    // 0 and the other row at 1. The reply's sortOrder is other's old rank, which
                    // is the moved row's new rank.
                    tblAmp.SetField("iSortOrder", wire.ixWireAmpacity, other.iSortOrder);
                    tblAmp.SetField("iSortOrder", other.ixWireAmpacity, wire.iSortOrder);

                    using (Transaction t = new Transaction(dmDoc, "Moved wire ampacity " + wire.sxWireAmpacity()))
                    {
                        t.Start();
                        tblAmp.SaveDuringTransaction();
                        t.Commit();
                    }
                    tg.Assimilate();

                    JObject result = (JObject)Describe(dmDoc, null, "standard", wire.iAmpacity);
                    result["applied"] = new JObject()
                    {
                        ["ampacityId"] = id,
                        ["key"] = wire.sxWireAmpacity(),
                        ["direction"] = direction,
                        ["swappedWithAmpacityId"] = other.ixWireAmpacity,
                        ["swappedWithKey"] = other.sxWireAmpacity(),
                        ["sortOrder"] = other.iSortOrder,
                    };
                    return result;
                }
                catch
                {
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// args: { ampacityId, sizingOptionId?, branchCircuit?/equipment?/feeder? }. Sets the row's standard ticks for one sizing
        /// option (default the active one), creating the standard row when it is missing. Setting a tick true clears the same tick
        /// on every other row of the same breaker trip in that sizing option.
        /// </summary>
        public static JToken SetStandard(UIApplication uiapp, JObject args)
        {
            Document dmDoc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            int id = CustomizationCommon.RequiredInt(args, "ampacityId");

            // Each tick is optional and independent; a missing one keeps its stored value, but at
            // least one must be given.
            bool? branch = args.Value<bool?>("branchCircuit");
            bool? equipment = args.Value<bool?>("equipment");
            bool? feeder = args.Value<bool?>("feeder");
            if (branch == null && equipment == null && feeder == null)
            {
                throw CustomizationCommon.BadArg("Set at least one of branchCircuit, equipment, feeder " +
                    "(true to make this row the standard for its breaker trip, false to clear it).");
            }

            using (TransactionGroup tg = new TransactionGroup(dmDoc, "Set wire ampacity standard"))
            {
                tg.Start();
                try
                {
                    List<WireAmpacity> wires = WireAmpacity.GetList(dmDoc);
                    WireAmpacity wire = wires.FirstOrDefault(w => w.ixWireAmpacity == id);
                    if (wire == null)
                    {
                        throw CustomizationCommon.Refuse("WireAmpacityNotFound",
                            "No wire ampacity with ampacityId " + id + ". Call list_wire_ampacities for current ids.");
                    }

                    IDictionary<int, string> options = ReadOptions(dmDoc);
                    // Without sizingOptionId the active option is used; in both cases the id must
                    // name an existing option.
                    int optionId = args.Value<int?>("sizingOptionId") ?? ActiveOptionId(dmDoc);
                    if (!options.ContainsKey(optionId))
                    {
                        throw CustomizationCommon.Refuse("SizingOptionNotFound",
                            "No wire sizing option with sizingOptionId " + optionId + ". The standard tick boxes are " +
                            "per sizing option — see list_wire_ampacities for the ids.");
                    }

                    DMTable tblStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
                    string key = wire.sxWireAmpacity();
                    // A missing standard row for this pair is created with every tick off, so
                    // ApplyTick always has a row to write.
                    int ixStd = FindStandardRow(tblStd, optionId, key);
                    if (ixStd < 0)
                    {
                        ixStd = tblStd.GetNextIndexInt("ixWireSizingOption");
                        tblStd.SetField("ixWireSizingOption", ixStd, optionId);
                        tblStd.SetField("sxWireAmpacity", ixStd, key);
                        tblStd.SetField("bStandardBranchCircuit", ixStd, false);
                        tblStd.SetField("bStandardEquipment", ixStd, false);
                        tblStd.SetField("bStandardFeeder", ixStd, false);
                    }

                    JObject applied = new JObject()
                    {
                        ["ampacityId"] = id,
                        ["key"] = key,
                        ["sizingOptionId"] = optionId,
                        ["sizingOptionName"] = options[optionId],
                    };
                    // Collects the sibling ticks that ApplyTick turns off, so the reply can list
                    // them.
                    JArray clearedStandards = new JArray();

                    // The three ticks run in a fixed order on the same table object, and each
                    // clears only its own field on sibling rows.
                    ApplyTick(tblStd, wires, wire, optionId, ixStd, "bStandardBranchCircuit",
                        branch, "branchCircuit", applied, clearedStandards);
                    ApplyTick(tblStd, wires, wire, optionId, ixStd, "bStandardEquipment",
                        equipment, "equipment", applied, clearedStandards);
                    ApplyTick(tblStd, wires, wire, optionId, ixStd, "bStandardFeeder",
                        feeder, "feeder", applied, clearedStandards);

                    using (Transaction t = new Transaction(dmDoc, "Changed standard for " + key))
                    {
                        t.Start();
                        tblStd.SaveDuringTransaction();
                        t.Commit();
                    }
                    tg.Assimilate();

                    // clearedFromOtherRows is added only when a sibling actually lost a tick.
                    if (clearedStandards.Count > 0)
                    {
                        applied["clearedFromOtherRows"] = clearedStandards;
                    }
                    // The dump is limited to the chosen option and the row's trip, so it shows the
                    // new tick and any ticks it cleared.
                    JObject result = (JObject)Describe(dmDoc, optionId, "standard", wire.iAmpacity);
                    result["applied"] = applied;
                    return result;
                }
                catch
                {
                    try { tg.RollBack(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>Writes one standard tick for the row. YES also clears the same tick on every other row in the same sizing option with the same breaker amps; NO clears nothing else.</summary>
        private static void ApplyTick(DMTable tblStd, List<WireAmpacity> wires, WireAmpacity w, int optionId, int ixStd,
            string field, bool? value, string label, JObject applied, JArray cleared)
        {
            // A null value means the caller left this tick out; nothing is written or reported for
            // it.
            if (value == null) return;

            tblStd.SetField(field, ixStd, value.Value);
            applied[label] = value.Value;
            // Clearing a tick never touches other rows, so a trip can end up with no standard for
            // this field.
            if (!value.Value) return;

            for (int i = 0; i < wires.Count; i++)
            {
                WireAmpacity d = wires[i];
                // Siblings are the other rows with the same breaker amps; rows in other trips may
                // keep the same tick.
                if (d.ixWireAmpacity == w.ixWireAmpacity || d.iAmpacity != w.iAmpacity) continue;

                string dKey = d.sxWireAmpacity();
                int dStd = FindStandardRow(tblStd, optionId, dKey);
                // A sibling with no standard row in this option reads as unticked, so there is
                // nothing to clear.
                if (dStd < 0) continue;
                if (!tblStd.GetFieldBool(field, dStd)) continue;

                // Only siblings that actually hold the tick are cleared and reported: setting
                // feeder on one 20 A row clears feeder on the other 20 A row that held it.
                tblStd.SetField(field, dStd, false);
                cleared.Add(new JObject()
                {
                    ["ampacityId"] = d.ixWireAmpacity, ["key"] = dKey, ["standard"] = label,
                });
            }
        }

        // ────────────────────────────────────────────────────────────────────
        //  Shared plumbing.
        // ────────────────────────────────────────────────────────────────────

        private static string StandardKey(int optionId, string sxWireAmpacity) => optionId + "\0" + sxWireAmpacity;

        /// <summary>Sizing option names keyed by id.</summary>
        private static IDictionary<int, string> ReadOptions(Document dmDoc)
        {
            // Builds its own DMTable over the document's data storage on each call rather than
            // sharing one with the caller.
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            return tblSizingOption.GetMapString("sName");
        }

        /// <summary>The active sizing option id.</summary>
        private static int ActiveOptionId(Document dmDoc)
        {
            DMTable tblSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            // ixSizingOptionActive is a single table-wide value read without a row index.
            return tblSizingOption.GetFieldInt("ixSizingOptionActive");
        }

        /// <summary>The three standard booleans, keyed by sizing option, then sxWireAmpacity.</summary>
        private static IDictionary<string, StandardRow> ReadStandards(Document dmDoc)
        {
            DMTable tblStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, int> rowOption = tblStd.GetMapInt("ixWireSizingOption");
            IDictionary<int, string> rowAmp = tblStd.GetMapString("sxWireAmpacity");
            IDictionary<int, bool> byBranch = tblStd.GetMapBool("bStandardBranchCircuit");
            IDictionary<int, bool> byEquipment = tblStd.GetMapBool("bStandardEquipment");
            IDictionary<int, bool> byFeeder = tblStd.GetMapBool("bStandardFeeder");

            Dictionary<string, StandardRow> result = new Dictionary<string, StandardRow>();
            // Rows are walked by their ampacity key; a row without an option id is skipped, and a
            // missing tick field reads as false.
            foreach (KeyValuePair<int, string> p in rowAmp)
            {
                int optionId;
                if (!rowOption.TryGetValue(p.Key, out optionId)) continue;
                StandardRow row = new StandardRow()
                {
                    Branch = byBranch.ContainsKey(p.Key) && byBranch[p.Key],
                    Equipment = byEquipment.ContainsKey(p.Key) && byEquipment[p.Key],
                    Feeder = byFeeder.ContainsKey(p.Key) && byFeeder[p.Key],
                };
                // StandardKey joins option id and key with a NUL character so distinct pairs stay
                // apart: without it, option 1 with key '23' and option 12 with key '3' would both
                // give '123'. When two rows share a pair, the later one in enumeration order
                // overwrites the earlier.
                result[StandardKey(optionId, p.Value)] = row;
            }
            return result;
        }

        /// <summary>The standard row index with matching (sizing option, wire ampacity), or -1.</summary>
        private static int FindStandardRow(DMTable tblStd, int optionId, string sxWireAmpacity)
        {
            IDictionary<int, int> rowOption = tblStd.GetMapInt("ixWireSizingOption");
            IDictionary<int, string> rowAmp = tblStd.GetMapString("sxWireAmpacity");
            // A linear scan over every standard row; the key match is exact-case, and the first
            // row found for the pair is returned.
            foreach (KeyValuePair<int, string> p in rowAmp)
            {
                if (p.Value != sxWireAmpacity) continue;
                int o;
                if (rowOption.TryGetValue(p.Key, out o) && o == optionId) return p.Key;
            }
            return -1;
        }

        /// <summary>
        /// When a row changes breaker trip: renumbers the destination block with the moved row last, then closes the gap in the
        /// source block, so both blocks keep contiguous sort ranks.
        /// </summary>
        private static void RenumberSortOrders(DMTable tblAmp, List<WireAmpacity> wires, int movedId, int newAmps, int oldAmps)
        {
            // The destination block comes first: every other row already in newAmps gets ranks 0,
            // 1, 2 and so on in list order, and the moved row takes the next rank. Three rows at
            // the new trip become 0, 1, 2 and the moved row 3.
            int rank = 0;
            foreach (WireAmpacity w in wires)
            {
                if (w.ixWireAmpacity == movedId) continue;
                if (w.iAmpacity == newAmps) tblAmp.SetField("iSortOrder", w.ixWireAmpacity, rank++);
            }
            tblAmp.SetField("iSortOrder", movedId, rank);

            // Then the old block, without the moved row, is re-ranked from 0 so its gap closes:
            // ranks 0, 1, 2 with rank 1 moved out become 0, 1. Ranks follow list order, not the
            // previous values.
            rank = 0;
            foreach (WireAmpacity w in wires)
            {
                if (w.ixWireAmpacity == movedId) continue;
                if (w.iAmpacity == oldAmps) tblAmp.SetField("iSortOrder", w.ixWireAmpacity, rank++);
            }
        }

        /// <summary>
        /// After a row moves to a new breaker trip, clears each standard tick it holds in a sizing option where another row of the
        /// new trip already holds the same tick, so no trip ends up with two standards.
        /// </summary>
        private static JArray ClearConflictingStandards(Document dmDoc, int movedId, string oldKey, string newKey, int newAmps, List<WireAmpacity> wires)
        {
            JArray cleared = new JArray();
            DMTable tblStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));
            IDictionary<int, string> optionName = ReadOptions(dmDoc);
            string[] fields = new[] { "bStandardBranchCircuit", "bStandardEquipment", "bStandardFeeder" };
            string[] labels = new[] { "branchCircuit", "equipment", "feeder" };

            // Each sizing option is checked on its own, because ticks are per option.
            foreach (KeyValuePair<int, string> option in optionName)
            {
                // The moved row's standard rows are still filed under oldKey because RepointKey
                // has not run yet; with no row in an option there is nothing to clear there.
                int ixStd = FindStandardRow(tblStd, option.Key, oldKey);
                if (ixStd < 0) continue;

                for (int f = 0; f < fields.Length; f++)
                {
                    // Only ticks the moved row holds can conflict.
                    if (!tblStd.GetFieldBool(fields[f], ixStd)) continue;

                    // Looks for another row that the snapshot already places in the new trip and
                    // that holds the same tick in this option; the is var pattern keeps the found
                    // index for the tick read.
                    bool another = wires.Any(x => x.ixWireAmpacity != movedId && x.iAmpacity == newAmps &&
                        FindStandardRow(tblStd, option.Key, x.sxWireAmpacity()) is var xs && xs >= 0 &&
                        tblStd.GetFieldBool(fields[f], xs));
                    if (!another) continue;

                    // The existing holder keeps the standard and the moved row loses it: moving a
                    // feeder-standard 20 A row to 25 A, where another row is already feeder
                    // standard, clears the moved row's feeder tick.
                    tblStd.SetField(fields[f], ixStd, false);
                    cleared.Add(new JObject()
                    {
                        ["sizingOptionId"] = option.Key, ["sizingOptionName"] = option.Value,
                        ["standard"] = labels[f],
                        ["reason"] = "another row already holds this standard for the " + newAmps + " A breaker trip",
                    });
                }
            }

            // A transaction is opened only when a tick was cleared, so a conflict-free trip change
            // does not save the standard table here.
            if (cleared.Count > 0)
            {
                using (Transaction t = new Transaction(dmDoc, "Cleared conflicting standards"))
                {
                    t.Start();
                    tblStd.SaveDuringTransaction();
                    t.Commit();
                }
            }
            return cleared;
        }

        /// <summary>Re-points every panel, circuit, branch circuit device and standard row from the old wire ampacity key to the new one.</summary>
        private static void RepointKey(Document dmDoc, string oldKey, string newKey)
        {
            DMTable tblStd = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(dmDoc));

            // All re-pointing shares one transaction, so element fields and standard rows move to
            // the new key together.
            using (Transaction t = new Transaction(dmDoc, "Repointed wire ampacity references"))
            {
                t.Start();
                // Each panel's eight key fields get the old-to-new swap, and the panel is saved
                // whether or not a field held the old key; circuits below do the same with their
                // three fields.
                foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(dmDoc, false, false, false))
                {
                    DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                    foreach (string field in PanelKeyFields)
                        panelInfo.UpdateString(field, oldKey, newKey);
                    panelInfo.SaveDuringTransaction();
                }
                foreach (Element circEl in Circuit.FindAllCircuits(dmDoc))
                {
                    ElectricalSystem circuit = circEl as ElectricalSystem;
                    if (circuit == null) continue;
                    DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
                    foreach (string field in CircuitKeyFields)
                        circuitInfo.UpdateString(field, oldKey, newKey);
                    circuitInfo.SaveDuringTransaction();
                }
                // Branch circuit devices hold the ampacity key in their breaker size and wire size fields.
                foreach (FamilyInstance dev in BranchCircuitDevice.FindAllDevices(dmDoc))
                {
                    // Devices hold the key in two fields, so both get the swap before the device
                    // is saved.
                    DMElementInfo devInfo = ElementInfo.GetFamilyInstanceInfo(dev);
                    devInfo.UpdateString(InstanceFields.sxBreakerSize, oldKey, newKey);
                    devInfo.UpdateString(InstanceFields.sxWireSize, oldKey, newKey);
                    devInfo.SaveDuringTransaction();
                }
                // The standard table's key column is renamed last, inside the same transaction.
                tblStd.UpdateStringIndex("sxWireAmpacity", oldKey, newKey);
                tblStd.SaveDuringTransaction();
                t.Commit();
            }
        }

        /// <summary>Every panel, circuit and branch circuit device that references the wire ampacity key.</summary>
        private static List<string> CollectAmpacityUsers(Document dmDoc, string key)
        {
            List<string> users = new List<string>();
            // The key is wrapped in a one-item set because PanelsUsing and CircuitsUsing take a
            // set of keys.
            HashSet<string> keys = new HashSet<string>() { key };
            foreach (string panelName in CustomizationCommon.PanelsUsing(dmDoc, keys, PanelKeyFields))
            {
                string label = "panel " + panelName;
                if (!users.Contains(label)) users.Add(label);
            }
            foreach (string circuitName in CustomizationCommon.CircuitsUsing(dmDoc, keys, CircuitKeyFields))
            {
                string label = "circuit " + circuitName;
                if (!users.Contains(label)) users.Add(label);
            }
            // Devices are compared by exact string on both fields and labelled by element id, as
            // no name is read from them here.
            foreach (FamilyInstance dev in BranchCircuitDevice.FindAllDevices(dmDoc))
            {
                DMElementInfo devInfo = ElementInfo.GetFamilyInstanceInfo(dev);
                if (devInfo.GetString(InstanceFields.sxBreakerSize) == key || devInfo.GetString(InstanceFields.sxWireSize) == key)
                {
                    string label = "device " + dev.Id.ToString();
                    if (!users.Contains(label)) users.Add(label);
                }
            }
            return users;
        }

        /// <summary>Refuses a sizing option name already used by another option (case-insensitive).</summary>
        private static void RejectDuplicateOptionName(IDictionary<int, string> existing, string name, int ignoreId)
        {
            // ignoreId lets a rename skip the option being renamed; add and copy pass -1, so every
            // existing name counts.
            foreach (KeyValuePair<int, string> p in existing)
            {
                if (p.Key == ignoreId) continue;
                if (string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    throw CustomizationCommon.Refuse("DuplicateSizingOptionName",
                        "A wire sizing option named '" + name + "' already exists (sizingOptionId " + p.Key + ").");
                }
            }
        }

        /// <summary>Panel fields that can hold a wire ampacity key.</summary>
        private static readonly string[] PanelKeyFields = new[]
        {
            "sxWireAmpacityMainBreakerTrip", "sxWireAmpacityMainBreakerFrame", "sxWireAmpacityOCP",
            "sxWireAmpacityFrame", "sxWireAmpacityConductor", "sxWireAmpacityOCP2",
            "sxWireAmpacityFrame2", "sxWireAmpacityConductor2",
        };

        /// <summary>Circuit fields that can hold a wire ampacity key.</summary>
        private static readonly string[] CircuitKeyFields = new[]
        {
            "sxWireAmpacityBreaker", "sxWireAmpacityConductor", "sxWireAmpacityBreakerFrame",
        };

        /// <summary>
        /// Holds the three ticks of one standard row; as a struct, its default value, used when a
        /// lookup fails, has all three false.
        /// </summary>
        private struct StandardRow
        {
            public bool Branch;
            public bool Equipment;
            public bool Feeder;
        }

        /// <summary>Accepts only the 60, 75 and 90 C insulation temperature ratings.</summary>
        private static void RejectBadTempRating(int t)
        {
            // Any value other than exactly 60, 75 or 90 is refused, including an explicit 0.
            if (t != 60 && t != 75 && t != 90)
            {
                throw CustomizationCommon.BadArg("tempRatingC must be 60, 75 or 90 (got " + t + ") — those are the NEC insulation temperature " +
                    "columns wire sizing reads.");
            }
        }

        /// <summary>The name must be a wire size defined in the project; allowNone also accepts "None" for the ground fields.</summary>
        private static void RequireWireSize(Document dmDoc, string name, string argName, bool allowNone)
        {
            // "None" is accepted only in exact case and only where allowNone is set, and this
            // happens before the blank check.
            if (allowNone && string.Equals(name, GroundNone, StringComparison.Ordinal)) return;

            if (string.IsNullOrWhiteSpace(name))
            {
                throw CustomizationCommon.BadArg(argName + " cannot be blank.");
            }

            // Wire size names are loaded on each call and compared exact-case, so a name that
            // differs only in case is refused.
            List<string> known = WireSize.GetList(dmDoc).Select(x => x.sName).ToList();
            if (known.Any(n => string.Equals(n, name, StringComparison.Ordinal))) return;

            // The refusal carries the argument name and the rejected value as extra data alongside
            // the message.
            throw CustomizationCommon.Refuse("WireSizeNotFound",
                argName + " '" + name + "' is not a wire size in this project" +
                (allowNone ? " (and is not \"None\")" : "") + ". Wire ampacities reference wire sizes by name — " +
                "see list_wire_sizes" + (allowNone ? ", or pass \"None\" for no ground wire." : "."),
                new JObject() { ["argument"] = argName, ["value"] = name });
        }
    }
}
