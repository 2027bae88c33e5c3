/*
 * Lists and edits the transformer OCP size customization kept in a Revit document's extensible
 * storage, as a table of voltage groups and a table of size rows. List and Edit each load a Tables
 * snapshot from the document. Edit sends the action to a helper that checks the arguments and
 * changes only the in-memory dictionaries, then Save writes them back inside a single transaction.
 * Before and after the write, Edit resolves every transformer panel's feeder OCP so it can report
 * the panels that moved. Describe builds each result from a fresh read, so it shows the stored
 * state.
 */
namespace ZallaNix.MCP.CustomizationTables
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.ExtensibleStorage;
    using ZallaNix.Utilities.Extensions;
    using ZallaNix.MCP.Tools;

    // The Transformer OCP Sizes data: one table of voltage groups and one of sizes
    // (kVA with single- and three-phase OCP), keyed on the voltage rather than on a panel.
    //
    // dbo.sxXfmrSizeGroup: sVoltage text, sxXfmrSizeGroup int.   dbo.sxXfmrSize:
    // dkVA double, iOcpOne/iOcpThree int, sxXfmrSize int, sxXfmrSizeGroup int. One
    // DataStorage holds all the data, so it is read, changed, and written back whole inside
    // a transaction.
    internal static class TransformerOcpSizeService
    {
        #region Field names

        /// <summary>
        /// The same field name appears in both schemas: in the group schema it maps a voltage name
        /// to its group id, and in the size schema it maps a row id to its voltage name.
        /// </summary>
        private const string GroupKeyField = "sxXfmrSizeGroup";
        private const string GroupNameField = "sVoltage";

        #endregion

        #region List

        // The voltages with their sizes, in natural text order. Naming a voltage that is not
        // there is TransformerVoltageNotFound rather than an empty list.
        public static JToken List(UIApplication uiapp, JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);

            // voltageVolts is optional here; when it is absent, scope stays null and every group
            // plus the orphaned rows are listed.
            int? volts = args.Value<int?>("voltageVolts");
            string scope = null;
            if (volts.HasValue)
            {
                // Matching is by exact text, so 480 addresses only a group named "480".
                scope = VoltageName(volts.Value);
                // The existence check reads its own Tables before Describe reads the tables again.
                Tables named = new Tables(doc);
                if (!named.Voltages.ContainsKey(scope))
                    throw NoSuchVoltage(named, volts.Value);
            }

            return Describe(new Tables(doc), doc, scope);
        }

        // Shared by list_transformer_ocp_sizes and every edit below, so the result carries
        // the state as it ends up.
        private static JObject Describe(Tables t, Document doc, string scope)
        {
            JArray warnings = new JArray();
            JArray voltages = new JArray();
            List<string> names = new List<string>(t.Voltages.Keys);
            // The comparer is disposable, so ToList sorts the names before the using block ends; a
            // lazy OrderBy would otherwise be enumerated after disposal.
            using (DMUtil.NaturalComparer cmp = new DMUtil.NaturalComparer())
                names = names.OrderBy(n => n, cmp).ToList();
            foreach (string v in names)
            {
                // With a scope, only the group whose name equals it is described, and voltageCount
                // becomes 0 or 1.
                if (scope != null && v != scope)
                    continue;
                // The rows come back ascending by kVA, with rows that have no kVA placed last.
                List<int> rows = t.RowsIn(v);
                JArray sizes = new JArray();
                foreach (int ix in rows)
                    sizes.Add(RowJson(t, ix));
                JObject group = new JObject
                {
                    { "voltageVolts", VoltsOrNull(v) },
                    { "sizeCount", rows.Count },
                    { "sizes", sizes }
                };
                // A name that is not a whole number of volts is reported with its text and
                // a warning.
                if (VoltsOrNull(v).Type == JTokenType.Null)
                {
                    group["name"] = v;
                    warnings.Add("Voltage group '" + v + "' is not a whole number of volts. " +
                        "The calculation matches a transformer's voltage as digits only, so no " +
                        "transformer can ever read this group; rename or delete it in the " +
                        "Transformer OCP Sizes dialog.");
                }
                voltages.Add(group);
            }

            JObject result = new JObject
            {
                { "documentTitle", doc.Title },
                { "voltageCount", voltages.Count },
                { "voltages", voltages }
            };

            // Rows that name a voltage with no group are listed separately.
            if (scope == null)
            {
                // Skipped when scoped, because an orphaned row belongs to no group that the scope
                // could name.
                JArray orphaned = new JArray();
                // Orphans are listed in ascending row id order, not by kVA.
                foreach (int ix in t.SizeVoltage.Keys.OrderBy(k => k))
                {
                    // A row counts as orphaned when the voltage name it carries is not a key in
                    // the group table.
                    if (t.Voltages.ContainsKey(t.SizeVoltage[ix]))
                        continue;
                    orphaned.Add(RowJson(t, ix));
                }
                if (orphaned.Count > 0)
                {
                    result["orphanedSizes"] = orphaned;
                    warnings.Add(orphaned.Count + " size row(s) name a voltage with no group. " +
                        "The calculation still reads them for transformers at that voltage, but " +
                        "the dialog does not show them.");
                }
            }

            // The warnings key is added only when at least one warning exists.
            if (warnings.Count > 0)
                result["warnings"] = warnings;
            return result;
        }

        private static JObject RowJson(Tables t, int ix)
        {
            // The id must be a key of SizeVoltage. Every caller takes it from SizeVoltage, RowsIn
            // or FindKva, which all draw from that map.
            string v = t.SizeVoltage[ix];
            double kva;
            // A missing value leaves the out variable at 0, so a row with no kVA reports kva 0 and
            // missing OCPs count as 0. Example: OcpOne 0 and OcpThree 125 report null single-phase
            // and 125 three-phase.
            t.SizeKva.TryGetValue(ix, out kva);
            int one;
            t.OcpOne.TryGetValue(ix, out one);
            int three;
            t.OcpThree.TryGetValue(ix, out three);
            return new JObject
            {
                { "transformerSizeId", ix },
                { "voltageVolts", VoltsOrNull(v) },
                { "kva", kva },
                // 0 reads as "no OCP listed" the same way a missing row does.
                { "ocpSinglePhaseAmps", one > 0 ? (JToken)one : JValue.CreateNull() },
                { "ocpThreePhaseAmps", three > 0 ? (JToken)three : JValue.CreateNull() }
            };
        }

        #endregion

        #region Edit

        public static JToken Edit(UIApplication uiapp, JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            // Six action names are accepted; any other name is refused before anything is written.
            string action = CustomizationCommon.RequiredName(args, "action");
            // The helpers change only this in-memory copy, so a refused or invalid argument throws
            // before any transaction starts and nothing is saved.
            Tables t = new Tables(doc);

            JObject applied;
            switch (action)
            {
                case "addVoltage": applied = AddVoltage(t, args); break;
                case "renameVoltage": applied = RenameVoltage(t, args); break;
                case "deleteVoltage": applied = DeleteVoltage(t, args); break;
                case "addSize": applied = AddSize(t, args); break;
                case "editSize": applied = EditSize(t, args); break;
                case "deleteSize": applied = DeleteSize(t, args); break;
                default:
                    throw CustomizationCommon.BadArg("Unknown action '" + action +
                        "'. Valid: addVoltage, renameVoltage, deleteVoltage, addSize, " +
                        "editSize, deleteSize.", null);
            }

            // Each transformer's OCP is resolved once before the write and once after the
            // commit, so the ones that move can be reported.
            Dictionary<ElementId, int> before = TransformerOcps(doc);
            // The transaction's name comes from the action recorded in the applied object.
            using (Transaction trans = new Transaction(doc, TransactionName(applied)))
            {
                trans.Start();
                try
                {
                    t.Save();
                    trans.Commit();
                }
                catch
                {
                    // Rollback runs only while the transaction is still started, for example when
                    // Save throws. throw then rethrows the original exception.
                    if (trans.GetStatus() == TransactionStatus.Started)
                        trans.RollBack();
                    throw;
                }
            }

            JToken volts;
            // Every helper records the voltage name it acted on under "voltage". It is read here
            // to scope the read-back, then removed so the response carries only the numeric
            // fields.
            applied.TryGetValue("voltage", out volts);
            string scopeVoltage = (string)volts;
            applied.Remove("voltage");
            // A deleted voltage is not re-read on its own; the whole table is described.
            JObject result;
            try
            {
                // Other actions are scoped to the voltage they ended on: the new name for a
                // rename, and the destination voltage for an editSize that moved a row.
                string scope = applied.Value<string>("action") == "deleteVoltage"
                    ? null : scopeVoltage;
                result = Describe(new Tables(doc), doc, scope);
                if (scope != null)
                    result["scopedToVoltageVolts"] = VoltsOrNull(scope);
            }
            catch (Exception readBack)
            {
                result = new JObject
                {
                    { "documentTitle", doc.Title },
                    { "warnings", new JArray("The change was saved, but re-reading " +
                        "the table failed (" + readBack.Message + "). Call " +
                        "list_transformer_ocp_sizes to see it.") }
                };
            }

            // applied is attached in both branches, so the caller always sees what was done.
            result["applied"] = applied;

            // Reported, not failed: the edit has already committed.
            try
            {
                // The after snapshot is taken only now, so it reflects the committed tables.
                result["affectedTransformers"] = AffectedTransformers(doc, before, TransformerOcps(doc));
            }
            catch (Exception possibleReadBack)
            {
                result["affectedTransformers"] = JValue.CreateNull();
                AddWarning(result, "The change was saved, but working out which transformers " +
                    "it moves failed (" + possibleReadBack.Message + ").");
            }
            return result;
        }

        // Appends to the result's warnings, whether its Describe() produced one or not.
        private static void AddWarning(JObject result, string warning)
        {
            // The as cast yields null both when there is no warnings key and when that key holds
            // something other than an array; either way a new array replaces it.
            JArray warnings = result["warnings"] as JArray;
            if (warnings != null)
                warnings.Add(warning);
            else
                result["warnings"] = new JArray(warning);
        }

        private static JObject AddVoltage(Tables t, JObject args)
        {
            // The volts must be a positive whole number, and the group name is their invariant
            // digits.
            int volts = RequiredVolts(args, "voltageVolts");
            string v = VoltageName(volts);
            if (t.Voltages.ContainsKey(v))
                throw CustomizationCommon.Refuse("DuplicateTransformerVoltage",
                    "A " + v + " V transformer voltage already exists.", null);
            t.AddVoltage(v);

            // Counts only the rows this call created, not the common sizes it skipped.
            int added = 0;
            // Seeding with the common sizes is on unless populateCommonSizes is explicitly false.
            if (args.Value<bool?>("populateCommonSizes") ?? true)
            {
                foreach (double kva in ZallaNix.UIForm.XfmrSize.XfmrSizeList.CommonKva)
                {
                    // The voltage is new, so any row found here is an orphan already filed under
                    // this name. Its kVA is skipped so the name never ends up with the same kVA
                    // twice.
                    if (t.FindKva(v, kva) >= 0)
                        continue;
                    int one, three;
                    // Each seeded row takes the single- and three-phase OCP that GetOcpFromKva
                    // returns for this voltage and kVA.
                    ZallaNix.UIForm.XfmrSize.XfmrSizeList.GetOcpFromKva(volts, kva, out one, out three);
                    t.AddSize(v, kva, one, three);
                    added++;
                }
            }
            return new JObject
            {
                { "action", "addVoltage" },
                { "voltage", v },
                { "voltageVolts", volts },
                { "addedSizeCount", added }
            };
        }

        private static JObject RenameVoltage(Tables t, JObject args)
        {
            // The old voltage must exist as a group, and the new one must differ from it and not
            // already be a group.
            string oldV = ExistingVoltage(t, args, "voltageVolts");
            int volts = RequiredVolts(args, "newVoltageVolts");
            string newV = VoltageName(volts);
            if (newV == oldV)
                throw CustomizationCommon.BadArg(
                    "newVoltageVolts is already " + newV + "; nothing to rename.", null);
            if (t.Voltages.ContainsKey(newV))
                throw CustomizationCommon.Refuse("DuplicateTransformerVoltage",
                    "A " + newV + " V transformer voltage already exists.", null);

            // Rows already filed under the new voltage with no group must not share a kVA
            // with the rows being moved there.
            List<int> rows = t.RowsIn(oldV);
            // Because newV is not a group, every row FindKva finds under it is an orphan. Example:
            // renaming 208 to 240 when an orphan 240 V 75 kVA row exists and 208 V has 75 kVA is
            // refused, and that orphan is listed.
            JArray clash = new JArray();
            foreach (int ix in rows)
            {
                double kva;
                // A row with no kVA cannot collide on kVA, so it moves without being checked.
                if (!t.SizeKva.TryGetValue(ix, out kva))
                    continue;
                int other = t.FindKva(newV, kva);
                if (other >= 0)
                    clash.Add(RowJson(t, other));
            }
            // The refusal comes before RenameVoltage, so a clash leaves the tables unchanged.
            if (clash.Count > 0)
                throw CustomizationCommon.Refuse("DuplicateTransformerSize",
                    clash.Count + " size row(s) already filed under " + newV + " V with no " +
                    "voltage group (see orphanedSizes in list_transformer_ocp_sizes) have a kVA the " +
                    oldV + " V voltage also has, so the rename would put that kVA in " + newV + " V " +
                    "twice. Delete those rows (deleteSize) or give them another kVA (editSize) first.",
                    new JObject { { "conflictingSizes", clash } });

            t.RenameVoltage(oldV, newV);
            // movedSizeCount counts every moved row, including rows that have no kVA.
            return new JObject
            {
                { "action", "renameVoltage" },
                { "voltage", newV },
                { "voltageVolts", volts },
                { "previousVoltageVolts", VoltsOrNull(oldV) },
                { "movedSizeCount", rows.Count }
            };
        }

        private static JObject DeleteVoltage(Tables t, JObject args)
        {
            string v = ExistingVoltage(t, args, "voltageVolts");
            // The rows are collected before removal, and the groupless rows under other names are
            // left alone.
            List<int> rows = t.RowsIn(v);
            foreach (int ix in rows)
                t.RemoveSize(ix);
            // The group entry is removed after its rows, so no row of this voltage is left behind
            // as an orphan.
            t.RemoveVoltage(v);
            return new JObject
            {
                { "action", "deleteVoltage" },
                { "voltage", v },
                { "voltageVolts", VoltsOrNull(v) },
                { "deletedSizeCount", rows.Count }
            };
        }

        private static JObject AddSize(Tables t, JObject args)
        {
            string v = ExistingVoltage(t, args, "voltageVolts");
            double kva = RequiredKva(args);
            // kVA must be unique within the voltage, within FindKva's tolerance.
            if (t.FindKva(v, kva) >= 0)
                throw DuplicateSize(v, kva);

            int? one = OptionalOcp(args, "ocpSinglePhaseAmps");
            int? three = OptionalOcp(args, "ocpThreePhaseAmps");
            // An OCP that is passed in is kept, even when it is 0 for N/A. Only the missing one is
            // filled from the default calculation. Example: passing 0 single-phase and no
            // three-phase keeps 0 and computes three-phase.
            bool defaulted = !one.HasValue || !three.HasValue;
            if (defaulted)
            {
                int d1, d3;
                // v comes from ExistingVoltage, which builds it from a positive int, so it is all
                // digits and parses back to the same volts.
                ZallaNix.UIForm.XfmrSize.XfmrSizeList.GetOcpFromKva(int.Parse(v, CultureInfo.InvariantCulture), kva, out d1, out d3);
                one = one ?? d1;
                three = three ?? d3;
            }

            // AddSize picks an id that no table uses yet and returns it, so the caller can address
            // the new row later.
            int ix = t.AddSize(v, kva, one.Value, three.Value);
            JObject result = new JObject
            {
                { "action", "addSize" },
                { "voltage", v },
                { "transformerSizeId", ix },
                { "voltageVolts", VoltsOrNull(v) },
                { "kva", kva }
            };
            if (defaulted)
                result["ocpDefaulted"] = "125% of full-load amps, rounded up to the next common OCP size";
            return result;
        }

        private static JObject EditSize(Tables t, JObject args)
        {
            // Absent arguments mean keep the current value; at least one must be given.
            int ix = ExistingSize(t, args);
            double? kva = args.Value<double?>("kva");
            int? one = OptionalOcp(args, "ocpSinglePhaseAmps");
            int? three = OptionalOcp(args, "ocpThreePhaseAmps");
            int? toVolts = args.Value<int?>("voltageVolts");
            if (!kva.HasValue && !one.HasValue && !three.HasValue && !toVolts.HasValue)
                throw CustomizationCommon.BadArg("editSize needs at least one of: kva, " +
                    "ocpSinglePhaseAmps, ocpThreePhaseAmps, voltageVolts.", null);

            string from = t.SizeVoltage[ix];
            string to = from;
            // A row can move only to a voltage that exists as a group, never to an orphan name.
            if (toVolts.HasValue)
            {
                // The row moves to an existing voltage.
                to = VoltageName(toVolts.Value);
                if (!t.Voltages.ContainsKey(to))
                    throw NoSuchVoltage(t, toVolts.Value);
            }

            // Zero and negative kVA are refused, but only after any destination voltage has been
            // checked.
            if (kva.HasValue && kva.Value <= 0)
                throw CustomizationCommon.BadArg("kva must be greater than zero (got " +
                    kva.Value + ").", null);

            // A row with no kVA stored needs one passed in.
            double curKva;
            // hadKva tells a stored kVA apart from the 0 that TryGetValue leaves behind when
            // nothing is stored.
            bool hadKva = t.SizeKva.TryGetValue(ix, out curKva);
            if (!kva.HasValue && !hadKva)
                throw CustomizationCommon.BadArg(
                    "Size " + ix + " has no kVA stored (an incomplete row); pass kva to give " +
                    "it one, or delete it with deleteSize.", null);
            double newKva = kva ?? curKva;
            // The row itself is excluded, so keeping the same kVA or moving it to a voltage
            // without that kVA passes. Example: moving a 75 kVA row to 208 V, where another row
            // already has 75 kVA, is refused.
            int taken = t.FindKva(to, newKva);
            if (taken >= 0 && taken != ix)
                throw DuplicateSize(to, newKva);

            // The result is filled in before SetSize but holds only values already worked out, so
            // the order does not change what it reports.
            JObject result = new JObject
            {
                { "action", "editSize" },
                { "voltage", to },
                { "transformerSizeId", ix },
                { "voltageVolts", VoltsOrNull(to) }
            };
            if (to != from)
                result["previousVoltageVolts"] = VoltsOrNull(from);
            if (kva.HasValue)
            {
                // previousKva is null for a row that had no kVA stored.
                result["previousKva"] = hadKva ? (JToken)curKva : JValue.CreateNull();
                result["kva"] = kva.Value;
            }
            if (one.HasValue)
                result["ocpSinglePhaseAmps"] = one.Value;
            if (three.HasValue)
                result["ocpThreePhaseAmps"] = three.Value;

            // An OCP not passed in keeps its stored value, or 0 when none is stored. SetSize also
            // rebuilds the row's size key from its voltage and kVA, which may both have changed.
            int curOne, curThree;
            t.OcpOne.TryGetValue(ix, out curOne);
            t.OcpThree.TryGetValue(ix, out curThree);
            t.SetSize(ix, to, newKva, one ?? curOne, three ?? curThree);
            return result;
        }

        private static JObject DeleteSize(Tables t, JObject args)
        {
            int ix = ExistingSize(t, args);
            // The voltage and kVA are read before removal so the report can include them.
            string v = t.SizeVoltage[ix];
            double kva;
            JToken kvaToken = t.SizeKva.TryGetValue(ix, out kva) ? (JToken)kva : JValue.CreateNull();
            t.RemoveSize(ix);
            return new JObject
            {
                { "action", "deleteSize" },
                { "voltage", v },
                { "transformerSizeId", ix },
                { "voltageVolts", VoltsOrNull(v) },
                { "kva", kvaToken }
            };
        }

        // Each transformer panel's feeder OCP trip right now. Panels with no feeders are
        // skipped, and a transformer that cannot be resolved is left out.
        private static Dictionary<ElementId, int> TransformerOcps(Document doc)
        {
            // Panels are keyed by element id so the before and after snapshots can be compared.
            Dictionary<ElementId, int> ocps = new Dictionary<ElementId, int>();
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                // Only panels that IsXFMR accepts are considered.
                if (!DistributionEquipment.IsXFMR(panel))
                    continue;
                // A panel whose lookup throws is simply left out of the map, so it can never show
                // up as affected.
                try
                {
                    if (DistributionEquipment.FindFeeders(panel).Count == 0)
                        continue;
                    bool notUsed = false;
                    int ocp = DistributionEquipment.GetFeederOCPTrip(ElementInfo.GetPanelInfo(panel), panel, 1, ref notUsed);
                    ocps[panel.Id] = ocp;
                }
                catch (Exception)
                {
                }
            }
            return ocps;
        }

        // Detail on just the panels whose resolved OCP actually moved.
        private static JArray AffectedTransformers(Document doc,
            Dictionary<ElementId, int> before, Dictionary<ElementId, int> after)
        {
            JArray affected = new JArray();
            foreach (KeyValuePair<ElementId, int> kvp in after)
            {
                int was;
                // Only panels present in both snapshots with a different value are reported. A
                // panel that appears in just one snapshot is not. Example: 125 A before and 150 A
                // after is reported.
                if (!before.TryGetValue(kvp.Key, out was) || was == kvp.Value)
                    continue;

                // The fields default to null and are filled only as far as the panel can still be
                // read.
                JObject entry = new JObject
                {
                    { "panelId", kvp.Key.GetIdValue() },
                    { "name", (JToken)null },
                    { "kva", (JToken)null },
                    { "ocpBeforeAmps", was },
                    { "ocpAfterAmps", kvp.Value },
                    { "sizedFrom", (JToken)null }
                };

                // The element can be missing or not a FamilyInstance, and then the entry keeps its
                // null name and kVA.
                FamilyInstance panel = doc.GetElement(kvp.Key) as FamilyInstance;
                if (panel != null)
                {
                    entry["name"] = PanelConnectivityShared.PanelName(panel);
                    try
                    {
                        // If GetXfmrOcp throws after kVA is read, the entry keeps that kVA while
                        // sizedFrom stays null.
                        double kva = DistributionEquipment.GetXFMRkVA(ElementInfo.GetPanelInfo(panel), panel);
                        entry["kva"] = kva;
                        int pole;
                        // sizedFrom is "table" when GetXfmrOcp returns true and "fallback" when it
                        // returns false.
                        entry["sizedFrom"] = DistributionEquipment.GetXfmrOcp(panel, kva, out pole) ? "table" : "fallback";
                    }
                    catch (Exception)
                    {
                    }
                }
                affected.Add(entry);
            }
            return affected;
        }

        // Names are whole numbers of volts in invariant culture (no grouping).
        private static string VoltageName(int volts)
        {
            // Invariant culture with no format string gives plain digits: 13800 becomes "13800",
            // never "13,800".
            return volts.ToString(CultureInfo.InvariantCulture);
        }

        // The volts JToken a row or group reports: null for a name that is not a whole
        // number of volts.
        private static JToken VoltsOrNull(string v)
        {
            int volts;
            // NumberStyles.None accepts digits only, so " 480", "+480", "480V" and "4,160" all
            // give null, as does a value too large for int. Leading zeros parse, so "0480" reports
            // 480.
            return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out volts)
                ? (JToken)volts : JValue.CreateNull();
        }

        private static int RequiredVolts(JObject args, string argName)
        {
            // Zero and negative values are refused, so every name built from these volts is plain
            // digits.
            int volts = CustomizationCommon.RequiredInt(args, argName);
            if (volts <= 0)
                throw CustomizationCommon.BadArg(argName + " must be a whole number of volts " +
                    "greater than zero (got " + volts + ").", null);
            return volts;
        }

        private static string ExistingVoltage(Tables t, JObject args, string argName)
        {
            // Turns the volts into a name and refuses it unless a group with that exact name
            // exists.
            int volts = RequiredVolts(args, argName);
            string v = VoltageName(volts);
            if (!t.Voltages.ContainsKey(v))
                throw NoSuchVoltage(t, volts);
            return v;
        }

        private static McpException NoSuchVoltage(Tables t, int volts)
        {
            string[] names;
            using (DMUtil.NaturalComparer cmp = new DMUtil.NaturalComparer())
                names = t.Voltages.Keys.OrderBy(n => n, cmp).ToArray();
            return CustomizationCommon.Refuse("TransformerVoltageNotFound",
                "No " + volts + " V transformer voltage. Voltages: " +
                (names.Length == 0 ? "(none)" : string.Join(", ", names)) + ". " +
                "Add it first with action 'addVoltage'.",
                new JObject { { "voltages", new JArray(names) } });
        }

        private static int ExistingSize(Tables t, JObject args)
        {
            int ix = CustomizationCommon.RequiredInt(args, "transformerSizeId");
            // Existence is judged by SizeVoltage alone, so an id that appears only in the other
            // maps is not found.
            if (!t.SizeVoltage.ContainsKey(ix))
                throw CustomizationCommon.Refuse("TransformerSizeNotFound",
                    "No transformer size with transformerSizeId " + ix + ". Call " +
                    "list_transformer_ocp_sizes for current ids.", null);
            return ix;
        }

        private static double RequiredKva(JObject args)
        {
            // A missing or null kva token becomes null here and is refused as required.
            double? v = args.Value<double?>("kva");
            if (!v.HasValue)
                throw CustomizationCommon.BadArg("kva is required.", null);
            if (v.Value <= 0)
                throw CustomizationCommon.BadArg("kva must be greater than zero (got " +
                    v.Value + ").", null);
            return v.Value;
        }

        private static int? OptionalOcp(JObject args, string argName)
        {
            int? amps = args.Value<int?>(argName);
            // null means the argument was not passed, and 0 is allowed and means N/A.
            if (amps.HasValue && amps.Value < 0)
                throw CustomizationCommon.BadArg(argName + " cannot be negative (got " +
                    amps.Value + "). Use 0 for N/A.", null);
            return amps;
        }

        private static McpException DuplicateSize(string v, double kva)
        {
            return CustomizationCommon.Refuse("DuplicateTransformerSize",
                "The " + v + " V voltage already has a " +
                kva.ToString(CultureInfo.InvariantCulture) + " kVA size. kVA must be unique " +
                "within a voltage.", null);
        }

        private static string TransactionName(JObject applied)
        {
            switch (applied.Value<string>("action"))
            {
                case "addVoltage": return "Added transformer voltage";
                case "renameVoltage": return "Renamed transformer voltage";
                case "deleteVoltage": return "Deleted transformer voltage";
                case "addSize": return "Added transformer size";
                case "deleteSize": return "Deleted transformer size";
                // editSize has no case of its own and gets this name.
                default: return "Updated transformer size";
            }
        }

        #endregion

        #region Storage

        // Both tables, read from and written back to their one shared DataStorage.
        private sealed class Tables
        {
            private readonly Document _doc;
            private readonly Schema _groupSchema = ElectricalSchemas.GetXfmrSizeGroupSchema();
            private readonly Schema _sizeSchema = ElectricalSchemas.GetXfmrSizeSchema();
            private readonly Entity _group;
            private readonly Entity _size;

            /// <summary>
            /// Voltages and _voltageByIx are inverses of each other, and AddVoltage, RenameVoltage
            /// and RemoveVoltage keep both in step.
            /// </summary>
            public readonly IDictionary<string, int> Voltages;          // Name -> Id
            private readonly IDictionary<int, string> _voltageByIx;     // Id -> Name
            /// <summary>
            /// Each key is built by SizeKey from a row's voltage and kVA and points to that row's
            /// id. SetSize and RemoveKeys keep a single key per row.
            /// </summary>
            private readonly IDictionary<string, int> _sizeKeys;        // size key -> Id
            /// <summary>
            /// SizeVoltage, SizeKva, OcpOne and OcpThree are all keyed by the same row id.
            /// </summary>
            public readonly IDictionary<int, string> SizeVoltage;       // Id -> group Name
            public readonly IDictionary<int, double> SizeKva;
            public readonly IDictionary<int, int> OcpOne;
            public readonly IDictionary<int, int> OcpThree;

            public Tables(Document doc)
            {
                _doc = doc;
                _group = CustomizationCommon.GetEntity(doc, _groupSchema);
                _size = CustomizationCommon.GetEntity(doc, _sizeSchema);

                Voltages = _group.Get<IDictionary<string, int>>(_groupSchema.GetField(GroupKeyField));
                _voltageByIx = _group.Get<IDictionary<int, string>>(_groupSchema.GetField(GroupNameField));
                _sizeKeys = _size.Get<IDictionary<string, int>>(_sizeSchema.GetField("sxXfmrSize"));
                SizeVoltage = _size.Get<IDictionary<int, string>>(_sizeSchema.GetField(GroupKeyField));
                // Double-valued fields need a unit in Revit's extensible storage, so the kVA map
                // is read with UnitTypeId.Custom, the same unit Save writes with.
                SizeKva = _size.Get<IDictionary<int, double>>(_sizeSchema.GetField("dkVA"), UnitTypeId.Custom);
                OcpOne = _size.Get<IDictionary<int, int>>(_sizeSchema.GetField("iOcpOne"));
                OcpThree = _size.Get<IDictionary<int, int>>(_sizeSchema.GetField("iOcpThree"));
            }

            // Rows of one voltage, ascending by kVA (rows without one last).
            public List<int> RowsIn(string v)
            {
                // Example: rows 3 (75 kVA), 5 (no kVA) and 7 (30 kVA) give [7, 3, 5]. OrderBy is
                // stable, so rows with equal kVA keep the map's order.
                return SizeVoltage.Where(p => p.Value == v)
                    .Select(p => p.Key)
                    .OrderBy(ix =>
                    {
                        double kva;
                        return SizeKva.TryGetValue(ix, out kva) ? kva : double.MaxValue;
                    })
                    .ToList();
            }

            public int FindKva(string v, double kva)
            {
                foreach (int ix in RowsIn(v))
                {
                    double k;
                    // The tolerance is 0.00005 kVA, so 112.5 matches 112.50003. The first match in
                    // RowsIn order is returned, and rows with no kVA never match.
                    if (SizeKva.TryGetValue(ix, out k) && Math.Abs(k - kva) < 0.00005)
                        return ix;
                }
                return -1;
            }

            public void AddVoltage(string v)
            {
                // The new id is one past the largest group id, or 0 for an empty table. Example:
                // ids {0, 1, 4} give 5. Only the Voltages values are looked at.
                int id = Voltages.Count == 0 ? 0 : Voltages.Values.Max() + 1;
                Voltages[v] = id;
                _voltageByIx[id] = v;
            }

            public void RenameVoltage(string v, string nv)
            {
                // The group keeps its id, so only the name changes in both maps.
                int id = Voltages[v];
                Voltages.Remove(v);
                Voltages[nv] = id;
                _voltageByIx[id] = nv;

                // Every row under the voltage is rewritten too. A row with no kVA only loses
                // its key and gets the new voltage.
                foreach (int ix in RowsIn(v))
                {
                    double kva;
                    if (SizeKva.TryGetValue(ix, out kva))
                    {
                        int one, three;
                        OcpOne.TryGetValue(ix, out one);
                        OcpThree.TryGetValue(ix, out three);
                        SetSize(ix, nv, kva, one, three);
                    }
                    else
                    {
                        RemoveKeys(ix);
                        SizeVoltage[ix] = nv;
                    }
                }
            }

            public void RemoveVoltage(string v)
            {
                int id;
                // Removing a name that is not there leaves both maps unchanged.
                if (Voltages.TryGetValue(v, out id))
                    _voltageByIx.Remove(id);
                Voltages.Remove(v);
            }

            // The next id not already used anywhere in the size table.
            public int AddSize(string v, double kva, int one, int three)
            {
                // The candidate ids come from all five size maps, so a new row cannot reuse an id
                // left behind in only one of them.
                int ix = ZallaNix.UIForm.XfmrSize.XfmrSizeList.NextSizeIndex(
                    new IEnumerable<int>[] { SizeKva.Keys, SizeVoltage.Keys, _sizeKeys.Values, OcpOne.Keys, OcpThree.Keys });
                SetSize(ix, v, kva, one, three);
                return ix;
            }

            public void SetSize(int ix, string v, double kva, int one, int three)
            {
                // Dropping this row's old key first means a changed voltage or kVA leaves no stale
                // key behind. Callers check FindKva first, because assigning a key that another
                // row already holds would point it at this row.
                RemoveKeys(ix);
                _sizeKeys[ZallaNix.UIForm.XfmrSize.XfmrSizeList.SizeKey(v, kva)] = ix;
                SizeVoltage[ix] = v;
                SizeKva[ix] = kva;
                OcpOne[ix] = one;
                OcpThree[ix] = three;
            }

            private void RemoveKeys(int ix)
            {
                // ToList collects the keys before any is removed, so _sizeKeys is not changed
                // while it is being enumerated.
                foreach (string k in _sizeKeys.Where(p => p.Value == ix).Select(p => p.Key).ToList())
                    _sizeKeys.Remove(k);
            }

            public void RemoveSize(int ix)
            {
                // Every one of the five maps loses the id, so nothing of the row remains.
                RemoveKeys(ix);
                SizeVoltage.Remove(ix);
                SizeKva.Remove(ix);
                OcpOne.Remove(ix);
                OcpThree.Remove(ix);
            }

            /// <summary>
            /// Writes all seven maps back into the two entities and stores both on the document's
            /// DataStorage. Revit allows this only inside an open transaction, which Edit provides.
            /// </summary>
            public void Save()
            {
                _group.Set(_groupSchema.GetField(GroupKeyField), Voltages);
                _group.Set(_groupSchema.GetField(GroupNameField), _voltageByIx);
                _size.Set(_sizeSchema.GetField("sxXfmrSize"), _sizeKeys);
                _size.Set(_sizeSchema.GetField(GroupKeyField), SizeVoltage);
                _size.Set(_sizeSchema.GetField("dkVA"), SizeKva, UnitTypeId.Custom);
                _size.Set(_sizeSchema.GetField("iOcpOne"), OcpOne);
                _size.Set(_sizeSchema.GetField("iOcpThree"), OcpThree);

                DataStorage store = ElementInfo.GetDocumentDataStorage(_doc);
                store.SetEntity(_group);
                store.SetEntity(_size);
            }
        }

        #endregion
    }
}
