/*
 * Builds and parses the colon-separated keys under which load entries are kept in element storage
 * through DMElementInfo, and holds the dropdown codes, texts and product names used by the family
 * options interface. DMFamilyLoad composes keys shaped root:product:type:load:field and reads each
 * stored name string back into a LoadModel by parsing the type and load indexes out of its key. It
 * hands out new load indexes from a stored per-type counter, and removes a panel type's entries
 * inside a Revit transaction while keeping that counter. DMConnectorLoad does the same with a
 * shorter key that has no type segment, and picks the lowest unused load index. FamilyOptions
 * pairs integer codes with display strings in parallel arrays matched by position, and DMAppInfo
 * maps a product to its display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Keys grow one segment at a time in the order root, product, type, load, field. The type and
    /// load segments are decimal indexes, so a key can be turned back into numbers by
    /// TryParseIndex.
    /// </summary>
    public static class DMFamilyLoad
    {
        /// <summary>
        /// First segment of every family load key. TryParseIndex rejects any key whose first
        /// segment is different.
        /// </summary>
        const string sDmPrefix = "FamilyLoad";

        /// <summary>
        /// Product segments for fire and data keys. TryParseIndex never inspects this segment.
        /// </summary>
        const string sFirePrefix = "Fire";
        const string sDataPrefix = "Data";

        /// <summary>
        /// Separator between segments. A type prefix ends with it, so prefix matching on type 2
        /// ("...:2:") does not also catch type 21 ("...:21:").
        /// </summary>
        const string sSplit = ":";

        /// <summary>
        /// Last segment of the per-type counter key, e.g. FamilyLoad:Fire:2:NextIndex. That key has
        /// four segments, so TryParseIndex never takes it for a load entry.
        /// </summary>
        const string sNextIndexField = "NextIndex";

        /// <summary>
        /// Get ExtensibleStorage key
        /// </summary>
        /// <param name="dmType">FireBIM, DataBIM, or ElecBIM</param>
        /// <param name="familyType">Device type</param>
        /// <param name="loadIndex">Device index</param>
        ///<param name="field">Specific element within device entry</param>
        /// <returns></returns>
        public static string GetKey(DMProduct dmType, string familyType, string loadIndex = null, string field = null)
        {
            string sEntry;
            // Data gets its own root. Fire and every other product, Elec included, share the fire
            // root.
            switch (dmType)
            {
                case DMProduct.Fire:
                    sEntry = GetFireKey();
                    break;
                case DMProduct.Data:
                    sEntry = GetDataKey();
                    break;
                default:
                    sEntry = GetFireKey();
                    break;
            }


            // Segments are added only in order. An empty type returns the bare root and drops any
            // index or field given, and an empty index likewise drops the field. For example,
            // (Fire, "2", "5", "Alarm") gives FamilyLoad:Fire:2:5:Alarm.
            if (string.IsNullOrEmpty(familyType))
            {
                return sEntry;
            }

            //Add Panel Type
            sEntry += sSplit + familyType;

            if (string.IsNullOrEmpty(loadIndex))
            {
                return sEntry;
            }
            sEntry += sSplit + loadIndex;

            if (string.IsNullOrEmpty(field))
            {
                return sEntry;
            }

            return sEntry + sSplit + field;
        }
        /// <summary>
        /// Get key for fire device
        /// </summary>
        /// <param name="ixType">0-based index of panel</param>
        /// <param name="ixLoad">0-based index of device</param>
        /// <param name="field">Field name within device</param>
        /// <returns></returns>
        public static string GetFireKey(int ixType, int ixLoad, string field)
        {
            // Indexes are written with int.ToString, the same text that TryParseIndex reads back
            // with int.TryParse.
            return GetKey(DMProduct.Fire, ixType.ToString(), ixLoad.ToString(), field);
        }

        /// <summary>
        /// Get key for fire device
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <param name="ixLoad">0-based index of device</param>
        /// <returns></returns>
        public static string GetFireKey(int ixType, int ixLoad)
        {
            return GetKey(DMProduct.Fire, ixType.ToString(), ixLoad.ToString());
        }

        /// <summary>
        /// Get key for fire panel
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetFireKey(int ixType)
        {
            // Key with the type only, e.g. FamilyLoad:Fire:2 for type 2. It has no trailing
            // separator, so use GetFireKeyPrefix for prefix matching.
            return GetKey(DMProduct.Fire, ixType.ToString());
        }

        /// <summary>
        /// Get common key for all fire panels
        /// </summary>
        /// <returns></returns>
        public static string GetFireKey()
        {
            // Root shared by all fire keys, FamilyLoad:Fire. GetKey builds every longer fire key
            // on top of it.
            return sDmPrefix + sSplit + sFirePrefix;
        }

        /// <summary>
        /// Get key prefix for fire panel
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetFireKeyPrefix(int ixType)
        {
            // The trailing separator makes this a prefix for all of one type's entries, including
            // its NextIndex counter. The Remove methods rely on that coverage.
            return GetFireKey(ixType) + sSplit;
        }

        /// <summary>
        /// Get ExtensibleStorage key field for fire panel's NextIndex
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetFireNextIndexKey(int ixType)
        {
            return GetFireKeyPrefix(ixType) + sNextIndexField;
        }


        /// <summary>
        /// Get key for data panel
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetDataKey(int ixType)
        {
            return GetKey(DMProduct.Data, ixType.ToString());
        }

        /// <summary>
        /// Get key prefix for data panel
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetDataKeyPrefix(int ixType)
        {
            // Same shape as the fire prefix, e.g. FamilyLoad:Data:3: for type 3.
            return GetDataKey(ixType) + sSplit;
        }

        /// <summary>
        /// Get ExtensibleStorage key field for data panel's NextIndex
        /// </summary>
        /// <param name="ixType">0-based index of panel type</param>
        /// <returns></returns>
        public static string GetDataNextIndexKey(int ixType)
        {
            return GetDataKeyPrefix(ixType) + sNextIndexField;
        }

        /// <summary>
        /// Get key for data device
        /// </summary>
        /// <param name="ixType">0-based index of panel</param>
        /// <param name="ixLoad">0-based index of device</param>
        /// <param name="field">Field name within device</param>
        /// <returns></returns>
        public static string GetDataKey(int ixType, int ixLoad, string field)
        {
            return GetKey(DMProduct.Data, ixType.ToString(), ixLoad.ToString(), field);
        }

        /// <summary>
        /// Get common key for all data panels
        /// </summary>
        /// <returns></returns>
        public static string GetDataKey()
        {
            return sDmPrefix + sSplit + sDataPrefix;
        }

        /// <summary>
        /// Parses key by which storage containing load data is referenced
        /// </summary>
        /// <param name="key">ExtensibleStorage key for load data</param>
        /// <param name="ixFamilyType">Out: 0-based index of panel type</param>
        /// <param name="ixLoadType">Out: 0-based index of device</param>
        /// <returns></returns>
        public static bool TryParseIndex(string key, out int ixFamilyType, out int ixLoadType)
        {
            // Both outputs are zeroed first, so callers see 0 for each whenever false is returned.
            ixFamilyType = default(int);
            ixLoadType = default(int);
            if (string.IsNullOrEmpty(key)) return false;

            // Split keeps empty segments. A doubled separator therefore changes the count or
            // leaves an empty segment that fails int parsing.
            string[] saField = key.Split(new string[] { sSplit }, StringSplitOptions.None);

            //Must contain prefix, product, panel type, device index, and field
            if (saField.Length != 5) return false;

            //Index 0 is prefix
            if (saField[0] != sDmPrefix) return false;

            //Index 2 is panel type as integer
            if (!int.TryParse(saField[2], out ixFamilyType)) return false;

            //Index 3 is device type
            if (!int.TryParse(saField[3], out ixLoadType)) return false;

            // Segment 1 (product) and segment 4 (field) are not checked, so fire and data keys of
            // the right shape both parse. Callers narrow the set by the prefix they read with.
            // Example: FamilyLoad:Data:3:7:Load gives type 3 and load 7.
            return true;
        }

        /// <summary>
        /// Return and increment next index for device
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <param name="sLoadKeyPrefix">Prefix for key for device entry</param>
        /// <param name="sNextIndexKey"></param>
        /// <returns></returns>
        private static int AllocateNextLoadIndex(DMElementInfo infoFamily,
            int ixFamilyType,
            string sLoadKeyPrefix,
            string sNextIndexKey)
        {
            // Allocation peeks, then stores peek + 1 under the counter key. For example, a peek of
            // 6 stores 7 and returns 6, so the next peek yields at least 7 even before any entry
            // under load 6 exists.
            int ixNextLoad = PeekNextLoadIndex(infoFamily, ixFamilyType, sLoadKeyPrefix, sNextIndexKey);
            infoFamily.SetInt(sNextIndexKey, ixNextLoad + 1);
            return ixNextLoad;
        }

        /// <summary>
        /// Return next index for device without updating next index
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <param name="sLoadKeyPrefix">Prefix for key for device entry</param>
        /// <param name="sNextIndexKey"></param>
        /// <returns></returns>
        private static int PeekNextLoadIndex(DMElementInfo infoFamily,
            int ixFamilyType,
            string sLoadKeyPrefix,
            string sNextIndexKey)
        {
            // Starts at 0, so with no matching entries the candidate taken from entries is 0 + 1 =
            // 1.
            int ixHighest = 0;

            // Scans the keys of the string entries read for the type prefix. Keys that do not
            // parse, or that parse to another type, are ignored.
            foreach (string key in infoFamily.GetStringDictionary(sLoadKeyPrefix).Keys)
            {
                int ixKeyFamilyType;
                int ixKeyLoadIndex;

                if (TryParseIndex(key, out ixKeyFamilyType, out ixKeyLoadIndex)
                    && ixKeyFamilyType == ixFamilyType)
                {
                    ixHighest = Math.Max(ixHighest, ixKeyLoadIndex);
                }
            }

            //Use whichever is higher: the stored index value, or is based on data in family
            int ixStored = infoFamily.GetInt(sNextIndexKey);
            // Example: a stored counter of 3 with a highest existing load of 5 gives max(3, 6) =
            // 6. A stored counter of 9 with the same entries gives 9, so indexes freed by removals
            // are not handed out again. The result is always at least 1.
            int ixNew = Math.Max(ixStored, ixHighest + 1);

            //Ensure any new index is 1 or above
            return Math.Max(ixNew, 1);
        }

        /// <summary>
        /// Peek next fire panel index
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int PeekNextFireIndex(DMElementInfo infoFamily, int ixFamilyType)
        {
            // Reads without writing, so repeated calls return the same index until an allocation
            // or a newly stored entry moves it.
            return PeekNextLoadIndex
                (infoFamily,
                ixFamilyType,
                GetFireKeyPrefix(ixFamilyType),
                GetFireNextIndexKey(ixFamilyType));
        }

        /// <summary>
        /// Peek next data panel index
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int PeekNextDataIndex(DMElementInfo infoFamily, int ixFamilyType)
        {
            return PeekNextLoadIndex
                (infoFamily,
                ixFamilyType,
                GetDataKeyPrefix(ixFamilyType),
                GetDataNextIndexKey(ixFamilyType));
        }

        /// <summary>
        /// Get next data panel index and increment for future reads
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int GetNextAvailableDataIndex(DMElementInfo infoFamily, int ixFamilyType)
        {
            // Unlike the peek methods, this writes the advanced counter through SetInt, so each
            // call uses up one index.
            return AllocateNextLoadIndex
                (infoFamily,
                ixFamilyType,
                GetDataKeyPrefix(ixFamilyType),
                GetDataNextIndexKey(ixFamilyType));
        }

        /// <summary>
        /// Get next fire panel index and increment for future reads
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int GetNextAvailableFireIndex(DMElementInfo infoFamily, int ixFamilyType)
        {
            return AllocateNextLoadIndex
                (infoFamily,
                ixFamilyType,
                GetFireKeyPrefix(ixFamilyType),
                GetFireNextIndexKey(ixFamilyType));
        }

        /// <summary>
        /// Get fire loads stored as family settings for a specific fire panel type
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static List<LoadModel> GetFirePanelLoads(DMElementInfo infoFamily, int ixFamilyType)
        {
            // A negative type or null storage yields an empty list, not null.
            if (ixFamilyType < 0 || infoFamily == null) return new List<LoadModel>();

            // Keyed by load index, so several string entries for the same load collapse into one
            // model.
            Dictionary<int, LoadModel> dictIndexLoadModel = new Dictionary<int, LoadModel>();

            // Reads the string entries under this type's prefix. Each value is taken as a load
            // name, and its key supplies the load index.
            Dictionary<string, string> dict = infoFamily.GetStringDictionary(GetFireKeyPrefix(ixFamilyType));

            foreach (KeyValuePair<string, string> kv in dict)
            {
                int ixParsedFamilyType;
                int ixLoadType;
                // Only five-segment keys whose type segment equals ixFamilyType become loads.
                // Anything else returned for the prefix is skipped.
                if (TryParseIndex(kv.Key, out ixParsedFamilyType, out ixLoadType)
                    && ixParsedFamilyType == ixFamilyType)
                {

                    LoadModel lm = new LoadModel
                        (kv.Value, 0, 0, -1, -1, 0, DMUnitType.AMPERES);

                    // Fields are set inside the SuppressDirty scope and AcceptChanges follows, so
                    // the loaded values are taken as the model's starting state rather than as
                    // edits.
                    using (lm.SuppressDirty())
                    {
                        lm.IndexType = ixFamilyType;
                        lm.IndexLoad = ixLoadType;

                        string k;
                        double db;

                        // Numeric fields sit under their own keys beside the name, e.g.
                        // FamilyLoad:Fire:2:5:Standby, and are read with GetDouble or GetInt.
                        k = GetFireKey(ixFamilyType, ixLoadType, LoadModel.Field.Standby);
                        db = infoFamily.GetDouble(k);
                        lm.StandbyLoad = db;

                        k = GetFireKey(ixFamilyType, ixLoadType, LoadModel.Field.Alarm);
                        db = infoFamily.GetDouble(k);
                        lm.AlarmLoad = db;

                        k = GetFireKey(ixFamilyType, ixLoadType, LoadModel.Field.Quantity);
                        int n = infoFamily.GetInt(k);
                        lm.Quantity = n;

                        k = GetFireKey(ixFamilyType, ixLoadType, LoadModel.Field.Order);
                        n = infoFamily.GetInt(k);
                        lm.Order = n;
                    }
                    lm.AcceptChanges();


                    //Overwrite values if value already exists
                    if (!dictIndexLoadModel.ContainsKey(ixLoadType))
                    {
                        dictIndexLoadModel[ixLoadType] = lm;
                    }
                    else
                    {
                        var lmCurrent = dictIndexLoadModel[ixLoadType];
                        lmCurrent.Name = lm.Name;
                        lmCurrent.StandbyLoad = lm.StandbyLoad;
                        lmCurrent.AlarmLoad = lm.AlarmLoad;
                        lmCurrent.Order = lm.Order;
                    }
                }
            }

            //Sort by display order
            List<LoadModel> arrLoadModel = new List<LoadModel>
                (dictIndexLoadModel.Values.OrderBy(row => row.Order));
            // Sorted ascending by Order. OrderBy is stable, so loads with equal Order keep their
            // relative order from the dictionary enumeration.
            return arrLoadModel;
        }


        /// <summary>
        /// Remove fire loads (and standby/alarm loads) stored as family settings for a specific fire panel type
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int RemoveFireLoads(Document doc, DMElementInfo infoFamily, int ixFamilyType)
        {
            // Returns the count reported by RemoveStringsWithPrefix. When the type is negative or
            // storage is null it returns 0 and creates no transaction.
            int n = 0;
            if (ixFamilyType < 0 || infoFamily == null) return n;

            //Get transaction to remove fire loads for this fire panel
            using (Transaction trans = new Transaction(doc, "Remove fire loads from family"))
            {
                // The commit below runs only when this start reported true.
                bool bStarted = trans.StartIfModifiable(doc);

                //Peek next fire load index so it is kept after the loads are removed
                int ixNext = DMFamilyLoad.PeekNextFireIndex(infoFamily, ixFamilyType);

                //Remove strings, doubles, and ints
                n = infoFamily.RemoveStringsWithPrefix(GetFireKeyPrefix(ixFamilyType));
                // The prefix ends in a separator, so these removals cover only this type's
                // entries, including its int NextIndex counter. That is why the counter is written
                // back afterward.
                infoFamily.RemoveDoublesWithPrefix(GetFireKeyPrefix(ixFamilyType));
                infoFamily.RemoveIntsWithPrefix(GetFireKeyPrefix(ixFamilyType));

                // Restores the counter peeked before removal, so loads added later get indexes
                // above those just removed. For example, entries up to load 5 put 6 here.
                infoFamily.SetInt(GetFireNextIndexKey(ixFamilyType), ixNext);

                //Save
                infoFamily.SaveDuringTransaction();

                if (bStarted)
                {
                    trans.CommitIfStarted(doc);
                }
            }
            return n;
        }


        /// <summary>
        /// Get data loads stored as family settings for a specific data panel type
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static List<LoadModel> GetDataLoads(DMElementInfo infoFamily, int ixFamilyType)
        {
            // Follows the same reading scheme as GetFirePanelLoads, with a single Load value in
            // place of the standby and alarm values.
            if (ixFamilyType < 0 || infoFamily == null) return new List<LoadModel>();

            Dictionary<int, LoadModel> dictIndexLoadModel = new Dictionary<int, LoadModel>();


            Dictionary<string, string> dict = infoFamily.GetStringDictionary(GetDataKeyPrefix(ixFamilyType));

            foreach (KeyValuePair<string, string> kv in dict)
            {
                int ixParsedFamilyType;
                int ixLoadType;
                if (TryParseIndex(kv.Key, out ixParsedFamilyType, out ixLoadType)
                    && ixParsedFamilyType == ixFamilyType)
                {

                    LoadModel lm = new LoadModel
                        (kv.Value, 0, 0, -1, -1, 0, DMUnitType.AMPERES);

                    lm.IndexType = ixFamilyType;
                    lm.IndexLoad = ixLoadType;

                    string k;
                    double db;

                    // Data loads store one value under the Load field, e.g.
                    // FamilyLoad:Data:3:7:Load.
                    k = GetDataKey(ixFamilyType, ixLoadType, LoadModel.Field.Load);
                    db = infoFamily.GetDouble(k);
                    lm.Load = db;

                    k = GetDataKey(ixFamilyType, ixLoadType, LoadModel.Field.Quantity);
                    int n = infoFamily.GetInt(k);
                    lm.Quantity = n;

                    k = GetDataKey(ixFamilyType, ixLoadType, LoadModel.Field.Order);
                    n = infoFamily.GetInt(k);
                    lm.Order = n;

                    //Overwrite values if value already exists
                    if (!dictIndexLoadModel.ContainsKey(ixLoadType))
                    {
                        // As with fire loads, a repeated index updates only the name, load and
                        // order of the first model.
                        dictIndexLoadModel[ixLoadType] = lm;
                    }
                    else
                    {
                        var lmCurrent = dictIndexLoadModel[ixLoadType];
                        lmCurrent.Name = lm.Name;
                        lmCurrent.Load = lm.Load;
                        lmCurrent.Order = lm.Order;
                    }
                }
            }

            //Sort by display order
            List<LoadModel> arrLoadModel = new List<LoadModel>
                (dictIndexLoadModel.Values.OrderBy(row => row.Order));
            return arrLoadModel;
        }


        /// <summary>
        /// Remove data loads stored as family settings for a specific data panel type
        /// </summary>
        /// <param name="infoFamily"></param>
        /// <param name="ixFamilyType"></param>
        /// <returns></returns>
        public static int RemoveDataLoads(Document doc, DMElementInfo infoFamily, int ixFamilyType)
        {
            int n = 0;
            // Mirrors RemoveFireLoads with the data prefix and the data counter key. The counter
            // is peeked before the prefix removals erase it and is set again afterward.
            if (ixFamilyType < 0 || infoFamily == null) return n;

            //Get transaction to remove data loads for this data panel
            using (Transaction trans = new Transaction(doc, "Remove data loads from family"))
            {
                bool bStarted = trans.StartIfModifiable(doc);

                //Peek next load index so it is kept after the loads are removed
                int ixNext = DMFamilyLoad.PeekNextDataIndex(infoFamily, ixFamilyType);

                //Remove strings, doubles, and ints
                n = infoFamily.RemoveStringsWithPrefix(GetDataKeyPrefix(ixFamilyType));
                infoFamily.RemoveDoublesWithPrefix(GetDataKeyPrefix(ixFamilyType));
                infoFamily.RemoveIntsWithPrefix(GetDataKeyPrefix(ixFamilyType));

                //Save new index
                infoFamily.SetInt(GetDataNextIndexKey(ixFamilyType), ixNext);

                //Save
                infoFamily.SaveDuringTransaction();

                if (bStarted)
                {
                    trans.CommitIfStarted(doc);
                }
            }
            return n;
        }
    }

    /// <summary>
    /// Storage mechanism for load connector
    /// </summary>
    public static class DMConnectorLoad
    {
        /// <summary>
        /// Root segment, including its leading space. TryParseIndex compares against this exact
        /// text, so keys must be built through GetKey to parse.
        /// </summary>
        const string sDmPrefix = " ConnLoad";

        const string sFirePrefix = "Fire";
        const string sDataPrefix = "Data";

        /// <summary>
        /// A char here, used with String.Format and Split(char).
        /// </summary>
        const char sSplit = ':';



        /// <summary>
        /// Get ExtensibleStorage key
        /// </summary>
        /// <param name="dmType">FireBIM, DataBIM, or ElecBIM</param>
        /// <param name="loadIndex">Device index</param>
        /// <param name="field">Specific element within device entry</param>
        /// <returns></returns>
        public static string GetKey(DMProduct dmType, string loadIndex = null, string field = null)
        {
            string sEntry;
            // Data gets the data root. Fire and every other product use the fire root.
            switch (dmType)
            {
                case DMProduct.Fire:
                    sEntry = GetFireKey();
                    break;
                case DMProduct.Data:
                    sEntry = GetDataKey();
                    break;
                default:
                    sEntry = GetFireKey();
                    break;
            }

            // Keys are root:product[:load[:field]]. For example, GetFireKey(3, "Alarm") gives "
            // ConnLoad:Fire:3:Alarm", leading space included. An empty load index drops the field
            // as well.
            if (string.IsNullOrEmpty(loadIndex))
            {
                return sEntry;
            }
            sEntry += String.Format("{0}{1}", sSplit, loadIndex);

            if (string.IsNullOrEmpty(field))
            {
                return sEntry;
            }

            return String.Format("{0}{1}{2}", sEntry, sSplit, field);
        }


        public static string GetDataKey(int index, string field)
        {
            return GetKey(DMProduct.Data, index.ToString(), field);
        }

        public static string GetFireKey(int index, string field)
        {
            return GetKey(DMProduct.Fire, index.ToString(), field);
        }

        public static string GetFireKey(int index)
        {
            return GetKey(DMProduct.Fire, index.ToString());
        }

        public static string GetFireKey()
        {
            return String.Format("{0}{1}{2}", sDmPrefix, sSplit, sFirePrefix);
        }

        public static string GetDataKey()
        {
            return String.Format("{0}{1}{2}", sDmPrefix, sSplit, sDataPrefix);
        }


        public static bool TryParseIndex(string key, out int ixLoadType)
        {
            // The output is 0 whenever false is returned.
            ixLoadType = default(int);
            string sKey;
            if (string.IsNullOrEmpty(key)) return false;

            string[] saField = key.Split(sSplit);
            // Needs at least the root, product and load segments. Extra segments such as a field
            // are allowed, and the product segment is not checked, so data keys parse too.
            if (saField.Length < 3) return false;

            sKey = saField[0];
            if (sKey != sDmPrefix) return false;

            // Example: " ConnLoad:Fire:3:Standby" yields 3.
            if (!int.TryParse(saField[2], out ixLoadType)) return false;

            return true;
        }


        public static int GetNextAvailableFireIndex(DMElementInfo infoConnector)
        {
            // Reads the string entries under the fire root. Each key that parses contributes its
            // load index.
            var keyFields = infoConnector.GetStringDictionary(GetFireKey()).Keys;

            HashSet<int> hs = new HashSet<int>();
            foreach (var sKey in keyFields)
            {
                int ixLoad;
                if (TryParseIndex(sKey, out ixLoad))
                {
                    hs.Add(ixLoad);
                }
            }

            // Returns the lowest unused index from 1 upward, filling gaps: used {1, 2, 4} gives 3,
            // and none gives 1. Nothing is stored, so two calls with no entry written between them
            // return the same index.
            int nextIndex = 1;
            while (hs.Contains(nextIndex))
            {
                nextIndex++;
            }
            return nextIndex;
        }

        public static LoadModel GetFireLoad
            (DMElementInfo infoConnector,
            int ixLoad,
            string name = "")
        {
            // A negative index or null storage returns null rather than a model.
            if (ixLoad < 0 || infoConnector == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(name))
            {
                // The default name uses the index, e.g. Connector 4 for ixLoad 4.
                name = $"Connector {ixLoad}";
            }
            LoadModel lm = new LoadModel
                (name, 0, 0, -1, -1, 0, DMUnitType.AMPERES);

            // Values come from the index-and-field overload of GetDouble. As in the family reader,
            // they are set under SuppressDirty and then accepted as the model's starting state.
            using (lm.SuppressDirty())
            {
                lm.IndexLoad = ixLoad;
                double dbSt = infoConnector.GetDouble(ixLoad, LoadModel.Field.Standby);
                lm.StandbyLoad = dbSt;
                double dbAl = infoConnector.GetDouble(ixLoad, LoadModel.Field.Alarm);
                lm.AlarmLoad = dbAl;
            }
            lm.AcceptChanges();
            return lm;
        }
    }


    /// <summary>
    /// Useful constants for levels of choices in various dropdowns on the family options interface
    /// </summary>
    public static class FamilyOptions
    {
        /// <summary>
        /// Codes for the default, custom and project choices. iDefaultCustom pairs the first two
        /// with sDefaultCustom by position.
        /// </summary>
        public const int iDefault = 0;
        public const int iCustom = 1;
        public const int iProject = 2;

        public const string sDefault = "Default";
        public const string sCustom = "Custom";
        public const string sSameAs = "Same as Family Settings";

        /// <summary>
        /// The family-default codes 2 and 3 are the N/A and custom codes shifted by 2, so they
        /// never coincide with iNA and iCustom (0 and 1).
        /// </summary>
        public const int iNA = 0;
        public const int iNA_familyDefault = 2;
        public const int iCustom_familyDefault = 3;

        public const string sNA = "N/A";

        /// <summary>
        /// Yes and No are 1 and 2, which leaves 0 for iDefault as the first entry of iDefaultYN.
        /// </summary>
        public const int iYes = 1;
        public const int iNo = 2;

        public const string sYes = "Yes";
        public const string sNo = "No";


        /// <summary>
        /// These are expression-bodied properties, not constants, so they cannot appear in switch
        /// case labels or other constant contexts.
        /// </summary>
        public static int iFamilySetInInstance_Yes => 10;
        public static int iFamilySetInInstance_No => 11;

        public static string sSetInInstance => "Set in instance";
        public static string sYes_AlreadyInserted => "Yes (Already inserted)";


        /// <summary>
        /// Device codes are bit flags that combine. 0x1C is panel 0x8, transformer 0x10 and other
        /// distribution 0x4; 0xC is the same without the transformer; 0x3 joins the two
        /// branch-circuit flags; and 0 stands for all.
        /// </summary>
        public const int iDevice_all = 0x0;
        public const int iDevice_otherBranchCircuit = 0x1;
        public const int iDevice_equipment = 0x2;
        public const int iDevice_branchCircuitDevice = 0x3;
        public const int iDevice_otherDistributionEquipment = 0x4;
        public const int iDevice_panel = 0x8;
        public const int iDevice_xfmr = 0x10;
        public const int iDevice_distributionEquipment = 0x1C;
        public const int iDevice_notXfmr = 0xC;

        /// <summary>
        /// The fire flags 0x20 and 0x40 combine into 0x60.
        /// </summary>
        public const int iDevice_fireAlarm = 0x20;
        public const int iDevice_firePanel = 0x40;
        public const int iDevice_fireDevices = 0x60;

        public const string sDevice_fireAlarm = "Fire Alarm Device";
        public const string sDevice_Unknown = "Unknown Device";
        public const string sDevice_firePanel = "Fire Alarm Panel";
        public const string sDeviceFireSupported = "This device is supported in FireBIM";

        /// <summary>
        /// The data flags 0x80 and 0x100 combine into 0x180, and none of them overlap the
        /// electrical or fire bits.
        /// </summary>
        public const int iDevice_data = 0x80;
        public const int iDevice_dataPanel = 0x100;
        public const int iDevice_dataDevices = 0x180;

        public const string sDevice_data = "Data Device";
        public const string sDevice_dataPanel = "Data Panel";
        public const string sDeviceDataSupported = "This device is supported in DataBIM";


        public static string GetDeviceType(int iDeviceType)
        {
            // Looks the code up through the parallel iDevice and sDevice arrays, passing the
            // other-branch-circuit text as the fallback. The combined masks and the fire and data
            // codes are not in those arrays.
            return DMUtil.IntKeyToString(iDeviceType, iDevice, sDevice, sDevice_otherBranchCircuit);
        }

        public static int ConvertXFMRKFactor(string sKFactor)
        {
            // Matches the text against the eleven display entries and returns the code at the same
            // position. For example, "K-13" sits at position 5 and gives 13. Unmatched text gives
            // the first code, 1 (none).
            for (int i = 0; i < sXFMR_kfactor_withSharedParameters.Length; i++)
            {
                if (sXFMR_kfactor_withSharedParameters[i] == sKFactor)
                {
                    return iXfmr_kfactor[i];
                }
            }
            return iXfmr_kfactor[0];
        }

        public static string ConvertXFMRKFactor(int iKFactor)
        {
            // Reverse lookup by position, e.g. 50 gives "Based on parameter". Unmatched codes give
            // "None" from sXFMR_kfactor.
            for (int i = 0; i < iXfmr_kfactor.Length; i++)
            {
                if (iXfmr_kfactor[i] == iKFactor)
                {
                    return sXFMR_kfactor_withSharedParameters[i];
                }
            }
            return sXFMR_kfactor[0];
        }

        public const string sDevice_otherBranchCircuit = "Branch circuit device: Other";
        public const string sDevice_equipment = "Branch circuit device: Equipment connection";
        public const string sDevice_otherDistributionEquipment = "Distribution equipment: Other";
        public const string sDevice_panel = "Distribution equipment: Panel";
        public const string sDevice_xfmr = "Distribution equipment: Transformer";


        /// <summary>
        /// Speaker wattage choices as display text, gathered in order into sSpeaker_wattages.
        /// </summary>
        public const string sSpeaker_eighthW = "1/8";
        public const string sSpeaker_quarterW = "1/4";
        public const string sSpeaker_halfW = "1/2";
        public const string sSpeaker_1W = "1";
        public const string sSpeaker_2W = "2";

        /// <summary>
        /// Strobe rating choices as display text, gathered in ascending order into sStrobe_ratings.
        /// </summary>
        public const string sStrobe_15 = "15";
        public const string sStrobe_30 = "30";
        public const string sStrobe_60 = "60";
        public const string sStrobe_75 = "75";
        public const string sStrobe_95 = "95";
        public const string sStrobe_110 = "110";
        public const string sStrobe_115 = "115";
        public const string sStrobe_135 = "135";
        public const string sStrobe_150 = "150";
        public const string sStrobe_177 = "177";
        public const string sStrobe_185 = "185";

        public static string sSharedParameter_StandardInput => "Standard input";
        public static string sSharedParameter_UseParameter => "Based on parameter";
        public static string sSharedParameter_BasedOnSpeakerPower => "Based on speaker power";
        /// <summary>
        /// Codes 0 and 1 line up by position with sharedParamDefaultComboList. These two are plain
        /// static fields, not constants.
        /// </summary>
        public static int iSharedParameter_StandardInput = 0;
        public static int iSharedParameter_UseParameter = 1;

        /// <summary>
        /// Each K-factor code equals its K number except none (1) and K-1 (2). Codes 50, 60 and 70
        /// mark the shared-parameter, custom and set-in-instance choices, and iXfmr_kfactor lists
        /// all of these but the last.
        /// </summary>
        public const int iXfmr_kfactor_none = 1;
        public const int iXfmr_kfactor_1 = 2;
        public const int iXfmr_kfactor_4 = 4;
        public const int iXfmr_kfactor_7 = 7;
        public const int iXfmr_kfactor_9 = 9;
        public const int iXfmr_kfactor_13 = 13;
        public const int iXfmr_kfactor_20 = 20;
        public const int iXfmr_kfactor_30 = 30;
        public const int iXfmr_kfactor_40 = 40;
        public const int iXfmr_kfactor_sharedParameter = 50;
        public const int iXfmr_kfactor_custom = 60;
        public const int iXfmr_kfactor_setInInstance = 70;

        /// <summary>
        /// Code and text arrays with matching names are parallel: the entry at each position of one
        /// describes the entry at the same position of the other.
        /// </summary>
        public static int[] iDefaultCustom = new int[] { iDefault, iCustom };
        public static string[] sDefaultCustom = new string[] { sDefault, sCustom };
        public static int[] iNACustom = new int[] { iNA, iCustom };
        public static int[] iNACustom_familyDefault = new int[] { iNA_familyDefault, iCustom_familyDefault };
        public static string[] sNACustom = new string[] { sNA, sCustom };
        public static string[] sYN = new string[] { sYes, sNo };
        public static int[] iYN = new int[] { iYes, iNo };
        public static int[] iDefaultYN = new int[] { iDefault, iYes, iNo };
        public static string[] sharedParamDefaultComboList =
            new string[] { sSharedParameter_StandardInput, sSharedParameter_UseParameter };
        /// <summary>
        /// Five electrical device codes in the same order as sDevice. GetDeviceType relies on that
        /// pairing.
        /// </summary>
        public static int[] iDevice = new int[]
        {
            iDevice_otherBranchCircuit,
            iDevice_equipment,
            iDevice_otherDistributionEquipment,
            iDevice_panel,
            iDevice_xfmr
        };
        public static string[] sDevice = new string[]
        {
            sDevice_otherBranchCircuit,
            sDevice_equipment,
            sDevice_otherDistributionEquipment,
            sDevice_panel,
            sDevice_xfmr,
        };
        public static List<string> sSpeaker_wattages = new List<string>
        {
            sSpeaker_eighthW,
            sSpeaker_quarterW,
            sSpeaker_halfW,
            sSpeaker_1W,
            sSpeaker_2W,
        };
        public static List<string> sStrobe_ratings = new List<string>
        {
            sStrobe_15,
            sStrobe_30,
            sStrobe_60,
            sStrobe_75,
            sStrobe_95,
            sStrobe_110,
            sStrobe_115,
            sStrobe_135,
            sStrobe_150,
            sStrobe_177,
            sStrobe_185
        };

        /// <summary>
        /// Twenty-four kVA sizes followed by Custom, 25 entries in all.
        /// </summary>
        public static string[] sXFMR_kva = new string[]
        {
            "3",
            "5",
            "7.5",
            "10",
            "15",
            "25",
            "30",
            "37.5",
            "45",
            "50",
            "75",
            "100",
            "112.5",
            "150",
            "225",
            "300",
            "500",
            "750",
            "1000",
            "1500",
            "2000",
            "2500",
            "3000",
            "5000",
            sCustom
        };

        /// <summary>
        /// The same sizes with the shared-parameter choice inserted before Custom, 26 entries in
        /// all.
        /// </summary>
        public static string[] sXFMR_kva_withSharedParameters = new string[]
        {
            "3",
            "5",
            "7.5",
            "10",
            "15",
            "25",
            "30",
            "37.5",
            "45",
            "50",
            "75",
            "100",
            "112.5",
            "150",
            "225",
            "300",
            "500",
            "750",
            "1000",
            "1500",
            "2000",
            "2500",
            "3000",
            "5000",
            sSharedParameter_UseParameter,
            sCustom
        };

        public static string[] sXFMR_kfactor = new string[]
        {
            "None",
            "K-1",
            "K-4",
            "K-7",
            "K-9",
            "K-13",
            "K-20",
            "K-30",
            "K-40",
        };

        /// <summary>
        /// Eleven entries, matched by position to iXfmr_kfactor. sXFMR_kfactor holds only the first
        /// nine.
        /// </summary>
        public static string[] sXFMR_kfactor_withSharedParameters = new string[]
        {
            "None",
            "K-1",
            "K-4",
            "K-7",
            "K-9",
            "K-13",
            "K-20",
            "K-30",
            "K-40",
            sSharedParameter_UseParameter,
            sCustom,
        };

        public static int[] iXfmr_kfactor = new int[]
        {
            iXfmr_kfactor_none,
            iXfmr_kfactor_1,
            iXfmr_kfactor_4,
            iXfmr_kfactor_7,
            iXfmr_kfactor_9,
            iXfmr_kfactor_13,
            iXfmr_kfactor_20,
            iXfmr_kfactor_30,
            iXfmr_kfactor_40,
            iXfmr_kfactor_sharedParameter,
            iXfmr_kfactor_custom,
        };

        /// <summary>
        /// Two-entry code lists built from DistributionEquipmentShared values when the class is
        /// first initialized. sPanel_disconnect also has two entries.
        /// </summary>
        public static int[] iPanel_disconnectTrip = new int[]
        {
            DistributionEquipmentShared.MainTrip.DefaultAutomatic.ToInt(),
            DistributionEquipmentShared.MainTrip.DefaultValue.ToInt(),
        };

        public static int[] iPanel_disconnectFrame = new int[]
        {
            DistributionEquipmentShared.MainFrame.DefaultAutomatic.ToInt(),
            DistributionEquipmentShared.MainFrame.DefaultValue.ToInt(),
        };

        public const string sPanel_disconnect_sameAsBusAmps = "Same as bus size";
        public const string sPanel_disconnect_custom = "Custom";

        public static string[] sPanel_disconnect = new string[]
        {
            sPanel_disconnect_sameAsBusAmps,
            sPanel_disconnect_custom,
        };

        /// <summary>
        /// Breaker sizing codes run from 0 to 7, with 16 for a custom numeric size. The
        /// family-default codes 8 to 15 are each the matching code plus 8, e.g. FLA175 (3) becomes
        /// 11.
        /// </summary>
        public const int iEqu_breakerSize_MOCP = 0;
        public const int iEqu_breakerSize_BCSC175 = 1;
        public const int iEqu_breakerSize_BCSC225 = 2;
        public const int iEqu_breakerSize_FLA175 = 3;
        public const int iEqu_breakerSize_FLA225 = 4;
        public const int iEqu_breakerSize_FLA250 = 5;
        public const int iEqu_breakerSize_auto = 6;
        public const int iEqu_breakerSize_custom = 7;
        public const int iEqu_breakerSize_customNumeric = 16;

        public const int iEqu_breakerSize_MOCP_familyDefault = 8;
        public const int iEqu_breakerSize_BCSC175_familyDefault = 9;
        public const int iEqu_breakerSize_BCSC225_familyDefault = 10;
        public const int iEqu_breakerSize_FLA175_familyDefault = 11;
        public const int iEqu_breakerSize_FLA225_familyDefault = 12;
        public const int iEqu_breakerSize_FLA250_familyDefault = 13;
        public const int iEqu_breakerSize_auto_familyDefault = 14;
        public const int iEqu_breakerSize_custom_familyDefault = 15;

        public const string sEqu_breakerSize_MOCP = "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
        public const string sEqu_breakerSize_BCSC175 = "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
        public const string sEqu_breakerSize_BCSC225 = "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
        public const string sEqu_breakerSize_FLA175 = "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
        public const string sEqu_breakerSize_FLA225 = "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
        public const string sEqu_breakerSize_FLA250 = "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
        public const string sEqu_breakerSize_auto = "Size automatically (based upon load)";
        public const string sEqu_breakerSize_custom = "Custom";

        /// <summary>
        /// The order starts with auto (6), not code 0. iEqu_breakerSize_familyDefault and
        /// sEqu_breakerSize follow the same order, eight entries each.
        /// </summary>
        public static int[] iEqu_breakerSize = new int[]
        {
            iEqu_breakerSize_auto,
            iEqu_breakerSize_MOCP,
            iEqu_breakerSize_BCSC175,
            iEqu_breakerSize_BCSC225,
            iEqu_breakerSize_FLA175,
            iEqu_breakerSize_FLA225,
            iEqu_breakerSize_FLA250,
            iEqu_breakerSize_custom,
        };

        public static int[] iEqu_breakerSize_familyDefault = new int[]
        {
            iEqu_breakerSize_auto_familyDefault,
            iEqu_breakerSize_MOCP_familyDefault,
            iEqu_breakerSize_BCSC175_familyDefault,
            iEqu_breakerSize_BCSC225_familyDefault,
            iEqu_breakerSize_FLA175_familyDefault,
            iEqu_breakerSize_FLA225_familyDefault,
            iEqu_breakerSize_FLA250_familyDefault,
            iEqu_breakerSize_custom_familyDefault,
        };

        public static string[] sEqu_breakerSize = new string[]
        {
            sEqu_breakerSize_auto,
            sEqu_breakerSize_MOCP,
            sEqu_breakerSize_BCSC175,
            sEqu_breakerSize_BCSC225,
            sEqu_breakerSize_FLA175,
            sEqu_breakerSize_FLA225,
            sEqu_breakerSize_FLA250,
            sEqu_breakerSize_custom,
        };

        /// <summary>
        /// Nine entries, with the shared-parameter choice placed before Custom. Past position 6 its
        /// positions no longer match iEqu_breakerSize.
        /// </summary>
        public static string[] sEqu_breakerSize_withSharedParameter = new string[]
        {
            sEqu_breakerSize_auto,
            sEqu_breakerSize_MOCP,
            sEqu_breakerSize_BCSC175,
            sEqu_breakerSize_BCSC225,
            sEqu_breakerSize_FLA175,
            sEqu_breakerSize_FLA225,
            sEqu_breakerSize_FLA250,
            sSharedParameter_UseParameter,
            sEqu_breakerSize_custom,
        };

        /// <summary>
        /// Wire sizing codes run from 0 to 5. The family-default codes 6 to 11 are each the
        /// matching code plus 6, e.g. BCSC (1) becomes 7.
        /// </summary>
        public const int iEqu_wireSize_MCA = 0;
        public const int iEqu_wireSize_BCSC = 1;
        public const int iEqu_wireSize_autoLoads = 2;
        public const int iEqu_wireSize_autoBreaker = 3;
        public const int iEqu_wireSize_custom = 4;
        public const int iEqu_wireSize_auto = 5;

        public const int iEqu_wireSize_MCA_familyDefault = 6;
        public const int iEqu_wireSize_BCSC_familyDefault = 7;
        public const int iEqu_wireSize_autoLoads_familyDefault = 8;
        public const int iEqu_wireSize_autoBreaker_familyDefault = 9;
        public const int iEqu_wireSize_custom_familyDefault = 10;
        public const int iEqu_wireSize_auto_familyDefault = 11;

        public const string sEqu_wireSize_auto = "Size automatically (based upon breaker, or loads if breaker based upon motor)";
        public const string sEqu_wireSize_MCA = "Multimotor, >= MCA                                     NEC 440.35";
        public const string sEqu_wireSize_BCSC = "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
        public const string sEqu_wireSize_autoLoads = "Size based upon loads";
        public const string sEqu_wireSize_autoBreaker = "Size based upon breaker";
        public const string sEqu_wireSize_custom = "Custom";

        /// <summary>
        /// The order starts with auto (5). The family-default and text arrays follow the same
        /// order, six entries each.
        /// </summary>
        public static int[] iEqu_wireSize = new int[]
        {
            iEqu_wireSize_auto,
            iEqu_wireSize_MCA,
            iEqu_wireSize_BCSC,
            iEqu_wireSize_autoLoads,
            iEqu_wireSize_autoBreaker,
            iEqu_wireSize_custom,
        };

        public static int[] iEqu_wireSize_familyDefault = new int[]
        {
            iEqu_wireSize_auto_familyDefault,
            iEqu_wireSize_MCA_familyDefault,
            iEqu_wireSize_BCSC_familyDefault,
            iEqu_wireSize_autoLoads_familyDefault,
            iEqu_wireSize_autoBreaker_familyDefault,
            iEqu_wireSize_custom_familyDefault,
        };

        public static string[] sEqu_wireSize = new string[]
        {
            sEqu_wireSize_auto,
            sEqu_wireSize_MCA,
            sEqu_wireSize_BCSC,
            sEqu_wireSize_autoLoads,
            sEqu_wireSize_autoBreaker,
            sEqu_wireSize_custom,
        };
        /// <summary>
        /// Seven entries, with the shared-parameter choice placed before Custom, so only the first
        /// five positions match iEqu_wireSize.
        /// </summary>
        public static string[] sEqu_wireSize_withSharedParameter = new string[]
        {
            sEqu_wireSize_auto,
            sEqu_wireSize_MCA,
            sEqu_wireSize_BCSC,
            sEqu_wireSize_autoLoads,
            sEqu_wireSize_autoBreaker,
            sSharedParameter_UseParameter,
            sEqu_wireSize_custom,
        };
    }

    public static class DMAppInfo
    {
        public const string CompanyName = "DorleRa";
        public const string ElecName = "ElectroBIM";
        public const string FireName = "FireBIM";
        public const string DataName = "DataBIM";

        public static string GetAppName(DMProduct dmType)
        {
            // Elec, Fire and Data each get their own name. Any other value falls through to
            // CompanyName.
            switch (dmType)
            {
                case DMProduct.Elec:
                    return ElecName;
                case DMProduct.Fire:
                    return FireName;
                case DMProduct.Data:
                    return DataName;
            }
            return CompanyName;
        }
    }
}
