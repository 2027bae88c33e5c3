/*
 * Reads, creates and caches the Revit extensible-storage data this add-in keeps on elements and on
 * the document. Per-element data is wrapped in a DMElementInfo built from the data-lists and
 * id-lists schemas. Document-wide data lives on a DataStorage element that is looked up through
 * ProjectDataStorage, or created when the document is modifiable. A per-user DataStorage is
 * matched by its "User" and "UserName" values. Both kinds are cached in DocumentDataMap and
 * DocumentUserDataMap, keyed by the document's hash code, and a cached entry that is no longer a
 * valid object is dropped and searched for again.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;

namespace ZallaNix
{
    partial class ElementInfo
    {
        // Static
        // ------

        private static DMElementInfo GetElementInfo(Element e)
        {
            // A new DMElementInfo is built on every call from both schemas and both of the
            // element's entities, so nothing is cached per element.
            return new DMElementInfo(ElectricalSchemas.GetDataListsSchema(), ElectricalSchemas.GetDataIdListsSchema(), e, ElectricalSchemas.GetDataLists(e), ElectricalSchemas.GetDataIdLists(e));
        }

        public static bool FamilyInfoUpgradePending(Family f)
        {
            if (f == null || !f.IsValidObject) return false;
            try
            {
                int iVersionElement = GetElementInfoReadOnly(f).GetInt("iVersion");
                // Only a positive stored version below the latest update number counts as pending;
                // for example, a stored 3 with latest 5 gives true, while 0, 5 or any exception
                // while reading gives false.
                return (iVersionElement > 0 && iVersionElement < DMFamilyVersion.Latest.UpdateNumber);
            }
            catch
            {
                return false;
            }
        }

        public static DMElementInfo GetElementInfoReadOnly(Element e)
        {
            // Goes through the same builder as GetElementInfo.
            return GetElementInfo(e);
        }

        // Do not look for element datalists after copying via pasting, since the
        // id map can get mixed up.
        public static void Copy(Element original, Element copy)
        {
            // Only the data-lists entity is carried over; id-list data is not copied.
            Schema schema = ElectricalSchemas.GetDataListsSchema();
            Entity entity = original.GetEntity(schema);
            if (entity.IsValid())
            {
                copy.SetEntity(entity);
            }
        }

        public static DMElementInfo GetDocumentInfo(this Element e)
        {
            // Extension form that forwards to the Document overload.
            return GetDocumentInfo(e.Document);
        }

        public static void ClearDocumentDataStorage(Document doc)
        {
            // Removing both cache entries makes the next storage lookups for this document search
            // its elements again.
            DocumentDataMap.Remove(doc.GetHashCode());
            DocumentUserDataMap.Remove(doc.GetHashCode());
        }

        public static DataStorage GetDocumentDataStorage(Element e)
        {
            return GetDocumentDataStorage(e.Document);
        }

        public static DataStorage GetDocumentDataStorage(Document doc)
        {
            string sNullReason;
            // With both flags false, any exception is rethrown and the null reason is discarded.
            return GetDocumentDataStorage(doc, false, false, out sNullReason);
        }

        public static DataStorage GetDocumentDataStorage(Document doc, bool bReturnNullOnException, bool bMessageOnException)
        {
            string sNullReason;
            return GetDocumentDataStorage(doc, bReturnNullOnException, bMessageOnException, out sNullReason);
        }

        /// <summary>
        /// Tries the cache first, then existing candidates, then creates new storage; sNullReason
        /// says why null came back, and stays empty when an error message was already shown.
        /// </summary>
        public static DataStorage GetDocumentDataStorage(Document doc, bool bReturnNullOnException, bool bMessageOnException, out string sNullReason)
        {
            DataStorage docData = null;
            sNullReason = "";

            // Check for cache first.
            if (DocumentDataMap.TryGetValue(doc.GetHashCode(), out docData))
            {
                if (docData.IsValidObject)
                {
                    return docData;
                }
                else
                {
                    DocumentDataMap.Remove(doc.GetHashCode()); // Keep cache up to date.
                    sNullReason = "Saved data storage is not valid.";
                    docData = null;
                }
            }

            //  Get the document data elements
            try
            {
                List<ProjectDataStorage.Candidate> candidates = ProjectDataStorage.FindCandidates(doc);
                if (candidates.Count > 0)
                {
                    // Pick chooses one storage among the candidates; the indexer overwrites any
                    // cache entry for this key.
                    DataStorage valid = ProjectDataStorage.Pick(doc, candidates);
                    DocumentDataMap[doc.GetHashCode()] = valid;
                    return valid;
                }
            }
            catch (Exception e)
            {
                // With bReturnNullOnException false the exception propagates; otherwise null is
                // returned, with either a shown message or the exception text as the reason.
                if (bReturnNullOnException)
                {
                    if (bMessageOnException)
                    {
                        DMCommand.HandleExceptionMessage("Error configuring project.", "Error in GetDocumentDataStorage", "GetDocumentDataStorage", e);
                        sNullReason = "";
                    }
                    else
                    {
                        sNullReason = e.Message;
                    }
                    return null;
                }
                else
                    throw e;
            }

            // If nothing with our schema was                     
            // found no there are no document elements found, then create one.
            try
            {
                // DataStorage can only be created while the document is modifiable, in practice
                // inside an open transaction; otherwise null is returned with a reason.
                if (doc.IsModifiable)
                {
                    docData = DataStorage.Create(doc);
                    // The new storage is given the entity that GetDataLists produces for it, so
                    // later FindCandidates calls can find it by schema.
                    Entity entity = ElectricalSchemas.GetDataLists(docData);
                    docData.SetEntity(entity);
                    // Add cannot hit a duplicate key here, because any cached entry for this
                    // document was either returned or removed above.
                    DocumentDataMap.Add(doc.GetHashCode(), docData);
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
                        DMCommand.HandleExceptionMessage("Error configuring project.", "Error in GetDocumentDataStorage", "GetDocumentDataStorage", e);
                        sNullReason = "";
                    }
                    else
                    {
                        sNullReason = e.Message;
                    }
                    return null;
                }
                else
                    throw e;
            }
            return docData;
        }

        // Delete all data storage objects that hold the data lists schema.
        public static void DeleteDocumentDataStorage(Document doc)
        {
            // Every DataStorage holding a data-lists entity is collected and then deleted in one
            // call; this includes per-user storages, since they carry the same schema.
            FilteredElementCollector dataStorageCollector = new FilteredElementCollector(doc);
            List<ElementId> idList = new List<ElementId>();
            dataStorageCollector.OfClass(typeof(DataStorage));
            foreach (DataStorage dataStorage in dataStorageCollector.ToElements())
            {
                Entity entity = dataStorage.GetEntity(ElectricalSchemas.GetDataListsSchema());
                if (entity.IsValid())
                {
                    idList.Add(dataStorage.Id);
                }
            }
            // The caches are left as they are; a deleted element fails IsValidObject, so its cache
            // entry is dropped on the next lookup.
            doc.Delete(idList);
        }

        /// <summary>
        /// Same cache-search-create pattern as the document storage, but there is no reason output,
        /// and exceptions either return null or are rethrown.
        /// </summary>
        public static DataStorage GetDocumentUserDataStorage(Document doc, bool bReturnNullOnException)
        {
            DataStorage docData = null;
            if (DocumentUserDataMap.TryGetValue(doc.GetHashCode(), out docData))
            {
                if (docData.IsValidObject)
                {
                    return docData;
                }
                else
                {
                    DocumentUserDataMap.Remove(doc.GetHashCode());
                    docData = null;
                }
            }

            //  Get the document data elements
            try
            {
                FilteredElementCollector docs = new FilteredElementCollector(doc);
                docs.OfClass(typeof(DataStorage));
                foreach (DataStorage ds in docs.ToElements())
                {
                    Entity entity = ds.GetEntity(ElectricalSchemas.GetDataListsSchema());
                    if (entity.IsValid())
                    {
                        DMElementInfo info = GetElementInfoReadOnly(ds);
                        // The first storage flagged "User" whose "UserName" equals the current
                        // Revit user name wins.
                        if (info.GetBool("User") && info.GetString("UserName") == doc.Application.Username)
                        {
                            // Add is safe for the same reason as in GetDocumentDataStorage: a
                            // stale entry was removed above.
                            DocumentUserDataMap.Add(doc.GetHashCode(), ds);
                            return ds;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                if (bReturnNullOnException)
                {
                    return null;
                }
                else throw e;
            }


            // If nothing with our schema was                     
            // found no there are no document elements found, then create one.
            try
            {
                if (doc.IsModifiable)
                {
                    docData = DataStorage.Create(doc);
                    // The new storage gets its user info from GetDocumentUserInfo, then it is
                    // marked dirty and saved while the transaction is open, so the entity is
                    // written before the storage is cached.
                    DMElementInfo info = GetDocumentUserInfo(docData);
                    info.bDirty = true;
                    info.SaveDuringTransaction();
                    DocumentUserDataMap.Add(doc.GetHashCode(), docData);
                }
                else
                {
                    // A read-only document always yields null here, whatever
                    // bReturnNullOnException says.
                    return null;
                }
            }
            catch (Exception e)
            {
                if (bReturnNullOnException)
                {
                    return null;
                }
                else throw e;
            }
            return docData;
        }

        public static void CacheDocumentInfo(Document doc)
        {
            // The flag is set only when document info was actually obtained.
            ElementInfo.infoDocumentCached = GetDocumentInfo(doc);
            if (ElementInfo.infoDocumentCached != null)
                ElementInfo.bCachedDocumentInfo = true;
        }

        public static void ClearDocumentInfoCache()
        {
            // Resets both the cached info and its flag together.
            ElementInfo.infoDocumentCached = null;
            ElementInfo.bCachedDocumentInfo = false;
        }
    }
}
