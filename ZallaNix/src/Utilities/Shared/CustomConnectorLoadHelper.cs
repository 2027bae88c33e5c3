using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.Utilities.Shared
{
    public static class CustomConnectorLoadHelper
    {
        /// <summary>
        /// Keyed by family element ID and family type index; entries live until
        /// ClearFireFamilyCache. Loads read from instance parameters are not cached, because they
        /// differ between instances of one type.
        /// </summary>
        private static readonly Dictionary<(int familyId, int iType), List<CustomConnectorLoad>> _fireFamilyCache
        = new Dictionary<(int, int), List<CustomConnectorLoad>>();

        // Cache for data family connector results
        private static readonly Dictionary<(int familyId, int iType), List<CustomConnectorLoad>> _dataFamilyCache
            = new Dictionary<(int, int), List<CustomConnectorLoad>>();

        // Library-independent cache: raw family info data per connector (no CustomConnectorLoad objects)
        private static readonly Dictionary<(int familyId, int iType), List<FireFamilyConnectorData>> _fireFamilyDataCache
            = new Dictionary<(int, int), List<FireFamilyConnectorData>>();

        // Library-independent cache: raw family info data per connector (no CustomConnectorLoad objects)
        private static readonly Dictionary<(int familyId, int iType), List<DataFamilyConnectorData>> _dataFamilyDataCache
            = new Dictionary<(int, int), List<DataFamilyConnectorData>>();

        /// <summary>
        /// Clears the fire family cache. Call when starting a new transaction that will restore families.
        /// </summary>
        public static void ClearFireFamilyCache()
        {
            _fireFamilyCache.Clear();
            _fireFamilyDataCache.Clear();
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Library-independent fire family data methods
        //
        // Read connector data directly from Info Family parameters.
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Reads fire loading connector data directly from the Revit Info Family tab.
        /// Cached by (familyId, iType).
        /// </summary>
        public static List<FireFamilyConnectorData> GetFireFamilyDataFromInfoFamily(
            FamilyInstance instance,
            int ixFamilyType)
        {
            // This accepts type index 0, unlike the data family path and GetFireFamilyCached,
            // which require a positive index.
            if (instance?.Symbol?.Family == null || ixFamilyType < 0)
                return null;

            int familyId = instance.Symbol.Family.Id.GetIntValue();
            var cacheKey = (familyId, ixFamilyType);

            // A cached list is returned as the same shared instance, so callers must not modify
            // it.
            if (_fireFamilyDataCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var infoFamily = ElementInfo.GetFamilyInfo(instance.Symbol.Family);
            if (infoFamily == null)
                return null;

            var connectorSet = instance.MEPModel?.ConnectorManager?.Connectors;
            if (connectorSet == null)
                return null;

            var results = new List<FireFamilyConnectorData>();

            foreach (Connector conn in connectorSet)
            {
                if (conn == null) continue;

                string desc = conn.Description;
                if (string.IsNullOrEmpty(desc))
                    continue;

                // Connectors are matched to family info by description, so two connectors sharing
                // a description map to the same info index; GetFamilyConnectors makes descriptions
                // unique for this reason.
                int ixFamilyConnector = infoFamily.GetIxFamilyConnector(desc);
                // Zero or negative means the description has no entry in the family info, so the
                // connector is left out.
                if (ixFamilyConnector <= 0)
                    continue;

                var data = new FireFamilyConnectorData();
                data.Description = desc;
                data.IxFamilyConnector = ixFamilyConnector;
                data.IxFamilyType = ixFamilyType;

                // -1 is the fallback mode when no mode is stored; it only turns into a pulldown
                // value later through ToEnum with Default.
                data.iStandbyLoadMode = infoFamily.GetInt(ixFamilyType, ixFamilyConnector, SharedFamilyFields.iStandbyLoad, -1);
                data.sStandbyLoad_SharedParameter = infoFamily.GetString(ixFamilyType, ixFamilyConnector, SharedFamilyFields.sStandbyLoad_SharedParameter);
                data.dStandbyLoadDefault = infoFamily.GetDouble(ixFamilyType, ixFamilyConnector, SharedFamilyFields.dStandbyLoad);
                data.iAlarmLoadMode = infoFamily.GetInt(ixFamilyType, ixFamilyConnector, SharedFamilyFields.iAlarmLoad, -1);
                data.sAlarmLoad_SharedParameter = infoFamily.GetString(ixFamilyType, ixFamilyConnector, SharedFamilyFields.sAlarmLoad_SharedParameter);
                data.dAlarmLoadDefault = infoFamily.GetDouble(ixFamilyType, ixFamilyConnector, SharedFamilyFields.dAlarmLoad);

                results.Add(data);
            }

            // An empty list is cached too, so a family whose connectors have no matching info is
            // not read again until the cache is cleared.
            _fireFamilyDataCache[cacheKey] = results;
            return results;
        }

        /// <summary>
        /// Gets fire family loads for a device, with caching.
        /// Library-independent: reads directly from Info Family parameters.
        /// </summary>
        public static List<CustomConnectorLoad> GetFireFamilyCached(FamilyInstance device, int ixFamilyType)
        {
            if (device == null || ixFamilyType <= 0)
                return null;

            // device.Symbol is not null-checked here, so a device without a symbol throws instead
            // of returning null.
            int familyId = device.Symbol.Family.Id.GetIntValue();
            var cacheKey = (familyId, ixFamilyType);

            if (_fireFamilyCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var loads = GetFireFamilyLoadsFromInfoFamily(device, ixFamilyType);
            // A null result is not cached, so the next call for the same key tries again; nor are
            // loads read from instance parameters, which differ between instances of the type.
            if (loads != null && !loads.Any(l => l.StandByLoad.Setting == PulldownValues.Parameter || l.AlarmLoad.Setting == PulldownValues.Parameter))
            {
                _fireFamilyCache[cacheKey] = loads;
            }
            return loads;
        }

        /// <summary>
        /// Pre-populates the fire family cache for a collection of devices.
        /// Library-independent: reads directly from Info Family parameters.
        /// </summary>
        public static void PrecacheFireFamily(IEnumerable<FamilyInstance> devices)
        {
            if (devices == null)
                return;

            // Many devices share one family type; seen stops repeated type lookups per key within
            // one call, while the cache handles repeats across calls.
            var seen = new HashSet<(int familyId, int iType)>();

            foreach (var device in devices)
            {
                if (device?.Symbol?.Family == null)
                    continue;

                var infoDevice = ElementInfo.GetFamilyInfo(device);
                if (infoDevice == null)
                    continue;

                // The type index is looked up by the symbol's type name in the device's info, so a
                // type missing from that info is skipped.
                int iType = infoDevice.GetInt(DMFamily.TypeName(device.Symbol.Name));
                if (iType <= 0)
                    continue;

                int familyId = device.Symbol.Family.Id.GetIntValue();
                var cacheKey = (familyId, iType);

                if (!seen.Add(cacheKey))
                    continue;

                GetFireFamilyCached(device, iType);
            }
        }

        /// <summary>
        /// Pre-populates the fire family cache for all devices
        /// across multiple electrical systems. Call once per transaction.
        /// </summary>
        public static void PrecacheFireFamilyFromSystems(params ElectricalSystem[] systems)
        {
            if (systems == null || systems.Length == 0) return;

            var devices = systems
                .Where(es => es != null)
                .SelectMany(es => Circuit.ElectricalSystem_Elements(es).Cast<Element>())
                .OfType<FamilyInstance>()
                .Distinct();

            PrecacheFireFamily(devices);
        }

        /// <summary>
        /// Clears the data family cache.
        /// </summary>
        public static void ClearDataFamilyCache()
        {
            _dataFamilyCache.Clear();
            _dataFamilyDataCache.Clear();
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Library-independent data family data methods
        //
        // Mirror of the fire family methods above.
        // Read connector data directly from Info Family parameters.
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Reads data family connector data directly from the Revit Info Family tab.
        /// Cached by (familyId, iType).
        /// </summary>
        public static List<DataFamilyConnectorData> GetDataFamilyDataFromInfoFamily(
            FamilyInstance instance,
            int ixFamilyType)
        {
            if (instance?.Symbol?.Family == null || ixFamilyType <= 0)
                return null;

            int familyId = instance.Symbol.Family.Id.GetIntValue();
            var cacheKey = (familyId, ixFamilyType);

            if (_dataFamilyDataCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var infoFamily = ElementInfo.GetFamilyInfo(instance.Symbol.Family);
            if (infoFamily == null)
                return null;

            var connectorSet = instance.MEPModel?.ConnectorManager?.Connectors;
            if (connectorSet == null)
                return null;

            var results = new List<DataFamilyConnectorData>();

            foreach (Connector conn in connectorSet)
            {
                if (conn == null) continue;

                string desc = conn.Description;
                if (string.IsNullOrEmpty(desc))
                    continue;

                int ixFamilyConnector = infoFamily.GetIxFamilyConnector(desc);
                if (ixFamilyConnector <= 0)
                    continue;

                var data = new DataFamilyConnectorData();
                data.Description = desc;
                data.IxFamilyConnector = ixFamilyConnector;
                data.IxFamilyType = ixFamilyType;

                data.iLoadMode = infoFamily.GetInt(ixFamilyType, ixFamilyConnector, SharedFamilyFields.iLoad, -1);
                data.sLoad_SharedParameter = infoFamily.GetString(ixFamilyType, ixFamilyConnector, SharedFamilyFields.sLoad_SharedParameter);
                data.dLoadDefault = infoFamily.GetDouble(ixFamilyType, ixFamilyConnector, SharedFamilyFields.dLoad);

                results.Add(data);
            }

            _dataFamilyDataCache[cacheKey] = results;
            return results;
        }

        /// <summary>
        /// Gets data family loads for a device from the Info Family, without checking the cache.
        /// Library-independent: reads directly from Info Family parameters.
        /// Returns CustomConnectorLoad objects with Load = ParameterOptionBase containing the load value.
        /// </summary>
        public static List<CustomConnectorLoad> GetDataFamilyLoadsFromInfoFamily(FamilyInstance instance, int ixFamilyType)
        {
            if (instance == null || instance.Symbol == null || instance.Document == null || ixFamilyType <= 0)
                return null;

            var connectorDataList = GetDataFamilyDataFromInfoFamily(instance, ixFamilyType);
            if (connectorDataList == null)
                return null;

            List<CustomConnectorLoad> ret = new List<CustomConnectorLoad>(connectorDataList.Count);

            foreach (var data in connectorDataList)
            {
                double load = data.dLoadDefault;

                if (data.iLoadMode == (int)PulldownValues.Parameter &&
                    !string.IsNullOrEmpty(data.sLoad_SharedParameter))
                {
                    // In Parameter mode the instance parameter value replaces the stored default.
                    load = DMUtil.GetParamReturnDouble(instance, data.sLoad_SharedParameter, false, false);
                }

                var item = new CustomConnectorLoad(data.Description, -1);
                item.IxFamilyType = ixFamilyType;
                item.Load = new ParameterOptionBase(
                    data.iLoadMode.ToEnum<PulldownValues>(PulldownValues.Default),
                    data.sLoad_SharedParameter,
                    Math.Abs(load));
                ret.Add(item);
            }

            // Sort uses CustomConnectorLoad's own ordering, so results come back in that order
            // rather than connector order.
            ret.Sort();
            return ret;
        }

        /// <summary>
        /// Gets data family loads for a device, with caching.
        /// Library-independent: reads directly from Info Family parameters.
        /// </summary>
        public static List<CustomConnectorLoad> GetDataFamilyCached(FamilyInstance device, int ixFamilyType)
        {
            if (device == null || ixFamilyType <= 0)
                return null;

            int familyId = device.Symbol.Family.Id.GetIntValue();
            var cacheKey = (familyId, ixFamilyType);

            if (_dataFamilyCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var loads = GetDataFamilyLoadsFromInfoFamily(device, ixFamilyType);
            // Loads read from instance parameters differ between instances, so they are not cached.
            if (loads != null && !loads.Any(l => l.Load.Setting == PulldownValues.Parameter))
            {
                _dataFamilyCache[cacheKey] = loads;
            }
            return loads;
        }

        /// <summary>
        /// Pre-populates the data family cache for a collection of devices.
        /// Library-independent: reads directly from Info Family parameters.
        /// </summary>
        public static void PrecacheDataFamily(IEnumerable<FamilyInstance> devices)
        {
            if (devices == null)
                return;

            var seen = new HashSet<(int familyId, int iType)>();

            foreach (var device in devices)
            {
                if (device?.Symbol?.Family == null)
                    continue;

                var infoDevice = ElementInfo.GetFamilyInfo(device);
                if (infoDevice == null)
                    continue;

                int iType = infoDevice.GetInt(DMFamily.TypeName(device.Symbol.Name));
                if (iType <= 0)
                    continue;

                int familyId = device.Symbol.Family.Id.GetIntValue();
                var cacheKey = (familyId, iType);

                if (!seen.Add(cacheKey))
                    continue;

                GetDataFamilyCached(device, iType);
            }
        }

        /// <summary>
        /// Pre-populates the data family cache for all devices
        /// across multiple electrical systems. Call once per transaction.
        /// </summary>
        public static void PrecacheDataFamilyFromSystems(params ElectricalSystem[] systems)
        {
            if (systems == null || systems.Length == 0) return;

            var devices = systems
                .Where(es => es != null)
                .SelectMany(es => Circuit.ElectricalSystem_Elements(es).Cast<Element>())
                .OfType<FamilyInstance>()
                .Distinct();

            PrecacheDataFamily(devices);
        }

        /// <summary>
        /// Gets a load value from the instance info of a device for a given connector description.
        /// </summary>
        public static CustomConnectorLoad GetDataLoadFromInstance(FamilyInstance device, DMElementInfo infoInstance, string connectorDescription)
        {
            if (device == null || string.IsNullOrEmpty(connectorDescription))
                return null;

            if (infoInstance == null)
            {
                // A missing info object is read from the device itself, so callers may pass null
                // to avoid a prior lookup.
                infoInstance = ElementInfo.GetFamilyInstanceInfo(device);
            }

            if (infoInstance == null)
                return null;

            CustomConnectorLoad ret = new CustomConnectorLoad(connectorDescription, -1);

            // Each key is built from the connector description, so renaming a description orphans
            // its stored instance values.
            int iLoadMode = infoInstance.GetInt(DMInstanceLoad.GetDataKey(connectorDescription, SharedInstanceFields.iLoad), -1);
            double loadValue = infoInstance.GetDouble(DMInstanceLoad.GetDataKey(connectorDescription, SharedInstanceFields.dLoad));
            string loadParam = infoInstance.GetString(DMInstanceLoad.GetDataKey(connectorDescription, SharedInstanceFields.sLoad_SharedParameter));

            if (iLoadMode == (int)PulldownValues.Parameter && !string.IsNullOrEmpty(loadParam))
            {
                loadValue = DMUtil.GetParamReturnDouble(device, loadParam, false, false);
            }

            ret.Load = new ParameterOptionBase(
                iLoadMode.ToEnum<PulldownValues>(PulldownValues.Default),
                loadParam,
                Math.Abs(loadValue));

            return ret;
        }

        /// <summary>
        /// Renames the description of a connector element in its own transaction.
        /// Returns true when the description was changed.
        /// </summary>
        public static bool RenameDescription(ConnectorElement connectorElem, string newName)
        {
            if (connectorElem == null || string.IsNullOrWhiteSpace(newName))
                return false;

            Document doc = connectorElem.Document;
            using (Transaction trans = new Transaction(doc, "Rename connector description"))
            {
                trans.Start();
                Parameter param = connectorElem.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);

                if (param != null
                    && param.StorageType == StorageType.String
                    && !param.IsReadOnly
                    && newName != param.AsValueString())
                {
                    param.Set(newName);
                    // Commit only happens on success; otherwise the transaction is disposed
                    // unstarted-committed and rolled back.
                    trans.Commit();
                    return true;
                }
                return false;
            }
        }

        public enum DescriptionResult { Invalid, AlreadyExists, SetSuccessfully }
        public static DescriptionResult EnsureDescription(
            ConnectorElement connectorElem,
            string fallbackName = null)
        {
            if (connectorElem == null)
                return DescriptionResult.Invalid;

            Document doc = connectorElem.Document;
            Parameter paramDescription = connectorElem.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);

            if (paramDescription == null || paramDescription.StorageType != StorageType.String)
                return DescriptionResult.Invalid;

            string desc = paramDescription.AsString();
            // An existing non-blank description is never overwritten, even when fallbackName is
            // given.
            if (!string.IsNullOrWhiteSpace(desc))
                return DescriptionResult.AlreadyExists;

            // Read-only is checked only after blank text is found, so a read-only connector that
            // already has a description still counts as existing.
            if (paramDescription.IsReadOnly)
                return DescriptionResult.Invalid;

            // No description — set fallback name or auto-name with element ID
            string newDescription = !string.IsNullOrWhiteSpace(fallbackName)
                ? fallbackName
                : $"{connectorElem.Name}, ID{connectorElem.Id.GetIntValue()}";

            using (Transaction trans = new Transaction(doc, "Set a default connector description"))
            {
                bool startedHere = trans.StartIfModifiable(doc);
                // Set runs even when no transaction was started here, so the caller must already
                // hold an open transaction or the document must be modifiable some other way.
                paramDescription.Set(newDescription);
                if (startedHere)
                {
                    trans.CommitIfStarted(doc, true);
                }
                return DescriptionResult.SetSuccessfully;
            }
        }


        /// <summary>
        /// Collects all connectors of a family document. Connectors without a description
        /// get a default one, and duplicate descriptions are made unique with an ID suffix.
        /// </summary>
        public static List<CustomConnectorLoad> GetFamilyConnectors(Document doc, out bool wasModified)
        {
            wasModified = false;
            List<CustomConnectorLoad> loads = new List<CustomConnectorLoad>();

            if (doc == null)
                return null;

            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(ConnectorElement));

            using (Transaction trans = new Transaction(doc, "Set connector values"))
            {
                trans.Start();

                foreach (ConnectorElement ce in collector)
                {
                    DescriptionResult detResult = EnsureDescription(ce, null);

                    // Connectors that already have a description are loaded too; invalid ones are skipped.
                    if (detResult == DescriptionResult.SetSuccessfully)
                    {
                        wasModified = true;
                    }
                    else if (detResult == DescriptionResult.Invalid)
                    {
                        // Invalid connectors get no load entry, so they also take no part in the
                        // duplicate pass below.
                        continue;
                    }

                    CustomConnectorLoad load = new CustomConnectorLoad(ce);
                    loads.Add(load);
                }

                // Make duplicate descriptions unique by appending the connector ID.
                var seenNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (var load in loads)
                {
                    // A null description is treated as empty text for duplicate checks.
                    string name = load.Description ?? "";
                    // The first connector with a given description keeps it unchanged; only later
                    // ones in list order are renamed, so the renaming depends on collector order,
                    // which comes before the sort.
                    if (seenNames.Add(name)) continue; // unique so far

                    // Collision — find a unique suffix
                    string candidate = $"{name}, ID{load.Id}";
                    int counter = 2;
                    // The counter only runs when the ID-suffixed name is also taken, e.g. "Power,
                    // ID102" already in use yields "Power, ID102 (2)", then "(3)", and so on.
                    while (!seenNames.Add(candidate))
                    {
                        candidate = $"{name}, ID{load.Id} ({counter})";
                        counter++;
                    }

                    // Write back to the parameter and the load
                    Parameter descParam = load.ConnectorElement?.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
                    // If the parameter cannot be written, the duplicate name stays on the load but
                    // the candidate is still reserved in seenNames, so later collisions skip it.
                    if (descParam != null && descParam.StorageType == StorageType.String && !descParam.IsReadOnly)
                    {
                        descParam.Set(candidate);
                        load.Description = candidate;
                        wasModified = true;
                    }
                }

                // Commit runs even when nothing changed; wasModified is what tells callers whether
                // the family needs reloading.
                trans.Commit();
            }
            loads?.Sort();
            return loads;
        }

        /// <summary>
        /// Collects the connectors of an instance without opening its family.
        /// </summary>
        public static List<CustomConnectorLoad> GetInstanceConnectors(FamilyInstance instance)
        {
            if (instance == null)
                return null;

            List<CustomConnectorLoad> ret = new List<CustomConnectorLoad>();

            ConnectorSet allConnectors = instance.MEPModel?.ConnectorManager?.Connectors;
            if (allConnectors != null)
            {
                foreach (Connector c in allConnectors)
                {
                    if (c == null) continue;
                    // Descriptions come from the project connectors as they are; no renaming
                    // happens here since the family is not opened.
                    ret.Add(new CustomConnectorLoad(c));
                }
            }

            ret?.Sort();
            return ret;
        }

        /// <summary>
        /// Opens the family of an instance, collects its connectors and, when descriptions
        /// were changed, loads the family back into the project.
        /// </summary>
        public static List<CustomConnectorLoad> GetFamilyConnectorsFromInstance(FamilyInstance instance)
        {
            if (instance == null || instance.Symbol == null || instance.Document == null)
                return null;

            Document doc = instance.Document;
            FamilySymbol symbol = instance.Symbol;
            Family family = symbol.Family;
            if (family == null)
                return null;

            // EditFamily needs the project document to be outside a transaction; this method has
            // no such guard, so calling it inside one lets the API exception propagate.
            Document famDoc = doc.EditFamily(family);
            List<CustomConnectorLoad> loads = null;

            try
            {
                if (famDoc != null && famDoc.IsFamilyDocument)
                {
                    bool wasModified;
                    loads = GetFamilyConnectors(famDoc, out wasModified);

                    if (wasModified)
                    {
                        // The family is reloaded only when descriptions were added or made unique;
                        // otherwise the edit copy is just closed and discarded.
                        Family reloaded = famDoc.LoadFamily(doc, new DMFamilyLoadOptions());
                    }
                }
            }
            finally
            {
                if (famDoc != null && famDoc.IsValidObject)
                {
                    // Close(false) discards unsaved edits to the family copy; its failures are
                    // swallowed so an error here cannot hide the result or the original exception.
                    try { famDoc.Close(false); } catch { }
                }
            }

            loads?.Sort();
            return loads;
        }

        /// <summary>
        /// Gets fire loading connector data for a device from its instance info
        /// (standby/alarm values, parameter names).
        /// </summary>
        public static CustomConnectorLoad GetFireLoadFromInstance(FamilyInstance device, DMElementInfo infoInstance, string connectorDescription)
        {
            if (device == null || string.IsNullOrEmpty(connectorDescription))
                return null;

            if (infoInstance == null)
            {
                infoInstance = ElementInfo.GetFamilyInstanceInfo(device);
            }

            if (infoInstance == null)
                return null;

            CustomConnectorLoad ret = new CustomConnectorLoad(connectorDescription, -1);

            // Read standby values
            int iStandby = infoInstance.GetInt(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.iStandbyLoad), -1);
            double standby = infoInstance.GetDouble(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.dStandbyLoad));
            string standbyParam = infoInstance.GetString(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.sStandbyLoad_SharedParameter));

            if (iStandby == (int)PulldownValues.Parameter && !string.IsNullOrEmpty(standbyParam))
            {
                standby = DMUtil.GetParamReturnDouble(device, standbyParam, false, false);
            }

            ret.StandByLoad = new ParameterOptionBase(
                iStandby.ToEnum<PulldownValues>(PulldownValues.Default),
                standbyParam,
                standby);

            // Read alarm values
            int iAlarm = infoInstance.GetInt(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.iAlarmLoad), -1);
            double alarm = infoInstance.GetDouble(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.dAlarmLoad));
            string alarmParam = infoInstance.GetString(DMInstanceLoad.GetFireKey(connectorDescription, SharedInstanceFields.sAlarmLoad_SharedParameter));

            if (iAlarm == (int)PulldownValues.Parameter && !string.IsNullOrEmpty(alarmParam))
            {
                alarm = DMUtil.GetParamReturnDouble(device, alarmParam, false, false);
            }

            ret.AlarmLoad = new ParameterOptionBase(
                iAlarm.ToEnum<PulldownValues>(PulldownValues.Default),
                alarmParam,
                alarm);

            return ret;
        }

        /// <summary>
        /// Gets fire loading connector data by opening the instance's family and reading
        /// the connector info for the given ixFamilyType. Returns null when the document
        /// is in a modifiable state.
        /// </summary>
        public static List<CustomConnectorLoad> GetFireFamilyLoadsFromInstance(
            FamilyInstance instance, int ixFamilyType)
        {
            if (instance == null || instance.Symbol == null || instance.Document == null || ixFamilyType < 0)
                return null;

            Document doc = instance.Document;

            // EditFamily cannot be called while the project document is modifiable, so this
            // returns null inside an open transaction rather than throwing.
            if (doc.IsModifiable)
                return null;

            FamilySymbol symbol = instance.Symbol;
            Family family = symbol.Family;
            if (family == null)
                return null;

            Document famDoc = doc.EditFamily(family);
            List<CustomConnectorLoad> ret = null;

            try
            {
                if (famDoc != null && famDoc.IsFamilyDocument)
                {
                    bool wasModified;
                    ret = GetFamilyConnectors(famDoc, out wasModified);

                    // GetFamilyConnectors returns null only for a null document, which the check
                    // above rules out, so ret is non-null here.
                    foreach (CustomConnectorLoad load in ret)
                    {
                        // Connectors without stored info keep their loads unset and keep the type
                        // index they came with.
                        if (load == null || load.ConnectorInfo == null) continue;

                        var ci = load.ConnectorInfo;

                        // The type index is set before the reads because every key below is built
                        // from it.
                        load.IxFamilyType = ixFamilyType;

                        // Standby
                        double standby = ci.GetDouble(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.dStandbyLoad));
                        int iStandby = ci.GetInt(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.iStandbyLoad), -1);
                        string standbyParam = ci.GetString(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.sStandbyLoad_SharedParameter));

                        if (iStandby == (int)PulldownValues.Parameter && !string.IsNullOrEmpty(standbyParam))
                        {
                            // Parameter values are read from the project instance, not from the
                            // family document being edited.
                            standby = DMUtil.GetParamReturnDouble(instance, standbyParam, false, false);
                        }

                        load.StandByLoad = new ParameterOptionBase(
                            iStandby.ToEnum<PulldownValues>(PulldownValues.Default),
                            standbyParam,
                            standby);

                        // Alarm
                        double alarm = ci.GetDouble(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.dAlarmLoad));
                        int iAlarm = ci.GetInt(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.iAlarmLoad), -1);
                        string alarmParam = ci.GetString(DMConnectorLoad.GetFireKey(ixFamilyType, SharedFamilyFields.sAlarmLoad_SharedParameter));

                        if (iAlarm == (int)PulldownValues.Parameter && !string.IsNullOrEmpty(alarmParam))
                        {
                            alarm = DMUtil.GetParamReturnDouble(instance, alarmParam, false, false);
                        }

                        load.AlarmLoad = new ParameterOptionBase(
                            iAlarm.ToEnum<PulldownValues>(PulldownValues.Default),
                            alarmParam,
                            alarm);
                    }

                    // Load the edited family back into the project when descriptions changed.
                    if (wasModified)
                    {
                        // The family is reloaded after all values are read, because the reload
                        // does not change the already filled loads.
                        Family loaded = famDoc.LoadFamily(doc, new DMFamilyLoadOptions());
                    }
                }
            }
            finally
            {
                if (famDoc != null && famDoc.IsValidObject)
                {
                    try { famDoc.Close(false); } catch { }
                }
            }

            ret?.Sort();
            return ret;
        }

        /// <summary>
        /// Gets fire family loads from Info Family data ONLY, without library metadata.
        /// Returns CustomConnectorLoad objects with Description, StandByLoad and AlarmLoad
        /// populated from the Info Family tab.
        /// </summary>
        public static List<CustomConnectorLoad> GetFireFamilyLoadsFromInfoFamily(
            FamilyInstance instance, int ixFamilyType)
        {
            if (instance == null || instance.Symbol == null || instance.Document == null || ixFamilyType < 0)
                return null;

            var connectorDataList = GetFireFamilyDataFromInfoFamily(instance, ixFamilyType);
            if (connectorDataList == null)
                return null;

            List<CustomConnectorLoad> ret = new List<CustomConnectorLoad>(connectorDataList.Count);

            foreach (var data in connectorDataList)
            {
                double standby = data.dStandbyLoadDefault;
                if (data.iStandbyLoadMode == (int)PulldownValues.Parameter &&
                    !string.IsNullOrEmpty(data.sStandbyLoad_SharedParameter))
                {
                    standby = DMUtil.GetParamReturnDouble(instance, data.sStandbyLoad_SharedParameter, false, false);
                }

                double alarm = data.dAlarmLoadDefault;
                if (data.iAlarmLoadMode == (int)PulldownValues.Parameter &&
                    !string.IsNullOrEmpty(data.sAlarmLoad_SharedParameter))
                {
                    alarm = DMUtil.GetParamReturnDouble(instance, data.sAlarmLoad_SharedParameter, false, false);
                }

                var item = new CustomConnectorLoad(data.Description, -1);
                item.IxFamilyType = ixFamilyType;
                item.StandByLoad = new ParameterOptionBase(
                    data.iStandbyLoadMode.ToEnum<PulldownValues>(PulldownValues.Default),
                    data.sStandbyLoad_SharedParameter,
                    standby);
                item.AlarmLoad = new ParameterOptionBase(
                    data.iAlarmLoadMode.ToEnum<PulldownValues>(PulldownValues.Default),
                    data.sAlarmLoad_SharedParameter,
                    alarm);
                ret.Add(item);
            }

            ret.Sort();
            return ret;
        }

        /// <summary>
        /// Opens the family of an instance, ensures its connector descriptions and loads
        /// the family back into the project when it has connectors.
        /// Returns true when the family was reloaded.
        /// </summary>
        public static bool EnsureFamilyConnectorDescriptionsFromInstance(FamilyInstance instance, Document projectDoc)
        {
            if (instance == null || projectDoc == null)
                return false;

            FamilySymbol symbol = instance.Symbol;
            Family family = symbol?.Family;
            if (family == null)
                return false;

            Document famDoc = projectDoc.EditFamily(family);
            bool familyOverwritten = false;

            try
            {
                if (famDoc != null && famDoc.IsFamilyDocument)
                {
                    bool wasModified;
                    List<CustomConnectorLoad> fireLoads = GetFamilyConnectors(famDoc, out wasModified);

                    bool hasFireConnectors = fireLoads != null && fireLoads.Count > 0;
                    // The family is reloaded whenever it has any valid connector, even if no
                    // description changed, so the return value reports a reload rather than a
                    // change.
                    if (hasFireConnectors)
                    {
                        Family reloaded = famDoc.LoadFamily(projectDoc, new DMFamilyLoadOptions());
                        // Only a non-null reloaded family counts as overwritten; a failed or
                        // refused load leaves the result false.
                        if (reloaded != null)
                            familyOverwritten = true;
                    }
                }
            }
            finally
            {
                if (famDoc != null && famDoc.IsValidObject)
                {
                    try { famDoc.Close(false); } catch { }
                }
            }

            return familyOverwritten;
        }

        /// <summary>
        /// Writes the connector's element ID to the DMBIMN_ElementId parameter on a ConnectorElement.
        /// </summary>
        public static void SetConnectorIdToParameter(ConnectorElement connector)
        {
            if (connector == null) return;

            Parameter param = connector.LookupParameter(DMPShared.DMBIMN_ElementId.Name);
            if (param != null && param.StorageType == StorageType.Integer)
            {
                // The ID is written to an integer parameter; GetConnectorIdFromParameter
                // reads both integer and text parameters of the same name.
                param.Set(connector.Id.GetIntValue());
            }
        }

        /// <summary>
        /// Returns connector ID as int? (nullable) or null if param missing.
        /// </summary>
        public static int? GetConnectorIdFromParameter(ConnectorElement connector)
        {
            if (connector == null) return null;

            Parameter param = connector.LookupParameter(DMPShared.DMBIMN_ElementId.Name);
            if (param != null && param.StorageType == StorageType.Integer)
            {
                return param.AsInteger();
            }
            if (param != null && param.StorageType == StorageType.String)
            {
                string str = param.AsString();
                // Non-numeric or empty text returns null rather than 0.
                if (int.TryParse(str, out int value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds all device instances connected to the given ElectricalSystem
        /// via ConnectorManager.AllRefs — the structural link. Robust against multi-phase
        /// panel outlets whose per-phase Connectors share the SAME Description.
        ///
        /// Returns a list of (device, remote-facing device connector) tuples. The "remote-facing"
        /// connector is the connector ON the device whose AllRefs includes our system's connector.
        /// </summary>
        public static List<(FamilyInstance device, Connector connector)> GetDeviceConnectorsViaSystemRefs(
            ElectricalSystem es)
        {
            var ret = new List<(FamilyInstance, Connector)>();
            if (es == null) return ret;

            var sysConnectorManager = es.ConnectorManager;
            if (sysConnectorManager == null) return ret;

            // Snapshot of this system's element ids (for filtering out-of-system instances).
            var sysElementIds = new HashSet<ElementId>(
                es.Elements.Cast<Element>().Select(e => e.Id));

            var seen = new HashSet<(int deviceId, int connectorId)>();

            // Walk every one of our connectors and gather remote refs that belong to devices.
            foreach (Connector hostConn in sysConnectorManager.Connectors)
            {
                foreach (Connector remote in hostConn.AllRefs)
                {
                    // Refs owned by anything other than a family instance, such as wires or the
                    // panel's own system, are skipped.
                    if (!(remote.Owner is FamilyInstance deviceInst))
                        continue;

                    // Only count devices connected to THIS system (guards cross-system noise).
                    if (!sysElementIds.Contains(deviceInst.Id))
                        continue;

                    // Prefer the remote connector's Description; fall back to device name.
                    string desc = string.IsNullOrWhiteSpace(remote.Description)
                        ? deviceInst.Name
                        : remote.Description;

                    // Keyed by device and connector ID so that per-phase connectors sharing one
                    // description still count separately, and the same connector reached from two
                    // host connectors counts once.
                    var key = (deviceInst.Id.GetIntValue(), remote.Id);
                    if (seen.Add(key))
                    {
                        ret.Add((deviceInst, remote));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Groups the connectors found by GetDeviceConnectorsViaSystemRefs by device ID
        /// (device ID → List&lt;Connector&gt;).
        /// </summary>
        public static Dictionary<int, List<Connector>> GetDeviceConnectorLookup(ElectricalSystem es)
        {
            var sysElements = GetDeviceConnectorsViaSystemRefs(es);
            if (sysElements == null || sysElements.Count == 0)
                return new Dictionary<int, List<Connector>>();

            // Connectors keep the order in which AllRefs walking found them within each device
            // group.
            return sysElements
                .GroupBy(p => p.device.Id.GetIntValue())
                .ToDictionary(g => g.Key, g => g.Select(x => x.connector).ToList());
        }
    }
}
