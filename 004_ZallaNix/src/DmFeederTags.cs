/*
 * Keeps feeder tags (ids with an ampacity, sorted into named groups) in step between a document's
 * local list and a master list, creates missing tags on demand, and finds a feeder id from a
 * panel's wire ampacity and callout. The import and export methods each run only when their
 * document setting is on, then merge one list into the other and write the result. Create tries
 * the master list, then automatic creation, then a dialog, and it stores the lists it builds back
 * into the options object so later calls reuse them. Every QuickFind overload ends in the
 * string-key overload, which reads per-document data; UpdateMap passes a tag list to that same
 * data.
 */
using System.Collections;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Windows;
using ZallaNix.UIForm.FeederId;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix
{
    /// <summary>
    /// Sorts tags by Ampacity first and uses FeederId only to break ties, so a 100 A tag comes
    /// before a 200 A tag whatever their ids.
    /// </summary>
    public class TagComparer : IComparer<FeederTagModel>
    {
        public int Compare(FeederTagModel x, FeederTagModel y)
        {
            int r = x.Ampacity.CompareTo(y.Ampacity);
            if (r == 0)
	        { r = x.FeederId.CompareTo(y.FeederId);  }
            return r;
        }
    }
    /// <summary>
    /// Orders groups by Name alone, so two groups with the same name compare as equal.
    /// </summary>
    public class TagGroupComparer : IComparer<FeederTagGroupModel>
    {
        public int Compare(FeederTagGroupModel x, FeederTagGroupModel y)
        {
            return x.Name.CompareTo(y.Name);
        }
    }
    public static class DmFeederTags
    {
        /// <summary>
        /// Gives the tag list to the document's per-document data for its feeder id map; does
        /// nothing when doc is null or no per-document data is returned.
        /// </summary>
        public static void UpdateMap(Document doc, FeederTagList tagList)
        {
            if (doc != null)
            {
                PerDocumentData pdd = PerDocumentData.GetData(doc);
                if (pdd != null)
                {
                    pdd.UpdateFeederIdMap(tagList);
                }
            }
        }
        public static void ImportFromMaster(Document doc)
        {
            DMElementInfo culture = ElementInfo.GetDocumentInfo(doc);
            // Runs only when FeederId_copyFromMaster is set, which defaults to false. The two
            // lists differ only in the second constructor argument, which selects the master.
            if (culture.GetBool("FeederId_copyFromMaster", false))
            {
                FeederTagList local = new FeederTagList(doc, false, false, true);
                FeederTagList master = new FeederTagList(doc, true, false, true);

                // Comparing first means the document is written only when the master holds
                // something the local list lacks or holds differently.
                if (!local.ListsEqual(master))
                {
                    local.Merge(master.TagGroups.ToArray(), master.Tags.ToArray(), true);
                    local.WriteDoc();

                }
            }
        }
        /// <summary>
        /// Merges the whole local list into the master with no equality check; the caller's
        /// bUpdateExisting goes to Merge's third argument, which ImportFromMaster passes as true.
        /// The master is written with WriteCustomization rather than WriteDoc.
        /// </summary>
        public static void ExportToMaster(Document doc, bool bUpdateExisting = false)
        {
            DMElementInfo culture = ElementInfo.GetDocumentInfo(doc);
            if (culture.GetBool("FeederId_copyToMaster", false))
            {
                FeederTagList local = new FeederTagList(doc, false, false, true);
                FeederTagList master = new FeederTagList(doc, true, false, true);

                master.Merge(local.TagGroups.ToArray(), local.Tags.ToArray(), bUpdateExisting);
                master.WriteCustomization();

            }
        }
        public static void ExportNew(Document doc, FeederTagList tagList)
        {
            DMElementInfo culture = ElementInfo.GetDocumentInfo(doc);
            if (culture.GetBool("FeederId_copyToMaster", false))
            {

                FeederTagList master = new FeederTagList(doc, true, false, true);
                // Only entries flagged IsCreated are sent, and false is passed as Merge's third
                // argument.
                master.Merge(tagList.TagGroups.Where(a => a.IsCreated).ToArray(),
                    tagList.Tags.Where(a => a.IsCreated).ToArray(), false);
                master.WriteCustomization();

            }
        }
        public static void ImportNew(Document doc, FeederTagList tagList)
        {
            DMElementInfo culture = ElementInfo.GetDocumentInfo(doc);
            if (culture.GetBool("FeederId_copyFromMaster", false))
            {
                FeederTagList local = new FeederTagList(doc, false, false, true);
                // Mirrors ExportNew in the other direction: created entries of the given list go
                // into the local list, which is then written to the document.
                local.Merge(tagList.TagGroups.Where(a => a.IsCreated).ToArray(), 
                    tagList.Tags.Where(a => a.IsCreated).ToArray(), false);
                local.WriteDoc();

            }
        }

        public static FeederTagModel Create(FeederTagOptions tagOptions)
        {
            // Returns null when options or Tag is null, or when CreateMissing is false.
            if (tagOptions != null && tagOptions.CreateMissing && tagOptions.Tag != null)
            {
                Document doc = tagOptions.Doc;
                FeederTagModel Tag = tagOptions.Tag;

                FeederTagList tagList = tagOptions.TagList;

                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                // These two reads pass no default, unlike the import and export methods.
                bool autoCreate = info.GetBool("FeederId_autoCreate");
                bool copyFromMaster = info.GetBool("FeederId_copyFromMaster");

                FeederTagModel newFeederTag = null;
                // create new tag list if not provide
                if (tagList == null)
                {
                    tagList = new FeederTagList(doc, false, false, false);
                    // Stored on the options so the caller and any later Create call work on the
                    // same list.
                    tagOptions.TagList = tagList;
                }
                
                // first check master list
                if (copyFromMaster)
                {
                    FeederTagModel outTag;
                    // create master list if not provide
                    if (tagOptions.MasterList == null)
                    {
                        FeederTagList masterList = new FeederTagList(doc, true, false, true);
                        // The master list is cached on the options in the same way, so repeated
                        // calls do not rebuild it.
                        tagOptions.MasterList = masterList;
                    }

                    // find tag and use it
                    if (tagOptions.MasterList.FindTag(tagOptions.Tag, out outTag))
                    {
                        // The model found in the master (outTag) is added, not the requested Tag.
                        newFeederTag =  tagList.AddTag(outTag, doc);
                    }

                }
                // nothing in master or it was not configured to look in there
                // using new tag, return it if it the auto is configured
                if (newFeederTag == null && (autoCreate || tagOptions.ForceAutoCreate))
                {
                    // ForceAutoCreate lets a caller create the tag even when the
                    // FeederId_autoCreate setting is off.
                    newFeederTag = tagList.AddTag(Tag, doc);
                }
                
                // still nothing? prompt user for tag
                if (newFeederTag == null && !autoCreate)
                {
                    CreateOneFeederIdView fTag = new CreateOneFeederIdView(tagOptions);

                    bool? dialogResult = fTag.ShowDialog();
                    // A cancelled or closed dialog (null or false) sets CreateMissing to false, so
                    // any later Create call with the same options returns null at once.
                    tagOptions.CreateMissing = dialogResult.GetValueOrDefault();


                    if (dialogResult.GetValueOrDefault() && !String.IsNullOrEmpty(Tag.FeederId))
                    {
                        newFeederTag = tagList.AddTag(Tag, doc);
                    }
                }
                // should now have a tag model , do not need to re-add it that would create a copy
                //  since the model was searched for.  However we might have no model 
                if (newFeederTag != null && !String.IsNullOrEmpty(newFeederTag.FeederId) && newFeederTag.IxFeederTag > 0 )
                {
                    tagOptions.Tag = newFeederTag;
                    if (tagOptions.SaveDoc)
                    {
                        // Changes are saved only when the options ask for it; otherwise the caller
                        // must save the list.
                        tagList.SaveChanges();

                    }
                    return newFeederTag;
                }
            }
                return null;
            
        }

        public static bool QuickFind(FamilyInstance panel, out string sId, 
            out int ixFeederTagGroup, string num="")
        {
            double amp = 0;
            string sDesc = "";
            sId = "";
            ixFeederTagGroup = 0;
            int nCircuit = 1;
            // "2" picks the second feeder's parameters and circuit 2; any other value, including
            // the default "", picks the first. num is also appended to the setting name below,
            // giving "iSizeGround" or "iSizeGround2".
            if (num == "2")
            {
                nCircuit = 2;
                amp = DMUtil.GetParamDouble(panel, DMP.DMEN_Feeder2_WireAmpacity);
                sDesc = DMLicense.RealValue(DMUtil.GetParamString(panel, DMP.DMET_Feeder2_WireCallout));
            }
            else
            {
                amp = DMUtil.GetParamDouble(panel, DMP.DMEN_Feeder_WireAmpacity);
                sDesc = DMLicense.RealValue(DMUtil.GetParamString(panel, DMP.DMET_Feeder_WireCallout));
            }


            // With no positive ampacity the method returns false with sId "" and ixFeederTagGroup
            // 0, whereas the string-key overload leaves -1.
            if (amp > 0)
            {
                DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                // A custom feeder id stored on the panel wins over any lookup.
                if (DistributionEquipment.GetCustomFeederId(info, nCircuit, out sId) && !String.IsNullOrEmpty(sId))
                {
                    return true;

                }
                else
                {
                    int typeEquip = info.GetInt("iSizeGround" + num);
                    bool bSvcGround = false;
                    // assume that ambiguous means they come from other types SVC or XFMR, and this is is connected with a 
                    // feeder
                    if (typeEquip == (int)DistributionEquipment.EquipTypes.Ambiguous || 
                        typeEquip == (int)DistributionEquipment.EquipTypes.AmbiguousSecondary)
                    {
                        // Ambiguous equipment counts as Master when it has no feeders or when any
                        // feeder's base equipment is a transformer, and as Feeder otherwise; for
                        // example, two feeders with one fed from a transformer give Master, so
                        // bSvcGround becomes true.
                        List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuits = DistributionEquipment.FindFeeders(panel);
                        bool bambiguous = circuits.Count == 0;
                        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem c in circuits)
	                    {
                            if (DistributionEquipment.IsXFMR(c.BaseEquipment))
                            {
                                bambiguous = true;
                            }
	                    }
                        if(bambiguous)
                        {
                            typeEquip = (int)DistributionEquipment.EquipTypes.Master;
                        }
                        else
                        {
                            typeEquip = (int)DistributionEquipment.EquipTypes.Feeder;
                        }
                    }
                    if ((typeEquip == (int)DistributionEquipment.EquipTypes.Master) ||
                        (typeEquip == (int)DistributionEquipment.EquipTypes.SWBD))
                    {
                        bSvcGround = true;
                    }

                    // The cast truncates the ampacity, so 225.7 becomes 225 in the lookup key.
                    return QuickFind(panel.Document, (int)amp, sDesc, bSvcGround, out sId, out ixFeederTagGroup);
                }
            }

            return false;
        }

        public static bool QuickFind(FeederTagOptions tagOptions, out string sId, out int ixFeederTagGroup)
        {
            return QuickFind(tagOptions.Doc, FeederTagModel.GetSx(tagOptions.Tag), out sId, out ixFeederTagGroup);
        }
        public static bool QuickFind(Document doc, int iAmpacity, string sFeederDesc, bool bServiceGround, 
            out string sId, out int ixFeederTagGroup)
        {
            return QuickFind(doc, FeederTagModel.GetSx(iAmpacity, sFeederDesc, bServiceGround), out sId, out ixFeederTagGroup);
        }



        public static bool QuickFind(Document doc, string sKey, out string sId, out int ixFeederTagGroup)
        {
             sId = "";
            // Stays -1 when doc is null or the key is empty. Success depends only on sId being
            // non-empty, not on the group index.
            ixFeederTagGroup = -1;
            if (doc != null && !String.IsNullOrEmpty(sKey))
            {
               PerDocumentData pdd = PerDocumentData.GetData(doc);
               pdd.GetFeederId(sKey, out sId, out ixFeederTagGroup);
            }
            return !String.IsNullOrEmpty(sId);
        }

    }
}
