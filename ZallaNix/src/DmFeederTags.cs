/*
 * Copies feeder tag lists between a document and its master list, looks up feeder ids, and
 * resolves tags that are missing. Document-level flags control each step: FeederId_copyFromMaster,
 * FeederId_copyToMaster and FeederId_autoCreate. The import and export methods build FeederTagList
 * objects, merge one list into the other, then write the result back. Create tries three sources
 * in order: the master list, the preset tag, then a dialog. It caches the lists it builds on the
 * FeederTagOptions it is given. The QuickFind overloads reduce a panel or tag to a key with
 * FeederTagModel.GetSx and look that key up in PerDocumentData.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm.FeederId;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    //  The single point entry for accessing and updating feeder ids.
    //  1  - load & link to a master on document open
    //  2  - respond to master sync update request
    public static class DmFeederTags
    {
        public static void UpdateMap(Document doc, FeederTagList tagList = null)
        {
            // A null document makes this a no-op, and tagList is passed through unchanged, even
            // when it is null.
            var perDoc = doc == null ? null : PerDocumentData.GetData(doc);
            perDoc?.UpdateFeederIdMap(tagList);

        }

        // Load from the Master 
        public static void ImportFromMaster(Document doc)
        {
            var dmInfo = ElementInfo.GetDocumentInfo(doc);
            // The flag defaults to false, so nothing is read or written unless the document has it
            // set.
            if (dmInfo.GetBool("FeederId_copyFromMaster", false))
            {   
                var docTagList = new FeederTagList(doc, false, false, true);
                // The two lists are built the same way except for the second constructor argument,
                // which is true for the list named as the master.
                var masterTagList = new FeederTagList(doc, true, false, true);
                // The merge and write are skipped when the lists already match, so an unchanged
                // document is not written.
                if (!docTagList.ListsEqual(masterTagList))
                {
                    // The third Merge argument is true here. ExportToMaster passes its
                    // bUpdateExisting value in this position, and ExportNew and ImportNew pass
                    // false.
                    docTagList.Merge(masterTagList.TagGroups.ToArray(), masterTagList.Tags.ToArray(), true);
                    docTagList.WriteDoc(false);
                }
            }
        }

        // Save To Master
        //       Save updated project versions 
        public static void ExportToMaster(Document doc, bool bUpdateExisting = false)
        {
            var dmInfo = ElementInfo.GetDocumentInfo(doc);
            if (dmInfo.GetBool("FeederId_copyToMaster", false))
            {
                var docTagList = new FeederTagList(doc, false, false, true);
                var masterTagList = new FeederTagList(doc, true, false, true);

                // Unlike the import, there is no equality check, so the master is merged and
                // written every time the flag is set.
                masterTagList.Merge(docTagList.TagGroups.ToArray(), docTagList.Tags.ToArray(), bUpdateExisting);
                masterTagList.WriteCustomization();
            }
        }

        /// <summary>
        /// Only the groups and tags marked IsCreated in the given list are merged into the master.
        /// tagList must not be null.
        /// </summary>
        public static void ExportNew(Document doc, FeederTagList tagList)
        {
            var dmInfo = ElementInfo.GetDocumentInfo(doc);
            if (dmInfo.GetBool("FeederId_copyToMaster", false))
            {
                var masterTagList = new FeederTagList(doc, true, false, true);

                masterTagList.Merge(tagList.TagGroups.Where(a => a.IsCreated).ToArray(),
                                               tagList.Tags.Where(a => a.IsCreated).ToArray(), false);
                masterTagList.WriteCustomization();
            }
        }

        /// <summary>
        /// This mirrors ExportNew in the other direction: only IsCreated items go into the document
        /// list, which is then written with WriteDoc.
        /// </summary>
        public static void ImportNew(Document doc, FeederTagList tagList)
        {
            var dmInfo = ElementInfo.GetDocumentInfo(doc);
            if (dmInfo.GetBool("FeederId_copyFromMaster", false))
            {
                var docTagList = new FeederTagList(doc, false, false, true);
                docTagList.Merge(tagList.TagGroups.Where(a => a.IsCreated).ToArray(),
                                            tagList.Tags.Where(a => a.IsCreated).ToArray(), false);
                docTagList.WriteDoc(false);
            }
        }

        /// <summary>
        /// Returns null unless the options are non-null, CreateMissing is set and Tag is present.
        /// This method changes the options it is given: TagList and MasterList are filled in for
        /// reuse, CreateMissing is replaced by the dialog result, and Tag is replaced by the tag it
        /// resolves.
        /// </summary>
        public static FeederTagModel Create(FeederTagOptions tagOptions)
        {
            if (tagOptions != null &&
                tagOptions.CreateMissing &&
                tagOptions.Tag != null)
            {
                var doc = tagOptions.Doc;
                var tag = tagOptions.Tag;
                var docTagList = tagOptions.TagList;
                DMElementInfo docDict = ElementInfo.GetDocumentInfo(doc);

                // Unlike the import and export methods, these reads pass no explicit default.
                bool autoCreate = docDict.GetBool("FeederId_autoCreate");
                bool copyMaster = docDict.GetBool("FeederId_copyFromMaster");
                FeederTagModel found = null;

                if (docTagList == null)
                {
                    // The last constructor argument is false here, where the other places pass
                    // true. The new list is stored on the options so later calls reuse it.
                    docTagList = new FeederTagList(doc, false, false, false);
                    tagOptions.TagList = docTagList;
                }


                // 1: If copying from the Master, look for the tag in the master; if it is there than copy it over
                if (copyMaster)
                {
                    if (tagOptions.MasterList == null)
                    {
                        // The master list is built only once per options object and cached on it.
                        var masterTagList = new FeederTagList(doc, true, false, true);
                        tagOptions.MasterList = masterTagList;
                    }

                    FeederTagModel masterFeederId;
                    if (tagOptions.MasterList.FindTag(tagOptions.Tag, out masterFeederId))
                    {
                        // The master's copy of the tag is added, not the tag that was requested.
                        found = docTagList.AddTag(masterFeederId, doc, false, false);
                    }
                }

                // 2: If AutoCreate || Forced than use preset values
                if (found == null)
                    if (autoCreate || tagOptions.ForceAutoCreate)
                    {
                        // ForceAutoCreate lets this step run even when the document flag is off.
                        found = docTagList.AddTag(tag, doc, false, false);
                    }

                // 3: The Old Dialog
                if (found == null && !autoCreate)
                {
                    // The dialog appears only when nothing has been found and autoCreate is off,
                    // so a forced create that returns null still reaches it. A null ShowDialog
                    // result counts as cancel.
                    var tmp = new CreateOneFeederIdView(tagOptions);
                    tagOptions.CreateMissing = tmp.ShowDialog() ?? false;
                    if (tagOptions.CreateMissing == true)
                        if (!string.IsNullOrEmpty(tag.FeederId))
                        {
                            // The FeederId check runs after the dialog closes, on the same tag
                            // object the options carried into it.
                            found = docTagList.AddTag(tag, doc, false, false);
                        }
                }


                // 4: result
                if (found != null)
                {
                    // A tag only counts as a result if it has a non-empty FeederId and a positive
                    // IxFeederTag. Otherwise the method returns null.
                    if (!string.IsNullOrEmpty(found.FeederId) && found.IxFeederTag > 0)
                    {
                        tagOptions.Tag = found;
                        if (tagOptions.SaveDoc)
                        {
                            // Changes are saved to the document only when the caller sets SaveDoc.
                            docTagList.SaveChanges(false);
                        }
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only num "2" selects the second feeder's parameters. Any other value uses the first
        /// feeder, but num is still appended to the "iSizeGround" key. If the ampacity is not
        /// positive the method returns false with sId "" and ixFeederTagGroup 0.
        /// </summary>
        public static bool QuickFind(FamilyInstance panel, out string sId, out int ixFeederTagGroup, string num="")
        {
            double iAmpacity = 0;
            string sFeederDesc = "";
            sId = "";
            ixFeederTagGroup = 0;

            int circuit = 1;
            if (num == "2")
            {
                circuit = 2;
                iAmpacity = panel.GetParamDouble(DMP.DMEN_Feeder2_WireAmpacity);
                sFeederDesc = panel.GetParamString(DMP.DMET_Feeder2_WireCallout).RealValue();
            }
            else
            {
                iAmpacity = panel.GetParamDouble(DMP.DMEN_Feeder_WireAmpacity);
                sFeederDesc = panel.GetParamString(DMP.DMET_Feeder_WireCallout).RealValue();
            }

            if (iAmpacity > 0)
            {
                DMElementInfo panelInfo = panel.GetPanelInfo();
                // A non-empty custom feeder id stored on the panel takes priority over the key
                // lookup.
                if (panelInfo.GetCustomFeederId(circuit, out sId) && !sId.IsNullOrEmpty())
                {
                    return true;
                }
                else
                {
                    var neutralSize = panelInfo.GetInt("iSizeGround" + num);
                    bool serviceGround = false;
                    // Values 4 and 5 are resolved from the panel's feeders. Example: value 5 and
                    // no feeders makes serviceEquipment true, which gives 1 and so serviceGround
                    // true.
                    if (neutralSize == 4 ||
                           neutralSize == 5)
                    {
                        var feeders = panel.FindFeeders();
                        // A panel with no feeders counts as service equipment. So does any feeder
                        // whose base equipment passes IsXFMR.
                        bool serviceEquipment = feeders.Count == 0;
                        foreach (var electricalSystem in feeders)
                        {
                            if (electricalSystem.BaseEquipment.IsXFMR())
                            {
                                serviceEquipment = true;
                            }
                        }
                        if (serviceEquipment)
                            neutralSize = 1;
                        else
                            neutralSize = 0;
                    }
                    // Only values 1 and 7, after the resolution above, set serviceGround.
                    if ((neutralSize == 1) ||       // 1 = Service Entrance
                        neutralSize == 7)
                    {
                        serviceGround = true;
                    }

                    // The ampacity is truncated to an int, so 65.9 becomes 65 in the key.
                    return DmFeederTags.QuickFind(panel.Document, (int)iAmpacity, sFeederDesc, serviceGround, out sId, out ixFeederTagGroup);
                }
            }
            return false;
        }

        public static bool QuickFind(FeederTagOptions tagOptions, out string sId, out int ixFeederTagGroup)
        {
            // Builds the key from the tag itself instead of from the separate ampacity,
            // description and ground values.
            return QuickFind(tagOptions.Doc, FeederTagModel.GetSx(tagOptions.Tag), out sId, out ixFeederTagGroup);
        }

        public static bool QuickFind(Document doc, int iAmpacity, string sFeederDesc, bool bServiceGround, out string sId, out int ixFeederTagGroup)
        {
            return QuickFind(doc, FeederTagModel.GetSx(iAmpacity, sFeederDesc, bServiceGround), out sId, out ixFeederTagGroup);
        }

        public static bool QuickFind(Document doc, string sKey, out string sId, out int ixFeederTagGroup)
        {
            sId = "";
            // Defaults to sId "" and ixFeederTagGroup -1 when the document is null, the key is
            // empty, or the lookup finds nothing. The result depends only on whether sId ends up
            // non-empty.
            ixFeederTagGroup = -1;
            if (doc != null && !string.IsNullOrEmpty(sKey))
            {
                var perDoc = PerDocumentData.GetData(doc);
                perDoc.GetFeederId(sKey, out sId, out ixFeederTagGroup);
            }
            return !string.IsNullOrEmpty(sId);
        }
    }
}
