/*
 * Maps one-line diagram detail instances back to the circuits and devices they stand for, and
 * places or swaps graphic families whose template comes from a separate graphics project opened
 * through OpenProjectFileCached. Insert and update follow the same path. LoadGraphic takes the
 * first detail instance in that project as the template and uses its family name. LoadFamily finds
 * that family in the target document or loads its .rfa. The instance is then placed or retyped,
 * the template's shared and family parameters are copied, and the template's tags are recreated at
 * the same offsets through CreateTag. OpenedGraphicProjectCache, GraphicFileTagsCache and
 * cache_DefaultSymbolList are shared across calls; when OpenedGraphicProjectCache is null, each
 * graphics project opened here is closed without saving before returning.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using System.Linq;

using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;

using ZallaNix.Utilities.Extensions;
using ZallaNix.Customization;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Reads the "idCircuit" id stored in the instance's element info and resolves it in the
        /// same document. Returns null for a null or deleted instance, for an instance flagged as
        /// neither feeder nor branch circuit, and when the id does not resolve to an
        /// ElectricalSystem.
        /// </summary>
        public static Autodesk.Revit.DB.Electrical.ElectricalSystem CircuitModelFromOneLine(Autodesk.Revit.DB.FamilyInstance circuitOneLine)
        {
            if (circuitOneLine == null || !circuitOneLine.IsValidObject)
            {
                return null;
            }

            DMElementInfo ei = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitOneLine);

            if (!ei.GetBool("bOneLineFeeder") && !ei.GetBool("bOneLineBranchCircuit"))
            {
                // Not a one-line diagram circuit
                return null;
            }

            // Retrieve the circuit from entity data
            Element eCircuit = circuitOneLine.Document.GetElement(ei.GetId("idCircuit"));

            // The "as" cast yields null when the stored id points to nothing or to an element of
            // another type.
            return eCircuit as ElectricalSystem;
        }

        /// <summary>
        /// Same lookup as CircuitModelFromOneLine but without the feeder/branch flag check, so any
        /// instance whose info holds an "idCircuit" entry resolves.
        /// </summary>
        public static Autodesk.Revit.DB.Electrical.ElectricalSystem BranchCircuitModelFromOneLine(Autodesk.Revit.DB.FamilyInstance circuitOneLine)
        {
            if (circuitOneLine == null || !circuitOneLine.IsValidObject)
            {
                return null;
            }

            DMElementInfo ei = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitOneLine);

            // Retrieve the circuit from entity data
            Element eCircuit = circuitOneLine.Document.GetElement(ei.GetId("idCircuit"));

            return eCircuit as ElectricalSystem;
        }

        /// <summary>
        /// Finds the one-line graphic owned by idViewToCheckOn that represents deviceModel, first
        /// from the ids cached on the device, then by scanning the view; returns null when neither
        /// stage matches or deviceModel is null.
        /// </summary>
        public static Autodesk.Revit.DB.FamilyInstance DeviceFromModel(this Autodesk.Revit.DB.FamilyInstance deviceModel, ElementId idViewToCheckOn)
        {
            if (deviceModel != null)
            {
                Document doc = deviceModel.Document;

                // First look for cached one-lines in EntityList
                DMElementInfo ei = ElementInfo.GetPanelOrFamilyInstanceInfo(deviceModel);

                // "OL_Device" may list graphics in several views; ids that no longer resolve, or
                // resolve to something other than a FamilyInstance, give null and are skipped, and
                // only a graphic owned by the requested view is accepted.
                foreach (ElementId id in ei.GetIdList("OL_Device"))
                {
                    FamilyInstance oneLine = doc.GetElement(id) as FamilyInstance;

                    if (oneLine != null && oneLine.OwnerViewId == idViewToCheckOn)
                    {
                        return oneLine; // found
                    }
                }

                // Fallback scan over every detail-component family instance owned by the view,
                // mapping each back through DeviceModelFromOneLine; the first whose model id
                // equals deviceModel's id wins, so cost grows with the number of detail items in
                // the view.
                FilteredElementCollector el = new FilteredElementCollector(doc, idViewToCheckOn);

                el.OfCategory(BuiltInCategory.OST_DetailComponents);
                el.OfClass(typeof(FamilyInstance));

                foreach (FamilyInstance fi in el.Cast<FamilyInstance>())
                {
                    FamilyInstance model = DeviceModelFromOneLine(fi);

                    if (model != null && model.Id == deviceModel.Id)
                    {
                        // Found match
                        return fi;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same cached-id lookup as the first stage of DeviceFromModel, but read from the circuit's
        /// "OL_EOL" list; there is no scan fallback, so a graphic missing from that list gives
        /// null.
        /// </summary>
        public static FamilyInstance GetEOLDevice(ElectricalSystem circuit, ElementId idViewToCheckOn)
        {
            if (circuit != null)
            {
                Document doc = circuit.Document;

                DMElementInfo ei = ElementInfo.GetCircuitInfo(circuit);

                foreach (ElementId id in ei.GetIdList("OL_EOL"))
                {
                    FamilyInstance oneLine = doc.GetElement(id) as FamilyInstance;

                    if (oneLine != null && oneLine.OwnerViewId == idViewToCheckOn)
                    {
                        return oneLine;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Places type sType of the graphic family behind sGraphic, either interactively when
        /// pInsertion is null or at pInsertion in viewToCreateOn, then copies the template's
        /// parameters and tags onto it. The document comes from the active UI document when uiapp
        /// is given, otherwise from viewToCreateOn; with neither, null is returned. bDisplayError
        /// controls whether LoadGraphic shows messages and is cleared when the symbol cannot be
        /// loaded.
        /// </summary>
        public static FamilyInstance InsertGraphicFamily(string sGraphic, string sType, UIApplication uiapp, XYZ pInsertion, View viewToCreateOn, ref bool bDisplayError)
        {
            Document doc;
            if (uiapp != null) { doc = uiapp.ActiveUIDocument.Document; }
            else if (viewToCreateOn != null) { doc = viewToCreateOn.Document; }
            else { return null; }

            // Was the graphic project already present in the document cache?
            bool wasInCache = (OpenedGraphicProjectCache != null);

            // "Backup Project" is open in Revit. its Document object is this var:
            Document docGraphic = OpenProjectFileCached(sGraphic, doc);

            // The finally block closes a graphics project opened by this call whenever an
            // exception escapes; it only closes a document that still reports IsValidObject, which
            // also covers the explicit Close calls made on the early-return paths inside the try.
            try
            {
                Autodesk.Revit.DB.View viewActive = doc.ActiveView;

                // Get symbol from graphics library

                Autodesk.Revit.DB.FamilyInstance fiGraphic;
                // fiGraphic receives the template instance from the graphics project, or null when
                // no project was opened; it is reassigned from the same collector further down.
                FamilySymbol fs = LoadGraphic(docGraphic, sGraphic, doc, sType, bDisplayError, out fiGraphic);

                if (fs == null || !(fs.IsValidObject))
                {
                    if (docGraphic != null && !wasInCache)
                    {
                        docGraphic.Close(false);
                    }
                    bDisplayError = false; // Don't show duplicate error on other file's symbols
                    return null;
                }

                // Insert one-line graphic

                Autodesk.Revit.DB.FamilyInstance fiOneLine = null;
                // A null insertion point hands placement to DMUtil.InsertSingleFamilyInstance with
                // uiapp, so this branch depends on uiapp being supplied.
                if (pInsertion == null)
                {
                    // Position instance on the active view
                    fiOneLine = DMUtil.InsertSingleFamilyInstance(fs, uiapp);
                    if (fiOneLine == null || !(fiOneLine.IsValidObject))
                    {
                        if (docGraphic != null && !wasInCache)
                        {
                            docGraphic.Close(false);
                        }
                        return null;
                    }
                }
                else
                {
                    using (Transaction t = new Transaction(doc, "NewFamilyInstance"))
                    {
                        // The flag returned by StartIfModifiable is passed back to
                        // CommitIfStarted, so the commit matches whether this call started the
                        // transaction.
                        bool wasNotInTransaction = t.StartIfModifiable(doc);

                        // Revit requires a family symbol to be activated before NewFamilyInstance
                        // can place it.
                        if (!fs.IsActive)
                        {
                            fs.Activate();
                        }

                        // The view-specific overload makes the new instance a detail item owned by
                        // viewToCreateOn, so viewToCreateOn must be non-null on this path.
                        fiOneLine = viewToCreateOn.Document.Create.NewFamilyInstance(pInsertion, fs, viewToCreateOn);

                        t.CommitIfStarted(doc, wasNotInTransaction);
                    }
                }

                // With no graphics project open, the family was found or loaded by name only, so
                // there is no template whose parameters or tags could be copied.
                if (docGraphic != null)
                {
                    // Copy shared and family parameters from graphics library family to the new inserted graphic
                    FilteredElementCollector filter = new FilteredElementCollector(docGraphic);
                    filter.OfCategory(BuiltInCategory.OST_DetailComponents);
                    filter.OfClass(typeof(FamilyInstance));

                    // Only the first detail-component instance in the graphics project serves as
                    // the template, the same collector query LoadGraphic uses to pick its family.
                    if (filter.Count() > 0)
                    {
                        Element cElement = filter.First();

                        fiGraphic = cElement as FamilyInstance;

                        if (fiGraphic != null)
                        {
                            using (Transaction t = new Transaction(doc, "CopyParameters"))
                            {
                                bool wasNotInTransaction = t.StartIfModifiable(doc);

                                DMUtil.CopySharedAndFamilyParameters(fiOneLine, fiGraphic);

                                t.CommitIfStarted(doc, wasNotInTransaction);
                            }
                        }
                    }

                    // Check if we have cached tag info for this graphic file
                    List<TagInfoCacheEntry> tagCacheList;
                    // Entries are keyed by sGraphic and hold the tag symbol already loaded into
                    // the target document plus the tag head offset from the template's insertion
                    // point. When GraphicFileTagsCache is null, the scan runs on every call and
                    // its result is not kept.
                    if (GraphicFileTagsCache != null && GraphicFileTagsCache.TryGetValue(sGraphic, out tagCacheList))
                    {
                        // Cache hit - skip scanning the backup file for tags
                    }
                    else
                    {
                        // Cache miss - scan the backup file and build the cache list
                        tagCacheList = new List<TagInfoCacheEntry>();

                        // Offsets are measured from this point. Example: template insertion
                        // (10,5,0) and tag head (12,8,0) give an offset of (2,3,0); a new instance
                        // inserted at (100,50,0) then gets its tag at (102,53,0).
                        XYZ pInsert = DMUtil.InsertionPoint(fiGraphic);

                        FilteredElementCollector tagFilter = new FilteredElementCollector(docGraphic);
                        tagFilter.OfCategory(BuiltInCategory.OST_DetailComponentTags);
                        tagFilter.OfClass(typeof(IndependentTag));

                        foreach (Element e in tagFilter)
                        {
                            IndependentTag tagInst = e as IndependentTag;
                            if (tagInst != null)
                            {
                                // The tag's type is read in the graphics project and a family of
                                // the same family and type name is loaded into the target document
                                // with warnings off; tags whose family cannot be found or loaded
                                // are dropped without a message.
                                FamilySymbol tagFs = (FamilySymbol)docGraphic.GetElement(DMUtil.GetParamId(tagInst, BuiltInParameter.ELEM_TYPE_PARAM));
                                FamilySymbol newTagFs = LoadFamily(doc, tagFs.Family.Name, tagFs.Name,
                                    "", false, true);

                                if (newTagFs != null)
                                {
                                    TagInfoCacheEntry cacheEntry = new TagInfoCacheEntry();
                                    cacheEntry.familySymbolTag = newTagFs;
                                    cacheEntry.tagOffsetFromGraphic = tagInst.TagHeadPosition - pInsert;
                                    // The template tag itself is kept so CreateTag can copy its
                                    // leader, orientation, elbow and free end settings.
                                    cacheEntry.itGraphicTemplate = tagInst;
                                    tagCacheList.Add(cacheEntry);
                                }
                            }
                        }

                        // Store in cache for reuse
                        if (GraphicFileTagsCache != null)
                        {
                            GraphicFileTagsCache[sGraphic] = tagCacheList;
                        }
                    }

                    XYZ pInsertThis = DMUtil.InsertionPoint(fiOneLine);

                    // Each cached tag is created in its own transaction, or inside the caller's
                    // when one is already running.
                    foreach (TagInfoCacheEntry cacheEntry in tagCacheList)
                    {
                        using (Transaction t = new Transaction(doc, "Insert Single-Line Graphic"))
                        {
                            bool wasNotInTransaction = t.StartIfModifiable(doc);

                            // Tags are created in the instance's owner view, falling back to the
                            // active view when the instance has no owner view.
                            CreateTag(doc,
                                (fiOneLine.OwnerViewId != Autodesk.Revit.DB.ElementId.InvalidElementId) ? fiOneLine.OwnerViewId : viewActive.Id,
                                fiOneLine,
                                cacheEntry.familySymbolTag.Id,
                                pInsertThis + cacheEntry.tagOffsetFromGraphic,
                                cacheEntry.itGraphicTemplate);

                            t.CommitIfStarted(doc, wasNotInTransaction);
                        }
                    }

                    // Closing here when the project is not cached; the finally block then finds
                    // the document no longer valid and skips its own close.
                    if (!wasInCache)
                    {
                        docGraphic.Close(false);
                    }
                }

                return fiOneLine;
            }
            finally
            {
                // exception guard
                if (!wasInCache && docGraphic != null && docGraphic.IsValidObject) { try { docGraphic.Close(false); } catch { } }
            }
        }

        /// <summary>
        /// Retypes an existing one-line instance to type sType of the graphic family behind
        /// sGraphic, then replaces its tags with the template's. Returns true only when the symbol
        /// actually changed; it returns false when the instance cannot be modified, when the symbol
        /// cannot be loaded, or when the instance already uses that symbol.
        /// </summary>
        public static bool UpdateGraphicFamily(Autodesk.Revit.DB.FamilyInstance instanceToUpdate, string sGraphic, string sType)
        {
            Document doc = instanceToUpdate.Document;

            if (!instanceToUpdate.CanModifyOrReport())
            {
                return false;
            }

            bool bGraphicWasReloaded = false;

            // Was the graphic project already present in the document cache?
            bool wasInCache = (OpenedGraphicProjectCache != null);

            // "Backup Project" is open in Revit. its Document object is this var:
            Document docGraphic = OpenProjectFileCached(sGraphic, doc);

            try
            {
                Autodesk.Revit.DB.View viewActive = doc.ActiveView;

                // For a view-specific instance, recreated tags go to its owner view rather than
                // the active view.
                if (instanceToUpdate.ViewSpecific && (instanceToUpdate.OwnerViewId != Autodesk.Revit.DB.ElementId.InvalidElementId))
                {
                    viewActive = doc.GetElement(instanceToUpdate.OwnerViewId) as Autodesk.Revit.DB.View;
                }

                // Get symbol from graphics library

                Autodesk.Revit.DB.FamilyInstance fiGraphic;
                // Warnings are always shown on this path, unlike InsertGraphicFamily, which lets
                // the caller decide.
                FamilySymbol fs = LoadGraphic(docGraphic, sGraphic, doc, sType, true, out fiGraphic);

                // Integer ids are compared, so an instance already using the resolved symbol
                // causes no transaction and a false result.
                if (fs != null && fs.IsValidObject && (instanceToUpdate.Symbol.Id.GetIntValue() != fs.Id.GetIntValue()))
                {
                    DMElementInfo ei = ElementInfo.GetElementInfoReadOnly(instanceToUpdate);

                    // Reload the new family symbol to the current backbone instance

                    using (Transaction t = new Transaction(doc, "UpdateGraphicFamily"))
                    {
                        // Transactions here are started directly, so by Revit's transaction rules
                        // this method has to run while no transaction is open on doc.
                        t.Start();

                        if (!fs.IsActive)
                        {
                            fs.Activate();
                        }

                        instanceToUpdate.Symbol = fs;

                        // Remove all dependent text notes/tags because they have their own ideas
                        // of where they belong... it will piss-off the engineers if datapoints
                        // move willy-nilly with the new location of the system.
                        foreach (ElementId id in instanceToUpdate.GetDependentElements(new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.IndependentTag))))
                        {
                            Element e = doc.GetElement(id);
                            IndependentTag it = e as IndependentTag;
                            if (it != null)
                            {
                                try
                                {
                                    doc.Delete(id);
                                }
                                catch (System.ArgumentException)
                                {
                                    // For some reason we are having issues with trying to delete dependent
                                    // element tags too. Let us just err by leaving the element there.
                                }
                            }
                        }

                        t.Commit();
                    }

                    // Copy shared and family parameters from graphics library family to the updated graphic
                    if (docGraphic != null)
                    {
                        // Same first-instance template choice as LoadGraphic, so the copied
                        // parameters come from the instance whose family was loaded.
                        FilteredElementCollector filter = new FilteredElementCollector(docGraphic);
                        filter.OfCategory(BuiltInCategory.OST_DetailComponents);
                        filter.OfClass(typeof(FamilyInstance));

                        if (filter.Count() > 0)
                        {
                            Element cElement = filter.First();

                            fiGraphic = cElement as FamilyInstance;

                            if (fiGraphic != null)
                            {
                                using (Transaction t = new Transaction(doc, "CopyParameters"))
                                {
                                    t.Start();

                                    DMUtil.CopySharedAndFamilyParameters(instanceToUpdate, fiGraphic);

                                    t.Commit();
                                }
                            }
                        }

                        FilteredElementCollector filterFamilies = new FilteredElementCollector(doc);
                        filterFamilies.OfClass(typeof(Family));

                        // Get the representative tag from library
                        FilteredElementCollector filterTag = new FilteredElementCollector(docGraphic);
                        filterTag.OfCategory(BuiltInCategory.OST_DetailComponentTags);
                        filterTag.OfClass(typeof(IndependentTag));

                        IndependentTag itGraphicTemplate = null;

                        // Unlike the insert path, tags are read from the graphics project on every
                        // update and GraphicFileTagsCache is neither consulted nor filled.
                        foreach (Element e in filterTag)
                        {
                            itGraphicTemplate = e as IndependentTag;
                            if (itGraphicTemplate != null)
                            {
                                // A tag family that cannot be loaded into doc is skipped without a
                                // warning, since LoadFamily is called with warnings off.
                                FamilySymbol tagFs = (FamilySymbol)docGraphic.GetElement(DMUtil.GetParamId(itGraphicTemplate, BuiltInParameter.ELEM_TYPE_PARAM));
                                FamilySymbol newTagFs = LoadFamily(doc, tagFs.Family.Name, tagFs.Name,
                                    "", false, true);
                                if (newTagFs != null)
                                {
                                    using (Transaction t = new Transaction(doc, "Insert Single-Line Graphic"))
                                    {
                                        t.Start();

                                        CreateTag(doc,
                                        viewActive.Id,
                                        instanceToUpdate,
                                        newTagFs.Id,
                                        DMUtil.InsertionPoint(instanceToUpdate) + (itGraphicTemplate.TagHeadPosition - DMUtil.InsertionPoint(fiGraphic)),
                                        itGraphicTemplate);

                                        t.Commit();
                                    }
                                }
                            }
                        }
                    }

                    // Set once the symbol swap has been committed, even when no graphics project
                    // was open and no parameters or tags were copied.
                    bGraphicWasReloaded = true;
                }
            }
            finally
            {
                // exception guard
                if (!wasInCache && docGraphic != null && docGraphic.IsValidObject) { try { docGraphic.Close(false); } catch { } }
            }

            return bGraphicWasReloaded;
        }

        /// <summary>
        /// Tags eToTag in view idViewOneLine, switches the tag to type idTag and places its head at
        /// pLocation; when settingsToTransfer is given, leader on/off, orientation, leader elbow
        /// and free leader end are copied from it and shifted to match. Returns null for a null or
        /// deleted element and, after logging, when Revit rejects creation or the type change. The
        /// caller must have a transaction open on doc.
        /// </summary>
        internal static IndependentTag CreateTag(Document doc, ElementId idViewOneLine, Element eToTag, ElementId idTag, XYZ pLocation, IndependentTag settingsToTransfer = null)
        {
            if (eToTag == null || !eToTag.IsValidObject)
            {
                return null;
            }

            // boolean leader status (on/offf)
            bool bLeader = false;
            TagOrientation to = TagOrientation.Horizontal;

            if (settingsToTransfer != null)
            {
                bLeader = settingsToTransfer.HasLeader;
                to = settingsToTransfer.TagOrientation;
            }


            // create tag object in the target drawing view

            IndependentTag itag = null;
            try
            {
                // Created at the origin in category mode; the head is moved to pLocation only
                // after the type change, so the final position does not depend on the default tag
                // type.
                itag = Autodesk.Revit.DB.IndependentTag.Create(
                    doc,  // doc
                    idViewOneLine,   // viewOneLine.Id, // viewId
                    new Reference(eToTag), // targeted reference
                    bLeader,       // whether the tag has a leader or not
                    TagMode.TM_ADDBY_CATEGORY,    // element tagging mode
                    to,           // horizontal
                    new XYZ(0, 0, 0)     // location point (meaningless, will be set afterwards)
                    );
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException argEx)
            {
                DMCommand.LogHandledException("CreateTag", argEx);
                return null;
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException invEx)
            {
                // Ignore the tag and return to the command silently
                DMCommand.LogHandledException("CreateTag", invEx);
                return null;
            }

            // set the tag to be the default tag family
            try
            {
                // A rejected type id is logged and reported as a null result.
                itag.ChangeTypeId(idTag);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException e)
            {
                DMCommand.LogHandledException("ChangeTypeId", e);
                return null;
            }

            itag.TagHeadPosition = pLocation;

            if (settingsToTransfer != null)
            {
                // Offset with regards to original position
                XYZ pOffsetFromOriginal = pLocation - settingsToTransfer.TagHeadPosition;

                if (settingsToTransfer.HasLeader)
                {
                    // Transfer leader line elbow
                    if (settingsToTransfer.HasLeaderElbow(settingsToTransfer.GetTaggedReferences().First()))
                    {
                        itag.SetLeaderElbow(itag.GetTaggedReferences().First(), settingsToTransfer.GetLeaderElbow(settingsToTransfer.GetTaggedReferences().First()) + pOffsetFromOriginal);
                    }

                    // Transfer leader end
                    if (settingsToTransfer.LeaderEndCondition == LeaderEndCondition.Free)
                    {
                        itag.LeaderEndCondition = LeaderEndCondition.Free;
                        itag.SetLeaderEnd(itag.GetTaggedReferences().First(), settingsToTransfer.GetLeaderEnd(settingsToTransfer.GetTaggedReferences().First()) + pOffsetFromOriginal);
                    }
                }
            }

            return itag;
        }

        // Will first try to retrieve family if already loaded. Otherwise will
        // try to load from user data folder + Electrical Graphics folder
        public static FamilySymbol LoadFamily(Document doc, string sFamilyName, string sSymbolName, string sWarning, bool bDisplayWarning, bool bUseCustomizationPath)
        {
            // First pass over families already in doc, limited to two category ids and matched by
            // exact family name. A null or empty sSymbolName returns the first symbol enumerated,
            // otherwise the symbol with that exact name; when no name matches, fStore ends up
            // holding the last symbol enumerated.
            FilteredElementCollector colFamily = new FilteredElementCollector(doc);
            colFamily.OfClass(typeof(Family));

            foreach (Element e in colFamily.ToElements())
            {
                Family family = e as Family;
                if (family != null && family.IsValidObject)
                {
                    if (family.FamilyCategoryId.GetIntValue() == -2002000 || family.FamilyCategoryId.GetIntValue() == -2005028)
                    {
                        if (e.Name == sFamilyName)
                        {
                            FamilySymbol fStore = null;
                            foreach (ElementId id in family.GetFamilySymbolIds())
                            {
                                FamilySymbol fs = doc.GetElement(id) as FamilySymbol;
                                if (fs != null)
                                {
                                    if (sSymbolName == "" || sSymbolName == null || fs.Name == sSymbolName)
                                    {
                                        return fs;
                                    }
                                    fStore = fs;
                                }                                    
                            }

                            // When the requested type is missing but the family exists, a symbol
                            // of that family is still returned: with FixTypeAndLogError on, a
                            // substitute already cached for this family and type name is reused or
                            // fStore is recorded as that substitute; with it off, fStore is
                            // returned directly.
                            if (fStore != null)
                            {
                                if (FamilyTypeErrorSingleton.Instance.FixTypeAndLogError)
                                {
                                    FamilySymbol typeCached; 
                                    if (FamilyTypeErrorSingleton.Instance.FamilyTypeCache(family, sSymbolName, out typeCached))
                                    {
                                        return typeCached;
                                    }

                                    FamilyTypeErrorSingleton.Instance.AddFamilyTypeToCache(family, sSymbolName, fStore);
                                }

                                return fStore; // family was found, not the symbol
                            }
                        }
                    }
                }
            }            

            // Second pass: the .rfa is located through FileVersioning.AppDataFilePath; an empty or
            // non-existent path yields null, with a message naming either the customization folder
            // or the install folder when warnings are requested.
            string sFilePath = FileVersioning.AppDataFilePath(doc, sFamilyName, ".rfa", bUseCustomizationPath);
            if (sFilePath == "" || !(System.IO.File.Exists(sFilePath)))
            {
                if (bDisplayWarning == true)
                {
                    if (bUseCustomizationPath)
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\n" +
                                "Could not find file:\n" +
                                "    " + System.IO.Path.Combine(UserOptions.CustomizationPath(), 
                                    String.Concat(sFamilyName, ".rfa")) + "." + sWarning);
                    }
                    else
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\n" +
                                "Could not find file:\n" +
                                "    " + DMUtil.InstallFilePath(sFamilyName + ".rfa") + "." + sWarning);
                    }
                }
                return null;
            }

            // Loading runs in its own transaction so a failed load can be rolled back before
            // returning null.
            using (Transaction t = new Transaction(doc, "Loaded family"))
            {
                t.Start();

                Family family;
                bool bLoaded = false;

                try
                {
                    // A false result from doc.LoadFamily falls through to the rollback and warning
                    // in the else branch below.
                    bLoaded = doc.LoadFamily(sFilePath, out family);
                }
                catch (Autodesk.Revit.Exceptions.FileNotFoundException)
                {
                    if (bDisplayWarning == true)
                    {
                        if (bUseCustomizationPath)
                        {
                            DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\n" +
                                    "Could not find file:\n" +
                                    "    " + System.IO.Path.Combine(UserOptions.CustomizationPath(), 
                                        String.Concat(sFamilyName, ".rfa")) + "." + sWarning);
                        }
                        else
                        {
                            DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\n" +
                                    "Could not find file:\n" +
                                    "    " + DMUtil.InstallFilePath(sFamilyName + ".rfa") + "." + sWarning);
                        }
                    }
                    t.RollBack();
                    return null;
                }
                catch (Exception ex)
                {
                    if (bDisplayWarning == true)
                    {
                        DMCommand.HandleExceptionMessage("Error loading \"" + sFamilyName + "\" family." + sWarning, "LoadFamily", "LoadFamily", ex);
                    }
                    t.RollBack();
                    return null;
                }

                if (bLoaded && family != null && family.IsValidObject)
                {
                    // Commit() may silently discard the loaded family even though LoadFamily() returned true above.
                    // Install failure observer that accumulates messages in a list.

                    FailureObserver failureObserver = new FailureObserver();
                    failureObserver.Attach(t);

                    TransactionStatus status = t.Commit();

                    // A commit that does not end Committed, or leaves the family invalid, is
                    // logged with the family name, commit status and every failure message the
                    // observer collected, then reported as null.
                    if (status != TransactionStatus.Committed || !family.IsValidObject)
                    {
                        DMCommand.LogHandledError("LoadFamily: Load Rolled Back",
                            new Segment.Model.Properties { { "family_name", sFamilyName }, { "commit_status", status.ToString() }, { "failures", string.Join(" | ", failureObserver.Messages) } });

                        if (bDisplayWarning)
                        {
                            DMUtil.MessageBox("Error loading family \"" + sFamilyName + "\". Revit did not keep the loaded family." + sWarning);
                        }
                        return null;
                    }

                    // Same type selection as the first pass: the exact name, or the first symbol
                    // when no name was requested.
                    foreach (ElementId id in family.GetFamilySymbolIds())
                    {
                        FamilySymbol fs = doc.GetElement(id) as FamilySymbol;
                        if (fs != null)
                        {
                            if (sSymbolName == "" || sSymbolName == null || fs.Name == sSymbolName)
                            {
                                return fs;
                            }
                        }
                    }

                    // After a fresh load, a missing type is substituted only when
                    // FixTypeAndLogError is on (cached substitute, else the first symbol, which is
                    // recorded); with it off, the result is a warning and null.
                    if (FamilyTypeErrorSingleton.Instance.FixTypeAndLogError)
                    {
                        FamilySymbol typeCached;
                        if (FamilyTypeErrorSingleton.Instance.FamilyTypeCache(family, sSymbolName, out typeCached))
                        {
                            return typeCached;
                        }

                        // Grab first available symbol and log the error
                        foreach (ElementId id in family.GetFamilySymbolIds())
                        {
                            FamilySymbol fs = doc.GetElement(id) as FamilySymbol;
                            if (fs != null)
                            {
                                FamilyTypeErrorSingleton.Instance.AddFamilyTypeToCache(family, sSymbolName, fs);
                                return fs;
                            }
                        }
                    }

                    if (bDisplayWarning)
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not load type \"" + sSymbolName + "\"." + sWarning);
                    }
                    return null;
                }
                else
                {
                    t.RollBack();

                    if (bDisplayWarning == true)
                    {
                        DMUtil.MessageBox("Error loading family \"" + sFamilyName + "\", type \"" + sSymbolName + "\"." + sWarning);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Resolves the family name and loads it through LoadFamily from the customization path.
        /// With a valid graphics project, the name comes from the family of its first detail
        /// instance and replaces sGraphicName, and fiGraphic returns that instance. Without one,
        /// sGraphicName is used as the family name and fiGraphic stays null. A project with no
        /// detail instances, or an invalid first instance, returns null before any loading.
        /// </summary>
        public static FamilySymbol LoadGraphic(Document docGraphic, string sGraphicName, Document doc, string sSymbolName, bool bDisplayWarning, out FamilyInstance fiGraphic)
        {
            fiGraphic = null;
            FamilySymbol fs = null;

            // Get the graphics family and load the selected symbol
            if (docGraphic != null && docGraphic.IsValidObject)
            {
                FilteredElementCollector familyCollectorModel =
                    new FilteredElementCollector(docGraphic);
                familyCollectorModel.OfCategory(BuiltInCategory.OST_DetailComponents);
                familyCollectorModel.OfClass(typeof(FamilyInstance));

                if (familyCollectorModel.Count() == 0)
                {
                    if (bDisplayWarning == true)
                    {
                        DMUtil.MessageBox("Error reading project " + docGraphic.PathName + ".\n\n" +
                                          "No detail instances found in this project.");
                    }
                    return null;
                }

                Element eIfGraphic = familyCollectorModel.First();

                fiGraphic = eIfGraphic as FamilyInstance;

                if (fiGraphic == null || !(fiGraphic.IsValidObject))
                {
                    if (bDisplayWarning == true)
                    {
                        DMUtil.MessageBox("Error reading project " + docGraphic.PathName + 
                            ".\n\n" +  "Detail instance in this project is corrupt.");
                    }
                    return null;
                }

                fs = fiGraphic.Symbol;

                // The template's family name wins over the project file name, so the two may
                // differ.
                sGraphicName = fs.Family.Name;
            }

            return LoadFamily(doc, sGraphicName, sSymbolName,
                "", bDisplayWarning, true);
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes: "\"ABC\"" gives "ABC", "\"\"" gives an
        /// empty string, and a single "\"" is returned unchanged because it is shorter than two
        /// characters. s must not be null, since s.Length is read first.
        /// </summary>
        public static string RemoveQuotes(string s)
        {
            if (s.Length == 0)
            {
                return s;
            }

            if (s.Length >= 2 && s.First() == '\"' && s.Last() == '\"')
            {
                s = s.Substring(1);
                s = s.Remove(s.Length - 1, 1);
            }

            return s;
        }    

        /// <summary>
        /// Returns the type name of the first detail instance in the graphics project, the type a
        /// new graphic uses when none is chosen; the result is an empty string when the project
        /// cannot be opened or holds no detail instance.
        /// </summary>
        public static string GetDefaultTypeFromFamily(string sGraphic, Document doc)
        {
            // Return cached value when available
            string cachedDefault;
            if (cache_DefaultSymbolList != null && cache_DefaultSymbolList.TryGetValue(sGraphic, out cachedDefault))
            {
                return cachedDefault;
            }

            // Was the graphic project already present in the document cache?
            bool wasInCache = (OpenedGraphicProjectCache != null);

            // "Backup Project" is open in Revit. its Document object is docGraphic

            Document docGraphic = OpenProjectFileCached(sGraphic, doc);

            string sDefault = "";

            if (docGraphic != null && docGraphic.IsValidObject)
            {
                FilteredElementCollector filter = new FilteredElementCollector(docGraphic);
                filter.OfCategory(BuiltInCategory.OST_DetailComponents);
                filter.OfClass(typeof(FamilyInstance));

                if (filter.Count() != 0)
                {
                    Element cElement = filter.First();

                    FamilyInstance fiGraphic = cElement as FamilyInstance;

                    if (fiGraphic != null)
                    {
                        sDefault = fiGraphic.Symbol.Name;
                    }
                }

                // The project is closed only when OpenedGraphicProjectCache is null; errors from
                // Close are swallowed so the lookup still returns.
                if (!wasInCache)
                {
                    try
                    {
                        docGraphic.Close(false);
                    }
                    catch { }
                }
            }

            // Store in cache
            if (cache_DefaultSymbolList != null)
            {
                // Empty results are cached too, so a failed lookup for sGraphic is not retried
                // while cache_DefaultSymbolList lives.
                cache_DefaultSymbolList[sGraphic] = sDefault;
            }

            return sDefault;
        }
    }
}
