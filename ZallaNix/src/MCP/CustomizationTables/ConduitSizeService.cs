/*
 * Keeps a conduit size table and its list of groups in the document's extensible storage, and lets
 * callers list and edit them. The table is a set of columns, each a dictionary keyed by an integer
 * row id, plus a reverse index from size name to id. List and every edit end in Describe, which
 * builds the JSON view grouped by group name. Edit wraps each action in a transaction group: the
 * action checks its inputs, changes the storage entities in memory, then writes them in one inner
 * transaction. Renames are carried into the wire ampacity table and into panel and circuit fields,
 * and deletes check those same references first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// Lists and edits the conduit size table and its groups.
    ///
    /// Each conduit size row holds sName, sxConduitSize, sxConduitSizeGroup,
    /// dArea, dRevitTradeSize and bStandard. Conduit size groups are also named
    /// by wire ampacities, and conduit size names by panels and circuits, so
    /// renaming or deleting keeps those references coherent.
    /// </summary>
    internal static class ConduitSizeService
    {
        /// <summary>
        /// Lists the conduit size groups and their sizes. Args: { group? }
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken List(UIApplication uiapp, Newtonsoft.Json.Linq.JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            // The filter is optional; a missing, empty or whitespace value lists every group.
            string groupFilter = args.Value<string>("group");
            return Describe(doc, groupFilter);
        }

        /// <summary>
        /// Used both by List and after every edit, so the edit response always shows the table as
        /// it stands after the change.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken Describe(Document doc, string groupFilter)
        {
            List<string> groupNames = CustomizationCommon.GroupNames(doc,
                ElectricalSchemas.GetConduitSizeGroupSchema());

            // All sizes are loaded once and then split by group in memory, rather than queried
            // once per group.
            List<ConduitSize> sizes = ConduitSize.GetList(doc);

            if (!string.IsNullOrWhiteSpace(groupFilter))
            {
                string wanted = groupFilter.Trim();
                // The match is case-insensitive. An unknown name is refused, and the refusal
                // carries the full group list so the caller can correct the name.
                if (!groupNames.Any(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)))
                {
                    throw CustomizationCommon.Refuse(
                        "GroupNotFound",
                        "No conduit size group named '" + wanted + "'. Groups: " + string.Join(", ", groupNames.ToArray()) + ".",
                        new Newtonsoft.Json.Linq.JObject
                        {
                            ["groups"] = new Newtonsoft.Json.Linq.JArray(groupNames.ToArray())
                        });
                }
                // The kept entry is the stored spelling, not the caller's, so the "name" in the
                // output and the size match below use the stored text.
                groupNames = groupNames.Where(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            Newtonsoft.Json.Linq.JArray groups = new Newtonsoft.Json.Linq.JArray();
            foreach (string group in groupNames)
            {
                // Sizes are matched to groups by exact ordinal equality and sorted by ascending
                // area. A group with no sizes is still listed, with a count of 0 and an empty
                // array.
                List<ConduitSize> inGroup = sizes.Where(s => s.SxConduitSizeGroup == group).OrderBy(s => s.Area).ToList();

                Newtonsoft.Json.Linq.JArray rows = new Newtonsoft.Json.Linq.JArray();
                foreach (ConduitSize cs in inGroup) rows.Add(RowJson(cs));

                groups.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["name"] = group,
                    ["conduitSizeCount"] = inGroup.Count,
                    ["conduitSizes"] = rows
                });
            }

            // groupCount counts the groups after filtering, so a filtered call reports 1.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["documentTitle"] = doc.Title,
                ["groupCount"] = groups.Count,
                ["groups"] = groups
            };
        }

        /// <summary>
        /// Values are taken from the ConduitSize object as they are. The key names state the units,
        /// and no conversion is done here.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject RowJson(ConduitSize cs)
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["conduitSizeId"] = cs.IxConduitSize,
                ["name"] = cs.Name,
                ["group"] = cs.SxConduitSizeGroup,
                ["areaSquareInches"] = cs.Area,
                ["isStandard"] = cs.IsStandard,
                ["revitTradeSizeFeet"] = cs.RevitTradeSize
            };
        }

        // ------------------------------- editing -------------------------------

        /// <summary>
        /// Edits the conduit sizes. Args: { action } plus the fields each action
        /// needs.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken Edit(UIApplication uiapp, Newtonsoft.Json.Linq.JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            string action = CustomizationCommon.RequiredName(args, "action");

            // Each action commits its own Transaction. The group around it lets Assimilate merge
            // those commits into one undo step, and lets a failure roll all of them back.
            using (TransactionGroup group = new TransactionGroup(doc, "Edit conduit sizes"))
            {
                group.Start();
                try
                {
                    Newtonsoft.Json.Linq.JObject outcome;
                    // Actions are matched case-sensitively, so "AddGroup" falls through to the
                    // unknown-action error.
                    switch (action)
                    {
                        case "addGroup":    outcome = AddGroup(doc, args); break;
                        case "renameGroup": outcome = RenameGroup(doc, args); break;
                        case "deleteGroup": outcome = DeleteGroup(doc, args); break;
                        case "addSize":     outcome = AddSize(doc, args); break;
                        case "editSize":    outcome = EditSize(doc, args); break;
                        case "deleteSize":  outcome = DeleteSize(doc, args); break;
                        default:
                            throw CustomizationCommon.BadArg(
                                "Unknown action '" + action + "'. Valid: addGroup, renameGroup, deleteGroup, addSize, editSize, deleteSize.", null);
                    }

                    // Assimilate runs before Describe, so the description reads the committed
                    // state.
                    group.Assimilate();

                    // The action's reported group sets the scope of the response. After
                    // renameGroup it is the new name, so only the renamed group is described.
                    string group2 = outcome.Value<string>("group");
                    // deleteGroup names a group that no longer exists.
                    if (string.Equals(outcome.Value<string>("action"),
                            "deleteGroup", StringComparison.Ordinal))
                        group2 = null;
                    // With a null group, Describe lists every group. That is the case after
                    // deleteGroup, or after an editSize on a row that had no group.
                    Newtonsoft.Json.Linq.JObject response = (Newtonsoft.Json.Linq.JObject)Describe(doc, group2);
                    if (group2 != null) response["scopedToGroup"] = group2;
                    response["applied"] = outcome;
                    return response;
                }
                catch
                {
                    // An error from RollBack itself is swallowed so that the action's own
                    // exception is the one rethrown.
                    try { group.RollBack(); } catch { }
                    throw;
                }
            }
        }

        // ----------------------------- addGroup / renameGroup / deleteGroup -----------------------------

        /// <summary>
        /// Add an empty conduit size group.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject AddGroup(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");

            Schema groupSchema = ElectricalSchemas.GetConduitSizeGroupSchema();
            // The duplicate check runs before anything is changed, so a refusal leaves the
            // document untouched.
            if (CustomizationCommon.GroupExists(doc, groupSchema, name))
            {
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    "A conduit size group named '" + name + "' already exists.", null);
            }

            Entity groups;
            // The new group lives only in the returned entity until SetEntity below stores it. The
            // returned id is reported as groupIndex.
            int id = CustomizationCommon.AddGroup(doc, groupSchema,
                "sxConduitSizeGroup", name, out groups);

            using (Transaction tx = new Transaction(doc, "Created conduit size group \"" + name + "\""))
            {
                tx.Start();
                // Writing storage changes the document, so it must happen inside a started
                // transaction.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(groups);
                tx.Commit();
            }

            return new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "addGroup",
                ["group"] = name,
                ["groupIndex"] = id
            };
        }

        /// <summary>
        /// Rename a conduit size group and carry the new name through every
        /// conduit size and wire ampacity that keeps it.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject RenameGroup(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");
            string newName = CustomizationCommon.RequiredName(args, "newName");

            Schema groupSchema = ElectricalSchemas.GetConduitSizeGroupSchema();
            // CanonicalGroupName gives back the stored spelling or null, and null becomes
            // GroupNotFound. From here on, name holds the stored spelling, so the string updates
            // below match the values actually stored.
            name = CustomizationCommon.CanonicalGroupName(doc, groupSchema, name)
                ?? throw CustomizationCommon.Refuse("GroupNotFound",
                    "No conduit size group named '" + name + "'.", null);

            // When the new name differs from the current one only in letter case, for example
            // "emt" to "EMT", the duplicate check is skipped so the group is not refused as a
            // duplicate of itself.
            if (!string.Equals(name, newName, StringComparison.OrdinalIgnoreCase) &&
                CustomizationCommon.GroupExists(doc, groupSchema, newName))
            {
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    "A conduit size group named '" + newName + "' already exists.", null);
            }

            Entity groups;
            // This only changes the in-memory groups entity; it is saved together with the other
            // tables below.
            CustomizationCommon.RenameGroup(doc, groupSchema,
                "sxConduitSizeGroup", name, newName, out groups);

            DMTable conduitSizes = new DMTable(ElectricalSchemas.GetConduitSizeSchema(),
                ElementInfo.GetDocumentDataStorage(doc));
            // Every conduit size row whose group column holds the old name is pointed at the new
            // name.
            conduitSizes.UpdateStringIndex("sxConduitSizeGroup", name, newName);

            DMTable ampacities = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(),
                ElementInfo.GetDocumentDataStorage(doc));
            // Wire ampacity rows also name conduit size groups, so they are updated the same way
            // to keep them coherent.
            ampacities.UpdateStringIndex("sxConduitSizeGroup", name, newName);

            // The group list and both tables are saved in one transaction, so they commit
            // together.
            using (Transaction tx = new Transaction(doc, "Renamed \"" + newName + "\" conduit size group"))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(groups);
                conduitSizes.SaveDuringTransaction();
                ampacities.SaveDuringTransaction();
                tx.Commit();
            }

            return new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "renameGroup",
                ["group"] = newName,
                ["previousName"] = name
            };
        }

        /// <summary>
        /// Delete a conduit size group and every conduit size in it. Refuses when
        /// a conduit size in the group is used by a panel or circuit, or when an
        /// ampacity uses the group.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject DeleteGroup(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");

            Schema groupSchema = ElectricalSchemas.GetConduitSizeGroupSchema();
            name = CustomizationCommon.CanonicalGroupName(doc, groupSchema, name)
                ?? throw CustomizationCommon.Refuse("GroupNotFound",
                    "No conduit size group named '" + name + "'.", null);

            // Ampacity references are checked first. A group that any ampacity names cannot be
            // deleted, even if it has no sizes.
            List<string> ampacityUsers = AmpacitiesUsingGroup(doc, name);
            CustomizationCommon.RefuseIfUsed("Conduit size group", name, ampacityUsers,
                "ConduitSizeGroupInUse");

            List<ConduitSize> sizes = ConduitSize.GetList(doc);
            // These are the names of the group's sizes. Names are the keys that panels and
            // circuits store, so usage is checked by name rather than by id.
            HashSet<string> removed = new HashSet<string>(
                sizes.Where(s => s.SxConduitSizeGroup == name).Select(s => s.Name));
            List<string> sizeUsers = CollectConduitSizeUsers(doc, removed);
            CustomizationCommon.RefuseIfUsed("A conduit size in group", name, sizeUsers,
                "ConduitSizeInUse");

            Schema sizeSchema = ElectricalSchemas.GetConduitSizeSchema();
            // The entity is read fresh here, and rows are removed by the ids of the same group's
            // sizes from the list read above.
            Entity sizes2 = CustomizationCommon.GetEntity(doc, sizeSchema);
            RemoveSizeRows(sizes2, sizeSchema, sizes.Where(s => s.SxConduitSizeGroup == name).Select(s => s.IxConduitSize).ToList());

            Entity groups;
            CustomizationCommon.RemoveGroup(doc, groupSchema,
                "sxConduitSizeGroup", name, out groups);

            // The size rows and the group are deleted in one transaction, so a group is never left
            // out of step with its rows.
            using (Transaction tx = new Transaction(doc, "Deleted \"" + name + "\" conduit size group"))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(sizes2);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(groups);
                tx.Commit();
            }

            // The count is the number of distinct names removed.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "deleteGroup",
                ["group"] = name,
                ["deletedConduitSizeCount"] = removed.Count
            };
        }

        // ------------------------------ addSize / editSize / deleteSize ------------------------------

        /// <summary>
        /// Add a conduit size to an existing group.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject AddSize(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            string group = CustomizationCommon.RequiredName(args, "group");
            // The group must already exist, and its stored spelling is what the new row records.
            group = CustomizationCommon.CanonicalGroupName(doc,
                    ElectricalSchemas.GetConduitSizeGroupSchema(), group)
                ?? throw CustomizationCommon.Refuse("GroupNotFound",
                    "No conduit size group named '" + group + "'. Create it first with action 'addGroup'.", null);

            string name = CustomizationCommon.RequiredName(args, "name");
            // Area is required and must be greater than zero; see ReadRequiredPositive.
            double area = ReadRequiredPositive(args, "areaSquareInches");
            // A new size counts as standard unless the caller says otherwise.
            bool isStandard = args.Value<bool?>("isStandard") ?? true;
            double? suppliedTradeSize = args.Value<double?>("revitTradeSizeFeet");

            Schema schema = ElectricalSchemas.GetConduitSizeSchema();
            Entity sizes = CustomizationCommon.GetEntity(doc, schema);

            // Each column is a dictionary keyed by row id. sxConduitSize is the reverse index from
            // name to id and is used for the uniqueness check.
            IDictionary<int, string> nameById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sName"));
            IDictionary<string, int> idByName = sizes.Get<IDictionary<string, int>>(
                schema.GetField("sxConduitSize"));
            IDictionary<int, string> groupById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sxConduitSizeGroup"));
            // Area is read and written in square inches, and the trade size with
            // UnitTypeId.Custom. Reads and writes use the same unit so the stored values
            // round-trip.
            IDictionary<int, double> areaById = sizes.Get<IDictionary<int, double>>(
                schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> tradeById = sizes.Get<IDictionary<int, double>>(
                schema.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            IDictionary<int, bool> standardById = sizes.Get<IDictionary<int, bool>>(
                schema.GetField("bStandard"));

            // Uniqueness is checked across the whole table, not within the group, because panels
            // and circuits store only the name.
            if (idByName.ContainsKey(name))
            {
                throw CustomizationCommon.Refuse("DuplicateConduitSizeName",
                    "A conduit size named '" + name + "' already exists. Conduit size names are the key panels and " +
                    "circuits store, so they must be unique across every group, not just within one.", null);
            }

            // The new id is one more than the largest existing id, or 1 for an empty table. For
            // example, ids {1, 2, 5} give 6, so gaps left by deletes are not reused.
            int newId = 1;
            foreach (KeyValuePair<int, string> pair in nameById) if (pair.Key >= newId) newId = pair.Key + 1;
            // EstimateTradeSize is called only when no trade size was supplied. The response flags
            // that case as estimated.
            double tradeSize = suppliedTradeSize ?? ConduitSize.EstimateTradeSize(name, area);

            // The row is added to all six columns under the same id, so every column stays aligned
            // by id.
            nameById.Add(newId, name);
            idByName.Add(name, newId);
            groupById.Add(newId, group);
            areaById.Add(newId, area);
            tradeById.Add(newId, tradeSize);
            standardById.Add(newId, isStandard);

            // The changed dictionaries are written back into the entity with Set. The entity
            // reaches the document only through SetEntity inside the transaction.
            sizes.Set<IDictionary<int, string>>(schema.GetField("sName"), nameById);
            sizes.Set<IDictionary<string, int>>(schema.GetField("sxConduitSize"), idByName);
            sizes.Set<IDictionary<int, string>>(schema.GetField("sxConduitSizeGroup"), groupById);
            sizes.Set<IDictionary<int, double>>(schema.GetField("dArea"), areaById, UnitTypeId.SquareInches);
            sizes.Set<IDictionary<int, double>>(schema.GetField("dRevitTradeSize"), tradeById, UnitTypeId.Custom);
            sizes.Set<IDictionary<int, bool>>(schema.GetField("bStandard"), standardById);

            using (Transaction tx = new Transaction(doc, "Created new conduit size"))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(sizes);
                tx.Commit();
            }

            return new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "addSize",
                ["conduitSizeId"] = newId,
                ["name"] = name,
                ["group"] = group,
                ["revitTradeSizeFeet"] = tradeSize,
                ["revitTradeSizeFeetEstimated"] = (suppliedTradeSize == null)
            };
        }

        /// <summary>
        /// Edit a conduit size. Renaming it carries the new name through every
        /// panel and circuit that references it.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject EditSize(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            // Rows are addressed by id because the name itself may be changing.
            int id = CustomizationCommon.RequiredInt(args, "conduitSizeId");

            Schema schema = ElectricalSchemas.GetConduitSizeSchema();
            Entity sizes = CustomizationCommon.GetEntity(doc, schema);

            IDictionary<int, string> nameById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sName"));
            IDictionary<string, int> idByName = sizes.Get<IDictionary<string, int>>(
                schema.GetField("sxConduitSize"));
            IDictionary<int, string> groupById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sxConduitSizeGroup"));
            IDictionary<int, double> areaById = sizes.Get<IDictionary<int, double>>(
                schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> tradeById = sizes.Get<IDictionary<int, double>>(
                schema.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            IDictionary<int, bool> standardById = sizes.Get<IDictionary<int, bool>>(
                schema.GetField("bStandard"));

            string currentName;
            // The sName column decides whether the row exists.
            if (!nameById.TryGetValue(id, out currentName))
            {
                throw CustomizationCommon.Refuse("ConduitSizeNotFound",
                    "No conduit size with conduitSizeId " + id + ". Call list_conduit_sizes for current ids.", null);
            }

            string newName = args.Value<string>("name");
            string currentGroup;
            // If the row has no group entry, currentGroup stays null, and the response then
            // describes every group.
            groupById.TryGetValue(id, out currentGroup);

            string newGroup = args.Value<string>("group");
            double? area = args.Value<double?>("areaSquareInches");
            double? tradeSize = args.Value<double?>("revitTradeSizeFeet");
            bool? standard = args.Value<bool?>("isStandard");

            // A call that changes nothing is refused rather than committing an empty transaction.
            if (newName == null && newGroup == null && area == null && tradeSize == null && standard == null)
            {
                throw CustomizationCommon.BadArg(
                    "editSize needs at least one of: name, group, areaSquareInches, revitTradeSizeFeet, isStandard.", null);
            }

            // The response starts with the current group and is overwritten on a move, so Edit
            // describes the group the row ends up in.
            Newtonsoft.Json.Linq.JObject response = new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "editSize",
                ["conduitSizeId"] = id,
                ["group"] = currentGroup
            };

            if (newGroup != null)
            {
                // The target group must exist, and its stored spelling is recorded.
                string canonicalGroup = CustomizationCommon.CanonicalGroupName(doc,
                        ElectricalSchemas.GetConduitSizeGroupSchema(), newGroup.Trim())
                    ?? throw CustomizationCommon.Refuse("GroupNotFound",
                        "No conduit size group named '" + newGroup.Trim() + "'.", null);
                // Each column update removes the old value before adding the new one, because Add
                // refuses an existing key.
                groupById.Remove(id);
                groupById.Add(id, canonicalGroup);
                sizes.Set<IDictionary<int, string>>(
                    schema.GetField("sxConduitSizeGroup"), groupById);
                response["group"] = canonicalGroup;
            }

            if (area != null)
            {
                // A bad area is refused before the transaction. An earlier in-memory change is
                // then never saved, because SetEntity is never reached.
                RejectNonPositive("areaSquareInches", area.Value);
                areaById.Remove(id);
                areaById.Add(id, area.Value);
                sizes.Set<IDictionary<int, double>>(schema.GetField("dArea"),
                    areaById, UnitTypeId.SquareInches);
                response["areaSquareInches"] = area.Value;
            }

            if (tradeSize != null)
            {
                RejectNonPositive("revitTradeSizeFeet", tradeSize.Value);
                tradeById.Remove(id);
                tradeById.Add(id, tradeSize.Value);
                sizes.Set<IDictionary<int, double>>(schema.GetField("dRevitTradeSize"),
                    tradeById, UnitTypeId.Custom);
                response["revitTradeSizeFeet"] = tradeSize.Value;
            }

            if (standard != null)
            {
                standardById.Remove(id);
                standardById.Add(id, standard.Value);
                sizes.Set<IDictionary<int, bool>>(
                    schema.GetField("bStandard"), standardById);
                response["isStandard"] = standard.Value;
            }

            // A rename happens only when the trimmed new name differs from the current one. The
            // comparison is ordinal, so a change of letter case counts as a rename, while the same
            // name with extra spaces does not.
            bool renamed = newName != null && newName.Trim() != currentName;
            string finalName = renamed ? newName.Trim() : currentName;

            if (renamed)
            {
                int taken;
                // If the name already maps to this same id, it is not treated as taken.
                if (idByName.TryGetValue(finalName, out taken) && taken != id)
                {
                    throw CustomizationCommon.Refuse("DuplicateConduitSizeName",
                        "A conduit size named '" + finalName + "' already exists.", null);
                }

                // Both the old index key and any existing key for the final name are removed
                // before adding, so the Add below cannot hit an existing key.
                idByName.Remove(currentName);
                idByName.Remove(finalName);
                nameById.Remove(id);
                idByName.Add(finalName, id);
                nameById.Add(id, finalName);

                sizes.Set<IDictionary<string, int>>(
                    schema.GetField("sxConduitSize"), idByName);
                sizes.Set<IDictionary<int, string>>(schema.GetField("sName"), nameById);

                response["name"] = finalName;
                response["previousName"] = currentName;
            }

            // The table write and every panel and circuit update share one transaction, so a
            // rename never commits with references left pointing at the old name.
            using (Transaction tx = new Transaction(doc, "Updated conduit size \"" + finalName + "\""))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(sizes);

                if (renamed)
                {
                    // On each panel, every conduit size field holding the old name is switched to
                    // the new one. A field holding another name is passed to UpdateString as well,
                    // with the old and new names.
                    foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
                    {
                        DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                        foreach (string field in PanelFields) info.UpdateString(field, currentName, finalName);
                        info.SaveDuringTransaction();
                    }
                    foreach (Element circuit in Circuit.FindAllCircuits(doc))
                    {
                        // Only elements that are ElectricalSystem instances carry circuit info;
                        // any other element is skipped.
                        ElectricalSystem system = circuit as ElectricalSystem;
                        if (system == null) continue;
                        DMElementInfo info = ElementInfo.GetCircuitInfo(system);
                        foreach (string field in CircuitFields) info.UpdateString(field, currentName, finalName);
                        info.SaveDuringTransaction();
                    }
                }

                tx.Commit();
            }

            return response;
        }

        /// <summary>
        /// Delete a conduit size. Used by a panel or circuit is refused.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject DeleteSize(Document doc, Newtonsoft.Json.Linq.JObject args)
        {
            int id = CustomizationCommon.RequiredInt(args, "conduitSizeId");

            Schema schema = ElectricalSchemas.GetConduitSizeSchema();
            Entity sizes = CustomizationCommon.GetEntity(doc, schema);

            IDictionary<int, string> nameById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sName"));
            IDictionary<int, string> groupById = sizes.Get<IDictionary<int, string>>(
                schema.GetField("sxConduitSizeGroup"));

            string name;
            if (!nameById.TryGetValue(id, out name))
            {
                throw CustomizationCommon.Refuse("ConduitSizeNotFound",
                    "No conduit size with conduitSizeId " + id + ". Call list_conduit_sizes for current ids.", null);
            }

            string group;
            // The group may be null if the row has no group entry. It is only reported back.
            groupById.TryGetValue(id, out group);

            // Usage is checked for this single name before any row is removed.
            List<string> users = CollectConduitSizeUsers(doc, new HashSet<string> { name });
            CustomizationCommon.RefuseIfUsed("Conduit size", name, users, "ConduitSizeInUse");

            // RemoveSizeRows changes only the in-memory entity, and the transaction below stores
            // it.
            RemoveSizeRows(sizes, schema, new List<int> { id });

            using (Transaction tx = new Transaction(doc, "Deleted conduit size \"" + name + "\""))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(sizes);
                tx.Commit();
            }

            return new Newtonsoft.Json.Linq.JObject
            {
                ["action"] = "deleteSize",
                ["conduitSizeId"] = id,
                ["name"] = name,
                ["group"] = group
            };
        }

        // ------------------------------ coherence helpers ------------------------------

        /// <summary>
        /// A description of every distinct wire ampacity that uses a group.
        /// </summary>
        private static List<string> AmpacitiesUsingGroup(Document doc, string group)
        {
            // The result lists distinct descriptions, in the order the group column enumerates
            // them.
            List<string> users = new List<string>();
            Schema schema = ElectricalSchemas.GetWireAmpacitySchema();
            Entity ampacities = CustomizationCommon.GetEntity(doc, schema);

            IDictionary<int, string> groupById = ampacities.Get<IDictionary<int, string>>(
                schema.GetField("sxConduitSizeGroup"));
            IDictionary<int, int> sizeById = ampacities.Get<IDictionary<int, int>>(
                schema.GetField("iAmpacity"));
            IDictionary<int, string> insulationById = ampacities.Get<IDictionary<int, string>>(
                schema.GetField("sDescription"));

            foreach (KeyValuePair<int, string> pair in groupById)
            {
                // This is an exact ordinal match; callers pass the stored spelling from
                // CanonicalGroupName.
                if (pair.Value != group) continue;

                int size;
                // Missing values fall back to 0 and, below, to an empty string, so a partial row
                // still produces a description.
                sizeById.TryGetValue(pair.Key, out size);
                string insulation;
                insulationById.TryGetValue(pair.Key, out insulation);

                string row = "wire ampacity " + WireAmpacity.sxWireAmpacity(size, insulation ?? "");
                // Several rows can give the same description, and only its first occurrence is
                // kept.
                if (!users.Contains(row)) users.Add(row);
            }
            return users;
        }

        /// <summary>
        /// The panels and circuits that name any of the given conduit sizes as
        /// either of their conduit size fields.
        /// </summary>
        private static List<string> CollectConduitSizeUsers(Document doc, HashSet<string> names)
        {
            List<string> users = new List<string>();
            // An empty set returns at once without scanning panels or circuits, for example when a
            // deleted group has no sizes.
            if (names.Count == 0) return users;

            // Results are prefixed with "panel " or "circuit " so a refusal message can tell the
            // two kinds apart.
            foreach (string panel in CustomizationCommon.PanelsUsing(doc, names, PanelFields))
            {
                string row = "panel " + panel;
                if (!users.Contains(row)) users.Add(row);
            }
            foreach (string circuit in CustomizationCommon.CircuitsUsing(doc, names, CircuitFields))
            {
                string row = "circuit " + circuit;
                if (!users.Contains(row)) users.Add(row);
            }
            return users;
        }

        /// <summary>
        /// Remove a set of conduit size rows from every column in one pass, and
        /// drop their 'sxConduitSize' index entries.
        /// </summary>
        private static void RemoveSizeRows(Entity tbl, Schema schema, List<int> ids)
        {
            // All six columns are read so that a removed id disappears from each of them and none
            // is left with orphan entries.
            IDictionary<int, string> nameById = tbl.Get<IDictionary<int, string>>(
                schema.GetField("sName"));
            IDictionary<string, int> idByName = tbl.Get<IDictionary<string, int>>(
                schema.GetField("sxConduitSize"));
            IDictionary<int, string> groupById = tbl.Get<IDictionary<int, string>>(
                schema.GetField("sxConduitSizeGroup"));
            IDictionary<int, double> areaById = tbl.Get<IDictionary<int, double>>(
                schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> tradeById = tbl.Get<IDictionary<int, double>>(
                schema.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            IDictionary<int, bool> standardById = tbl.Get<IDictionary<int, bool>>(
                schema.GetField("bStandard"));

            foreach (int id in ids)
            {
                string name;
                // The name is looked up before the sName entry is removed, because the reverse
                // index is keyed by name and cannot be cleared once the name is gone.
                if (nameById.TryGetValue(id, out name) && name != null) idByName.Remove(name);
                // An id that is not present is simply not found, so unknown ids are passed over
                // without error.
                nameById.Remove(id);
                groupById.Remove(id);
                areaById.Remove(id);
                tradeById.Remove(id);
                standardById.Remove(id);
            }

            // This only writes back into the entity. The caller must still store it with SetEntity
            // inside a transaction.
            tbl.Set<IDictionary<int, string>>(schema.GetField("sName"), nameById);
            tbl.Set<IDictionary<string, int>>(schema.GetField("sxConduitSize"), idByName);
            tbl.Set<IDictionary<int, string>>(schema.GetField("sxConduitSizeGroup"), groupById);
            tbl.Set<IDictionary<int, double>>(schema.GetField("dArea"),
                areaById, UnitTypeId.SquareInches);
            tbl.Set<IDictionary<int, double>>(schema.GetField("dRevitTradeSize"),
                tradeById, UnitTypeId.Custom);
            tbl.Set<IDictionary<int, bool>>(schema.GetField("bStandard"), standardById);
        }

        /// <summary>
        /// Used by AddSize, where area has no default. editSize reads the same field as optional
        /// instead.
        /// </summary>
        private static double ReadRequiredPositive(Newtonsoft.Json.Linq.JObject args, string argName)
        {
            double? value = args.Value<double?>(argName);
            if (value == null)
            {
                throw CustomizationCommon.BadArg(argName + " is required when adding a conduit size.", null);
            }
            RejectNonPositive(argName, value.Value);
            return value.Value;
        }

        /// <summary>
        /// Zero is refused along with negatives. For example, an area of 0 gives "must be greater
        /// than zero (got 0)".
        /// </summary>
        private static void RejectNonPositive(string argName, double v)
        {
            if (v <= 0)
            {
                throw CustomizationCommon.BadArg(argName + " must be greater than zero (got " + v + ").", null);
            }
        }

        /// <summary>Fields that hold the name of a conduit size, on a panel.</summary>
        private static readonly string[] PanelFields =
        {
            "sxConduitSize", "sxConduitSize2"
        };

        /// <summary>Fields that hold the name of a conduit size, on a circuit.</summary>
        private static readonly string[] CircuitFields =
        {
            "sxConduitSize"
        };
    }
}
