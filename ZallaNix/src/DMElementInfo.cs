/*
 * Wraps the extensible-storage data of one Revit element. The first entity (`table`) holds four
 * string-keyed maps named strings, ints, doubles and bools, and an optional second entity
 * (`table2`) holds a map named ids of ElementId values. Getters read a map straight from its
 * entity. Setters edit a map, write it back with `Set` and raise `bDirty`, plus `bDirtyIds` for
 * ids; the element only receives the entities when `Save` or `SaveDuringTransaction` calls
 * `SetEntity`. `IndexKey` scopes keys by family type and connector, numbered keys under a shared
 * base form lists, and whole maps can be copied between instances or streamed as text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Holds one element together with its storage entities and the dirty flags that decide what a
    /// save writes. Instances built without a second schema leave `schema2` and `table2` null, so
    /// every id method here can only be used on instances made with the five-argument constructor.
    /// </summary>
    public class DMElementInfo
    {
        /// <summary>
        /// Schema whose fields "strings", "ints", "doubles" and "bools" are looked up by name on
        /// every access.
        /// </summary>
        public Schema schema;
        /// <summary>
        /// Working copy of the element's entity for `schema`; edits stay here until a save stores
        /// it on the element.
        /// </summary>
        public Entity table;
        /// <summary>
        /// Schema holding the "ids" map field; null unless supplied to the five-argument
        /// constructor.
        /// </summary>
        public Schema schema2;
        /// <summary>
        /// Entity for `schema2`; `SaveDuringTransaction` and `Clear`/`Copy` test it for null to
        /// decide whether ids are handled at all.
        /// </summary>
        public Entity table2;
        public Element element;
        /// <summary>
        /// Set by any setter or remover that changes a map, and cleared only after
        /// `SaveDuringTransaction` has written the entities.
        /// </summary>
        public bool bDirty = false;
        /// <summary>
        /// Marks that the ids map changed, so `SaveDuringTransaction` also prunes and writes
        /// `table2`; never raised without `bDirty` in the id methods.
        /// </summary>
        public bool bDirtyIds = false;
        /// <summary>
        /// Reads the entity for `s` from the family instance itself, with no id storage.
        /// </summary>
        public DMElementInfo(Schema s, FamilyInstance e)
        {
            element = e;
            schema = s;
            table = element.GetEntity(schema);
            schema2 = null;
            table2 = null;
            bDirty = false;
            bDirtyIds = false;
        }

        /// <summary>
        /// Uses an entity the caller already fetched or built, with no id storage.
        /// </summary>
        public DMElementInfo(Schema s, Element el, Entity en)
        {
            element = el;
            schema = s;
            table = en;
            schema2 = null;
            table2 = null;
            bDirty = false;
            bDirtyIds = false;
        }

        /// <summary>
        /// The only constructor that sets `schema2` and `table2`, which the id methods need.
        /// </summary>
        public DMElementInfo(Schema s, Schema s2, Element el, Entity en, Entity en2)
        {
            element = el;
            schema = s;
            table = en;
            schema2 = s2;
            table2 = en2;
            bDirty = false;
            bDirtyIds = false;
        }

        /// <summary>
        /// Saves under a fixed transaction name.
        /// </summary>
        public void Save() => Save("trans");

        /// <summary>
        /// Writes pending changes inside a transaction named `sTransaction`. It does nothing when
        /// nothing is dirty or no element is attached.
        /// </summary>
        public void Save(string sTransaction)
        {
            if (bDirty && element != null)
            {
                using (Transaction trans = new Transaction(element.Document, sTransaction))
                {
                    // `toCommit` keeps the result of `StartIfModifiable`, and the commit below
                    // only runs when it is true. The entities are written in between either way.
                    bool toCommit = trans.StartIfModifiable(element.Document);
                    SaveDuringTransaction();

                    if (toCommit)
                    {
                        trans.CommitIfStarted(element.Document, true);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the working entities on the element and must run while the document can be
        /// modified, because `SetEntity` needs an open transaction. It is a no-op when `bDirty` is
        /// false.
        /// </summary>
        public void SaveDuringTransaction()
        {
            if (bDirty)
            {
                // Returning here leaves both flags set, so a later save tries again with the same
                // pending data.
                if (!element.IsEditable())
                    return;

                // The value maps are written on every dirty save, even when only ids changed.
                element.SetEntity(table);

                if (table2 != null)
                {
                    if (bDirtyIds)
                    {
                        // Stale ids are pruned just before `table2` is stored, so ids of deleted
                        // elements never reach the element. The ids map is written only when the
                        // ids themselves changed.
                        CheckIds();
                        element.SetEntity(table2);
                    }
                }

                // The flags are cleared only after both `SetEntity` calls. An exception above
                // leaves the data still marked dirty.
                bDirty = false;
                bDirtyIds = false;

                element.SetModifiedTimeStamp();                
            }
        }

        /// <summary>
        /// Copies the four value maps from `infoRecover` into this entity and stores it on the
        /// element at once. It needs an open transaction and neither reads nor sets the dirty
        /// flags. Fields are looked up in each side's own schema, so the two schemas only need
        /// matching field names. Ids are not copied.
        /// </summary>
        public void TransferData(DMElementInfo infoRecover)
        {
            IDictionary<string, string> dictStrings = infoRecover.table.Get<IDictionary<string, string>>(infoRecover.schema.GetField("strings"));
            IDictionary<string, int> dictInts = infoRecover.table.Get<IDictionary<string, int>>(infoRecover.schema.GetField("ints"));
            // Doubles are read and written with `UnitTypeId.Custom`, as everywhere else in this
            // class.
            IDictionary<string, double> dictDoubles = infoRecover.table.Get<IDictionary<string, double>>(infoRecover.schema.GetField("doubles"), UnitTypeId.Custom);
            IDictionary<string, bool> dictBools = infoRecover.table.Get<IDictionary<string, bool>>(infoRecover.schema.GetField("bools"));

            this.table.Set<IDictionary<string, string>>(this.schema.GetField("strings"), dictStrings);
            this.table.Set<IDictionary<string, int>>(this.schema.GetField("ints"), dictInts);
            this.table.Set<IDictionary<string, double>>(this.schema.GetField("doubles"), dictDoubles, UnitTypeId.Custom);
            this.table.Set<IDictionary<string, bool>>(this.schema.GetField("bools"), dictBools);

            // Storing on the element here bypasses `Save`, so `bDirty` keeps whatever value it
            // had.
            this.element.SetEntity(this.table);
        }

        /// <summary>
        /// Writes the four value maps as plain text in the fixed order strings, ints, doubles,
        /// bools. Each section is an opening tag line, then one key line followed by one value line
        /// per entry, then a closing tag line. `ImportData` expects exactly this order.
        /// </summary>
        public void ExportData(StreamWriter fExport)
        {
            IDictionary<string, string> dictStrings = this.table.Get<IDictionary<string, string>>(this.schema.GetField("strings"));
            fExport.WriteLine("<STRINGS>");
            foreach (KeyValuePair<string, string> kvp in dictStrings)
            {
                fExport.WriteLine(kvp.Key);
                fExport.WriteLine(kvp.Value);
            }
            fExport.WriteLine("</STRINGS>");

            IDictionary<string, int> dictInts = this.table.Get<IDictionary<string, int>>(this.schema.GetField("ints"));
            fExport.WriteLine("<INTS>");
            foreach (KeyValuePair<string, int> kvp in dictInts)
            {
                fExport.WriteLine(kvp.Key);
                fExport.WriteLine(kvp.Value.ToString());
            }
            fExport.WriteLine("</INTS>");

            IDictionary<string, double> dictDoubles = this.table.Get<IDictionary<string, double>>(this.schema.GetField("doubles"), UnitTypeId.Custom);
            fExport.WriteLine("<DOUBLES>");
            foreach (KeyValuePair<string, double> kvp in dictDoubles)
            {
                fExport.WriteLine(kvp.Key);
                // Doubles use the default `ToString()` form, and `ImportData` turns that text back
                // into a double with `DMUtil.atof`.
                fExport.WriteLine(kvp.Value.ToString());
            }
            fExport.WriteLine("</DOUBLES>");

            IDictionary<string, bool> dictBools = this.table.Get<IDictionary<string, bool>>(this.schema.GetField("bools"));
            fExport.WriteLine("<BOOLS>");
            foreach (KeyValuePair<string, bool> kvp in dictBools)
            {
                fExport.WriteLine(kvp.Key);
                // Booleans are stored as "T" or "F"; on import only "T" becomes true.
                if (kvp.Value)
                {
                    fExport.WriteLine("T");
                }
                else
                {
                    fExport.WriteLine("F");
                }
            }
            fExport.WriteLine("</BOOLS>");
        }

        /// <summary>
        /// Merges a stream written by `ExportData` into the current maps. Keys in the stream
        /// replace existing values, and keys absent from the stream are kept. The result is stored
        /// on the element directly, so an open transaction is required and the dirty flags are not
        /// touched.
        /// </summary>
        public void ImportData(StreamReader fImport)
        {
            IDictionary<string, string> dictStrings = this.table.Get<IDictionary<string, string>>(this.schema.GetField("strings"));
            IDictionary<string, int> dictInts = this.table.Get<IDictionary<string, int>>(this.schema.GetField("ints"));
            IDictionary<string, double> dictDoubles = this.table.Get<IDictionary<string, double>>(this.schema.GetField("doubles"), UnitTypeId.Custom);
            IDictionary<string, bool> dictBools = this.table.Get<IDictionary<string, bool>>(this.schema.GetField("bools"));

            // Each section header check consumes one line whether or not it matches. Sections must
            // therefore follow one another in the export order with nothing between them.
            string sLine = fImport.ReadLine();
            if (sLine == "<STRINGS>")
            {
                // Lines are read in key/value pairs until the closing tag. A key line equal to the
                // closing tag ends the section before any value is read.
                while (sLine != "</STRINGS>")
                {
                    sLine = fImport.ReadLine();
                    if (sLine != "</STRINGS>")
                    {
                        string sValue = fImport.ReadLine();
                        // `Remove` before `Add` makes a repeated key overwrite the earlier value
                        // instead of making `Add` throw.
                        dictStrings.Remove(sLine);
                        dictStrings.Add(sLine, sValue);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // This line must be the ints header. A strings section that was skipped because its
            // header did not match has already used up the line that followed it.
            sLine = fImport.ReadLine();
            if (sLine == "<INTS>")
            {
                while (sLine != "</INTS>")
                {
                    sLine = fImport.ReadLine();
                    if (sLine != "</INTS>")
                    {
                        string sValue = fImport.ReadLine();
                        dictInts.Remove(sLine);
                        // Int text is turned into a number by `DMUtil.atoi`.
                        dictInts.Add(sLine, DMUtil.atoi(sValue));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            sLine = fImport.ReadLine();
            if (sLine == "<DOUBLES>")
            {
                while (sLine != "</DOULBES>")
                {
                    sLine = fImport.ReadLine();
                    if (sLine != "</DOUBLES>")
                    {
                        string sValue = fImport.ReadLine();
                        dictDoubles.Remove(sLine);
                        // Double text is turned into a number by `DMUtil.atof`.
                        dictDoubles.Add(sLine, DMUtil.atof(sValue));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            sLine = fImport.ReadLine();
            if (sLine == "<BOOLS>")
            {
                while (sLine != "</BOOLS>")
                {
                    sLine = fImport.ReadLine();
                    if (sLine != "</BOOLS>")
                    {
                        string sValue = fImport.ReadLine();
                        dictBools.Remove(sLine);
                        // Any value line other than exactly "T", including "t" or "true", is
                        // imported as false.
                        if (sValue == "T")
                        {
                            dictBools.Add(sLine, true);
                        }
                        else
                        {
                            dictBools.Add(sLine, false);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // All four maps are written back even if their sections were absent, which leaves them
            // as they were read.
            this.table.Set<IDictionary<string, string>>(this.schema.GetField("strings"), dictStrings);
            this.table.Set<IDictionary<string, int>>(this.schema.GetField("ints"), dictInts);
            this.table.Set<IDictionary<string, double>>(this.schema.GetField("doubles"), dictDoubles, UnitTypeId.Custom);
            this.table.Set<IDictionary<string, bool>>(this.schema.GetField("bools"), dictBools);

            this.element.SetEntity(this.table);
        }

        /// <summary>
        /// Builds a key scoped to a family type, e.g. `IndexKey(3, "Width")` gives "3::Width". The
        /// same pattern is used across all four value maps.
        /// </summary>
        public static string IndexKey(int ixFamilyType, string sKey)
        {
            return ixFamilyType.ToString() + "::" + sKey;
        }

        /// <summary>
        /// A null type index becomes "??", so `IndexKey(null, "Width")` gives "??::Width". A
        /// non-null value gives the same key as the int overload.
        /// </summary>
        public static string IndexKey(int? ixFamilyType, string sKey)
        {
            return (ixFamilyType?.ToString() ?? "??") + "::" + sKey;
        }

        /// <summary>
        /// Adds a connector scope, e.g. `IndexKey(3, 1, "Flow")` gives "3::1::Flow".
        /// </summary>
        public static string IndexKey(int ixFamilyType, int ixFamilyConnector, string sKey)
        {
            return ixFamilyType.ToString() + "::" +
                   ixFamilyConnector.ToString() + "::" + sKey;
        }

        /// <summary>
        /// Either index may be null and is then written as "??", e.g. `IndexKey(null, 2, "Len")`
        /// gives "??::2::Len".
        /// </summary>
        public static string IndexKey(int? ixFamilyType, int? ixFamilyConnector, string sKey)
        {
            string indexFamType = ixFamilyType?.ToString() ?? "??";
            string indexFamConnector = ixFamilyConnector?.ToString() ?? "??";
            return indexFamType + "::" + indexFamConnector + "::" + sKey;
        }

        /// <summary>
        /// Empties all four value maps, and the id map too when it exists. bDirty is set, and
        /// bDirtyIds too when the id map exists.
        /// </summary>
        public void Clear()
        {
            // Each map is read, emptied and written back with `Set`. Nothing reaches the element
            // until a save calls `SetEntity`.
            Field fieldStrings = schema.GetField("strings");
            IDictionary<string, string> dictStrings = table.Get<IDictionary<string, string>>(fieldStrings);
            dictStrings.Clear();
            table.Set<IDictionary<string, string>>(fieldStrings, dictStrings);
            Field fieldInts = schema.GetField("ints");
            IDictionary<string, int> dictInts = table.Get<IDictionary<string, int>>(fieldInts);
            dictInts.Clear();
            table.Set<IDictionary<string, int>>(fieldInts, dictInts);
            Field fieldDoubles = schema.GetField("doubles");
            IDictionary<string, double> dictDoubles = table.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom);
            dictDoubles.Clear();
            table.Set<IDictionary<string, double>>(fieldDoubles, dictDoubles, UnitTypeId.Custom);
            Field fieldBools = schema.GetField("bools");
            IDictionary<string, bool> dictBools = table.Get<IDictionary<string, bool>>(fieldBools);
            dictBools.Clear();
            table.Set<IDictionary<string, bool>>(fieldBools, dictBools);
            if (table2 != null)
            {
                Field fieldIds = schema2.GetField("ids");
                IDictionary<string, ElementId> dictIds = table2.Get<IDictionary<string, ElementId>>(fieldIds);
                dictIds.Clear();
                table2.Set<IDictionary<string, ElementId>>(fieldIds, dictIds);
                bDirtyIds = true;
            }

            // `bDirty` is raised even when the maps were already empty.
            bDirty = true;
        }

        /// <summary>
        /// Replaces this instance's value maps, and its ids when `table2` exists, with those of
        /// `infoSource`. Both flags are marked so the next save writes everything. Fields come from
        /// `this.schema` and `this.schema2` but are also used to read `infoSource`'s entities, so
        /// both sides are expected to share the same schemas.
        /// </summary>
        public void Copy(DMElementInfo infoSource)
        {
            Field fieldStrings = this.schema.GetField("strings");
            this.table.Set<IDictionary<string, string>>(fieldStrings, infoSource.table.Get<IDictionary<string, string>>(fieldStrings));
            Field fieldInts = this.schema.GetField("ints");
            this.table.Set<IDictionary<string, int>>(fieldInts, infoSource.table.Get<IDictionary<string, int>>(fieldInts));
            Field fieldDoubles = this.schema.GetField("doubles");
            this.table.Set<IDictionary<string, double>>(fieldDoubles, infoSource.table.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom), UnitTypeId.Custom);
            Field fieldBools = this.schema.GetField("bools");
            this.table.Set<IDictionary<string, bool>>(fieldBools, infoSource.table.Get<IDictionary<string, bool>>(fieldBools));
            if (table2 != null)
            {
                Field fieldIds = this.schema2.GetField("ids");
                // When the source has no id entity, this instance's ids are emptied rather than
                // left as they were, so the copy mirrors the source fully.
                if (infoSource.table2 != null)
                {
                    this.table2.Set<IDictionary<string, ElementId>>(fieldIds, infoSource.table2.Get<IDictionary<string, ElementId>>(fieldIds));
                }
                else
                {
                    IDictionary<string, ElementId> dictIds = this.table2.Get<IDictionary<string, ElementId>>(fieldIds);
                    dictIds.Clear();
                    this.table2.Set<IDictionary<string, ElementId>>(fieldIds, dictIds);
                }
            }
            // `bDirtyIds` is raised even when `table2` is null; `SaveDuringTransaction` ignores it
            // in that case.
            bDirty = true;
            bDirtyIds = true;
        }

        /// <summary>
        /// Reads the connector index stored as an int under the name `DMFamily.ConnectorName`
        /// builds. A missing entry gives 0.
        /// </summary>
        public int GetIxFamilyConnector(string sConnectorDescription)
        {
            return GetInt(DMFamily.ConnectorName(sConnectorDescription));
        }

        /// <summary>
        /// Picks between a value scoped to the instance's family type and the unscoped value. The
        /// type index is the int stored under the name `DMFamily.TypeName` builds from the symbol
        /// name, and the scoped value wins only when the type-scoped bool `sOverrideKey` is true.
        /// </summary>
        public string GetOverrideString(FamilyInstance fi, string sKey, string sOverrideKey)
        {
            // An unknown type name reads as 0, so the lookups below then use the "0::" scope.
            int ixFamType = GetInt(DMFamily.TypeName(fi.Symbol.Name));
            if (GetBool(ixFamType, sOverrideKey))
            {
                return GetString(ixFamType, sKey);
            }
            else
            {
                return GetString(sKey);
            }
        }

        /// <summary>
        /// The scoped `GetString` overloads only build a key with `IndexKey` and forward to the
        /// plain-key versions below.
        /// </summary>
        public string GetString(int ixFamilyType, string sKey)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, sKey));
        }

        public string GetString(int? ixFamilyType, string sKey)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, sKey));
        }

        public string GetString(int ixFamilyType, int ixFamilyConnector, string sKey)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        public string GetString(int? ixFamilyType, int? ixFamilyConnector, string sKey)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        /// <summary>
        /// A missing key reads as an empty string. Use `TryGetString` to tell a missing key from a
        /// stored empty value.
        /// </summary>
        public string GetString(string sKey)
        {
            return GetString(sKey, "");
        }

        public string GetString(int ixFamilyType, string sKey, string sDefault)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, sKey), sDefault);
        }

        public string GetString(int? ixFamilyType, string sKey, string sDefault)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, sKey), sDefault);
        }

        public string GetString(int ixFamilyType, int ixFamilyConnector, string sKey, string sDefault)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey), sDefault);
        }

        public string GetString(int? ixFamilyType, int? ixFamilyConnector, string sKey, string sDefault)
        {
            return GetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey), sDefault);
        }

        /// <summary>
        /// Every string read resolves here: the map is fetched from the entity on each call and
        /// `sDefault` is returned when the key is absent.
        /// </summary>
        public string GetString(string sKey, string sDefault)
        {
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            if (dict.TryGetValue(sKey, out string sReturn))
            {
                return sReturn;
            }
            else
            {
                return sDefault;
            }
        }

        /// <summary>
        /// Returns false when the key is absent, and `sReturn` then holds the dictionary's default
        /// rather than the "" assigned first.
        /// </summary>
        public bool TryGetString(string sKey, out string sReturn)
        {
            sReturn = "";
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            return dict.TryGetValue(sKey, out sReturn);
        }

        public void SetString(int ixFamilyType, string sKey, string sValue)
        {
            SetString(DMElementInfo.IndexKey(ixFamilyType, sKey), sValue);
        }

        public void SetString(int? ixFamilyType, string sKey, string sValue)
        {
            SetString(DMElementInfo.IndexKey(ixFamilyType, sKey), sValue);
        }

        public void SetString(int ixFamilyType, int ixFamilyConnector, string sKey, string sValue)
        {
            SetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey), sValue);
        }

        public void SetString(int? ixFamilyType, int? ixFamilyConnector, string sKey, string sValue)
        {
            SetString(DMElementInfo.IndexKey(ixFamilyType, ixFamilyConnector, sKey), sValue);
        }

        /// <summary>
        /// Every string write resolves here. Unchanged values leave `bDirty` alone, so a save after
        /// setting the same value writes nothing.
        /// </summary>
        public void SetString(string sKey, string sValue)
        {
            // Null is stored as "", so `GetString` never returns null for a key set here.
            sValue = sValue ?? "";
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            if (!dict.TryGetValue(sKey, out string sTemp) || sTemp != sValue)
            {
                bDirty = true;
                // `Remove` then `Add` replaces an existing key, because `Add` on a present key
                // throws.
                dict.Remove(sKey);
                dict.Add(sKey, sValue);
                table.Set<IDictionary<string, string>>(field, dict);
            }
        }

        /// <summary>
        /// Only marks dirty when the key existed.
        /// </summary>
        public void RemoveString(string sKey)
        {
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            if (dict.ContainsKey(sKey))
            {
                bDirty = true;
                dict.Remove(sKey);
                table.Set<IDictionary<string, string>>(field, dict);
            }
        }

        /// <summary>
        /// Removes every string whose key starts with `prefix` (ordinal match) and returns how many
        /// went. `bDirty` is raised even when the count is 0.
        /// </summary>
        public int RemoveStringsWithPrefix(string prefix)
        {
            int removed = 0;
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            // Keys are collected into a list first, because removing while enumerating the live
            // key collection would invalidate the enumerator.
            var keysToRemove = dict.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            foreach (var k in keysToRemove)
                if (dict.Remove(k)) removed++;

            table.Set<IDictionary<string, string>>(field, dict);
            bDirty = true;
            return removed;
        }

        /// <summary>
        /// Returns a detached copy of entries whose keys start with `sKeyBase`, skipping null
        /// values. This uses the default `StartsWith`, which is culture-sensitive, unlike the
        /// ordinal match in the `Remove...WithPrefix` methods.
        /// </summary>
        public Dictionary<string, string> GetStringDictionary(string sKeyBase)
        {
            Dictionary<string, string> dCopy = new Dictionary<string, string>();

            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);

            foreach (KeyValuePair<string, string> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    if (kvp.Value != null)
                    {
                        if (!dCopy.ContainsKey(kvp.Key))
                        {
                            dCopy.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            return dCopy;
        }

        /// <summary>
        /// Collects the distinct values of keys starting with `sKeyBase`, in the map's enumeration
        /// order rather than by numeric suffix. A base such as "Pipe" also matches "PipeSize", so a
        /// base should not be a prefix of unrelated keys.
        /// </summary>
        public List<string> GetStringList(string sKeyBase)
        {
            List<string> lsReturn = new List<string>();

            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);

            foreach (KeyValuePair<string, string> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    if (!lsReturn.Contains(kvp.Value))
                    {
                        lsReturn.Add(kvp.Value);
                    }
                }
            }
            return lsReturn;
        }

        /// <summary>
        /// Deletes all keys starting with `sKeyBase`. `bDirty` is raised only when at least one key
        /// was removed.
        /// </summary>
        public void ClearStringList(string sKeyBase)
        {
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            List<string> keysToRemove = new List<string>();
            foreach (KeyValuePair<string, string> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            if (keysToRemove.Count > 0)
            {
                foreach (string sKey in keysToRemove)
                {
                    dict.Remove(sKey);
                }
                bDirty = true;
                table.Set<IDictionary<string, string>>(field, dict);
            }
        }

        /// <summary>
        /// Adds `sValue` to the numbered list under `sKeyBase` unless it is already there, and
        /// returns its index. With "Pipe0"="A" and "Pipe1"="B", `SetStringList("Pipe", "B")`
        /// returns 1 without writing, and `SetStringList("Pipe", "C")` writes "Pipe2" and returns
        /// 2.
        /// </summary>
        public int SetStringList(string sKeyBase, string sValue)
        {
            Field field = schema.GetField("strings");
            IDictionary<string, string> dict = table.Get<IDictionary<string, string>>(field);
            int n = 0;
            // The scan stops at the first missing index. If "Pipe1" were removed, a new value
            // would go into slot 1, and values stored after the gap would not be checked for
            // duplicates.
            while (dict.TryGetValue(sKeyBase + n.ToString(), out string current))
            {
                if (current == sValue)
                {
                    return n;
                }
                n++;
            }
            SetString(sKeyBase + n.ToString(), sValue);
            bDirty = true;
            return n;
        }

        /// <summary>
        /// Same override choice as `GetOverrideString`, for ints.
        /// </summary>
        public int GetOverrideInt(FamilyInstance fi, string sKey, string sOverrideKey)
        {
            int ixFamType = GetInt(DMFamily.TypeName(fi.Symbol.Name));
            if (GetBool(ixFamType, sOverrideKey))
            {
                return GetInt(ixFamType, sKey);
            }
            else
            {
                return GetInt(sKey);
            }
        }

        /// <summary>
        /// The element's own unscoped value wins. Only when it is 0 does the method fall back to
        /// the type-scoped value in `infoFamily`, using the type index `infoFamily` stores for the
        /// instance's symbol name. A stored 0 cannot be told apart from a missing key.
        /// </summary>
        public int GetDefaultInt(string sKey, FamilyInstance fi, DMElementInfo infoFamily)
        {
            int iReturn = GetInt(sKey);
            if (iReturn == 0)
            {
                int ixFamType = infoFamily.GetInt(DMFamily.TypeName(fi.Symbol.Name));
                iReturn = infoFamily.GetInt(ixFamType, sKey);
            }
            return iReturn;
        }

        /// <summary>
        /// Looks in the reverse order from the other overload: the type-scoped value first, then
        /// the unscoped one when the scoped value is 0.
        /// </summary>
        public int GetDefaultInt(string sKey, FamilyInstance fi)
        {
            int ixFamType = GetInt(DMFamily.TypeName(fi.Symbol.Name));
            int iReturn = GetInt(ixFamType, sKey);
            if (iReturn == 0)
            {
                iReturn = GetInt(sKey);
            }
            return iReturn;
        }

        public int GetInt(int ixFamilyType, string sKey)
        {
            return GetInt(IndexKey(ixFamilyType, sKey));
        }

        public int GetInt(int? ixFamilyType, string sKey)
        {
            return GetInt(IndexKey(ixFamilyType, sKey));
        }

        public int GetInt(int ixFamilyType, int ixFamilyConnector, string sKey)
        {
            return GetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        public int GetInt(int? ixFamilyType, int? ixFamilyConnector, string sKey)
        {
            return GetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        /// <summary>
        /// A missing key reads as 0.
        /// </summary>
        public int GetInt(string sKey)
        {
            return GetInt(sKey, 0);
        }

        public int GetInt(int ixFamilyType, string sKey, int iDefault)
        {
            return GetInt(IndexKey(ixFamilyType, sKey), iDefault);
        }

        public int GetInt(int? ixFamilyType, string sKey, int iDefault)
        {
            return GetInt(IndexKey(ixFamilyType, sKey), iDefault);
        }

        public int GetInt(int ixFamilyType, int ixFamilyConnector, string sKey, int iDefault)
        {
            return GetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey), iDefault);
        }

        public int GetInt(int? ixFamilyType, int? ixFamilyConnector, string sKey, int iDefault)
        {
            return GetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey), iDefault);
        }

        /// <summary>
        /// Every int read resolves here, returning `iDefault` for an absent key.
        /// </summary>
        public int GetInt(string sKey, int iDefault)
        {
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);
            if (dict.TryGetValue(sKey, out int iReturn))
            {
                return iReturn;
            }
            else
            {
                return iDefault;
            }
        }

        /// <summary>
        /// Returns a detached copy of int entries whose keys start with `sKeyBase`. The copy can be
        /// changed without touching the entity.
        /// </summary>
        public Dictionary<string, int> GetIntDictionary(string sKeyBase)
        {
            Dictionary<string, int> dCopy = new Dictionary<string, int>();
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);

            foreach (KeyValuePair<string, int> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    if (!dCopy.ContainsKey(kvp.Key))
                    {
                        dCopy.Add(kvp.Key, kvp.Value);
                    }
                }
            }
            return dCopy;
        }

        public bool TryGetInt(int ixFamilyType, string sKey, out int iReturn)
        {
            return TryGetInt(IndexKey(ixFamilyType, sKey), out iReturn);
        }

        public bool TryGetInt(int ixFamilyType, int ixFamilyConnector, string sKey, out int iReturn)
        {
            return TryGetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey), out iReturn);
        }

        /// <summary>
        /// Returns false for an absent key. Unlike `GetInt`, this tells a stored 0 apart from no
        /// entry.
        /// </summary>
        public bool TryGetInt(string sKey, out int iReturn)
        {
            iReturn = 0;
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);
            return dict.TryGetValue(sKey, out iReturn);
        }

        public void SetInt(int ixFamilyType, string sKey, int iValue)
        {
            SetInt(IndexKey(ixFamilyType, sKey), iValue);
        }

        public void SetInt(int? ixFamilyType, string sKey, int iValue)
        {
            SetInt(IndexKey(ixFamilyType, sKey), iValue);
        }

        public void SetInt(int ixFamilyType, int ixFamilyConnector, string sKey, int iValue)
        {
            SetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey), iValue);
        }

        public void SetInt(int? ixFamilyType, int? ixFamilyConnector, string sKey, int iValue)
        {
            SetInt(IndexKey(ixFamilyType, ixFamilyConnector, sKey), iValue);
        }

        /// <summary>
        /// Every int write resolves here. `bDirty` is raised only when the key is new or its value
        /// differs.
        /// </summary>
        public void SetInt(string sKey, int iValue)
        {
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);
            if (!dict.TryGetValue(sKey, out int iTemp) || iTemp != iValue)
            {
                bDirty = true;
                dict.Remove(sKey);
                dict.Add(sKey, iValue);
                table.Set<IDictionary<string, int>>(field, dict);
            }
        }

        /// <summary>
        /// Only marks dirty when the key existed.
        /// </summary>
        public void RemoveInt(string sKey)
        {
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);
            if (dict.ContainsKey(sKey))
            {
                bDirty = true;
                dict.Remove(sKey);
                table.Set<IDictionary<string, int>>(field, dict);
            }
        }

        /// <summary>
        /// Ordinal prefix removal returning the count; marks dirty even when nothing matched.
        /// </summary>
        public int RemoveIntsWithPrefix(string prefix)
        {
            int removed = 0;
            Field field = schema.GetField("ints");
            IDictionary<string, int> dict = table.Get<IDictionary<string, int>>(field);
            var keysToRemove = dict.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            foreach (var k in keysToRemove)
                if (dict.Remove(k)) removed++;

            table.Set<IDictionary<string, int>>(field, dict);
            bDirty = true;
            return removed;
        }

        public double GetDouble(int ixFamilyType, string sKey)
        {
            return GetDouble(IndexKey(ixFamilyType, sKey));
        }

        public double GetDouble(int? ixFamilyType, string sKey)
        {
            return GetDouble(IndexKey(ixFamilyType, sKey));
        }

        public double GetDouble(int ixFamilyType, int ixFamilyConnector, string sKey)
        {
            return GetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        public double GetDouble(int? ixFamilyType, int? ixFamilyConnector, string sKey)
        {
            return GetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        /// <summary>
        /// A missing key reads as 0.0.
        /// </summary>
        public double GetDouble(string sKey)
        {
            return GetDouble(sKey, 0.0);
        }

        public double GetDouble(int ixFamilyType, string sKey, double dDefault)
        {
            return GetDouble(IndexKey(ixFamilyType, sKey), dDefault);
        }

        public double GetDouble(int? ixFamilyType, string sKey, double dDefault)
        {
            return GetDouble(IndexKey(ixFamilyType, sKey), dDefault);
        }

        public double GetDouble(int ixFamilyType, int ixFamilyConnector, string sKey, double dDefault)
        {
            return GetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey), dDefault);
        }

        public double GetDouble(int? ixFamilyType, int? ixFamilyConnector, string sKey, double dDefault)
        {
            return GetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey), dDefault);
        }

        /// <summary>
        /// Every double read resolves here. The field is read with `UnitTypeId.Custom` to match how
        /// every write in this class stores it.
        /// </summary>
        public double GetDouble(string sKey, double dDefault)
        {
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
            if (dict.TryGetValue(sKey, out double dReturn))
            {
                return dReturn;
            }
            else
            {
                return dDefault;
            }
        }

        /// <summary>
        /// Returns a detached copy of double entries whose keys start with `sKeyBase`.
        /// </summary>
        public Dictionary<string, double> GetDoubleDictionary(string sKeyBase)
        {
            Dictionary<string, double> dCopy = new Dictionary<string, double>();
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);

            foreach (KeyValuePair<string, double> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    if (!dCopy.ContainsKey(kvp.Key))
                    {
                        dCopy.Add(kvp.Key, kvp.Value);
                    }
                }
            }
            return dCopy;
        }

        /// <summary>
        /// Returns false for an absent key, so a stored 0.0 can be told apart from no entry.
        /// </summary>
        public bool TryGetDouble(string sKey, out double dReturn)
        {
            dReturn = 0;
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
            return dict.TryGetValue(sKey, out dReturn);
        }

        public void SetDouble(int ixFamilyType, string sKey, double dValue)
        {
            SetDouble(IndexKey(ixFamilyType, sKey), dValue);
        }

        public void SetDouble(int? ixFamilyType, string sKey, double dValue)
        {
            SetDouble(IndexKey(ixFamilyType, sKey), dValue);
        }

        public void SetDouble(int ixFamilyType, int ixFamilyConnector, string sKey, double dValue)
        {
            SetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey), dValue);
        }

        public void SetDouble(int? ixFamilyType, int? ixFamilyConnector, string sKey, double dValue)
        {
            SetDouble(IndexKey(ixFamilyType, ixFamilyConnector, sKey), dValue);
        }

        /// <summary>
        /// Every double write resolves here. Values for which `HasValue()` is false are dropped
        /// without touching the map or `bDirty`.
        /// </summary>
        public void SetDouble(string sKey, double dValue)
        {
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
            // The comparison is exact `!=`, so any bit-level change in the value counts as a
            // change and marks dirty.
            if (dValue.HasValue() && 
                (!dict.TryGetValue(sKey, out double dTemp) || dTemp != dValue))
            {
                bDirty = true;
                dict.Remove(sKey);
                dict.Add(sKey, dValue);
                table.Set<IDictionary<string, double>>(field, dict, UnitTypeId.Custom);
            }
        }

        /// <summary>
        /// Only marks dirty when the key existed.
        /// </summary>
        public void RemoveDouble(string sKey)
        {
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
            if (dict.ContainsKey(sKey))
            {
                bDirty = true;
                dict.Remove(sKey);
                table.Set<IDictionary<string, double>>(field, dict, UnitTypeId.Custom);
            }
        }

        /// <summary>
        /// Ordinal prefix removal returning the count; marks dirty even when nothing matched.
        /// </summary>
        public int RemoveDoublesWithPrefix(string prefix)
        {
            int removed = 0;
            Field field = schema.GetField("doubles");
            IDictionary<string, double> dict = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
            var keysToRemove = dict.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            foreach (var k in keysToRemove)
                if (dict.Remove(k)) removed++;

            table.Set<IDictionary<string, double>>(field, dict, UnitTypeId.Custom);
            bDirty = true;
            return removed;
        }

        /// <summary>
        /// Same override choice as `GetOverrideString`, for bools. The override flag and the value
        /// both come from the bools map.
        /// </summary>
        public bool GetOverrideBool(FamilyInstance fi, string sKey, string sOverrideKey)
        {
            int ixFamType = GetInt(DMFamily.TypeName(fi.Symbol.Name));
            if (GetBool(ixFamType, sOverrideKey))
            {
                return GetBool(ixFamType, sKey);
            }
            else
            {
                return GetBool(sKey);
            }
        }

        public bool GetBool(int ixFamilyType, string sKey)
        {
            return GetBool(IndexKey(ixFamilyType, sKey));
        }

        public bool GetBool(int? ixFamilyType, string sKey)
        {
            return GetBool(IndexKey(ixFamilyType, sKey));
        }

        public bool GetBool(int ixFamilyType, int ixFamilyConnector, string sKey)
        {
            return GetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        public bool GetBool(int? ixFamilyType, int? ixFamilyConnector, string sKey)
        {
            return GetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey));
        }

        /// <summary>
        /// A missing key reads as false. Use `ContainsBool` to tell a missing key from a stored
        /// false.
        /// </summary>
        public bool GetBool(string sKey)
        {
            return GetBool(sKey, false);
        }

        public bool GetBool(int ixFamilyType, string sKey, bool bDefault)
        {
            return GetBool(IndexKey(ixFamilyType, sKey), bDefault);
        }

        public bool GetBool(int? ixFamilyType, string sKey, bool bDefault)
        {
            return GetBool(IndexKey(ixFamilyType, sKey), bDefault);
        }

        public bool GetBool(int ixFamilyType, int ixFamilyConnector, string sKey, bool bDefault)
        {
            return GetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey), bDefault);
        }

        public bool GetBool(int? ixFamilyType, int? ixFamilyConnector, string sKey, bool bDefault)
        {
            return GetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey), bDefault);
        }

        /// <summary>
        /// Every bool read resolves here, returning `bDefault` for an absent key.
        /// </summary>
        public bool GetBool(string sKey, bool bDefault)
        {
            Field field = schema.GetField("bools");
            IDictionary<string, bool> dict = table.Get<IDictionary<string, bool>>(field);
            if (dict.TryGetValue(sKey, out bool bReturn))
            {
                return bReturn;
            }
            else
            {
                return bDefault;
            }
        }

        public bool ContainsBool(string sKey)
        {
            Field field = schema.GetField("bools");
            IDictionary<string, bool> dict = table.Get<IDictionary<string, bool>>(field);
            return dict.ContainsKey(sKey);
        }

        public void SetBool(int ixFamilyType, string sKey, bool bValue)
        {
            SetBool(IndexKey(ixFamilyType, sKey), bValue);
        }

        public void SetBool(int? ixFamilyType, string sKey, bool bValue)
        {
            SetBool(IndexKey(ixFamilyType, sKey), bValue);
        }

        public void SetBool(int ixFamilyType, int ixFamilyConnector, string sKey, bool bValue)
        {
            SetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey), bValue);
        }

        public void SetBool(int? ixFamilyType, int? ixFamilyConnector, string sKey, bool bValue)
        {
            SetBool(IndexKey(ixFamilyType, ixFamilyConnector, sKey), bValue);
        }

        /// <summary>
        /// Every bool write resolves here. `bDirty` is raised only when the key is new or its value
        /// flips.
        /// </summary>
        public void SetBool(string sKey, bool bValue)
        {
            Field field = schema.GetField("bools");
            IDictionary<string, bool> dict = table.Get<IDictionary<string, bool>>(field);
            if (!dict.TryGetValue(sKey, out bool bTemp) || bTemp != bValue)
            {
                bDirty = true;
                dict.Remove(sKey);
                dict.Add(sKey, bValue);
                table.Set<IDictionary<string, bool>>(field, dict);
            }
        }

        /// <summary>
        /// Reads an id from the second entity, so `table2` must be set. Both a missing key and a
        /// null entry give `ElementId.InvalidElementId`, never null.
        /// </summary>
        public ElementId GetId(string sKey)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            if (dict.TryGetValue(sKey, out ElementId id))
            {
                if (id != null)
                {
                    return id;
                }
                else
                {
                    return ElementId.InvalidElementId;
                }
            }
            else
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Returns true only for a present, non-null id. Otherwise `id` is set to
        /// `ElementId.InvalidElementId`.
        /// </summary>
        public bool TryGetId(string sKey, out ElementId id)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            if (dict.TryGetValue(sKey, out id))
            {
                if (id != null)
                {
                    return true;
                }
                else
                {
                    id = ElementId.InvalidElementId;
                    return false;
                }
            }
            else
            {
                id = ElementId.InvalidElementId;
                return false;
            }
        }

        /// <summary>
        /// Writes an id and raises both flags when it differs from the stored one. Passing null
        /// deletes the key instead of storing null.
        /// </summary>
        public void SetId(string sKey, ElementId id)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            // An unchanged id leaves both flags untouched.
            if (!dict.TryGetValue(sKey, out ElementId idTemp) || idTemp != id)
            {
                bDirty = true;
                bDirtyIds = true;
                dict.Remove(sKey);
                if (id != null)
                {
                    dict.Add(sKey, id);
                }
                table2.Set<IDictionary<string, ElementId>>(field, dict);
            }
        }

        /// <summary>
        /// Deletes an id key and raises both flags only when the key existed.
        /// </summary>
        public void RemoveId(string sKey)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            if (dict.ContainsKey(sKey))
            {
                bDirty = true;
                bDirtyIds = true;
                dict.Remove(sKey);
                table2.Set<IDictionary<string, ElementId>>(field, dict);
            }
        }

        /// <summary>
        /// Numbered id list, working like `SetStringList`: it returns the index of an existing
        /// equal id, or writes the id at the first free index. Both flags are raised even when the
        /// id was already present.
        /// </summary>
        public int SetIdList(string sKeyBase, ElementId id)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            int n = 0;
            while (dict.TryGetValue(sKeyBase + n.ToString(), out ElementId current))
            {
                if (current == id)
                {
                    return n;
                }
                n++;
            }
            SetId(sKeyBase + n.ToString(), id);
            bDirty = true;
            bDirtyIds = true;
            return n;
        }

        /// <summary>
        /// Removes only the first entry under `sKeyBase` holding `idToRemove`, then returns. Later
        /// entries keep their indices, which leaves a gap that the next `SetIdList` fills.
        /// </summary>
        public void RemoveIdList(string sKeyBase, ElementId idToRemove)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            foreach (KeyValuePair<string, ElementId> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase) && kvp.Value == idToRemove)
                {
                    dict.Remove(kvp.Key);
                    table2.Set<IDictionary<string, ElementId>>(field, dict);
                    bDirty = true;
                    bDirtyIds = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Deletes all id keys starting with `sKeyBase`. Flags are raised only when something was
        /// removed.
        /// </summary>
        public void ClearIdList(string sKeyBase)
        {
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            List<string> keysToRemove = new List<string>();
            foreach (KeyValuePair<string, ElementId> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase))
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            if (keysToRemove.Count > 0)
            {
                foreach (string sKey in keysToRemove)
                {
                    dict.Remove(sKey);
                }
                table2.Set<IDictionary<string, ElementId>>(field, dict);
                bDirty = true;
                bDirtyIds = true;
            }
        }

        /// <summary>
        /// Collects distinct ids under `sKeyBase`, skipping null entries and any id whose
        /// `GetIntValue()` is below zero.
        /// </summary>
        public List<ElementId> GetIdList(string sKeyBase)
        {
            List<ElementId> lsReturn = new List<ElementId>();

            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);

            foreach (KeyValuePair<string, ElementId> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase) && kvp.Value != null)
                {
                    // This filter keeps `ElementId.InvalidElementId`, whose value is -1, out of
                    // the result.
                    if (kvp.Value.GetIntValue() >= 0 && 
                        !lsReturn.Contains(kvp.Value))
                    {
                        lsReturn.Add(kvp.Value);
                    }
                }
            }
            return lsReturn;
        }

        /// <summary>
        /// Maps each list index to its id, skipping null or negative ids. The index is the key with
        /// the base cut off, so "Conn12" under base "Conn" gives 12.
        /// </summary>
        public Dictionary<int, ElementId> GetIdDictionary(string sKeyBase)
        {
            Dictionary<int, ElementId> dReturn = new Dictionary<int, ElementId>();

            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);

            foreach (KeyValuePair<string, ElementId> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase) && kvp.Value != null)
                {
                    if (kvp.Value.GetIntValue() >= 0)
                    {
                        // The suffix is converted with `DMUtil.atoi`. When two keys convert to the
                        // same number, the first one enumerated is kept.
                        string sTemp = kvp.Key.Substring(sKeyBase.Length);
                        int iKey = DMUtil.atoi(sTemp);
                        if (!dReturn.ContainsKey(iKey))
                        {
                            dReturn.Add(iKey, kvp.Value);
                        }
                    }
                }
            }
            return dReturn;
        }

        /// <summary>
        /// The inverse of `GetIdDictionary`, mapping id to index. An id stored under several
        /// indices keeps the first index enumerated.
        /// </summary>
        public Dictionary<ElementId, int> GetIdKeyDictionary(string sKeyBase)
        {
            Dictionary<ElementId, int> dReturn = new Dictionary<ElementId, int>();

            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);

            foreach (KeyValuePair<string, ElementId> kvp in dict)
            {
                if (kvp.Key.StartsWith(sKeyBase) && kvp.Value != null)
                {
                    if (kvp.Value.GetIntValue() >= 0)
                    {
                        string sTemp = kvp.Key.Substring(sKeyBase.Length);
                        int iKey = DMUtil.atoi(sTemp);
                        if (!dReturn.ContainsKey(kvp.Value))
                        {
                            dReturn.Add(kvp.Value, iKey);
                        }
                    }
                }
            }
            return dReturn;
        }

        /// <summary>
        /// Returns the list index of `id` under `sKeyBase`, or -1 when it is not listed. The whole
        /// reverse map is rebuilt on each call.
        /// </summary>
        public int GetIdKey(string sKeyBase, ElementId id)
        {
            Dictionary<ElementId, int> dictIdsKeys = GetIdKeyDictionary(sKeyBase);

            if (dictIdsKeys.TryGetValue(id, out int iKey))
            {
                return iKey;
            }
            return -1;
        }

        /// <summary>
        /// Drops id entries that no longer resolve to an element in the owning document. The pruned
        /// map is written into `table2` but not onto the element, and the flags are not changed;
        /// `SaveDuringTransaction` runs this right before storing `table2`.
        /// </summary>
        public void CheckIds()
        {
            // Without an element there is no document to resolve ids against, so the map is left
            // as it is.
            if (element == null)
            {
                return;
            }
            Field field = schema2.GetField("ids");
            IDictionary<string, ElementId> dict = table2.Get<IDictionary<string, ElementId>>(field);
            List<string> keysToRemove = new List<string>();
            foreach (var kvp in dict)
            {
                // `Document.GetElement` returns null for an id with no element, which marks the
                // entry for removal.
                Element el = element.Document.GetElement(kvp.Value);
                if (el == null)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            // Removal happens after the scan, because deleting inside the `foreach` would
            // invalidate the enumerator.
            foreach (string sKey in keysToRemove)
            {
                dict.Remove(sKey);
            }
            table2.Set<IDictionary<string, ElementId>>(field, dict);
        }

        /// <summary>
        /// Replaces the string under `sKey` with `sNewString` only when its current value equals
        /// `sOldString`. A missing key reads as "", so an `sOldString` of "" also creates the key.
        /// </summary>
        public void UpdateString(string sKey, string sOldString, string sNewString)
        {
            Field field = schema.GetField(sKey);
            if (this.GetString(sKey) == sOldString)
            {
                this.SetString(sKey, sNewString);
            }
        }

        /// <summary>
        /// Reads a batch of values in one pass, choosing the map by the `Type` given for each key:
        /// double, int, string or bool. Keys with any other type get no entry in the result.
        /// Missing keys give 0, 0, "" or false, and a null request gives null.
        /// </summary>
        public Dictionary<string, object> GetValuesFromList(Dictionary<string, Type> dictSearchList)
        {
            if (dictSearchList == null) return null;

            // Each map is fetched from the entity at most once, and only if some key asks for that
            // type.
            IDictionary<string, double> dDoubles = null;
            IDictionary<string, int> dInts = null;
            IDictionary<string, string> dStrings = null;
            IDictionary<string, bool> dBools = null;

            var result = new Dictionary<string, object>();

            foreach (var item in dictSearchList)
            {
                string key = item.Key;
                Type type = item.Value;

                // The type checks are separate `if`s, not `else if`s, but a single `Type` can
                // match only one of them, so each key yields at most one value.
                if (type == typeof(double))
                {
                    if (dDoubles == null)
                    {
                        var field = schema.GetField("doubles");
                        dDoubles = table.Get<IDictionary<string, double>>(field, UnitTypeId.Custom);
                    }
                if (!dDoubles.TryGetValue(key, out double dVal)) 
                    dVal = 0;
                result[key] = dVal;
                }

                if (type == typeof(int))
                {
                    if (dInts == null)
                    {
                        var field = schema.GetField("ints");
                        dInts = table.Get<IDictionary<string, int>>(field);
                    }
                    if (!dInts.TryGetValue(key, out int iVal)) 
                        iVal = 0;
                    result[key] = iVal;
                }

                if (type == typeof(string))
                {
                    if (dStrings == null)
                    {
                        var field = schema.GetField("strings");
                        dStrings = table.Get<IDictionary<string, string>>(field);
                    }
                    if (!dStrings.TryGetValue(key, out string sVal)) 
                        sVal = "";
                    result[key] = sVal;
                }

                if (type == typeof(bool))
                {
                    if (dBools == null)
                    {
                        var field = schema.GetField("bools");
                        dBools = table.Get<IDictionary<string, bool>>(field);
                    }
                    if (!dBools.TryGetValue(key, out bool bVal)) 
                        bVal = false;
                    result[key] = bVal;
                }
            }

            return result;
        }
    }
}
