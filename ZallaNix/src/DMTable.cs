/*
 * Wraps one Revit extensible-storage Entity of a given Schema attached to an Element, and gives
 * typed reads and writes of its simple and map fields by field name. Readers look the field up
 * with schema.GetField and return the value or dictionary, falling back to 0, an empty string, 0.0
 * or false when a map lacks the key. Most writers fetch the dictionary, change it, put it back
 * into the in-memory entity with Set, and raise bDirty only when the stored value really changes.
 * Nothing reaches the element until Save, SaveDuringTransaction or TrySaveTransaction calls
 * SetEntity, and each of these does nothing while bDirty is false. String-keyed int maps act as
 * name-to-index lookups, and the GetNextIndex methods hand out the next free index for new rows.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Keeps the schema, holder element and entity together so callers can read and edit stored
    /// tables by field name and then persist them in one step.
    /// </summary>
    public class DMTable
    {
        public Schema schema = null;        // The schema that this list is associated with
        public Entity table = null;         // The Entity associated with the BaseObject/Element
        public Element element = null;      // Base Object/Element that holds the list.  Could be the project document or a Conduit element, etc.
        /// <summary>
        /// Set by the writers when they change something (a few set it unconditionally) and cleared
        /// whenever the entity is loaded; the save methods skip all work while it is false.
        /// </summary>
        public bool bDirty = false;         // Indicates when the element/entity has been updated and needs to be saved.

        /// <summary>
        /// Loads the element's existing entity for the schema. When the element has none, GetEntity
        /// yields an invalid entity and a new empty one is made instead, so later reads see default
        /// field values. The new entity is only attached to the element when a save runs.
        /// </summary>
        public DMTable(Schema s, Element e)
        {
            schema = s;
            element = e;
            table = element.GetEntity(schema);
            // Could not find entity, create a new one
            if (!table.IsValid())
            {
                table = new Entity(s);
            }
            bDirty = false;
        }

        /// <summary>
        /// Wraps an entity the caller already holds without reading from the element; a later save
        /// writes that entity onto el.
        /// </summary>
        public DMTable( Schema s, Element el, Entity en)
        {
            schema = s;
            element = el;
            table = en;
            bDirty = false;
        }

        /// <summary>
        /// Chains to the element constructor, using the data storage element that
        /// ElementInfo.GetDocumentDataStorage returns for doc as the holder.
        /// </summary>
        public DMTable(Schema s, Document doc):this(s, ElementInfo.GetDocumentDataStorage(doc))
        {
           
        }

        /// <summary>
        /// Drops any unsaved in-memory edits by reloading the entity from the element, with the
        /// same new-entity fallback as the constructor, and clears bDirty.
        /// </summary>
        public void RefreshTable()
        {
            // Get the entity from the element.
            table = element.GetEntity(schema);
            // Could not find entity, create a new one
            if (!table.IsValid())
            {
                table = new Entity(schema);
            }
            bDirty = false;
        }

        /// <summary>
        /// Starts its own named transaction to attach the entity, so it has to be called while no
        /// transaction is open on doc. When nothing changed it does nothing.
        /// </summary>
        public void Save(Document doc, String sTransaction)
        {
            if (bDirty)
            {
                using (Transaction t = new Transaction(doc, sTransaction))
                {
                    t.Start();
                    element.SetEntity(table);
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// For use inside a transaction the caller already has open: writes the entity only if it
        /// is dirty and the element is editable, and otherwise returns without a word.
        /// </summary>
        public void SaveDuringTransaction()
        {
            if (bDirty)
            {
                if (!element.IsEditable()) return; 
                element.SetEntity(table);
            }
        }

        /// <summary>
        /// Saves whether or not a transaction is open. It returns true only when it started and
        /// committed its own transaction; the in-transaction path, the exception path and the
        /// not-dirty case all return false, so a false result does not by itself mean the entity
        /// went unsaved.
        /// </summary>
        public bool TrySaveTransaction( Document doc, String sTransaction)
        {
            if (bDirty)
            {
                // Stops with false before touching any transaction when the element is not
                // editable.
                if (!element.IsEditable()) return false; 

                try
                {
                    // doc.IsModifiable is true when a transaction is already open; only then can
                    // SetEntity be called directly, otherwise a transaction has to be started
                    // here.
                    if (!doc.IsModifiable)
                    {
                        using (Transaction t = new Transaction(doc))
                        {
                            // If the transaction fails to start, control falls out of the using
                            // block and the method ends with false without writing.
                            if (t.Start(sTransaction) == TransactionStatus.Started)
                            {
                                element.SetEntity(table);
                                return (t.Commit() == TransactionStatus.Committed);
                            }
                        }
                    }
                    else
                    {
                        element.SetEntity(table);
                    }
                }
                catch (Exception)
                {
                    element.SetEntity(table);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the name-to-index map stored in a string-keyed field.
        /// </summary>
        public IDictionary<string, int> GetMapIndex(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<string, int>>(f);
        }

        /// <summary>
        /// Unit-free wrapper that passes UnitTypeId.Custom as the unit.
        /// </summary>
        public IDictionary<int, double> GetMapDouble(string sFieldName)
        {
            return GetMapDouble(sFieldName, UnitTypeId.Custom);
        }

        /// <summary>
        /// Reads the map in square inches, so stored areas come back in that unit.
        /// </summary>
        public IDictionary<int, double> GetMapArea(string sFieldName)
        {
            return GetMapDouble(sFieldName, UnitTypeId.SquareInches);
        }

        /// <summary>
        /// dut is the unit the values are read in.
        /// </summary>
        public IDictionary<int, double> GetMapDouble(string sFieldName, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<int, double>>(f, dut);
        }

        public IDictionary<int, int> GetMapInt(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<int, int>>(f);
        }

        public IDictionary<int, string> GetMapString(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<int, string>>(f);
        }

        public IDictionary<int, bool> GetMapBool(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<int, bool>>(f);
        }

        public IDictionary<int, ElementId> GetMapElementId(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<IDictionary<int, ElementId>>(f);
        }



        /// <summary>
        /// Returns 0 for a missing index, so a stored 0 and an absent entry look the same to
        /// callers.
        /// </summary>
        public int GetFieldInt(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, int> map = table.Get<IDictionary<int, int>>(f);
            if (map.ContainsKey(index))
            {
                return map[index];
            }
            return 0;
        }

        /// <summary>
        /// Reverse lookup on a name-to-index map that finds the first name whose index equals
        /// iIndex. Indexes of 0 or below are rejected up front. With no match FirstOrDefault yields
        /// a default pair whose key is null, so sIndex ends up null and the method returns false;
        /// an entry with an empty name also counts as not found.
        /// </summary>
        public bool KeyIntExists(string sFieldName, int iIndex, out string sIndex)
        {
            sIndex = "";
            if (iIndex > 0)
            {
                Field f = schema.GetField(sFieldName);
                if (f != null)
                {
                    IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
                    sIndex = map.FirstOrDefault(x => x.Value == iIndex).Key;
                    return (!String.IsNullOrEmpty(sIndex)); 
                }
            }
            return false;
        }


        /// <summary>
        /// Forward lookup of a name in a name-to-index map; iIndex is 0 when the name is missing or
        /// the field does not exist.
        /// </summary>
        public bool KeyStrExists(string sFieldName, string sIndex, out int iIndex)
        {
            iIndex = 0;
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
                return map.TryGetValue(sIndex, out iIndex);
            }
            else return false;
        }


        /// <summary>
        /// Looks up the string stored at an index in an int-keyed string map; on a miss TryGetValue
        /// sets sIndex to null.
        /// </summary>
        public bool IxExists(string sFieldName, int iIndex, out string sIndex)
        {
            sIndex = "";
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                IDictionary<int, string> map = table.Get<IDictionary<int, string>>(f);
                return map.TryGetValue(iIndex, out sIndex);
            }
            else return false;
        }


        /// <summary>
        /// Linear scan for the first index whose string equals sIndex, compared ordinally and
        /// case-sensitively; iIndex stays 0 when none does.
        /// </summary>
        public bool ValueStrExists(string sFieldName, string sIndex, out int iIndex)
        {
            iIndex = 0;
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                IDictionary<int, string> map = table.Get<IDictionary<int, string>>(f);
                foreach (KeyValuePair<int, string> kp in map)
                {
                    if (kp.Value == sIndex)
                    {
                        iIndex = kp.Key;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same reverse lookup as KeyIntExists but without the positive-index check, so an entry
        /// with an empty name is still reported as found.
        /// </summary>
        public bool ValueIntExists(string sFieldName, int iIndex, out string sIndex)
        {
            sIndex = "";
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
                foreach (KeyValuePair<string, int> kp in map)
                {
                    if (kp.Value == iIndex)
                    {
                        sIndex = kp.Key;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the entry the dictionary enumerates first, which is not necessarily the lowest
        /// key.
        /// </summary>
        public bool First(string sFieldName, out int iKey, out string sValue)
        {
            iKey = 0;
            sValue = "";

            Field f = schema.GetField(sFieldName);
            IDictionary<int, string> map = table.Get<IDictionary<int, string>>(f);
            if (map.Count > 0)
            {
                KeyValuePair<int,string> kp = map.First();
                iKey = kp.Key;
                sValue = kp.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// String-keyed counterpart of the other First; both out values keep their defaults when
        /// the map is empty.
        /// </summary>
        public bool First(string sFieldName, out string sKey, out int iValue)
        {
            iValue = 0;
            sKey = "";

            Field f = schema.GetField(sFieldName);
            IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
            if (map.Count > 0)
            {
                KeyValuePair<string, int> kp = map.First();
                iValue = kp.Value;
                sKey = kp.Key;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Marks the table dirty even when the field name is unknown and nothing was cleared.
        /// </summary>
        public void ClearField(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                table.Clear(f);
            }
            bDirty = true;
        }
        
        /// <summary>
        /// Replaces the whole entity with a blank one of the same schema; the element's stored data
        /// is only overwritten when a save runs.
        /// </summary>
        public void ClearTable()
        {
            table = new Entity(schema);
            bDirty = true;
        }
        /// <summary>
        /// Same forward lookup as KeyStrExists.
        /// </summary>
        public bool FieldIntExists(string sFieldName, string sIndex, out int iIndex)
        {
            iIndex = 0;
            Field f = schema.GetField(sFieldName);
            if (f != null)
            {
                IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
                if (map.TryGetValue(sIndex, out iIndex))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Shortcut that always allows the error message, passing a local flag that the caller
        /// never sees.
        /// </summary>
        public int GetFieldInt(string sFieldName, string sIndex)
        {
            bool bDisplayError = true;
            return GetFieldInt(sFieldName,sIndex,"", ref bDisplayError);
        }
        /// <summary>
        /// Resolves a name to its index. On a miss it falls back to the first entry the map
        /// enumerates, or to 0 with an empty default name when the map is empty. For example, with
        /// map {"A": 4, "B": 9} and sIndex "C", it returns 4 and names "A" as the default. The
        /// dialog appears only while bDisplayError is true and then clears it, so a caller that
        /// loops over many lookups with one flag sees a single message.
        /// </summary>
        public int GetFieldInt(string sFieldName, string sIndex, string sErrorOn, ref bool bDisplayError)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
            if (map.TryGetValue(sIndex, out int i))
            {
                return i;
            }
            else
            {
                i = 0;
                string sDefaultName = "";
                if (map.Count > 0)
                {
                    i = map.Values.First();
                    sDefaultName = map.Keys.First();
                }
                if (bDisplayError)
                {
                    // The text joins a readable schema label to a suffix that says where the value
                    // is normally defined; sErrorOn, when given, is put in front to say which item
                    // the lookup was for.
                    string sMsg = "Could not find " + SchemaErrorName() + " \"" + sIndex + "\""+ SchemaErrorNameSuffix() +
                       "\nUsing default value of \"" + sDefaultName + "\" instead.";
                    if (sErrorOn != "")
                    {
                        sMsg = "Error on " + sErrorOn + ".\n\n" + sMsg;
                    }

                    MessageBox.Show(sMsg,
                                        "ElectroBIM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    bDisplayError = false;
                }
                return i;
            }
        }

        /// <summary>
        /// Maps known schema names to readable labels for the message; any other schema shows its
        /// raw name.
        /// </summary>
        private String SchemaErrorName()
        {
            if (schema.SchemaName == "DMERT_WireSizeGroup")
            {
                return "wire size group";
            }
            else if (schema.SchemaName == "DMERT_WireSize3")
            {
                return "wire size";
            }
            else if (schema.SchemaName == "DMERT_ConduitSizeGroup")
            {
                return "conduit size group";
            }
            else if (schema.SchemaName == "DMERT_ConduitSize")
            {
                return "conduit size";
            }
            else if (schema.SchemaName == "DMERT_WireAmpacity3")
            {
                return "wire ampacity";
            }
            else if (schema.SchemaName == "DMERT_SizingOption")
            {
                return "sizing option";
            }
            else if (schema.SchemaName == "DMERT_SizingOptionStandard")
            {
                return "sizing option standard";
            }
            else if (schema.SchemaName == "DMERT_Circuit")
            {
                return "circuit";
            }

            return schema.SchemaName;
        }

        /// <summary>
        /// Supplies the closing text of the message for each known schema, ending with a full stop
        /// for any other schema.
        /// </summary>
        private String SchemaErrorNameSuffix()
        {
            if (schema.SchemaName == "DMERT_WireSizeGroup")
            {
                return "in the Wire Sizes command as a wire type.";
            }
            else if (schema.SchemaName == "DMERT_WireSize3")
            {
                return "in the Wire Sizes command as a wire size.";
            }
            else if (schema.SchemaName == "DMERT_ConduitSizeGroup")
            {
                return "in the Conduit Sizes command as a conduit type.";
            }
            else if (schema.SchemaName == "DMERT_ConduitSize")
            {
                return "in the Conduit Sizes command as a conduit size.";
            }
            else if (schema.SchemaName == "DMERT_WireAmpacity3")
            {
                return " in the Wire Ampacities table.\nThe wire size for this device therefore cannot be set using that ampacity.";
            }
            else if (schema.SchemaName == "DMERT_SizingOption")
            {
                return "in the Wire Ampacities command.\nThe wire size therefore cannot be set.";
            }
            else if (schema.SchemaName == "DMERT_SizingOptionStandard")
            {
                return "in the Wire Ampacities command.\nThe wire size therefore cannot be set.";
            }

            return ".";
        }

        /// <summary>
        /// Same reverse lookup as ValueIntExists but returns the name directly, with an empty
        /// string when no entry has that index.
        /// </summary>
        public string GetStringKeyFromInt(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
            foreach (KeyValuePair<string,int> kvp in map)
            {
                if (kvp.Value == index)
                {
                    return kvp.Key;
                }
            }
            return "";
        }


        /// <summary>
        /// Missing indexes read as an empty string.
        /// </summary>
        public string GetFieldString(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, string> map = table.Get<IDictionary<int, string>>(f);
            if (map.TryGetValue(index, out string s))
            {
                return s;
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// The wrappers here pick the read unit; this one passes UnitTypeId.Custom.
        /// </summary>
        public double GetFieldDouble(string sFieldName, int index)
        {
            return GetFieldDouble(sFieldName, index, UnitTypeId.Custom);
        }
        /// <summary>
        /// Returns the stored area in square inches.
        /// </summary>
        public double GetFieldArea(string sFieldName, int index)
        {
            return GetFieldDouble(sFieldName, index, UnitTypeId.SquareInches);
        }
        /// <summary>
        /// A missing index reads as 0.0.
        /// </summary>
        public double GetFieldDouble(string sFieldName, int index, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, double> map = table.Get<IDictionary<int, double>>(f, dut);
            if (map.TryGetValue(index, out double d))
            {
                return d;
            }
            else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// A missing index reads as false, the same as a stored false.
        /// </summary>
        public bool GetFieldBool(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, bool> map = table.Get<IDictionary<int, bool>>(f);
            if (map.TryGetValue(index, out bool b))
            {
                return b;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a simple, non-map field; for a freshly made entity this is the field's default
        /// value.
        /// </summary>
        public int GetFieldInt(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<int>(f);
        }

        public string GetFieldString(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<string>(f);
        }

        public double GetFieldDouble(string sFieldName)
        {
            return GetFieldDouble(sFieldName, UnitTypeId.Custom);
        }

        /// <summary>
        /// Reads the value in kilovolt-amperes.
        /// </summary>
        public double GetFieldKVA(string sFieldName)
        {
            return GetFieldDouble(sFieldName, UnitTypeId.KilovoltAmperes);
        }

        /// <summary>
        /// Reads the value in feet.
        /// </summary>
        public double GetFieldLength(string sFieldName)
        {
            return GetFieldDouble(sFieldName, UnitTypeId.Feet);
        }

        public double GetFieldDouble(string sFieldName, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<double>(f, dut);
        }

        public bool GetFieldBool(string sFieldName)
        {
            Field f = schema.GetField(sFieldName);
            return table.Get<bool>(f);
        }


        /// <summary>
        /// The removal is made on the fetched dictionary and then written back with Set so the
        /// entity holds the change; nothing is marked dirty when the index is absent.
        /// </summary>
        public void RemoveFieldInt(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, int> map = table.Get<IDictionary<int, int>>(f);
            if (map.ContainsKey(index))
            {
                bDirty = true;
                map.Remove(index);
                table.Set<IDictionary<int, int>>(f, map);
            }
        }

        public void RemoveFieldString(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, string> map = table.Get<IDictionary<int, string>>(f);
            if (map.ContainsKey(index))
            {
                bDirty = true;
                map.Remove(index);
                table.Set<IDictionary<int, string>>(f, map);
            }
        }

        /// <summary>
        /// Removes an entry by name from a name-to-index map.
        /// </summary>
        public void RemoveFieldSx(string sFieldName, string index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
            if (map.ContainsKey(index))
            {
                bDirty = true;
                map.Remove(index);
                table.Set<IDictionary<string, int>>(f, map);
            }
        }
        /// <summary>
        /// Removes by index from a name-to-index map: only the first name carrying that index goes,
        /// and an entry whose name is empty cannot be removed this way.
        /// </summary>
        public void RemoveFieldIx(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<string, int> map = table.Get<IDictionary<string, int>>(f);
            string sIndex = map.FirstOrDefault(x => x.Value == index).Key;
            if (!String.IsNullOrEmpty(sIndex))
            {
                bDirty = true;
                map.Remove(sIndex);
                table.Set<IDictionary<string, int>>(f, map);
            }
        }

        public void RemoveFieldDouble(string sFieldName, int index)
        {
            RemoveFieldDouble(sFieldName, index, UnitTypeId.Custom);
        }

        /// <summary>
        /// Reads and writes with the same unit, so the remaining values go back in the unit they
        /// were read in.
        /// </summary>
        public void RemoveFieldDouble(string sFieldName, int index, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, double> map = table.Get<IDictionary<int, double>>(f, dut);
            if (map.ContainsKey(index))
            {
                bDirty = true;
                map.Remove(index);
                table.Set<IDictionary<int, double>>(f, map, dut);
            }
        }


        public void RemoveFieldBool(string sFieldName, int index)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, bool> map = table.Get<IDictionary<int, bool>>(f);
            if (map.ContainsKey(index))
            {
                bDirty = true;
                map.Remove(index);
                table.Set<IDictionary<int, bool>>(f, map);
            }
        }

        /// <summary>
        /// Upserts a name-to-index entry. Remove before Add avoids the duplicate-key exception that
        /// Add throws for an existing name, and Remove on a missing name does nothing. When the
        /// name already holds the same value nothing is written and bDirty keeps its old state.
        /// </summary>
        public void SetField(String sFieldName, String index, int value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<String, int> map = table.Get<IDictionary<String, int>>(f);

            bool e = map.TryGetValue(index, out int v);
            if (!e || (v != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<String, int>>(f, map);
            }
        }

        /// <summary>
        /// Same upsert pattern for ElementId values.
        /// </summary>
        public void SetField(String sFieldName, int index, ElementId value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, ElementId> map = table.Get<IDictionary<int, ElementId>>(f);
            bool e = map.TryGetValue(index, out ElementId v);
            if (!e || (v != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<int, ElementId>>(f, map);
            }
        }

        /// <summary>
        /// Renames the entry holding ixValue to sxNew. For example, with {"A": 3, "B": 5}, ixValue
        /// 3 and sxNew "C", the result is {"B": 5, "C": 3}; with sxNew "B" instead, B's old entry
        /// is dropped too and the result is {"B": 3}. An empty sxNew leaves the map alone;
        /// otherwise bDirty is set even if nothing changes.
        /// </summary>
        public void UpdateSxField(String sFieldName, int ixValue, String sxNew)
        {
            if (!string.IsNullOrEmpty(sxNew))
            {
                Field f = schema.GetField(sFieldName);
                IDictionary<String, int> map = table.Get<IDictionary<String, int>>(f);

                string sxOld = map.FirstOrDefault(a => a.Value == ixValue).Key;
                bDirty = true;
                if (!string.IsNullOrEmpty(sxOld))
                {
                    map.Remove(sxOld);
                }
                map.Remove(sxNew);
                map.Add(sxNew, ixValue);
                table.Set<IDictionary<String, int>>(f, map);
            }
        }

        /// <summary>
        /// Moves value from indexOld to indexNew, writing whenever the old name exists or the new
        /// name does not already hold value. For example, {"A": 2} with indexOld "A", indexNew "B"
        /// and value 2 becomes {"B": 2}.
        /// </summary>
        public void SetSxField(String sFieldName, String indexOld, String indexNew, int value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<String, int> map = table.Get<IDictionary<String, int>>(f);

            bool e1 = map.ContainsKey(indexOld);
            bool e2 = map.TryGetValue(indexNew, out int v);
            if ((e1) || !e2 || (v != value))
            {
                bDirty = true;
                map.Remove(indexOld);
                map.Add(indexNew, value);
                table.Set<IDictionary<String, int>>(f, map);
            }
        }

        /// <summary>
        /// Upsert for int-keyed int maps; an unchanged value causes no write.
        /// </summary>
        public void SetField(String sFieldName, int index, int value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, int> map = table.Get<IDictionary<int, int>>(f);
            if (!map.TryGetValue(index, out int v) || (v != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<int, int>>(f, map);
            }
        }

        public void SetField(String sFieldName, int index, String value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, String> map = table.Get<IDictionary<int, String>>(f);
            if (!map.TryGetValue(index, out string s) || (s != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<int, String>>(f, map);
            }
        }

        /// <summary>
        /// The double setters pass a unit; this one uses UnitTypeId.Custom and SetFieldArea uses
        /// square inches.
        /// </summary>
        public void SetField(String sFieldName, int index, double value)
        {
            SetField(sFieldName, index, value, UnitTypeId.Custom);
        }

        public void SetFieldArea(String sFieldName, int index, double value)
        {
            SetField(sFieldName, index, value, UnitTypeId.SquareInches);
        }

        /// <summary>
        /// The read and the write use the same unit, so the comparison with value is made in dut.
        /// </summary>
        public void SetField(String sFieldName, int index, double value, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, double> map = table.Get<IDictionary<int, double>>(f, dut);
            if (!map.TryGetValue(index, out double d) || (d != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<int, double>>(f, map, dut);
            }
        }

        /// <summary>
        /// Same upsert for bool maps.
        /// </summary>
        public void SetField(String sFieldName, int index, bool value)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, bool> map = table.Get<IDictionary<int, bool>>(f);
            if (!map.TryGetValue(index, out bool b) || (b != value))
            {
                bDirty = true;
                map.Remove(index);
                map.Add(index, value);
                table.Set<IDictionary<int, bool>>(f, map);
            }
        }

        /// <summary>
        /// Writes a simple int field only when it differs from the stored value.
        /// </summary>
        public void SetField(String sFieldName, int value)
        {
            Field f = schema.GetField(sFieldName);
            if (table.Get<int>(f) != value)
            {
                bDirty = true;
                table.Set<int>(f, value);
            }
        }


        public void SetField(String sFieldName, double value)
        {
            SetField(sFieldName, value, UnitTypeId.Custom);
        }


        public void SetField(String sFieldName, double value, ForgeTypeId dut)
        {
            Field f = schema.GetField(sFieldName);
            // The stored value is read in dut, the same unit the write uses.
            if (table.Get<double>(f, dut) != value)
            {
                bDirty = true;
                table.Set<double>(f, value, dut);
            }
        }

        /// <summary>
        /// String comparison is ordinal, so a change of case counts as a change.
        /// </summary>
        public void SetField(String sFieldName, String value)
        {
            Field f = schema.GetField(sFieldName);
            if (table.Get<String>(f) != value)
            {
                bDirty = true;
                table.Set<String>(f, value);
            }
        }

        /// <summary>
        /// Conditional replace: writes sNewString only when the field currently equals sOldString
        /// and leaves any other value alone.
        /// </summary>
        public void UpdateStringField(String sFieldName, String sOldString, String sNewString)
        {
            Field f = schema.GetField(sFieldName);
            if (table.Get<String>(f) == sOldString)
            {
                bDirty = true;
                table.Set<String>(f, sNewString);
            }
        }


        /// <summary>
        /// Replaces every occurrence of sOldIndex among the map's values with sNewIndex and keeps
        /// each key. The loop walks a second Get of the field while map is edited. The final Set
        /// also runs when bDirty was already true from an earlier edit, even if no value matched
        /// here.
        /// </summary>
        public void UpdateStringIndex(String sFieldName, String sOldIndex, String sNewIndex)
        {
            Field f = schema.GetField(sFieldName);
            IDictionary<int, String> map = table.Get<IDictionary<int, String>>(f);
            foreach (KeyValuePair<int, String> kvp in table.Get<IDictionary<int, String>>(f))
            {
                if (kvp.Value == sOldIndex)
                {
                    bDirty = true;
                    map.Remove(kvp.Key);
                    map.Add(kvp.Key, sNewIndex);
                }
            }
            if (bDirty)
            {
                table.Set<IDictionary<int, String>>(f, map);
            }

        }

        /// <summary>
        /// Renames key sOldIndex to sNewIndex and keeps its value; equal names return at once. As
        /// in UpdateStringIndex, the write-back depends on bDirty, which may already have been set.
        /// </summary>
        public void UpdateKeyStrInt(String sFieldName, String sOldIndex, String sNewIndex)
        {
            if (sOldIndex != sNewIndex)
            {
                Field f = schema.GetField(sFieldName);
                IDictionary<String, int> map = table.Get<IDictionary<String, int>>(f);
                foreach (KeyValuePair<String, int> kvp in table.Get<IDictionary<String, int>>(f))
                {
                    if (kvp.Key == sOldIndex)
                    {
                        bDirty = true;
                        map.Remove(kvp.Key);
                        map.Add(sNewIndex, kvp.Value);
                    }
                }
                if (bDirty)
                {
                    table.Set<IDictionary<String, int>>(f, map);
                }
            }
        }

        /// <summary>
        /// Counts the entries of a field that must hold a string-keyed int map.
        /// </summary>
        public int GetCount(String sFieldName)
        {
            IDictionary<String, int> map = table.Get<IDictionary<String, int>>(schema.GetField(sFieldName));
            return map.Count;
        }

        /// <summary>
        /// Returns one more than the largest index stored as a value, or 1 for an empty map or one
        /// whose values are all below 1. For example, values {3, 7, 2} give 8.
        /// </summary>
        public int GetNextIndexSx(String sFieldName)
        {
            IDictionary<String, int> map = table.Get<IDictionary<String, int>>(schema.GetField(sFieldName));
            int i = 1;
            foreach (KeyValuePair<String, int> kvp in map)
            {
                if (kvp.Value >= i)
                {
                    i = kvp.Value + 1;
                }
            }
            return i;
        }

        /// <summary>
        /// Same as GetNextIndexSx but over the int keys of a string map; keys {1, 4} give 5.
        /// </summary>
        public int GetNextIndexStr(String sFieldName)
        {
            IDictionary<int, String> map = table.Get<IDictionary<int, String>>(schema.GetField(sFieldName));
            int i = 1;
            foreach (KeyValuePair<int, String> kvp in map)
            {
                if (kvp.Key >= i)
                {
                    i = kvp.Key + 1;
                }
            }
            return i;
        }

        /// <summary>
        /// Next free int key for an int-keyed int map, found the same way.
        /// </summary>
        public int GetNextIndexInt(String sFieldName)
        {
            IDictionary<int, int> map = table.Get<IDictionary<int, int>>(schema.GetField(sFieldName));
            int i = 1;
            foreach (KeyValuePair<int, int> kvp in map)
            {
                if (kvp.Key >= i)
                {
                    i = kvp.Key + 1;
                }
            }
            return i;
        }


        /// <summary>
        /// Next sort position after the largest value in the iSortOrder field, which the schema
        /// must define for this call.
        /// </summary>
        public int GetNextSortOrder()
        {
            IDictionary<int, int> map = table.Get<IDictionary<int, int>>(schema.GetField("iSortOrder"));
            int i = 1;
            foreach (KeyValuePair<int, int> kvp in map)
            {
                if (kvp.Value >= i)
                {
                    i = kvp.Value + 1;
                }
            }
            return i;
        }



    }
}
