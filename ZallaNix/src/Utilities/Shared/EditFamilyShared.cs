using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZallaNix.Utilities.Shared
{
    public static class EditFamilyShared
    {
        // Internal/programmatic usage: suppress duplicate-init WARNING when messagebox is disabled
        public static bool SuppressDuplicateTypeDialog = false;
        #region Type Info
        // String values: FamilyType:1 -> Type Name, FamilyType:2 -> "Ungrounded", FamilyType:3 -> "Line-Neutral"
        // Ints: FT:Type Name -> 1, FT:Ungrounded -> 2, FT:Line-Neutral -> 3

        // Indexes are shared among all types -- they are not discrete for each family
        // eg, Line-Neutral cannot be index 3 in one family and 5 in a different family

        // Duplicate types have the same Type name, so prohibit them, or they'll conflict!
        // Eg, index "FT:Line-Neutral 3" needs to be tied to one "Line-Neutral" type, not multiple ones
        private const string sNextFamilyTypeKey = "FamilyType:NextIndex";

        public static int NextFamilyType(DMElementInfo infoFamily) {
            // Try to keep using the same indexes if possible, especially for shared parameters
            // ...but sometimes, an index may have been out of sync and fall behind.
            // Most common real situations: 
            // Two types may be created, indexes 6 and 7, but cancel out & close without saving the data
            // Switching branches/profiles (shared param file) can cause this too, ehh
            int ixNext = PeekNextFamilyType(infoFamily);
            // Claiming bumps the stored counter past the returned value, so two calls in a row
            // give two different indexes even before any "FT:" entry is written.
            infoFamily.SetInt(sNextFamilyTypeKey, ixNext + 1);
            return ixNext;
        }

        // Peek at the next family type index, without claiming it.
        private static int PeekNextFamilyType(DMElementInfo infoFamily) {
            int ixNext = 0;
            Field fieldInts = infoFamily.schema.GetField("ints");
            // The "ints" dictionary also holds "C:" connector indexes and other keys, so only the
            // "FT:" prefix counts toward the type index.
            IDictionary<string, int> dictInts = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);
            foreach (KeyValuePair<string, int> kvp in dictInts) {
                if (kvp.Key.StartsWith("FT:")) {
                    ixNext = Math.Max(ixNext, kvp.Value);
                }
            }
            int ixData = infoFamily.GetInt(sNextFamilyTypeKey);
            // The stored counter can fall behind the highest "FT:" value when claimed indexes were
            // never saved; taking the larger of the two keeps a new index from reusing one already
            // mapped. Example: counter 6, highest FT value 7, so 8 is returned.
            int ixNew = Math.Max(ixData, ixNext + 1);
            // On an empty family with no counter stored this still yields 1, so index 0 is never
            // handed out; other code treats 0 as "not assigned".
            return Math.Max(ixNew, 1);
        }

        // Re-map a family-info key from an old family type index onto a new one, given that the suffix
        // after the "IX::" prefix is unchanged. Returns null if the key belongs to some other index.
        private static string RemapFamilyTypeKey(string key, int oldIndex, int newIndex) {
            // "IX::suffix" = family or per-type data
            string suffix = oldIndex.ToString() + "::";
            // The length check skips a key that is exactly "IX::" with nothing after it, and the
            // trailing "::" keeps index 1 from matching keys of index 12.
            if (key.Length > suffix.Length && key.StartsWith(suffix)) {
                return DMElementInfo.IndexKey(newIndex, key.Substring(suffix.Length));
            }
            // fire keys: "fire:IX:suffix"
            string fire = DMFamilyLoad.GetFireKeyPrefix(oldIndex);
            if (key.StartsWith(fire)) {
                return DMFamilyLoad.GetFireKeyPrefix(newIndex) + key.Substring(fire.Length);
            }
            // data keys: "data:IX:suffix"
            string data = DMFamilyLoad.GetDataKeyPrefix(oldIndex);
            if (key.StartsWith(data)) {
                return DMFamilyLoad.GetDataKeyPrefix(newIndex) + key.Substring(data.Length);
            }
            // Null tells the caller to skip this key; it belongs to another index or is not
            // per-type data.
            return null;
        }

        // Copy every family-info entry that belongs to an existing family type onto a newly claimed one.
        // Parameter add-in values on a Revit family symbol live in our extensible storage keyed by the
        // family type index, so a type added through the raw Revit API inherits nothing by itself.
        private static void CopyFamilyTypeValues(DMElementInfo infoFamily, int oldIndex, int newIndex) {
            Field fieldStrings = infoFamily.schema.GetField("strings");
            IDictionary<string, string> dictStrings = infoFamily.table.Get<IDictionary<string, string>>(fieldStrings);
            // Iterates a snapshot because new keys are written into the live dictionary during the
            // loop, which would invalidate an enumerator over it.
            var snapStrings = new Dictionary<string, string>(dictStrings);
            foreach (var kvp in snapStrings) {
                string newKey = RemapFamilyTypeKey(kvp.Key, oldIndex, newIndex);
                // Existing entries under the new index are overwritten, and the old index's
                // entries are left in place, so this copies rather than moves.
                if (newKey != null) dictStrings[newKey] = kvp.Value;
            }
            // The dictionary from the entity is written back with Set; without it the changes
            // would not reach the stored entity.
            infoFamily.table.Set<IDictionary<string, string>>(fieldStrings, dictStrings);

            Field fieldInts = infoFamily.schema.GetField("ints");
            IDictionary<string, int> dictInts = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);
            var snapInts = new Dictionary<string, int>(dictInts);
            foreach (var kvp in snapInts) {
                string newKey = RemapFamilyTypeKey(kvp.Key, oldIndex, newIndex);
                if (newKey != null) dictInts[newKey] = kvp.Value;
            }
            infoFamily.table.Set<IDictionary<string, int>>(fieldInts, dictInts);

            Field fieldDoubles = infoFamily.schema.GetField("doubles");
            // Doubles in extensible storage need a unit on Get and Set; Custom is used on both
            // sides so values come back as they were stored.
            IDictionary<string, double> dictDoubles = infoFamily.table.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom);
            var snapDoubles = new Dictionary<string, double>(dictDoubles);
            foreach (var kvp in snapDoubles) {
                string newKey = RemapFamilyTypeKey(kvp.Key, oldIndex, newIndex);
                if (newKey != null) dictDoubles[newKey] = kvp.Value;
            }
            infoFamily.table.Set<IDictionary<string, double>>(fieldDoubles, dictDoubles, UnitTypeId.Custom);

            Field fieldBools = infoFamily.schema.GetField("bools");
            IDictionary<string, bool> dictBools = infoFamily.table.Get<IDictionary<string, bool>>(fieldBools);
            var snapBools = new Dictionary<string, bool>(dictBools);
            foreach (var kvp in snapBools) {
                string newKey = RemapFamilyTypeKey(kvp.Key, oldIndex, newIndex);
                if (newKey != null) dictBools[newKey] = kvp.Value;
            }
            infoFamily.table.Set<IDictionary<string, bool>>(fieldBools, dictBools);
        }

        // Next connector index (separate from family types, each has its own & can be shared with other types)
        // "C:Axis A", "C:Axis B"
        public static int NextFamilyConnector(DMElementInfo infoFamily) {
            int ixNext = 0;

            Field fieldInts = infoFamily.schema.GetField("ints");
            IDictionary<string, int> dictInts = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);

            foreach (KeyValuePair<string, int> kvp in dictInts) {
                if (kvp.Key.StartsWith("C:")) {
                    ixNext = Math.Max(ixNext, kvp.Value);
                }
            }
            // Returns one past the highest "C:" value, and 1 when no connector is mapped yet.
            // Unlike family types there is no stored counter, so an index freed by removing the
            // highest connector can be reused.
            ixNext++;
            return ixNext;
        }

        // Assign an elemId to every DM connector whose description has no id yet.
        // Always returns "".
        public static string InitFamilyConnectors(Autodesk.Revit.DB.Document doc) {
            if (doc == null || !doc.IsFamilyDocument || doc.OwnerFamily == null) return "";
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (infoFamily == null) return "";
            // No need to check IsEditable here - outside of certain situations, it is always going to be updated anyway!
            // (The only 'un-updated' situation: Family refreshed while DM Tab IS active, but without updating)

            // Find custom connectors (ConnectorLoad.cs)
            // Just do something to make sure that the data matches what it's supposed to match
            bool hasGroups;
            var connectors = CustomConnectorLoadHelper.GetFamilyConnectors(doc, out hasGroups);
            // Nothing to number, so no transaction is opened.
            if (connectors == null || (connectors.Count == 0)) return "";

            bool changed = false;
            using (var t = new Transaction(doc, "InitFamilyConnectors")) {
                t.Start();
                foreach (var con in connectors) {
                    string conName = con.Description;
                    // The description is the key for the connector's index, so connectors without
                    // one cannot be mapped and are skipped.
                    if (string.IsNullOrEmpty(conName)) continue;

                    int res;
                    // TryGetInt returns false if not present or if == 0
                    if (!infoFamily.TryGetInt(DMFamily.ConnectorName(conName), out res) || res == 0) {
                        // It did not exist, or was 0. Give it the next connector number
                        res = NextFamilyConnector(infoFamily);
                        // Writes both directions, index to name and name to index, so either can
                        // be looked up.
                        infoFamily.SetString("FamilyConnector:" + res.ToString(), conName);
                        infoFamily.SetInt(DMFamily.ConnectorName(conName), res);
                        changed = true;
                    }
                }
                t.Commit();
            }
            // Only saves when an index was actually assigned, so an unchanged family is not marked
            // as modified.
            if (changed) {
                infoFamily.Save(); // Not sure if I have to write changes individually OR if I can do all at once
            }
            return ""; ;
        }

        public static bool EnsureFamilyTypes(Autodesk.Revit.DB.Document projectDoc, 
            IEnumerable<FamilyInstance> instances) {

            // One InitFamilyTypes pass per family that has placed instances
            var families = new HashSet<Family>();
            // Collecting into a set first means a family with many placed instances is opened for
            // editing only once.
            foreach (FamilyInstance fi in instances) {
                if (fi == null) continue;
                if (fi.Symbol == null) continue;
                if (fi.Symbol.Family == null) continue;
                families.Add(fi.Symbol.Family);
            }

            bool allSucceeded = true;
            foreach (Family family in families) {
                // Keeps going after a failure so the other families are still processed; the
                // result reports whether all of them succeeded.
                if (!EnsureFamilyTypesForFamily(projectDoc, family)) allSucceeded = false;
            }
            return allSucceeded;

        }


        static bool EnsureFamilyTypesForFamily(Document projectDoc, Family family) {
            // Opens a separate family document; it has to be closed below on every path, including
            // failure.
            Document famDoc = projectDoc.EditFamily(family);
            if (famDoc == null) return false;

            bool success = false;
            using (var tg = new TransactionGroup(famDoc, "Update DM Family Info")) {
                tg.Start();
                try {
                    InitFamilyTypes(famDoc);
                    // Assimilate merges the inner transactions into one undo step; on an exception
                    // everything is rolled back and nothing is loaded back.
                    tg.Assimilate();
                    success = true;
                } catch {
                    tg.RollBack();
                    success = false;
                }
            }
            // Family data (ExtensibleStorage) is saved back via LoadFamily.
            if (success) {
                try {
                    // Stored family data only reaches the project when the edited family is loaded
                    // back, so a failed load counts as failure even though the edits succeeded.
                    famDoc.LoadFamily(projectDoc, new DMFamilyLoadOptions());
                } catch {
                    success = false;
                }
            }
            try {
                // closes the family, unintentional data will be discarded
                famDoc.Close(false);
            } catch { } // in case the close is purely graphical
            return success;
        }
        public static string InitFamilyTypes(Autodesk.Revit.DB.Document doc) {
            bool anyChanges = false; // Just to make sure data is the same, even if file was not changed. Will this even help?
                                     // One date was updated for file even though the data wasn't actually different!
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);

            // First run: indexes are numbered 1, 2, 3... in FamilyManager order, and the counter
            // is set one past the last index used.
            if (!infoFamily.GetBool("bFamilyTypesConfigured")) {
                // Never initialized, first time opening family
                anyChanges = true;

                using (var t = new Transaction(doc, "InitFamilyTypes")) {
                    t.Start();
                    int ixType = 1;
                    // Literally just save all the types, all will be unique, no dupes in a single family file
                    foreach (FamilyType famType in doc.FamilyManager.Types) {
                        string typeString = famType.ToString();  // Debug at startup
                        infoFamily.SetString("FamilyType:" + ixType.ToString(), famType.Name);
                        infoFamily.SetInt(DMFamily.TypeName(famType.Name), ixType);
                        ixType++;
                    }
                    // ixType is already one past the last index here, so the next claim continues
                    // the sequence. Example: three types get 1 to 3 and the counter is stored as
                    // 4.
                    infoFamily.SetInt(sNextFamilyTypeKey, ixType);
                    infoFamily.SetBool("bFamilyTypesConfigured", true);
                    ElementInfo.InitFamilyInfoPerType(doc.OwnerFamily, infoFamily);

                    t.Commit();
                }
            } else {
                // Types were already configured
                int ixType = 0; // and Task: Set all types as "initialized" without setting any actual values
                using (var t = new Transaction(doc, "InitFamilyTypes")) {
                    t.Start();
                    foreach (FamilyType famType in doc.FamilyManager.Types) {
                        int res;
                        // doc.FamilyManager.Types is just a "foreach" loop, so TryAdd (ie, if not exists) is okay
                        if (!infoFamily.TryGetInt(DMFamily.TypeName(famType.Name), out res) ) {
                            // This checks the value TryGetInt returned on failure, which is
                            // expected to be 0, so a fresh index is claimed.
                            if (res == 0) {
                                res = NextFamilyType(infoFamily);
                            }
                            infoFamily.SetString("FamilyType:" + res, famType.Name);
                            infoFamily.SetInt(DMFamily.TypeName(famType.Name), res);
                            ixType++;
                            anyChanges = true;
                        }
                    }
                    t.Commit();
                }
            }

            // There may be a different, existing doc data
            // Or the doc data may have updated indexes, & family data needs to be updated

            PerDocumentData docData = PerDocumentData.GetData(doc);

            // Reconciles the per-document name to index map with the family's own map, which is
            // treated as the authority.
            HashSet<string> seenTypeNames = new HashSet<string>();
            foreach (FamilyType famType in doc.FamilyManager.Types) {
                int i = infoFamily.GetInt(DMFamily.TypeName(famType.Name));
                bool firstSeen = seenTypeNames.Add(famType.Name);

                if (!docData.FamilyTypes.ContainsKey(famType.Name)) {
                    // Type was not in there, safe to just add it
                    if (!docData.FamilyTypes.ContainsValue(i)) {
                        docData.FamilyTypes.Add(famType.Name, i);
                    } else {
                        // The old key is gone, but a DIFFERENT name holds the same index -- that
                        // collision only occurs if the data file was corrupted, because the index
                        // of a type should never be changed or reused.
                        // We must move this type to a fresh index. Crucially the settings STAY:
                        // a rename leaves the mapping intact, and the collision never overwrites
                        // an old entry, so zeroing out this type's old index would silently
                        // reset its parameter/ElectroBIM settings.
                        int ixNew = NextFamilyType(infoFamily);
                        infoFamily.SetString("FamilyType:" + ixNew.ToString(), famType.Name);
                        infoFamily.SetInt(DMFamily.TypeName(famType.Name), ixNew);
                        // Move this type's stored settings onto its fresh index
                        CopyFamilyTypeValues(infoFamily, i, ixNew);
                        anyChanges = true;
                    }
                } else if (docData.FamilyTypes[famType.Name] != i) {
                    // A STALE index may exist in the saved data -- typically after switching to
                    // a branch/profile whose data file is out of sync with this family, or if an
                    // older version of this code changed index bookkeeping.
                    //
                    // We must never force the first instance to adopt the stale index: that would
                    // hand it the settings of whichever family type previously owned it.
                    DesktopLog.Log($"EditFamilyShared: Correcting stale PerDocumentData index for type \"{famType.Name}\" " +
                        $"in '{doc.Title}' (was {docData.FamilyTypes[famType.Name]}, now {i}).");
                    // The per-document map is brought into line with the family's index rather
                    // than the other way round.
                    docData.FamilyTypes[famType.Name] = i;
                    // The save at the end of this method persists it.
                } else if (firstSeen) {
                    // Already consistent, nothing to do
                } else if (SuppressDuplicateTypeDialog) {
                    // Programmatic callers (e.g. creating a new type) must not disturb the document, log instead
                    DesktopLog.Log($"EditFamilyShared: Two instances of type \"{famType.Name}\" were found in '{doc.Title}'.");
                } else {
                    DMUtil.MessageBox("Error initializing family for ElectroBIM.",
                        "Two instances of type \"" + famType.Name + "\" were found.\n\n" +
                        "Try closing and reopening the family. If the error continues, contact DorleRa support.");
                }
            }
            // Per-document data is always saved, even when the family data did not change.
            docData.SaveData();
            if (anyChanges) {
                infoFamily.Save(); // Only save once, actually
            }

            return "";
        }

        // Called when the Revit API detects a FamilyManager change via FamilyChangedEvent.
        // Syncs PerDocumentData.FamilyTypes dictionary with actual FamilyManager names.
        // Safe to call for non-family documents (does nothing).
        public static void UpdateFamilyTypes(Autodesk.Revit.DB.Document doc) {

            if (doc.OwnerFamily == null || !doc.OwnerFamily.IsValidObject) {
                // No involved family?? Eh
                return;
            }

            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            // Before InitFamilyTypes runs, indexes must not be claimed here or first-time
            // numbering would begin at the wrong place.
            if (!infoFamily.GetBool("bFamilyTypesConfigured")) {
                // Family hasn't finished initializing yet - skip silently
                return;
            }
            bool bCheckFamilyChanges = false;
            PerDocumentData docData = PerDocumentData.GetData(doc);

            // Collect all current type names in the family
            // And while looping them, make sure they're actually all valid
            List<string> lTypeNames = new List<string>();
            foreach (FamilyType type in doc.FamilyManager.Types) {
                string typeName = type.Name;
                // Names are trimmed at the end before comparison, so a type differing only by
                // trailing spaces matches its existing entry.
                typeName = typeName.TrimEnd();
                if (typeName != "") {
                    lTypeNames.Add(typeName);
                    int typeIx;
                    if (docData.FamilyTypes.TryGetValue(typeName, out typeIx)) {
                        // Type was just renamed (in which case index was zeroed out)
                        // OR the type has data that doesn't match the current index
                        if (typeIx == -1) {
                            // Type was brand new and didn't exist at family init & load!
                            typeIx = NextFamilyType(infoFamily);
                            infoFamily.SetString("FamilyType:" + typeIx.ToString(), typeName);
                            infoFamily.SetInt(DMFamily.TypeName(typeName), typeIx);
                            // Removed and re-added to replace the -1 placeholder with the claimed
                            // index.
                            docData.FamilyTypes.Remove(typeName);
                            docData.FamilyTypes.Add(typeName, typeIx);
                            bCheckFamilyChanges = true;
                        } else {
                            if (infoFamily.GetString("FamilyType:" + typeIx.ToString()) != typeName) {
                                infoFamily.SetString("FamilyType:" + typeIx.ToString(), typeName);
                                bCheckFamilyChanges = true;
                            }
                            if (infoFamily.GetInt(DMFamily.TypeName(typeName)) != typeIx) {
                                infoFamily.SetInt(DMFamily.TypeName(typeName), typeIx);
                                bCheckFamilyChanges = true;
                            }
                        }
                    }
                }
            }

            // Remove project family type indexes that no longer exist in the family,
            // and update the name if it changed somehow
            List<string> lRemove = new List<string>();
            // Collected into a list first, because removing from a dictionary while enumerating it
            // throws.
            foreach (KeyValuePair<string, int> kvp in docData.FamilyTypes) {
                if (!lTypeNames.Contains(kvp.Key)) {
                    lRemove.Add(kvp.Key);
                }
            }
            foreach (string key in lRemove) { 
                docData.FamilyTypes.Remove(key);
            }

            // Remove ElemInfo family type indexes that don't exist anymore
            HashSet<string> typeKeys = new HashSet<string>();
            foreach (string s in lTypeNames) {
                typeKeys.Add(DMFamily.TypeName(s));
            }
            // Drops "FT:" entries whose type no longer exists; the index-to-name string entries
            // and their settings stay.
            foreach (var kvp in infoFamily.GetIntDictionary("FT:")) {
                if (!typeKeys.Contains(kvp.Key)) {
                    infoFamily.RemoveInt(kvp.Key);
                    bCheckFamilyChanges = true;
                }
            }

            if (bCheckFamilyChanges) {
                infoFamily.Save("Saved family type changes for ElectroBIM");
            }

        }

        // When the Family details file sees a change event, at a bare minimum we can change the key settings manually
        public static void FamilyChanged(Autodesk.Revit.DB.Family f) {
            Autodesk.Revit.DB.Document doc = f.Document;
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (!infoFamily.GetBool("bFamilyTypesConfigured")) {
                // Family hasn't finished initializing yet - skip silently
                return;
            }
            PerDocumentData docData = PerDocumentData.GetData(doc);

            List<string> lTypeNames = new List<string>();
            string sRenamedTypeName = "";
            // Loop check family manager, only family manager has bad data state we want to report

            foreach (FamilyType type in doc.FamilyManager.Types) {
                string typeName = type.Name;
                typeName = typeName.TrimEnd();
                if (typeName != "") {
                    lTypeNames.Add(typeName);
                    if (!docData.FamilyTypes.ContainsKey(typeName)) {
                        // Found a name in the Family, but not in PerDocumentData
                        // Renamed the type!
                        sRenamedTypeName = typeName;
                    }
                }
            }

            // Now check opposite, see if FamilyData has any names NOT in Family
            string sDeletedTypeName = "";
            foreach (KeyValuePair<string, int> kvp in docData.FamilyTypes) {
                if (!lTypeNames.Contains(kvp.Key)) {
                    // Doc has deleted a pre-existing type, DELETED OR RENAMED
                    sDeletedTypeName = kvp.Key;
                }
            }

            // A new name appearing while an old name disappears is treated as a rename, so the old
            // index, and with it the settings, moves to the new name.
            if (sRenamedTypeName != "" && sDeletedTypeName != "") {
                // The names are different, but the index stays the same
                docData.FamilyTypes.Add(sRenamedTypeName, docData.FamilyTypes[sDeletedTypeName]);
                docData.FamilyTypes.Remove(sDeletedTypeName);
                docData.bFamilyTypesChanged = true; // Internal/programmatic use
            } else if (sRenamedTypeName != "") {
                // A new type name was added, but it's not been initialized yet
                docData.FamilyTypes.Add(sRenamedTypeName, -1);
                docData.bFamilyTypesChanged = true; // Internal/programmatic use
            } else if (sDeletedTypeName != "") {
                // A family type was deleted
                docData.FamilyTypes.Remove(sDeletedTypeName);
                docData.bFamilyTypesChanged = true; // Internal/programmatic use
            }

            docData.SaveData();

        }

        // Check there is at least one valid family type
        // Error out during validation check otherwise
        public static bool HasValidTypes(Document doc)
        {
            foreach (FamilyType type in doc.FamilyManager.Types)
            {
                string sTypeName = type.Name;

                if (sTypeName == string.Empty) { continue; }

                // All whitespace is removed, so a name made only of spaces or tabs does not count
                // as a valid type.
                sTypeName = new string(sTypeName.Where(c => !char.IsWhiteSpace(c)).ToArray());

                if (sTypeName == "") { continue; }

                // At least one valid type
                return true;
            }

            return false;
        }

        // Revit can't round-trip a family whose only type has the same name as the family:
        // when it opens such a type from a project, it reports the type as blank, and on a
        // family save that has no valid types it skips the whole Family data section -- and
        // anything different from the type it actually saved is eventually permanently lost.
        // So rather than trying to fix the family in place, we give it a second type.
        // Returns false only if the user cancels, in which case the caller should carry on
        // with the export so the data gets out.
        // A rename in the Revit tree does not save the family.
        public static bool EnsureFamilyNotSingleMatchingType(Document doc) {
            if (doc == null || !doc.IsFamilyDocument) return true;
            FamilyManager manager = doc.FamilyManager;
            if (manager == null) return true;

            string familyName = ResolveFamilyName(doc);

            var realTypes = new List<FamilyType>();
            foreach (FamilyType t in manager.Types) realTypes.Add(t);

            bool hazard = false;
            string existingTypeName = "";
            // Names are compared ignoring case, and a blank name counts as matching as well.
            if (realTypes.Count == 1) {
                string name = realTypes[0].Name ?? "";
                bool matches = string.IsNullOrWhiteSpace(name)
                    || (!string.IsNullOrEmpty(familyName) && string.Equals(name, familyName, System.StringComparison.OrdinalIgnoreCase));
                if (matches) {
                    hazard = true;
                    existingTypeName = string.IsNullOrWhiteSpace(name) ? familyName : name;
                }
            } else if (realTypes.Count == 0 && manager.CurrentType != null && string.IsNullOrWhiteSpace(manager.CurrentType.Name)) {
                // The other flavor of the same bug: a family whose "type" Revit has renamed to blank
                hazard = true;
                existingTypeName = familyName;
            }
            if (!hazard) return true;

            // Prefer to clone the lowest configured type index that holds this family's ElectroBIM settings.
            // Fall back to the existing type's own index only if there isn't one; without a copy the new
            // type would silently lose customizations.
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            List<int> configuredIxs = GetConfiguredTypeIndexes(infoFamily);
            // Configured indexes are sorted, so the lowest one holding settings is used as the
            // copy source.
            int ixSourceFallback = configuredIxs.Count > 0 ? configuredIxs[0] : -1;
            if (!(ixSourceFallback > 0) && !string.IsNullOrWhiteSpace(existingTypeName)) {
                // -1 is the default when the type has no mapping, and then no settings are copied.
                ixSourceFallback = infoFamily.GetInt(DMFamily.TypeName(existingTypeName), -1);
            }

            string message =
                "Family Name: " + familyName + "\n\n" +
                "This family has a single type whose name matches the family name. When it is opened from a " +
                "project, Revit reports the type as blank and any ElectroBIM information on it is eventually lost.\n\n" +
                "To prevent this, a new family type will be added (with the same ElectroBIM settings copied onto it). " +
                "The existing type is left unchanged.\n\n" +
                "Enter a name for the new type. It must be different from the family name and the existing type.";

            var hints = new List<string>();
            if (!string.IsNullOrWhiteSpace(familyName)) hints.Add(familyName);
            if (!string.IsNullOrWhiteSpace(existingTypeName) &&
                !hints.Any(d => string.Equals(d, existingTypeName, System.StringComparison.OrdinalIgnoreCase))) {
                hints.Add(existingTypeName);
            }

            var view = new ZallaNix.UIForm.RenameView("Add Family Type", "", hints, message, "", null, null);
            bool? result = view.ShowDialog();
            if (result != true) return false;

            // The name is trimmed before the checks below, so a name that is only spaces is
            // rejected.
            string newName = (view.DataContext as ZallaNix.UIForm.RenameViewModel)?.TextName?.Trim() ?? "";
            if (string.IsNullOrEmpty(newName)) return false;
            // A name equal to the family or the existing type, ignoring case, would bring the same
            // hazard back, so it is rejected the same way as a cancel.
            if (string.Equals(newName, familyName, System.StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(newName, existingTypeName, System.StringComparison.OrdinalIgnoreCase)) return false;

            // The index is claimed before the transaction; if the transaction fails this index is
            // skipped, which PeekNextFamilyType tolerates.
            int ixNew = NextFamilyType(infoFamily);

            // suppress document-changed handling, the type add lands in our own transaction
            bool wasDisabled = Main.bDisabledDocumentChanged;
            // The earlier flag value is restored in finally, so a nested caller that already
            // disabled handling keeps it disabled.
            Main.bDisabledDocumentChanged = true;
            try {
                using (Transaction t = new Transaction(doc, "Add family type")) {
                    t.Start();
                    manager.NewType(newName);
                    infoFamily.SetString("FamilyType:" + ixNew.ToString(), newName);
                    infoFamily.SetInt(DMFamily.TypeName(newName), ixNew);
                    if (ixSourceFallback > 0) {
                        CopyFamilyTypeValues(infoFamily, ixSourceFallback, ixNew);
                    }
                    // Saves inside the open transaction, since the stored entity can only be
                    // written while one is open.
                    infoFamily.SaveDuringTransaction();
                    t.Commit();
                }
            } finally {
                Main.bDisabledDocumentChanged = wasDisabled;
            }

            // Register it straight away -- NewType fires FamilyChangedEvent but whether that
            // reaction sits in our queue or runs synchronously, relying on it has already
            // failed once, leaving the next AddFamilyType on this document with no source type.
            PerDocumentData docData = PerDocumentData.GetData(doc);
            docData.FamilyTypes[newName] = ixNew;
            docData.SaveData();
            return true;
        }

        // All family type indexes that actually hold settings, lowest first.
        // This does NOT mean every configured type has its own ("FT:") entry -- the old
        // bookkeeping shared one index between a type and a same-named other candidate --
        // so candidate settings sources must be bounded with this list.
        private static List<int> GetConfiguredTypeIndexes(DMElementInfo infoFamily) {
            var indexes = new List<int>();
            Field fieldStrings = infoFamily.schema.GetField("strings");
            IDictionary<string, string> dictStrings = infoFamily.table.Get<IDictionary<string, string>>(fieldStrings);
            foreach (KeyValuePair<string, string> kvp in dictStrings) {
                int ix;
                // Keys whose suffix does not parse as a positive integer are ignored, and
                // duplicates are added only once.
                if (kvp.Key.StartsWith("FamilyType:") &&
                    int.TryParse(kvp.Key.Substring("FamilyType:".Length), out ix) &&
                    ix > 0 && !indexes.Contains(ix)) {
                    indexes.Add(ix);
                }
            }
            indexes.Sort();
            return indexes;
        }

        // Add a brand new family type and wire up our index bookkeeping.
        // copyFrom - the type whose parameter values and ElectroBIM info get copied onto the new
        // type. Pass null to start from a blank type.
        // CurrentType is switched to copyFrom before NewType, so Revit copies its parameter values.
        public static int AddFamilyType(Document doc, string newTypeName, FamilyType copyFrom,
                                        out bool copiedSettings, out string settingsSource) {
            copiedSettings = false;
            settingsSource = "none";
            if (doc == null || !doc.IsFamilyDocument) return 0;
            FamilyManager manager = doc.FamilyManager;
            if (manager == null) return 0;

            DMElementInfo infoFamily = null;
            bool familyConfigured = false;
            try {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                familyConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            } catch { familyConfigured = false; }

            // Settings live on the index, not the name -- resolve the index of the copy source
            // only if the family has actually been initialized (avoids creating index 1
            // ahead of InitFamilyTypes, which would throw it off).
            int ixCopySource = 0;
            if (familyConfigured && copyFrom != null) {
                string copyName = "";
                try { copyName = (copyFrom.Name ?? "").TrimEnd(); } catch { }
                if (copyName != "") {
                    // The source's index is looked up by trimmed name; a missing mapping (-1)
                    // becomes 0, which means nothing is copied.
                    ixCopySource = infoFamily.GetInt(DMFamily.TypeName(copyName), -1);
                    if (ixCopySource < 0) ixCopySource = 0;
                } else {
                    // The source is unnamed, the same situation EnsureFamilyNotSingleMatchingType
                    // handles for parts being exported. Same fallback: a configured index, so the
                    // copy still carries real settings, anything else would be a silent loss.
                    List<int> configuredIxs = GetConfiguredTypeIndexes(infoFamily);
                    ixCopySource = configuredIxs.Count > 0 ? configuredIxs[0] : 0;
                }
            }
            if (copyFrom != null) {
                // Reports where the settings came from: "familyLevel" when the family has no
                // indexes yet, "copied" when an index was found, "sourceUnmapped" otherwise.
                settingsSource = !familyConfigured ? "familyLevel"
                               : ixCopySource > 0 ? "copied"
                               : "sourceUnmapped";
            }

            // An unconfigured family gets no index (0) so InitFamilyTypes can number types from 1
            // later.
            int ixNew = familyConfigured ? NextFamilyType(infoFamily) : 0;

            // This is our own transaction -- suppress handling of the document-changed event it raises
            bool wasDisabled = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try {
                using (Transaction t = new Transaction(doc, "Add family type")) {
                    t.Start();

                    // Switch to the source type first so the new type inherits its actual values
                    if (copyFrom != null) manager.CurrentType = copyFrom;
                    manager.NewType(newTypeName);

                    if (familyConfigured) {
                        // Register in this family's plugin data and route via ExtensibleStorage
                        infoFamily.SetString("FamilyType:" + ixNew.ToString(), newTypeName);
                        infoFamily.SetInt(DMFamily.TypeName(newTypeName), ixNew);
                        if (ixCopySource > 0) {
                            // manager.NewType already copied the Revit parameter values -- this
                            // brings along the ElectroBIM info that lives in our extensible storage
                            CopyFamilyTypeValues(infoFamily, ixCopySource, ixNew);
                            copiedSettings = true;
                        }
                        infoFamily.SaveDuringTransaction();
                    }
                    t.Commit();
                }
            } finally {
                Main.bDisabledDocumentChanged = wasDisabled;
            }

            // Register the new type index straight away. NewType does fire FamilyChangedEvent,
            // but relying on that reaction has already failed once, leaving doc.FamilyTypes
            // empty and every subsequent AddFamilyType on this document without a source type.
            if (familyConfigured) RegisterInPerDocumentData(doc, null, newTypeName, ixNew);
            return ixNew;
        }

        // Add and/or remove entries from the per-document FamilyTypes name->index map, and persist it.
        private static void RegisterInPerDocumentData(Document doc, string removeName, string addName, int ixFamilyType) {
            PerDocumentData docData = PerDocumentData.GetData(doc);
            // An empty map means the document was never reconciled, and nothing is written so the
            // first reconcile starts clean.
            if (docData == null || docData.FamilyTypes.Count == 0) return;
            if (!string.IsNullOrEmpty(removeName)) docData.FamilyTypes.Remove(removeName);
            if (!string.IsNullOrEmpty(addName) && ixFamilyType > 0) docData.FamilyTypes[addName] = ixFamilyType;
            docData.SaveData();
        }

        // Rename an existing family type and move its plugin settings onto the new name
        public static bool RenameFamilyType(Document doc, FamilyType type, string newTypeName) {
            if (doc == null || !doc.IsFamilyDocument || type == null) return false;
            FamilyManager manager = doc.FamilyManager;
            if (manager == null) return false;

            string oldName = "";
            try { oldName = (type.Name ?? "").TrimEnd(); } catch { }

            DMElementInfo infoFamily = null;
            bool familyConfigured = false;
            try {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                familyConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            } catch { familyConfigured = false; }
            int ix = 0;
            // -1 when the old name has no mapping; only a positive index is moved below.
            if (familyConfigured && oldName != "") ix = infoFamily.GetInt(DMFamily.TypeName(oldName), -1);

            bool moved = false;
            bool wasDisabled = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try {
                using (Transaction t = new Transaction(doc, "Rename family type")) {
                    t.Start();
                    // RenameCurrentType acts on the current type, so the target must be made
                    // current first.
                    manager.CurrentType = type;
                    manager.RenameCurrentType(newTypeName);

                    if (ix > 0) {
                        // The old name key is removed before the new one is set, so the index
                        // belongs to just one name; the index and its settings stay unchanged.
                        infoFamily.RemoveInt(DMFamily.TypeName(oldName));
                        infoFamily.SetInt(DMFamily.TypeName(newTypeName), ix);
                        infoFamily.SetString("FamilyType:" + ix.ToString(), newTypeName);
                        infoFamily.SaveDuringTransaction();
                        moved = true;
                    }
                    t.Commit();
                }
            } finally {
                Main.bDisabledDocumentChanged = wasDisabled;
            }

            // Per-document data is updated even when no index moved; a non-positive ix only
            // removes the old name.
            if (familyConfigured) RegisterInPerDocumentData(doc, oldName, newTypeName, ix);
            return moved;
        }

        // Fix the per-family index bookkeeping (not PerDocumentData) after a project-side RENAME.
        // The stored index is matched by the old type name and claimed under the new one.
        // Only acts when the family has been configured by ElectroBIM (this family's plugin data
        // actually holds this index).
        // Confined to one family's own plugin data -- touches no other family or index set.
        // To be called inside an open transaction.
        public static bool RemapProjectTypeName(FamilySymbol fs, string oldName, string newName, out bool hadSettings) {
            hadSettings = false;
            if (fs == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return false;
            Family family = fs.Family;
            if (family == null) return false;
            DMElementInfo infoFamily;
            try {
                infoFamily = ElementInfo.GetFamilyInfo(family);
            } catch { return false; }
            if (infoFamily == null) return false;

            int ixFamilyType;
            // Zero or negative means no index is assigned, so there is nothing to remap.
            if (!infoFamily.TryGetInt(DMFamily.TypeName(oldName), out ixFamilyType) || ixFamilyType <= 0) {
                return false; // no settings stored for this type
            }

            hadSettings = true;
            // Editability is checked only after finding settings, so hadSettings can still report
            // them when the write is not possible.
            if (!Utilities.Extensions.DmExtensions.IsEditable(family)) {
                // User canceled the checkout. Write can't work, but hadSettings still reports the truth.
                return false;
            }

            // Claim the index under the new name
            infoFamily.RemoveInt(DMFamily.TypeName(oldName));
            infoFamily.SetInt(DMFamily.TypeName(newName), ixFamilyType);
            infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), newName);
            infoFamily.SaveDuringTransaction();
            return true;
        }

        // Delete an existing family type, including its plugin settings (those are stored on the
        // family, not the type, so without this they'd be orphaned rather than removed)
        public static void DeleteFamilyType(Document doc, FamilyType type) {
            if (doc == null || !doc.IsFamilyDocument || type == null) return;
            FamilyManager manager = doc.FamilyManager;
            if (manager == null) return;

            string oldName = "";
            try { oldName = (type.Name ?? "").TrimEnd(); } catch { }

            DMElementInfo infoFamily = null;
            bool familyConfigured = false;
            try {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                familyConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            } catch { familyConfigured = false; }

            bool wasDisabled = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try {
                using (Transaction t = new Transaction(doc, "Delete family type")) {
                    t.Start();
                    // DeleteCurrentType acts on the current type, so the target is made current
                    // first.
                    manager.CurrentType = type;
                    manager.DeleteCurrentType();

                    if (familyConfigured && oldName != "") {
                        // Only the name-to-index entry is removed; the index's stored values and
                        // its "FamilyType:" name entry stay.
                        infoFamily.RemoveInt(DMFamily.TypeName(oldName));
                        infoFamily.SaveDuringTransaction();
                    }
                    t.Commit();
                }
            } finally {
                Main.bDisabledDocumentChanged = wasDisabled;
            }

            if (familyConfigured && oldName != "") RegisterInPerDocumentData(doc, oldName, null, 0);
        }

        // Resolve the family name for a family document.
        // Prefers the owner family's name, then the file name, then the document title.
        public static string ResolveFamilyName(Document doc) {
            string name = doc.OwnerFamily?.Name;
            if (!string.IsNullOrEmpty(name)) return name;
            // Extension is stripped so the name compares equal to a type name. With no path, the
            // title is used, and an empty string comes back when all three are empty.
            if (!string.IsNullOrEmpty(doc.PathName)) return Path.GetFileNameWithoutExtension(doc.PathName);
            if (!string.IsNullOrEmpty(doc.Title)) return Path.GetFileNameWithoutExtension(doc.Title);
            return "";
        }
        #endregion
    }
}
