/*
 * Lists and edits the wire size table and its groups, both kept in extensible storage on the
 * document's data storage element. List resolves the document and hands off to Describe, which
 * builds a JSON view with sizes grouped and sorted by area. Edit runs one action inside a
 * transaction group. Each action validates its input, changes an in-memory Entity for the size
 * table or group table, and writes it back in its own transaction. Edit then merges those
 * transactions into one undo step and calls Describe for the result. Other tables store sizes by
 * name, so renames rewrite those stored names, and deletes are refused while CollectWireSizeUsers
 * finds any user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// Services behind the wire size customization tool: lists the wire size groups and the
    /// wire sizes within them, and edits both.
    ///
    /// Each wire size is stored as parallel per-id dictionaries (sName, sxWireSize,
    /// sxWireSizeGroup, dArea, dAreaConductor). Other tables and elements refer to a wire size
    /// by its name, so renames are cascaded and deletes are refused while the name is in use.
    /// </summary>
    internal static class WireSizeService
    {
        private const string ReservedName = "None";

        /// <summary>Wire ampacity columns that store a wire size name.</summary>
        private static readonly string[] AmpacityFields =
        { "sxWireSize", "sxWireSizeSvcGround", "sxWireSizeEquGround" };

        /// <summary>Panel fields that store a wire size name.</summary>
        private static readonly string[] PanelFields =
        { "sxWireSizeNeutral", "sxWireSizeGround", "sxWireSizeNeutral2", "sxWireSizeGround2" };

        /// <summary>Circuit fields that store a wire size name.</summary>
        private static readonly string[] CircuitFields =
        { "sxWireSizeNeutral", "sxWireSizeGround" };

        // ------ list -------------------------------------------------------------------------

        public static JToken List(UIApplication uiapp, JObject args)
        {
            // The document is resolved from the arguments. A missing "group" argument gives a null
            // filter, which Describe treats as a request to list everything.
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            string groupFilter = args.Value<string>("group");
            return Describe(doc, groupFilter);
        }

        /// <param name="groupFilter">Null or empty for everything, otherwise exactly one group.</param>
        private static JToken Describe(Document doc, string groupFilter)
        {
            // Group names come from the group schema's storage, and their order here is the order
            // of groups in the output.
            List<string> groupNames = CustomizationCommon.GroupNames(doc,
                ElectricalSchemas.GetWireSizeGroupSchema());
            List<WireSize> all = WireSize.GetList(doc);

            if (!string.IsNullOrWhiteSpace(groupFilter))
            {
                // The filter is trimmed and matched case-insensitively, so " copper " finds a
                // group stored as "Copper". The entry kept is the stored spelling, and sizes are
                // matched against that spelling below.
                string wanted = groupFilter.Trim();
                // An unknown filter is refused, and the refusal carries the full group list so the
                // caller can pick a valid name.
                if (!groupNames.Any(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)))
                    throw CustomizationCommon.Refuse("GroupNotFound",
                        "No wire size group named '" + wanted + "'. Groups: " + string.Join(", ", groupNames.ToArray()) + ".",
                        new JObject { ["groups"] = new JArray(groupNames.ToArray()) });
                groupNames = groupNames.Where(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            JArray groupArray = new JArray();
            foreach (string groupName in groupNames)
            {
                // Membership uses exact, case-sensitive equality on the size's group field. Rows
                // are ordered by ascending area in square inches, so a size with area 0.05 lists
                // before one with 0.1.
                List<WireSize> members = all.Where(s => s.sxWireSizeGroup == groupName)
                    .OrderBy(s => s.dArea).ToList();
                JArray rows = new JArray();
                foreach (WireSize ws in members) rows.Add(RowJson(ws));
                groupArray.Add(new JObject
                {
                    ["name"] = groupName,
                    ["wireSizeCount"] = members.Count,
                    ["wireSizes"] = rows
                });
            }

            // Sizes whose group field names a group that does not exist are reported separately,
            // since the Wire Sizes dialog would not show them under any group.
            var validGroups = new HashSet<string>(CustomizationCommon.GroupNames(doc, ElectricalSchemas.GetWireSizeGroupSchema()));
            // Orphan detection also matches exactly, so a size whose group field differs from a
            // group only by letter case counts as orphaned.
            var orphaned = all.Where(s => !validGroups.Contains(s.sxWireSizeGroup)).ToList();

            JObject result = new JObject
            {
                ["documentTitle"] = doc.Title,
                ["groupCount"] = groupArray.Count,
                ["groups"] = groupArray
            };
            // Orphans are reported only in an unfiltered listing. A filtered result never includes
            // them, even when they exist.
            if (orphaned.Count > 0 && string.IsNullOrWhiteSpace(groupFilter))
            {
                JArray orphanArray = new JArray();
                foreach (WireSize ws in orphaned) orphanArray.Add(RowJson(ws));
                result["orphanedWireSizes"] = orphanArray;
                result["warnings"] = new JArray(
                    $"{orphaned.Count} wire size(s) name a group that does not exist. They still resolve by name " +
                    "for anything already pointing at them, but the Wire Sizes dialog will not show them. " +
                    "Re-point them with action 'editSize' (group) or delete them.");
            }
            return result;
        }

        /// <summary>
        /// wireSizeId is the integer key shared by all five per-size dictionaries, and it is the
        /// value editSize and deleteSize take.
        /// </summary>
        private static JObject RowJson(WireSize ws)
        {
            return new JObject
            {
                ["wireSizeId"] = ws.ixWireSize,
                ["name"] = ws.sName,
                ["group"] = ws.sxWireSizeGroup,
                ["areaSquareInches"] = ws.dArea,
                ["conductorAreaCircularMils"] = ws.dAreaConductor
            };
        }

        // ------ edit -------------------------------------------------------------------------

        /// <summary>Single entry point for all wire size edits; the chosen action runs inside one
        /// transaction group, and the result describes the affected group afterwards.</summary>
        public static JToken Edit(UIApplication uiapp, JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            // The action name is required, and the switch below matches it exactly and
            // case-sensitively.
            string action = CustomizationCommon.RequiredName(args, "action");

            // Each action commits one or more transactions of its own. The group lets Assimilate
            // merge them into one undo entry and lets a failure roll all of them back.
            using (TransactionGroup tg = new TransactionGroup(doc, "Edit wire sizes"))
            {
                tg.Start();
                try
                {
                    JObject applied;
                    switch (action)
                    {
                        case "addGroup":    applied = AddGroup(doc, args); break;
                        case "renameGroup": applied = RenameGroup(doc, args); break;
                        case "deleteGroup": applied = DeleteGroup(doc, args); break;
                        case "addSize":     applied = AddSize(doc, args); break;
                        case "editSize":    applied = EditSize(doc, args); break;
                        case "deleteSize":  applied = DeleteSize(doc, args); break;
                        default:
                            throw CustomizationCommon.BadArg(
                                "Unknown action '" + action + "'. Valid: addGroup, renameGroup, deleteGroup, addSize, editSize, deleteSize.", null);
                    }
                    // Assimilate runs before Describe, so the listing reads the committed state.
                    tg.Assimilate();
                    // Every action result names the affected group, and that name scopes the
                    // listing. For editSize it is the size's group after any move, and it is null
                    // when the size had no group entry.
                    string scopedGroup = applied.Value<string>("group");
                    // After deleteGroup the group is gone, and Describe would throw GroupNotFound
                    // for it; the same holds for a size whose group does not exist. The result
                    // lists every group instead.
                    if (string.Equals(applied.Value<string>("action"), "deleteGroup",
                            StringComparison.Ordinal)
                        || (scopedGroup != null && !CustomizationCommon.GroupExists(doc,
                            ElectricalSchemas.GetWireSizeGroupSchema(), scopedGroup)))
                        scopedGroup = null;
                    // For example, addSize into group "Cu" returns only the "Cu" group with its
                    // new row, plus scopedToGroup and the action's own result under applied.
                    JObject result = (JObject)Describe(doc, scopedGroup);
                    if (scopedGroup != null) result["scopedToGroup"] = scopedGroup;
                    result["applied"] = applied;
                    return result;
                }
                catch
                {
                    // Refusals thrown by the actions land here too, so a refused edit leaves none
                    // of the group's committed transactions in the document.
                    try { tg.RollBack(); } catch { /* already rolled back */ }
                    throw;
                }
            }
        }

        private static JObject AddGroup(Document doc, JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            // The duplicate check runs first, so a taken name is refused before any entity is
            // built.
            if (CustomizationCommon.GroupExists(doc, groupSchema, name))
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    $"A wire size group named '{name}' already exists.", null);

            Entity entity;
            // The shared helper builds the updated group entity and returns the new group's index.
            // Nothing reaches the document until SetEntity runs inside the transaction below.
            int index = CustomizationCommon.AddGroup(doc, groupSchema, "sxWireSizeGroup", name, out entity);
            using (Transaction t = new Transaction(doc, $"Created wire size group \"{name}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(entity);
                t.Commit();
            }
            return new JObject { ["action"] = "addGroup", ["group"] = name, ["groupIndex"] = index };
        }

        private static JObject RenameGroup(Document doc, JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");
            string newName = CustomizationCommon.RequiredName(args, "newName");
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            // The given name is replaced by its stored spelling, so the cascade below matches the
            // exact string the sizes hold. A null result means no such group exists.
            name = CustomizationCommon.CanonicalGroupName(doc, groupSchema, name)
                ?? throw CustomizationCommon.Refuse("GroupNotFound", $"No wire size group named '{name}'.", null);
            // A rename that only changes the letter case of the same group skips the duplicate
            // check, which would otherwise find the group itself. For example, "cu" to "Cu" is
            // allowed.
            if (!string.Equals(name, newName, StringComparison.OrdinalIgnoreCase)
                && CustomizationCommon.GroupExists(doc, groupSchema, newName))
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    $"A wire size group named '{newName}' already exists.", null);

            Entity groupEntity;
            CustomizationCommon.RenameGroup(doc, groupSchema, "sxWireSizeGroup", name, newName, out groupEntity);

            // Cascade to every size row that names this group, so the sizes in the renamed group
            // don't become orphaned (see Describe).
            Schema sizeSchema = ElectricalSchemas.GetWireSizeSchema();
            DMTable sizeTbl = new DMTable(sizeSchema, ElementInfo.GetDocumentDataStorage(doc));
            // Every size row whose group field equals the old name is rewritten in memory. It is
            // saved in the same transaction as the group entity so the two cannot diverge.
            sizeTbl.UpdateStringIndex("sxWireSizeGroup", name, newName);

            using (Transaction t = new Transaction(doc, $"Renamed \"{newName}\" wire size group"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(groupEntity);
                // SaveDuringTransaction needs the open transaction, so it must stay between Start
                // and Commit.
                sizeTbl.SaveDuringTransaction();
                t.Commit();
            }
            // The result's group is the new name, so Edit scopes the listing to the renamed group.
            return new JObject { ["action"] = "renameGroup", ["group"] = newName, ["previousName"] = name };
        }

        private static JObject DeleteGroup(Document doc, JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            name = CustomizationCommon.CanonicalGroupName(doc, groupSchema, name)
                ?? throw CustomizationCommon.Refuse("GroupNotFound", $"No wire size group named '{name}'.", null);

            List<WireSize> all = WireSize.GetList(doc);
            // The names of every size in the group are checked in one pass. If any ampacity
            // column, panel or circuit stores one of them, the whole delete is refused and nothing
            // changes.
            HashSet<string> memberNames = new HashSet<string>(
                all.Where(s => s.sxWireSizeGroup == name).Select(s => s.sName));
            List<string> users = CollectWireSizeUsers(doc, memberNames);
            CustomizationCommon.RefuseIfUsed("Wire size group", name, users, "WireSizeGroupInUse");

            Schema sizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity tbl = CustomizationCommon.GetEntity(doc, sizeSchema);
            // Member rows are removed from the in-memory size table before the group itself is
            // removed. Both entities are then written in one transaction.
            RemoveSizeRows(tbl, sizeSchema,
                all.Where(s => s.sxWireSizeGroup == name).Select(s => s.ixWireSize).ToList());

            Entity groupEntity;
            CustomizationCommon.RemoveGroup(doc, groupSchema, "sxWireSizeGroup", name, out groupEntity);

            using (Transaction t = new Transaction(doc, $"Deleted \"{name}\" wire size group"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(tbl);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(groupEntity);
                t.Commit();
            }
            // deletedWireSizeCount counts distinct member names.
            return new JObject { ["action"] = "deleteGroup", ["group"] = name, ["deletedWireSizeCount"] = memberNames.Count };
        }

        private static JObject AddSize(Document doc, JObject args)
        {
            string groupName = CustomizationCommon.RequiredName(args, "group");
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            // The group is resolved to its stored spelling, so the new row's group field matches
            // exactly and the size is not listed as orphaned.
            groupName = CustomizationCommon.CanonicalGroupName(doc, groupSchema, groupName)
                ?? throw CustomizationCommon.Refuse("GroupNotFound",
                    $"No wire size group named '{groupName}'. Create it first with action 'addGroup'.", null);

            string name = CustomizationCommon.RequiredName(args, "name");
            // All validation happens before the table is read. A reserved name, or a missing or
            // non-positive area, is refused without touching storage.
            RejectReservedName(name);
            double area = ReadRequiredPositive(args, "areaSquareInches");
            double areaConductor = ReadRequiredPositive(args, "conductorAreaCircularMils");

            Schema sizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity tbl = CustomizationCommon.GetEntity(doc, sizeSchema);
            // The five dictionaries run in parallel. sName, sxWireSizeGroup, dArea and
            // dAreaConductor map id to value, while sxWireSize maps name back to id. Adds, renames
            // and removals must therefore touch them together. Areas are read in square inches,
            // and the conductor area uses a custom unit.
            IDictionary<int, string> names = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sName"));
            IDictionary<string, int> reverse = tbl.Get<IDictionary<string, int>>(sizeSchema.GetField("sxWireSize"));
            IDictionary<int, string> groups = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> areaConductors = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dAreaConductor"), UnitTypeId.Custom);

            // Uniqueness is checked through the name-to-id map, so it is an exact, case-sensitive
            // key lookup across every group.
            if (reverse.ContainsKey(name))
                throw CustomizationCommon.Refuse("DuplicateWireSizeName",
                    $"A wire size named '{name}' already exists. Wire size names are the key other tables store, so they must be unique across every group, not just within one.", null);
            int id = 1;
            // The new id is one more than the largest existing id, and 1 when the table is empty.
            // Ids {1, 2, 5} give 6, so a gap is not reused while a higher id remains.
            foreach (KeyValuePair<int, string> pair in names) if (pair.Key >= id) id = pair.Key + 1;

            names.Add(id, name);
            reverse.Add(name, id);
            groups.Add(id, groupName);
            areas.Add(id, area);
            areaConductors.Add(id, areaConductor);
            // All five fields are written back to the entity before it is saved, keeping the
            // parallel dictionaries in step.
            tbl.Set(sizeSchema.GetField("sName"), names);
            tbl.Set(sizeSchema.GetField("sxWireSize"), reverse);
            tbl.Set(sizeSchema.GetField("sxWireSizeGroup"), groups);
            tbl.Set(sizeSchema.GetField("dArea"), areas, UnitTypeId.SquareInches);
            tbl.Set(sizeSchema.GetField("dAreaConductor"), areaConductors, UnitTypeId.Custom);

            using (Transaction t = new Transaction(doc, "Created new wire size"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(tbl);
                t.Commit();
            }
            return new JObject { ["action"] = "addSize", ["wireSizeId"] = id, ["name"] = name, ["group"] = groupName };
        }

        private static JObject EditSize(Document doc, JObject args)
        {
            // The size is addressed by id, not by name, because the name itself is editable.
            int id = CustomizationCommon.RequiredInt(args, "wireSizeId");
            Schema sizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity tbl = CustomizationCommon.GetEntity(doc, sizeSchema);
            IDictionary<int, string> names = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sName"));
            IDictionary<string, int> reverse = tbl.Get<IDictionary<string, int>>(sizeSchema.GetField("sxWireSize"));
            IDictionary<int, string> groups = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> areaConductors = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dAreaConductor"), UnitTypeId.Custom);
            string oldName;
            // An unknown id is refused before any other argument is inspected.
            if (!names.TryGetValue(id, out oldName))
                throw CustomizationCommon.Refuse("WireSizeNotFound",
                    $"No wire size with wireSizeId {id}. Call list_wire_sizes for current ids.", null);

            JObject applied = new JObject { ["action"] = "editSize", ["wireSizeId"] = id };
            string currentGroup;
            // The current group may be missing. It then stays null, and Edit lists every group
            // instead of one.
            groups.TryGetValue(id, out currentGroup);
            applied["group"] = currentGroup;

            string name = args.Value<string>("name");
            string group = args.Value<string>("group");
            double? area = args.Value<double?>("areaSquareInches");
            double? areaConductor = args.Value<double?>("conductorAreaCircularMils");
            // At least one field must be present. Each present field is applied on its own, and
            // absent fields keep their stored values.
            if (name == null && group == null && area == null && areaConductor == null)
                throw CustomizationCommon.BadArg(
                    "editSize needs at least one of: name, group, areaSquareInches, conductorAreaCircularMils.", null);

            if (group != null)
            {
                // A moved size takes the stored spelling of the target group.
                string canonical = CustomizationCommon.CanonicalGroupName(doc,
                    ElectricalSchemas.GetWireSizeGroupSchema(), group.Trim())
                    ?? throw CustomizationCommon.Refuse("GroupNotFound",
                        $"No wire size group named '{group.Trim()}'.", null);
                // Remove followed by Add replaces the value, since Add alone throws for an
                // existing key.
                groups.Remove(id); groups.Add(id, canonical);
                tbl.Set(sizeSchema.GetField("sxWireSizeGroup"), groups);
                applied["group"] = canonical;
            }
            if (area != null)
            {
                // The area is validated only when given. For example, 0 is refused and 0.0133 is
                // stored.
                RejectNonPositive("areaSquareInches", area.Value);
                areas.Remove(id); areas.Add(id, area.Value);
                tbl.Set(sizeSchema.GetField("dArea"), areas, UnitTypeId.SquareInches);
                applied["areaSquareInches"] = area.Value;
            }
            if (areaConductor != null)
            {
                RejectNonPositive("conductorAreaCircularMils", areaConductor.Value);
                areaConductors.Remove(id); areaConductors.Add(id, areaConductor.Value);
                tbl.Set(sizeSchema.GetField("dAreaConductor"), areaConductors, UnitTypeId.Custom);
                applied["conductorAreaCircularMils"] = areaConductor.Value;
            }

            // The comparison is ordinal after trimming. " 12 AWG " against a stored "12 AWG" is
            // not a rename, while a change of letter case is.
            bool renamed = name != null && name.Trim() != oldName;
            string effectiveName = renamed ? name.Trim() : oldName;
            if (renamed)
            {
                RejectReservedName(effectiveName);
                int existingId;
                // A match on this same id is not treated as a duplicate.
                if (reverse.TryGetValue(effectiveName, out existingId) && existingId != id)
                    throw CustomizationCommon.Refuse("DuplicateWireSizeName",
                        $"A wire size named '{effectiveName}' already exists.", null);
                // Both keys are cleared before the new mapping is added, so Add cannot fail on a
                // leftover key. sName gets its new value by the same remove-then-add step.
                reverse.Remove(oldName); reverse.Remove(effectiveName);
                names.Remove(id); reverse.Add(effectiveName, id); names.Add(id, effectiveName);
                tbl.Set(sizeSchema.GetField("sxWireSize"), reverse);
                tbl.Set(sizeSchema.GetField("sName"), names);
                applied["name"] = effectiveName; applied["previousName"] = oldName;
            }

            // The size table and, for a rename, every stored reference are saved in this one
            // transaction, so references are never left pointing at a name that no longer exists.
            using (Transaction t = new Transaction(doc, $"Updated wire size \"{effectiveName}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(tbl);
                if (renamed)
                {
                    // Cascade the rename to the wire ampacity columns and to every panel and
                    // circuit record that stored the old name, in the same transaction.
                    DMTable ampacityTbl = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(),
                        ElementInfo.GetDocumentDataStorage(doc));
                    // Each ampacity column equal to the old name is rewritten, and the ampacity
                    // table is saved once after all three columns.
                    foreach (string f in AmpacityFields) ampacityTbl.UpdateStringIndex(f, oldName, effectiveName);
                    ampacityTbl.SaveDuringTransaction();
                    // Every panel found is saved, whether or not any of its fields held the old
                    // name.
                    foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
                    {
                        DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                        foreach (string f in PanelFields) info.UpdateString(f, oldName, effectiveName);
                        info.SaveDuringTransaction();
                    }
                    foreach (Element ce in Circuit.FindAllCircuits(doc))
                    {
                        // Elements that are not electrical systems are skipped.
                        ElectricalSystem circuit = ce as ElectricalSystem; if (circuit == null) continue;
                        DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
                        foreach (string f in CircuitFields) info.UpdateString(f, oldName, effectiveName);
                        info.SaveDuringTransaction();
                    }
                }
                t.Commit();
            }
            return applied;
        }

        private static JObject DeleteSize(Document doc, JObject args)
        {
            int id = CustomizationCommon.RequiredInt(args, "wireSizeId");
            Schema sizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity tbl = CustomizationCommon.GetEntity(doc, sizeSchema);
            IDictionary<int, string> names = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sName"));
            IDictionary<int, string> groups = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sxWireSizeGroup"));
            string name;
            if (!names.TryGetValue(id, out name))
                throw CustomizationCommon.Refuse("WireSizeNotFound",
                    $"No wire size with wireSizeId {id}. Call list_wire_sizes for current ids.", null);
            // The group is read only to report it and to scope the listing, and it may be null.
            string group; groups.TryGetValue(id, out group);

            // Deletion is refused while any ampacity row, panel or circuit still stores this name.
            List<string> users = CollectWireSizeUsers(doc, new HashSet<string> { name });
            CustomizationCommon.RefuseIfUsed("Wire size", name, users, "WireSizeInUse");

            // Removal happens on the in-memory entity. Only the SetEntity inside the transaction
            // writes it to the document.
            RemoveSizeRows(tbl, sizeSchema, new List<int> { id });

            using (Transaction t = new Transaction(doc, $"Deleted wire size \"{name}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(tbl);
                t.Commit();
            }
            return new JObject { ["action"] = "deleteSize", ["wireSizeId"] = id, ["name"] = name, ["group"] = group };
        }

        /// <summary>
        /// Everything that stores one of the given wire size names: the wire ampacity columns
        /// (sxWireSize, sxWireSizeSvcGround, sxWireSizeEquGround) plus every panel and circuit
        /// record. Shared by deleteGroup and deleteSize.
        /// </summary>
        private static List<string> CollectWireSizeUsers(Document doc, HashSet<string> names)
        {
            var users = new List<string>();
            // An empty set returns no users without reading any table. This happens when a deleted
            // group has no sizes.
            if (names.Count == 0) return users;

            Schema ampacitySchema = ElectricalSchemas.GetWireAmpacitySchema();
            Entity ampacityTbl = CustomizationCommon.GetEntity(doc, ampacitySchema);
            // Ampacity and description are looked up only to label the user. A missing entry
            // yields 0 or an empty description rather than an error.
            IDictionary<int, int> ampacity = ampacityTbl.Get<IDictionary<int, int>>(ampacitySchema.GetField("iAmpacity"));
            IDictionary<int, string> descriptions = ampacityTbl.Get<IDictionary<int, string>>(ampacitySchema.GetField("sDescription"));
            foreach (string f in AmpacityFields)
            {
                IDictionary<int, string> map = ampacityTbl.Get<IDictionary<int, string>>(ampacitySchema.GetField(f));
                foreach (KeyValuePair<int, string> pair in map)
                {
                    // Empty cells are skipped, and matching against the given names is exact.
                    if (string.IsNullOrEmpty(pair.Value) || !names.Contains(pair.Value)) continue;
                    int ampacityValue; ampacity.TryGetValue(pair.Key, out ampacityValue);
                    string description; descriptions.TryGetValue(pair.Key, out description);
                    string entry = "wire ampacity " + WireAmpacity.sxWireAmpacity(ampacityValue, description ?? "");
                    // One ampacity row can match in several columns, for example as both the size
                    // and the equipment ground. The Contains check lists it once.
                    if (!users.Contains(entry)) users.Add(entry);
                }
            }

            // Panel and circuit matches use the same field lists as the rename cascade. Each match
            // is prefixed so the refusal message says what kind of record holds the name.
            foreach (string entry in CustomizationCommon.PanelsUsing(doc, names, PanelFields))
            { string e = "panel " + entry; if (!users.Contains(e)) users.Add(e); }
            foreach (string entry in CustomizationCommon.CircuitsUsing(doc, names, CircuitFields))
            { string e = "circuit " + entry; if (!users.Contains(e)) users.Add(e); }
            return users;
        }

        /// <summary>Removes the given ids' rows from all five per-size dictionaries.</summary>
        private static void RemoveSizeRows(Entity tbl, Schema sizeSchema, List<int> ids)
        {
            // Ids that are not present are ignored, since Remove on a missing key does nothing.
            IDictionary<int, string> names = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sName"));
            IDictionary<string, int> reverse = tbl.Get<IDictionary<string, int>>(sizeSchema.GetField("sxWireSize"));
            IDictionary<int, string> groups = tbl.Get<IDictionary<int, string>>(sizeSchema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> areaConductors = tbl.Get<IDictionary<int, double>>(sizeSchema.GetField("dAreaConductor"), UnitTypeId.Custom);
            foreach (int idx in ids)
            {
                string name;
                // The reverse entry is removed by the row's name, so the name must be read before
                // its sName entry goes. A null name has no reverse entry to clear.
                if (names.TryGetValue(idx, out name) && name != null) reverse.Remove(name);
                names.Remove(idx);
                groups.Remove(idx);
                areas.Remove(idx);
                areaConductors.Remove(idx);
            }
            // Writing all five fields back keeps the dictionaries in step. The caller must still
            // save the entity inside a transaction.
            tbl.Set(sizeSchema.GetField("sName"), names);
            tbl.Set(sizeSchema.GetField("sxWireSize"), reverse);
            tbl.Set(sizeSchema.GetField("sxWireSizeGroup"), groups);
            tbl.Set(sizeSchema.GetField("dArea"), areas, UnitTypeId.SquareInches);
            tbl.Set(sizeSchema.GetField("dAreaConductor"), areaConductors, UnitTypeId.Custom);
        }

        // ------ input validation -------------------------------------------------------------

        /// <summary>"None" is reserved: the Wire Ampacities dialog uses it as the label for
        /// "no ground wire".</summary>
        private static void RejectReservedName(string name)
        {
            // The comparison is ordinal, so only the exact spelling None is refused and "none" is
            // accepted.
            if (string.Equals(name, ReservedName, StringComparison.Ordinal))
                throw CustomizationCommon.Refuse("ReservedWireSizeName",
                    "A wire size cannot be named \"None\" — that is the label the Wire Ampacities dialog uses for \"no ground wire\".", null);
        }

        private static double ReadRequiredPositive(JObject args, string argName)
        {
            // A missing or null argument reads as null and is refused. A present value must then
            // be greater than zero.
            double? value = args.Value<double?>(argName);
            if (value == null)
                throw CustomizationCommon.BadArg(
                    argName + " is required when adding a wire size (there is no sensible default — the dialog seeds 1.0 as a placeholder for the user to overwrite immediately).", null);
            RejectNonPositive(argName, value.Value);
            return value.Value;
        }

        /// <summary>Zero or negative has no meaning for a conductor area.</summary>
        private static void RejectNonPositive(string argName, double v)
        {
            // Zero is invalid along with negatives, so -1 and 0 are refused while 0.001 passes.
            if (v <= 0)
                throw CustomizationCommon.BadArg($"{argName} must be greater than zero (got {v}).", null);
        }
    }
}
