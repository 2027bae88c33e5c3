/*
 * Adds a new type to a family document over MCP, optionally seeded with an existing type's
 * parameter values. ExecuteAsync checks the name before handing work to RevitDispatcher.RunAsync.
 * The dispatched lambda then resolves and checks the family document, rejects a duplicate name or
 * a first type named after the family, and picks a source type. Snapshot reads the source's
 * writable, non-formula values before anything changes. Inside one transaction group,
 * EditFamilyShared.AddFamilyType creates the type and ApplySnapshot writes the captured values
 * onto it. The group is assimilated on success and rolled back on any exception, and the JSON
 * result reports counts, the copy source and per-parameter warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions; // DmExtensions
using ZallaNix.Utilities.Shared;   // EditFamilyShared

namespace ZallaNix.MCP.Tools
{
    internal static class CreateFamilyTypeTool
    {
        /// <summary>
        /// Checks that need no document run here, before RevitDispatcher.RunAsync, so a missing or
        /// blank name fails without any Revit work.
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpServerHost.InvalidParams, "request is required.");

            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpServerHost.InvalidParams,
                    "name is required (the new family type's name).");
            // Trimmed so the duplicate check, the family-name check and the lookup after creation
            // all compare the same text; ' Door ' becomes 'Door'.
            name = name.Trim();

            // Optional; blank or missing means copy from the current type, or create the type with
            // nothing copied when the family has no types.
            string copyFromArg = args.Value<string>("copyFrom");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);

                FamilyManager fm = famDoc.FamilyManager;
                var types = FamilyManagerCommon.TypeList(famDoc);

                // Case-insensitive, so with 'Type A' present, 'type a' is rejected here even
                // though the lookup after creation compares case-sensitively.
                if (types.Any(t => string.Equals(FamilyManagerCommon.NameOf(t), name, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpServerHost.InvalidParams,
                        "'" + famDoc.Title + "' already has a family type named '" + name
                        + "'. Revit requires type names to be unique.",
                        new JObject { ["kind"] = "FamilyTypeExists" });

                // A family whose only type is named after the family is the state Revit
                // reports as "An unnamed type", where per-type settings get lost.
                // Refuse the first type under the family's own name.
                string familyName = EditFamilyShared.ResolveFamilyName(famDoc);
                // Applies only while the family has zero types; once any type exists, nothing
                // stops a new type from sharing the family's name. A null or empty family name
                // skips the check.
                if (types.Count == 0 && !string.IsNullOrEmpty(familyName)
                    && string.Equals(name, familyName, StringComparison.OrdinalIgnoreCase))
                    throw new McpException(McpServerHost.InvalidParams,
                        "'" + name + "' is the family's own name, and a family whose ONLY type is named "
                        + "after the family is the state Revit reports as an unnamed type (and where "
                        + "per-type settings are eventually lost). Give the first type a different name.",
                        new JObject { ["kind"] = "FamilyTypeNameMatchesFamily" });

                // Source order is an explicit copyFrom (which must exist), else the current type,
                // else the first listed type. It stays null for a family with no types, which
                // makes Snapshot return an empty list.
                FamilyType source = null;
                if (!string.IsNullOrWhiteSpace(copyFromArg))
                    source = FamilyManagerCommon.RequireType(famDoc, copyFromArg, "copyFrom");
                else if (types.Count > 0)
                {
                    // Reading CurrentType can throw; the failure is swallowed, and a null source
                    // then falls through to types[0].
                    try { source = fm.CurrentType; } catch { /* fall back below */ }
                    if (source == null) source = types[0];
                }
                // Reported as copiedFrom; null when nothing was copied.
                string sourceName = source == null ? null : FamilyManagerCommon.NameOf(source);

                // Capture BEFORE the group opens — after AddFamilyType the "current type" value
                // belongs to the NEW type, which is not what the caller asked to copy.
                var snapshot = Snapshot(famDoc, source);

                JObject result;
                // Type creation and the value copy both run inside one group, so the whole call
                // becomes one undo step after Assimilate, or is undone by RollBack.
                using (var writeScope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Create family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        // Besides creating the type, AddFamilyType reports through out parameters
                        // whether dorleRa settings were copied and where they came from. Its
                        // returned index goes into the result only when it is positive.
                        int dorleRaIndex = EditFamilyShared.AddFamilyType(famDoc, name,
                            source, out bool copiedDorleRaSettings, out string dmSource);

                        // The created type is found again by exact, case-sensitive name. If there
                        // is no match, the code treats it as a Revit failure, and the McpException
                        // catch rolls the group back.
                        FamilyType created = FamilyManagerCommon.TypeList(famDoc)
                            .FirstOrDefault(t => string.Equals(FamilyManagerCommon.NameOf(t), name, StringComparison.Ordinal));
                        if (created == null)
                            throw new McpException(McpErrorCodes.ServerError,
                                "Revit reported no family type named '" + name + "' after creating it.",
                                new JObject { ["kind"] = "RevitReturnedNothing" });

                        var copyWarnings = new JArray();
                        // copied counts values now present on the new type, whether written or
                        // already equal; rewritten counts only those actually written.
                        // Per-parameter failures become warnings, not errors.
                        int copied = ApplySnapshot(famDoc, created, snapshot, copyWarnings, out int rewritten);

                        group.Assimilate();

                        result = FamilyManagerCommon.Header(famDoc);
                        result["familyType"]                = name;
                        result["created"]                    = true;
                        result["copiedFrom"]                 = sourceName;
                        result["copiedParameterCount"]       = copied;
                        result["rewrittenParameterCount"]    = rewritten;
                        // Also true when dmSource is 'familyLevel', even if the out flag came back
                        // false.
                        result["copiedDorleRaSettings"] = copiedDorleRaSettings || dmSource == "familyLevel";
                        result["dorleRaSettingsSource"] = dmSource;
                        if (dorleRaIndex > 0) result["dorleRaTypeIndex"] = dorleRaIndex;
                        if (copyWarnings.Count > 0) result["parameterCopyWarnings"] = copyWarnings;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] = "The new type exists in the FAMILY only. Push it into a project with "
                                       + "manage_families op load_into_project, or save the .rfa with "
                                       + "manage_families op close(save=true).";

                        writeScope.AttachWarnings(result);
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception e)
                    {
                        // A failure inside RollBack is swallowed so the caller sees the original
                        // error, wrapped as RevitApiFailed.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Could not create family type '" + name + "': " + e.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                return (JToken)result;
            });
        }

        // ---------------- copy the source type's values ------------------------
        private sealed class Captured
        {
            /// <summary>
            /// One captured value per parameter. Name keys the lookup on the new type, and Storage
            /// selects which of D, I, S or E holds the value; the unused ones stay null, or -1 for
            /// E.
            /// </summary>
            public string Name;
            public StorageType Storage;
            public double? D;
            public int? I;
            public string S;
            public long E = -1;     // ElementId value; -1 = invalid/unset
        }

        /// <summary>
        /// Returns an empty list when source is null. A parameter is skipped if it has no
        /// definition name, is read-only, has a formula, has no value on the source type, uses any
        /// other storage type, or throws while being read.
        /// </summary>
        private static List<Captured> Snapshot(Document famDoc, FamilyType source)
        {
            var list = new List<Captured>();
            if (source == null) return list;

            foreach (FamilyParameter fp in FamilyManagerCommon.ParameterList(famDoc))
            {
                string n = FamilyManagerCommon.DefName(fp);
                if (string.IsNullOrEmpty(n)) continue;
                try
                {
                    if (fp.IsReadOnly || FamilyManagerCommon.FormulaOf(fp) != null) continue;
                    if (!source.HasValue(fp)) continue;        // formula/unset on this type
                }
                catch { continue; }

                var c = new Captured { Name = n, Storage = fp.StorageType };
                try
                {
                    switch (fp.StorageType)
                    {
                        case StorageType.Double:     c.D = source.AsDouble(fp);  break;
                        case StorageType.Integer:    c.I = source.AsInteger(fp); break;
                        case StorageType.String:     c.S = source.AsString(fp);  break;
                        case StorageType.ElementId:
                            ElementId eid = source.AsElementId(fp);
                            // A null id is stored as -1, the same marker ApplySnapshot turns into
                            // InvalidElementId when writing.
                            c.E = eid == null ? -1L : DmExtensions.GetIdValue(eid);
                            break;
                        // This continue leaves both the switch and the current loop iteration, so
                        // the half-filled entry is not added.
                        default: continue;
                    }
                }
                catch { continue; }
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// FamilyManager.Set writes to the current type, so the target is made current inside one
        /// transaction before the loop. Each parameter is looked up again by name, rechecked for
        /// read-only or formula, and written only when its value differs. Example: 10 captured, 3
        /// already equal, 6 written and 1 throwing gives rewritten 6, a return of 9 and one
        /// warning.
        /// </summary>
        private static int ApplySnapshot(Document famDoc, FamilyType target,
                                         List<Captured> snapshot, JArray warnings, out int rewritten)
        {
            rewritten = 0;
            // An empty snapshot opens no transaction and does not change the current type.
            if (snapshot.Count == 0) return 0;

            FamilyManager fm = famDoc.FamilyManager;
            int changed = 0;
            int copied = 0;
            using (var tx = new Transaction(famDoc, "Copy family type values (MCP)"))
            {
                tx.Start();
                fm.CurrentType = target;
                foreach (Captured c in snapshot)
                {
                    FamilyParameter fp = null;
                    try { fp = fm.get_Parameter(c.Name); } catch { }
                    // A parameter captured from the source but not found by name now is skipped
                    // without a warning or a count.
                    if (fp == null) continue;

                    try
                    {
                        if (fp.IsReadOnly || FamilyManagerCommon.FormulaOf(fp) != null) continue;

                        switch (c.Storage)
                        {
                            case StorageType.Double:
                                // A null captured value means nothing was read, so it is skipped
                                // without being counted.
                                if (c.D == null) continue;
                                if (target.AsDouble(fp) == c.D) { copied++; continue; }
                                fm.Set(fp, c.D.Value); break;

                            case StorageType.Integer:
                                if (c.I == null) continue;
                                if (target.AsInteger(fp) == c.I) { copied++; continue; }
                                fm.Set(fp, c.I.Value); break;

                            case StorageType.String:
                                if (string.Equals(target.AsString(fp), c.S, StringComparison.Ordinal)) { copied++; continue; }
                                // A null captured string is written as an empty string.
                                fm.Set(fp, c.S ?? ""); break;

                            case StorageType.ElementId:
                                ElementId cur = target.AsElementId(fp);
                                long curId = cur == null ? -1L : DmExtensions.GetIdValue(cur);
                                if (curId == c.E) { copied++; continue; }
                                // Positive ids are rebuilt from the stored value; -1 or any other
                                // non-positive value clears the parameter to InvalidElementId.
                                fm.Set(fp, c.E > 0 ? DmExtensions.MakeElementId(c.E) : ElementId.InvalidElementId);
                                break;

                            default: continue;
                        }
                        changed++;
                    }
                    catch (Exception e)
                    {
                        // At most 20 warnings are kept; later failures still skip their value but
                        // add no message.
                        if (warnings.Count < 20)
                            warnings.Add("'" + c.Name + "' was not copied: " + e.Message);
                    }
                }
                // This commit sits inside the caller's transaction group, so a later RollBack of
                // the group still undoes these writes.
                tx.Commit();
            }

            rewritten = changed;
            return changed + copied;   // values present on the new type, whether written or unchanged
        }
    }
}
