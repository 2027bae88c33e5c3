using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZallaNix
{
    /// <summary>
    /// Static access to the plugin data stored on elements, on the project DataStorage and on
    /// families. It also keeps the per-session caches for the project and family data.
    /// </summary>
    class ElementInfoShared
    {
        //////////////////////////////////////////////
        #region *************Static functions*************

        // Create and return dictionary with all element data
        static private DMElementInfo GetElementInfo(Element e)
        {
            // Both entities are read now. A later save writes them back to this element.
            return new DMElementInfo(SharedDataSchemas.GetDataListsSchema(), SharedDataSchemas.GetDataIdListsSchema(), e, SharedDataSchemas.GetDataLists(e), SharedDataSchemas.GetDataIdLists(e));
        }

        #region Non cached
        static public DMElementInfo GetElementInfoReadOnly(Element e)
        {
            return GetElementInfo(e);
        }
        #endregion

        // Copy a dictionary of element data from one element to another
        static public void Copy(Element original, Element copy)
        {
            Schema schema = SharedDataSchemas.GetDataListsSchema();
            // Only the value-list entity is copied; id lists stay on the original. When the
            // original has no data, the copy is left unchanged.
            Entity infoSettings = original.GetEntity(schema);
            if (infoSettings.IsValid())
            {
                copy.SetEntity(infoSettings);
            }
        }

        /////////////////////////////////////////////
        // Shared parameters

        // Return a Dictionary which belongs to the document
        static public DMElementInfo GetSharedDocumentInfo(Element e)
        {
            return GetSharedDocumentInfo(e.Document);
        }

        // Clear all cached shared project data
        public static void ClearSharedDataStorage(Document doc)
        {
            // The cache is keyed by the document's hash code. Call this when a document closes, so
            // that a later document with the same hash does not reuse a stale storage.
            SharedDataMap.Remove(doc.GetHashCode());
        }

        // Cache shared project data for faster recall
        static Dictionary<int, DataStorage> SharedDataMap = new Dictionary<int, DataStorage>();

        // Get shared data from cache or project document
        static public DataStorage GetSharedDataStorage(Element e)
        {
            return GetSharedDataStorage(e.Document);
        }

        static public DataStorage GetSharedDataStorage(Document doc)
        {
            String sNullReason;
            return GetSharedDataStorage(doc, false, false, out sNullReason);
        }

        static public DataStorage GetSharedDataStorage(Document doc, Boolean bReturnNullOnException, Boolean bMessageOnException)
        {
            String sNullReason;
            return GetSharedDataStorage(doc, bReturnNullOnException, bMessageOnException, out sNullReason);
        }
        // Get DataStorage that holds shared project settings.  Create if needed.
        static public DataStorage GetSharedDataStorage(Document doc, Boolean bReturnNullOnException, Boolean bMessageOnException, out String sNullReason)
        {
            DataStorage dataStorage = null;
            sNullReason = "";

            // If Document already cached
            if (SharedDataMap.TryGetValue(doc.GetHashCode(), out dataStorage))
            {
                // If cached Document is valid, return it
                if (dataStorage.IsValidObject)
                {
                    return dataStorage;
                }
                // Otherwise remove and execute normally
                else
                {
                    SharedDataMap.Remove(doc.GetHashCode());
                    sNullReason = "Saved data storage is not valid.";
                    dataStorage = null;
                }
            }

            try
            {
                // Find DataStorage that holds settings
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfClass(typeof(DataStorage));
                foreach (DataStorage ds in collector.ToElements())
                {
                    // If it's not valid keep looking
                    if (ds == null || !ds.IsValidObject)
                        continue;

                    Entity eData = ds.GetEntity(SharedDataSchemas.GetDataListsSchema());
                    if (eData.IsValid())
                    {
                        // If found and is not a user type, then return it
                        DMElementInfo dataInfo = GetElementInfoReadOnly(ds);
                        // DataStorage marked "User" also carries this schema but holds something
                        // else. Only the first unmarked one counts as the project settings.
                        if (!dataInfo.GetBool("User"))
                        {
                            // Add throws if the key already exists. This is reached only after the
                            // cache miss or the removal above.
                            SharedDataMap.Add(doc.GetHashCode(), ds);
                            return ds;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (bReturnNullOnException)
                {
                    if (bMessageOnException)
                    {
                        DMCommand.HandleExceptionMessage("Error configuring project.", "Error in GetSettingsDataStorage", "GetSettingsDataStorage", e);
                        sNullReason = "";
                    }
                    else
                    {
                        sNullReason = e.Message;
                    }
                    return null;
                }
                else
                {
                    // Rethrowing with `throw e` resets the stack trace to this line.
                    throw e;
                }
            }

            // If not found create DataStorage for settings
            try
            {
                // Creating the element needs an open transaction. A read-only context gets null
                // and a reason, and nothing is cached.
                if (doc.IsModifiable)
                {
                    dataStorage = DataStorage.Create(doc);
                    Entity eData = SharedDataSchemas.GetDataLists(dataStorage);
                    // Attaches an empty settings entity, so the next scan finds this storage and
                    // does not create a second one.
                    dataStorage.SetEntity(eData);

                    SharedDataMap.Add(doc.GetHashCode(), dataStorage);
                }
                else
                {
                    sNullReason = "Document cannot be modified.";
                    return null;
                }
            }
            catch (Exception e)
            {
                if (bReturnNullOnException)
                {
                    if (bMessageOnException)
                    {
                        DMCommand.HandleExceptionMessage("Error configuring project.", "Error in GetSettingsDataStorage", "GetSettingsDataStorage", e);
                        sNullReason = "";
                    }
                    else
                    {
                        sNullReason = e.Message;
                    }
                    return null;
                }
                else
                {
                    throw e;
                }
            }
            return dataStorage;
        }

        /// <summary>
        /// Deletes every DataStorage carrying the schema, including "User" ones. It must run inside
        /// a transaction, and the cached map entry is not cleared here.
        /// </summary>
        static public void DeleteSharedDataStorage(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            List<ElementId> idsToDelete = new List<ElementId>();
            collector.OfClass(typeof(DataStorage));
            foreach (DataStorage ds in collector.ToElements())
            {
                Entity eData = ds.GetEntity(SharedDataSchemas.GetDataListsSchema());
                if (eData.IsValid())
                {
                    idsToDelete.Add(ds.Id);
                }
            }
            doc.Delete(idsToDelete);
        }

        /// <summary>
        /// While this is set, every document gets the same cached info no matter which doc is
        /// passed in. Writes are not saved automatically.
        /// </summary>
        static bool bCachedSettingsInfo = false;
        static DMElementInfo infoSharedDocCached = null;
        // cache the settings DMElementInfo so it can be reused for multiple operations
        // note: manual save is needed for this to be used.
        static public void CacheDocumentInfo(Document doc)
        {
            infoSharedDocCached = GetSharedDocumentInfo(doc);
            if (infoSharedDocCached != null)
            {
                bCachedSettingsInfo = true;
            }
        }

        // delete the settings DMElementInfo and end the settings cache
        static public void ClearDocumentInfoCache()
        {
            bCachedSettingsInfo = false;
            infoSharedDocCached = null;
        }

        // Return a Dictionary which belongs to the document
        static public DMElementInfo GetSharedDocumentInfo(Document doc)
        {
            // The cache is not keyed by document. Clear it before switching documents.
            if (bCachedSettingsInfo)
            {
                return infoSharedDocCached;
            }

            // Get Settings data storage
            DMElementInfo infoSettings = GetElementInfo(GetSharedDataStorage(doc));

            // Check if Settings are up to date
            int iVersion = infoSettings.GetInt("iVersion");

            // The iVersion of 0 below means no stored settings yet, because GetInt returns 0 for a
            // missing key.
            int iDoc_Updates = DMDocumentVersion.Latest.UpdateNumber;

            // If this is not my data, don't update these.
            if (iVersion == 0)
            {
                // Update project version info
                infoSettings.SetString("sProjectVersion", Version.Name);
                infoSettings.SetString("sProjectBuild", Version.Build);
                // New data starts at the latest version, so the upgrade branch below is skipped on
                // later reads.
                InitSettings(infoSettings, doc, DMDocumentVersion.Latest);
                if (doc.IsModifiable)
                {
                    // Saving only works inside a transaction. Outside one, the initialized values
                    // live only in memory and are rebuilt on the next read.
                    infoSettings.SaveDuringTransaction();
                }
            }
            else if (iVersion < iDoc_Updates)
            {
                // See if we need to initialize v1.0
                if (iVersion < DMSettingsVersion.V1_0)
                {
                    InitSettings(infoSettings, doc, DMSettingsVersion.V1_0);
                }

                if (doc.IsModifiable)
                {
                    infoSettings.SaveDuringTransaction();
                }
            }

            return infoSettings;
        }

        // A place to define the initialization of each setting
        static void InitSettings(DMElementInfo infoSettings, Document doc, int iVersion = 0)
        {
            // Every flag starts false. Applying this to existing data in the upgrade path clears
            // any project flags already set.
            infoSettings.SetBool(DMSettings.Keys.IsFireProject, false);
            infoSettings.SetBool(DMSettings.Keys.IsElecProject, false);
            infoSettings.SetBool(DMSettings.Keys.IsDataProject, false);

            // Set version
            if (iVersion > 0)
            {
                // A version of 0 leaves iVersion unset, so the data keeps reading as
                // uninitialized.
                infoSettings.SetInt("iVersion", iVersion);
            }
        }

        // Shared Family Dictionary
        static public Dictionary<int, DMElementInfo> familyInfoCache = null;

        static public DMElementInfo GetSharedFamilyInfo(FamilyInstance fi)
        {
            return GetSharedFamilyInfo(fi.Symbol.Family);
        }

        static public DMElementInfo GetSharedFamilyInfo(Family f)
        {
            DMElementInfo dm;
            // The cache is used only when a caller has set up the dictionary; while it is null,
            // every call reads and upgrades again.
            if (familyInfoCache != null && familyInfoCache.TryGetValue(f.Id.GetIntValue(), out dm))
            {
                return dm;
            }

            Document doc = f.Document;
            dm = GetElementInfo(f);

            // A stored version of 0 means no plugin data is on the family yet.
            int iVersion = dm.GetInt("iVersion");

            // See how much of this we know how to decode
            int iFamily_Updates = DMSharedFamilyVersion.Latest.UpdateNumber;

            // If this is not my data, don't update these.
            if (iVersion == 0)
            {
                // This sets iVersion to V1_0, but the local iVersion stays 0. With Latest at 1,
                // the else branch runs too, and the family is initialized and saved twice.
                SharedFamilyUpdateV1_0(dm);
                if (f != null && f.IsValidObject && f.Document.IsModifiable)
                {
                    dm.SaveDuringTransaction();
                }
            }

            // Current data still gets the new-type check, so types added since the last read are
            // picked up.
            if (iVersion >= iFamily_Updates)
            {
                ElementInfo.NewFamilyTypeCheck.CheckForNewTypes(f, dm);

                if (f.Document.IsModifiable)
                {
                    dm.SaveDuringTransaction();
                }
            }
            else
            {
                // See if we need to initialize v1.0
                if (iVersion < DMSharedFamilyVersion.V1_0)
                {
                    SharedFamilyUpdateV1_0(dm);
                    iVersion = DMSharedFamilyVersion.V1_0;
                }

                // Check for new Types being inserted.
                // Checking every time to ensure that the information is always correct
                ElementInfo.NewFamilyTypeCheck.CheckForNewTypes(f, dm);

                if (f != null && f.IsValidObject && f.Document.IsModifiable)
                {
                    dm.SaveDuringTransaction();
                }
            }
            // The saves above already persisted any changes, so the cached object starts out
            // clean.
            dm.bDirty = false;
            // Add to cached family info   
            if (familyInfoCache != null)
            {
                // Add throws on a duplicate id. The lookup above prevents that within a single
                // session.
                familyInfoCache.Add(f.Id.GetIntValue(), dm);
            }

            return dm;
        }

        static void SharedFamilyUpdateV1_0(DMElementInfo infoFamily)
        {
            infoFamily.SetBool(SharedFamilyFields.bIsElec, false);
            infoFamily.SetBool(SharedFamilyFields.bIsFire, false);
            infoFamily.SetBool(SharedFamilyFields.bIsData, false);

            // Set version
            infoFamily.SetInt("iVersion", DMSharedFamilyVersion.V1_0);
        }

        #endregion

        // For Connector instances
        static public DMElementInfo GetConnectorElementInfo(ConnectorElement connector)
        {
            DMElementInfo infoContainer = GetElementInfo(connector);

            int iVersion = infoContainer.GetInt("iVersion");

            // See how much of this we know how to decode
            int iContainer_Updates = DMConnectorVersion.Latest.UpdateNumber;

            // If this is not my data, don't update these.
            if (iVersion == 0)
            {
                // Connectors with no data are stamped with the latest version. There is no
                // per-field initialization.
                infoContainer.SetInt("iVersion", iContainer_Updates);
                if (connector != null && connector.IsValidObject && connector.Document.IsModifiable)
                {
                    infoContainer.SaveDuringTransaction();
                }
            }
            else if (iVersion < iContainer_Updates)
            {
                // Older connector data is saved again without any change to its contents.
                if (connector != null && connector.IsValidObject && connector.Document.IsModifiable)
                {
                    infoContainer.SaveDuringTransaction();
                }
            }
            infoContainer.bDirty = false;

            return infoContainer;
        }
    }
}
