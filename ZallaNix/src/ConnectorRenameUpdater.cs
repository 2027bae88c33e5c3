/*
 * Tracks connector description strings in family documents and reports when one changes, so the
 * owner family's connector lookup follows the new name. Initialize must run first, because
 * Register and Unregister return without acting until an instance exists. Register attaches the
 * updater with a trigger on any ConnectorElement change and seeds a per-document cache of
 * descriptions. Execute then keeps that cache in step. It drops deleted ids, compares modified
 * connectors against their cached text and caches added ones. A detected rename moves the lookup
 * entry from the old name to the new one.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public class ConnectorRenameUpdater : IUpdater
    {
        /// <summary>
        /// This fixed GUID, joined with the add-in id, forms the UpdaterId, so IsUpdaterRegistered
        /// recognizes the updater in every document.
        /// </summary>
        static readonly Guid _updaterGuid = new Guid("c1a2b3d4-5e6f-4708-8192-aabbccdd0101");

        static AddInId _addInId;
        static ConnectorRenameUpdater _instance;

        // Track descriptions between updates so we can detect changes
        static Dictionary<int, Dictionary<int, string>> _connectorDescriptionCache = new Dictionary<int, Dictionary<int, string>>();

        UpdaterId _updaterId;

        /// <summary>
        /// The constructor is private, so the only instance is the one Initialize creates.
        /// </summary>
        ConnectorRenameUpdater(AddInId addInId)
        {
            _updaterId = new UpdaterId(addInId, _updaterGuid);
        }

        public static void Initialize(AddInId addInId)
        {
            _addInId = addInId;
            // Calling Initialize again replaces the instance, and later Register calls then use
            // it.
            _instance = new ConnectorRenameUpdater(addInId);
        }

        public static void Register(Document doc)
        {
            if (_instance == null || doc == null || !doc.IsValidObject)
                return;

            // Only register for family documents
            if (!doc.IsFamilyDocument)
                return;

            UpdaterId updaterId = _instance.GetUpdaterId();

            // An updater that is already registered returns early, so repeated Register calls add
            // no second trigger and do not reseed the cache.
            if (UpdaterRegistry.IsUpdaterRegistered(updaterId, doc))
                return;

            UpdaterRegistry.RegisterUpdater(_instance, doc);

            ElementClassFilter connectorFilter = new ElementClassFilter(typeof(ConnectorElement));
            UpdaterRegistry.AddTrigger(
                updaterId,
                doc,
                connectorFilter,
                Element.GetChangeTypeAny());

            // Cache initial connector descriptions
            CacheConnectorDescriptions(doc);
        }

        public static void Unregister(Document doc)
        {
            if (_instance == null || doc == null || !doc.IsValidObject)
                return;

            UpdaterId updaterId = _instance.GetUpdaterId();
            if (UpdaterRegistry.IsUpdaterRegistered(updaterId, doc))
            {
                UpdaterRegistry.UnregisterUpdater(updaterId, doc);
            }

            // The cache entry is removed even when the updater was not registered for this
            // document.
            _connectorDescriptionCache.Remove(doc.GetHashCode());
        }

        static void CacheConnectorDescriptions(Document doc)
        {
            // Register, Execute and Unregister all key the cache by the document's hash code, so
            // they reach the same inner dictionary.
            int docHash = doc.GetHashCode();
            Dictionary<int, string> descriptions = new Dictionary<int, string>();

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(ConnectorElement));

            foreach (ConnectorElement ce in collector)
            {
                string desc = GetDescription(ce);
                // Connectors with no string description parameter are not cached, so Execute never
                // reports renames for them.
                if (desc == null) continue;
                descriptions[ce.Id.GetIntValue()] = desc;
            }

            _connectorDescriptionCache[docHash] = descriptions;
        }

        static string GetDescription(ConnectorElement connectorElement)
        {
            Parameter param = connectorElement?.get_Parameter(BuiltInParameter.CONNECTOR_DESCRIPTION);
            if (param == null || param.StorageType != StorageType.String)
                return null;
            // A null parameter value becomes an empty string, so it still counts as a cached
            // description.
            return param.AsString() ?? "";
        }

        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();
            if (doc == null || !doc.IsFamilyDocument)
                return;

            int docHash = doc.GetHashCode();
            // When the document has no cache entry yet, an empty one is created. Each connector's
            // first modification then only seeds the cache and reports no rename.
            if (!_connectorDescriptionCache.TryGetValue(docHash, out Dictionary<int, string> cachedDescriptions))
            {
                cachedDescriptions = new Dictionary<int, string>();
                _connectorDescriptionCache[docHash] = cachedDescriptions;
            }

            // Handle deleted connectors
            ICollection<ElementId> deleted = data.GetDeletedElementIds();
            foreach (ElementId id in deleted)
            {
                cachedDescriptions.Remove(id.GetIntValue());
            }

            // Handle modified connectors — check for renames
            ICollection<ElementId> modified = data.GetModifiedElementIds();
            foreach (ElementId id in modified)
            {
                Element elem = doc.GetElement(id);
                if (!(elem is ConnectorElement ce)) continue;

                string newDesc = GetDescription(ce);
                if (newDesc == null) continue;

                int elemId = id.GetIntValue();
                // If "Supply" is cached and the connector now reads "Return", OnConnectorRenamed
                // gets ("Supply", "Return"). An uncached id is only stored.
                if (cachedDescriptions.TryGetValue(elemId, out string oldDesc))
                {
                    if (oldDesc != newDesc)
                    {
                        OnConnectorRenamed(doc, oldDesc, newDesc);
                    }
                }

                // The cache takes the new text whether or not a rename fired, so the next change
                // is compared with the current name.
                cachedDescriptions[elemId] = newDesc;
            }

            // Handle added connectors (no rename needed, but cache them)
            ICollection<ElementId> added = data.GetAddedElementIds();
            // New connectors are cached here, which lets their first later rename be detected.
            foreach (ElementId id in added)
            {
                Element elem = doc.GetElement(id);
                if (!(elem is ConnectorElement ce)) continue;

                string desc = GetDescription(ce);
                if (desc == null) continue;

                cachedDescriptions[id.GetIntValue()] = desc;
            }
        }

        /// <summary>
        /// Called when a ConnectorElement description is renamed.
        /// Moves the family's connector lookup entry from the old name to the
        /// new one and updates the "FamilyConnector:N" description entry.
        /// </summary>
        void OnConnectorRenamed(Document doc, string oldDesc, string newDesc)
        {
            // A rename from or to an empty description leaves the family data untouched, although
            // Execute has already cached the new text.
            if (string.IsNullOrEmpty(oldDesc) || string.IsNullOrEmpty(newDesc))
                return;

            var famOwnerInfo = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (famOwnerInfo == null) return;

            // Find the connector ID from the OLD name
            int connectorID = famOwnerInfo.GetInt(DMFamily.ConnectorName(oldDesc), -1);
            // A result of -1 is the default GetInt returns when no entry exists under the old
            // name, so nothing is moved.
            if (connectorID == -1) return;

            // Rename the lookup entry
            famOwnerInfo.RemoveInt(DMFamily.ConnectorName(oldDesc));
            famOwnerInfo.SetInt(DMFamily.ConnectorName(newDesc), connectorID);

            // Also update the FamilyConnector:N entry that maps ID → description
            famOwnerInfo.SetString("FamilyConnector:" + connectorID.ToString(), newDesc);

            // Writes the removed, moved and updated entries back through the family info.
            famOwnerInfo.SaveDuringTransaction();
        }

        public UpdaterId GetUpdaterId() => _updaterId;

        public ChangePriority GetChangePriority() => (ChangePriority)9;

        public string GetUpdaterName() => "Connector Naming";

        public string GetAdditionalInformation() =>
            "Detects when a ConnectorElement description is renamed and updates the ixFamilyConnector lookup.";
    }
}
