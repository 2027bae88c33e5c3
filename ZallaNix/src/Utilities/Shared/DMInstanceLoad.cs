using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.Utilities.Shared
{
    public static class DMInstanceLoad
    {
        const string sDmPrefix = "InstanceLoad";
        const string sFirePrefix = "Fire";
        const string sDataPrefix = "Data";
        /// <summary>
        /// Segments are joined with ':', so a load index or description that contains ':' will not
        /// parse back from its key.
        /// </summary>
        const char sSplit = ':';
        /// <summary>
        /// The counter key sits under the same prefix as the loads, as in
        /// "InstanceLoad:Fire:NextIndex". TryParseIndex skips it because "NextIndex" is not an int.
        /// </summary>
        const string sNextIndexField = "NextIndex";

        /// <summary>
        /// Build the root "InstanceLoad:Fire" / "InstanceLoad:Data" key for
        /// a given DM type. When <paramref name="loadIndex"/> is populated
        /// it is appended (e.g. <c>"InstanceLoad:Fire:3"</c>), and when
        /// <paramref name="field"/> is populated as well it is appended
        /// after that (e.g. <c>"InstanceLoad:Fire:3:Standby"</c>).
        /// </summary>
        public static string GetKey(DMProduct dmType, string loadIndex = null, string field = null)
        {
            string key;
            switch (dmType)
            {
                case DMProduct.Fire:
                    key = GetFireKey();
                    break;
                case DMProduct.Data:
                    key = GetDataKey();
                    break;
                default:
                    // Any other product falls back to the Fire root.
                    key = GetFireKey();
                    break;
            }

            // A field is appended only when loadIndex is non-empty. An empty index with a field
            // returns just the root.
            if (string.IsNullOrEmpty(loadIndex))
            {
                return key;
            }

            key += $"{sSplit}{loadIndex}";

            if (string.IsNullOrEmpty(field))
            {
                return key;
            }

            return $"{key}{sSplit}{field}";
        }

        public static string GetDataKey(int ixLoad, string field)
        {
            return GetKey(DMProduct.Data, ixLoad.ToString(), field);
        }

        public static string GetFireKey(string connector, string field)
        {
            return GetKey(DMProduct.Fire, connector, field);
        }

        public static string GetFireKey(int ixLoad, string field)
        {
            return GetKey(DMProduct.Fire, ixLoad.ToString(), field);
        }

        public static string GetFireKey(int ixLoad)
        {
            return GetKey(DMProduct.Fire, ixLoad.ToString());
        }

        public static string GetFireKey(string description)
        {
            return GetKey(DMProduct.Fire, description);
        }

        public static string GetFireKey()
        {
            return $"{sDmPrefix}{sSplit}{sFirePrefix}";
        }

        public static string GetFireNextIndexKey()
        {
            return GetKey(DMProduct.Fire, sNextIndexField);
        }

        public static string GetDataKey()
        {
            return $"{sDmPrefix}{sSplit}{sDataPrefix}";
        }

        public static string GetDataNextIndexKey()
        {
            return GetKey(DMProduct.Data, sNextIndexField);
        }

        public static string GetDataKey(string connector, string field)
        {
            return GetKey(DMProduct.Data, connector, field);
        }

        public static string GetDataKey(string connector)
        {
            return GetKey(DMProduct.Data, connector);
        }

        /// <summary>
        /// Reads the third segment as the index. "InstanceLoad:Fire:3:Standby" gives 3. Field keys
        /// for the same index parse to that index too.
        /// </summary>
        public static bool TryParseIndex(string key, out int ixLoadType)
        {
            ixLoadType = 0;
            if (string.IsNullOrEmpty(key)) return false;
            string[] parts = key.Split(sSplit);
            if (parts.Length < 3) return false;
            if (parts[0] != sDmPrefix) return false;
            if (!int.TryParse(parts[2], out ixLoadType)) return false;
            return true;
        }

        /// <summary>
        /// Needs at least four segments. Parts 2 and 3 become description and field, so
        /// "InstanceLoad:Data:3:Load" gives "3" and "Load". Segments after the fourth are ignored.
        /// </summary>
        public static bool TryParseDescription(string key, out string description, out string field)
        {
            field = "";
            description = "";
            if (string.IsNullOrEmpty(key)) return false;
            string[] parts = key.Split(sSplit);
            if (parts.Length < 4) return false;
            if (parts[0] != sDmPrefix) return false;
            if (parts[1] != sFirePrefix && parts[1] != sDataPrefix) return false;
            description = parts[2];
            field = parts[3];
            return true;
        }

        /// <summary>
        /// Scans the panel's stored load Dictionary AND its
        /// reserved Next* counter, then returns the smallest positive
        /// integer that's (a) greater than every existing load
        /// index, and (b) at least the current Next* counter value.
        /// Bumps the stored counter so the next caller gets a
        /// distinct value.
        ///
        /// Callers MUST be inside an open DB transaction because the
        /// counter write is a Revit param set. Caller is also
        /// responsible for writing the load key with the returned
        /// index — this helper only reserves the number.
        /// </summary>
        static int AllocateNextLoadIndex(DMElementInfo infoPanel, string sLoadKeyPrefix, string sNextIndexKey)
        {
            // Starting at 0 means an empty panel yields index 1.
            int ixHighestExisting = 0;
            var stored = infoPanel.GetStringDictionary(sLoadKeyPrefix);
            foreach (string sKey in stored.Keys)
            {
                if (TryParseIndex(sKey, out int ixLoad))
                {
                    ixHighestExisting = Math.Max(ixHighestExisting, ixLoad);
                }
            }
            int ixCounter = infoPanel.GetInt(sNextIndexKey);
            // Take the larger of the counter and the highest index plus one. With loads 2 and 5
            // and a counter of 4, this returns 6 and stores 7.
            int ixCandidate = Math.Max(ixCounter, ixHighestExisting + 1);
            // A stored counter of 0 or less still gives at least 1.
            ixCandidate = Math.Max(ixCandidate, 1);
            infoPanel.SetInt(sNextIndexKey, ixCandidate + 1);
            return ixCandidate;
        }

        public static int GetNextAvailableDataIndex(DMElementInfo infoPanel)
        {
            return AllocateNextLoadIndex(infoPanel, GetDataKey(), GetDataNextIndexKey());
        }

        public static int GetNextAvailableFireIndex(DMElementInfo infoPanel)
        {
            return AllocateNextLoadIndex(infoPanel, GetFireKey(), GetFireNextIndexKey());
        }

        public static List<LoadModel> GetFirePanelLoads(FamilyInstance instancePanel)
        {
            // A null panel returns null here, while the DMElementInfo overload returns an empty
            // list.
            if (instancePanel == null) return null;

            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(instancePanel);

            if (infoPanel != null)
            {
                return GetFirePanelLoads(infoPanel);
            }

            return null;
        }

        public static List<LoadModel> GetFirePanelLoads(DMElementInfo infoPanel)
        {
            if (infoPanel == null){ return new List<LoadModel>(); }
            Dictionary<int, LoadModel> loads = new Dictionary<int, LoadModel>();
            Dictionary<string, string> stored = infoPanel.GetStringDictionary(GetFireKey());
            foreach (KeyValuePair<string, string> pair in stored)
            {
                if (TryParseIndex(pair.Key, out int ixLoad))
                {
                    // The stored string value becomes the row name, and the per-field values are
                    // read by index.
                    LoadModel load = new LoadModel(pair.Value);
                    using (load.SuppressDirty())
                    {
                        load.IndexLoad = ixLoad;

                        string key = GetFireKey(ixLoad, "Standby");
                        var dStandby = infoPanel.GetDouble(key);
                        load.StandbyLoad = dStandby;

                        key = GetFireKey(ixLoad, "Alarm");
                        var dAlarm = infoPanel.GetDouble(key);
                        load.AlarmLoad = dAlarm;

                        key = GetFireKey(ixLoad, "Quantity");
                        var iQuantity = infoPanel.GetInt(key);
                        // Quantity is read here but is not copied when a later key merges into an
                        // existing row.
                        load.Quantity = iQuantity;

                        key = GetFireKey(ixLoad, "Order");
                        var iOrder = infoPanel.GetInt(key);
                        load.Order = iOrder;
                    }
                    // Fields now reflect what's on disk; baseline the
                    // dirty flag so a subsequent save pass can tell
                    // which rows the user actually edited.
                    load.AcceptChanges();

                    // Merge-by-index: a later key for an index that is
                    // already present overwrites the earlier row's fields.
                    if (!loads.ContainsKey(ixLoad))
                    {
                        loads[ixLoad] = load;
                    }
                    else
                    {
                        // Merged assignments run outside SuppressDirty, so a row that takes a
                        // merge can end up dirty.
                        loads[ixLoad].Name = load.Name;
                        loads[ixLoad].StandbyLoad = load.StandbyLoad;
                        loads[ixLoad].AlarmLoad = load.AlarmLoad;
                        loads[ixLoad].Order = load.Order;
                    }
                }
                else
                {
                    continue;
                }
            }

            // Rows are returned in ascending load index order, not by Order.
            var ordered = loads.Values.OrderBy(row => row.IndexLoad).ToList();
            return new List<LoadModel>(ordered);
        }

        public static List<LoadModel> GetPanelDataLoads(DMElementInfo infoPanel)
        {
            if (infoPanel == null) { return new List<LoadModel>(); }
            Dictionary<int, LoadModel> loads = new Dictionary<int, LoadModel>();
            Dictionary<string, string> stored = infoPanel.GetStringDictionary(GetDataKey());
            foreach (KeyValuePair<string, string> pair in stored)
            {
                if (TryParseIndex(pair.Key, out int ixLoad))
                {
                    // Unlike the fire reader, these assignments are not wrapped in SuppressDirty
                    // and AcceptChanges is never called. Data rows therefore come back with
                    // IsDirty true.
                    LoadModel load = new LoadModel(pair.Value);
                    load.IndexLoad = ixLoad;

                    string key = GetDataKey(ixLoad, "Load");
                    var dLoad = infoPanel.GetDouble(key);
                    load.Load = dLoad;

                    key = GetDataKey(ixLoad, "Quantity");
                    var iQuantity = infoPanel.GetInt(key);
                    load.Quantity = iQuantity;

                    key = GetDataKey(ixLoad, "Order");
                    var iOrder = infoPanel.GetInt(key);
                    load.Order = iOrder;

                    // Merge-by-index: see GetFirePanelLoads comment.
                    if (!loads.ContainsKey(ixLoad))
                    {
                        loads[ixLoad] = load;
                    }
                    else
                    {
                        loads[ixLoad].Name = load.Name;
                        loads[ixLoad].Load = load.Load;
                        loads[ixLoad].Order = load.Order;
                    }
                }
                else
                {
                    continue;
                }
            }

            var ordered = loads.Values.OrderBy(row => row.IndexLoad).ToList();
            return new List<LoadModel>(ordered);
        }

        /// <summary>
        /// True when every connector in
        /// <paramref name="instance"/>.MEPModel.ConnectorManager.Connectors
        /// has a non-empty Description. False when the connector set is
        /// unavailable or a Description can't be read.
        /// </summary>
        static bool InstanceConnectorsAllDescribed(FamilyInstance instance)
        {
            ConnectorSet filter;
            // Reading the connectors can throw. A throw is treated the same as an undescribed
            // instance.
            try { filter = instance.MEPModel?.ConnectorManager?.Connectors; }
            catch { return false; }

            if (filter == null) return false;
            foreach (Connector conn in filter)
            {
                // Null connectors are skipped. An empty set returns true.
                if (conn == null) continue;
                string liveDesc;
                try { liveDesc = conn.Description; }
                catch { return false; }
                if (string.IsNullOrEmpty(liveDesc)) return false;
            }
            return true;
        }

        /// <summary>
        /// Per-instance heal of fire loads whose stored description
        /// doesn't match any connector on this instance.
        ///
        /// Fast path: when every connector on the instance already has
        /// a non-empty Description, the family-level connector check is
        /// skipped and the family is recorded in
        /// <paramref name="familiesAlreadyEnsured"/>.
        /// </summary>
        public static void CleanupInstanceFireLoads(FamilyInstance instance, HashSet<ElementId> familiesAlreadyEnsured = null)
        {
            if (instance == null) return;

            ElementId familyId = instance.Symbol?.Family?.Id;
            // A family is checked unless the caller tracks families and has already recorded this
            // one. A missing family id always forces the check.
            bool needHeal = familiesAlreadyEnsured == null
                            || familyId == null
                            || !familiesAlreadyEnsured.Contains(familyId);

            // Per-instance fast path via ConnectorManager.Connectors -
            // skip the family connector pass when every connector on
            // this instance is already described.
            if (needHeal && InstanceConnectorsAllDescribed(instance))
            {
                // familiesAlreadyEnsured may be null, hence the conditional Add.
                if (familyId != null) familiesAlreadyEnsured?.Add(familyId);
                needHeal = false;
            }

            if (needHeal)
            {
                List<CustomConnectorLoad> customConnectors =
                    CustomConnectorLoadHelper.GetFamilyConnectorsFromInstance(instance);
                // The family is recorded even when the connector list is empty, provided it is
                // non-null.
                if (customConnectors != null && familyId != null)
                {
                    familiesAlreadyEnsured?.Add(familyId);
                }
                // No family connectors means there is nothing to compare against, so no stored
                // loads are removed.
                if (customConnectors == null || customConnectors.Count == 0) return;
            }

            List<CustomConnectorLoad> instanceConnectors =
                CustomConnectorLoadHelper.GetInstanceConnectors(instance);
            if (instanceConnectors == null || instanceConnectors.Count == 0) return;

            // Matching is ordinal and case-sensitive, and empty descriptions are dropped.
            HashSet<string> liveDescriptions = new HashSet<string>(
                instanceConnectors
                    .Select(c => c.Description)
                    .Where(s => !string.IsNullOrEmpty(s)),
                StringComparer.Ordinal);

            DMElementInfo infoPanel = ElementInfo.GetFamilyInstanceInfo(instance);
            if (infoPanel == null) return;

            // Only int-valued entries are scanned for descriptions. A description stored solely as
            // a double or a string is never considered for removal.
            Dictionary<string, int> storedFire = infoPanel.GetIntDictionary(GetFireKey());
            HashSet<string> orphans = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> kvp in storedFire)
            {
                // Collects every stored description, skipping numeric load indexes. Any stored
                // segment with no matching live connector description is then removed.
                if (TryParseDescription(kvp.Key, out string sDescription, out string _)
                    && !int.TryParse(sDescription, out int _))
                {
                    orphans.Add(sDescription);
                }
            }

            List<string> toRemove = orphans.Where(desc => !liveDescriptions.Contains(desc)).ToList();
            if (toRemove.Count == 0) return;

            using (Transaction t = new Transaction(instance.Document, "Set a default connector description"))
            {
                // When the document cannot be modified, or a transaction is already open, the
                // removals still run and are saved within the caller's transaction. The commit
                // happens only if this method started one.
                bool bStarted = t.StartIfModifiable(instance.Document);
                foreach (string sDescription in toRemove)
                {
                    // Removing by the "InstanceLoad:Fire:desc:" prefix matches only this
                    // description's field keys.
                    infoPanel.RemoveDoublesWithPrefix(GetFireKey(sDescription) + sSplit);
                    infoPanel.RemoveIntsWithPrefix(GetFireKey(sDescription) + sSplit);
                    infoPanel.RemoveStringsWithPrefix(GetFireKey(sDescription) + sSplit);
                    // Saves after each description, so every removal is persisted inside the
                    // transaction.
                    infoPanel.SaveDuringTransaction();
                }
                if (bStarted)
                {
                    t.CommitIfStarted(instance.Document, true);
                }
            }
        }

        /// <summary>
        /// Data twin of CleanupInstanceFireLoads - heals stale data loads
        /// whose description doesn't match any connector on the instance.
        /// Next* counter rows are excluded from the heal pass because
        /// they don't parse in TryParseDescription.
        /// </summary>
        public static void CleanupInstanceDataLoads(FamilyInstance instance)
        {
            if (instance == null) return;

            // Per-instance fast path - see CleanupInstanceFireLoads.
            // Skip the family connector pass when every connector
            // on this instance already has a non-empty Description.
            if (!InstanceConnectorsAllDescribed(instance))
            {
                List<CustomConnectorLoad> customConnectors =
                    CustomConnectorLoadHelper.GetFamilyConnectorsFromInstance(instance);
                if (customConnectors == null || customConnectors.Count == 0) return;
            }

            List<CustomConnectorLoad> instanceConnectors =
                CustomConnectorLoadHelper.GetInstanceConnectors(instance);
            if (instanceConnectors == null || instanceConnectors.Count == 0) return;

            HashSet<string> liveDescriptions = new HashSet<string>(
                instanceConnectors
                    .Select(c => c.Description)
                    .Where(s => !string.IsNullOrEmpty(s)),
                StringComparer.Ordinal);

            DMElementInfo infoPanel = ElementInfo.GetFamilyInstanceInfo(instance);
            if (infoPanel == null) return;

            Dictionary<string, int> storedData = infoPanel.GetIntDictionary(GetDataKey());
            HashSet<string> orphans = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> kvp in storedData)
            {
                if (TryParseDescription(kvp.Key, out string sDescription, out string _)
                    && !int.TryParse(sDescription, out int _))
                {
                    orphans.Add(sDescription);
                }
            }

            List<string> toRemove = orphans.Where(desc => !liveDescriptions.Contains(desc)).ToList();
            if (toRemove.Count == 0) return;

            using (Transaction t = new Transaction(instance.Document, "Set a default connector description"))
            {
                bool bStarted = t.StartIfModifiable(instance.Document);
                foreach (string sDescription in toRemove)
                {
                    infoPanel.RemoveDoublesWithPrefix(GetDataKey(sDescription) + sSplit);
                    infoPanel.RemoveIntsWithPrefix(GetDataKey(sDescription) + sSplit);
                    infoPanel.RemoveStringsWithPrefix(GetDataKey(sDescription) + sSplit);
                    infoPanel.SaveDuringTransaction();
                }
                if (bStarted)
                {
                    t.CommitIfStarted(instance.Document, true);
                }
            }
        }
    }
}
