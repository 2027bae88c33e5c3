/*
 * Keeps an in-memory list of feeder tags and the groups they belong to. The list is loaded from a
 * tab-separated customization file or from two tables stored in a Revit document, edited in
 * memory, and written back. The constructor chooses the source: loadMaster reads the customization
 * file, the default reads the document tables, and skipLoad leaves the lists empty. AddTag,
 * AddGroup, DeleteTags and DeleteGroup keep the Added and Removed side lists up to date. WriteDoc
 * later replays the removals and then writes groups before tags, while SaveChanges and Save choose
 * the target by IsFileLoaded. Feeder ids come from MakeId, using the document's "FeederId_format"
 * setting, and the table wrappers, document info and customization path are created on first
 * access and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.IO;
using ZallaNix.Customization;
using ZallaNix.UIForm.Custom;
using Autodesk.Revit.DB;

namespace ZallaNix
{
    public partial class FeederTagList
    {
        private static string DO_NOT_MODIFY = "!!! AUTO-GENERATED CODE. DO NOT MODIFY !!!";

        /// <summary>
        /// Sort and LoadFile replace this collection with a new instance, so a caller that kept a
        /// reference to the old collection won't see later changes; the same holds for TagGroups.
        /// </summary>
        public UIForm.Custom.ParentCollection<FeederTagModel> Tags { get; set; } = new UIForm.Custom.ParentCollection<FeederTagModel>();
        public UIForm.Custom.ParentCollection<FeederTagGroupModel> TagGroups { get; set; } = new UIForm.Custom.ParentCollection<FeederTagGroupModel>();

        /// <summary>
        /// Holds tags taken out of Tags, plus tags that LoadDoc found pointing at a group that
        /// wasn't loaded. The next WriteDoc deletes their document rows and then clears this list.
        /// </summary>
        public List<FeederTagModel> TagsRemoved { get; set; } = new List<FeederTagModel>();
        public List<FeederTagGroupModel> TagGroupsRemoved { get; set; } = new List<FeederTagGroupModel>();

        /// <summary>
        /// Collects tags created or replaced by AddTag since the last clear. SortNewSequential
        /// renumbers them, and SaveChanges copies the ones marked IsCreated to the other store
        /// before clearing the list when clearNew is set.
        /// </summary>
        public List<FeederTagModel> TagsAdded { get; set; } = new List<FeederTagModel>();
        public List<FeederTagGroupModel> TagGroupsAdded { get; set; } = new List<FeederTagGroupModel>();

        /// <summary>
        /// True after LoadFile and false after LoadDoc or ClearLists. Save and SaveChanges use it
        /// to decide whether changes go to the customization file or to the document.
        /// </summary>
        public bool IsFileLoaded { get; set; } = false;

        /// <summary>
        /// Doc is assigned before loading because LoadDoc and the table properties read it. With
        /// skipLoad the lists stay empty and no "General" group is added.
        /// </summary>
        public FeederTagList(Document doc, bool loadMaster = false, bool skipLoad = false, bool sort = true)
        {
            Doc = doc;

            if (!skipLoad)
            {
                if (loadMaster)
                {
                    LoadCustomization();
                }
                else
                {
                    LoadDoc(sort);
                }
            }
        }

        /// <summary>
        /// Also true when Tags is null or empty. UpdateSequentialIds uses this check to skip
        /// renumbering when every tag is already sequentially sorted.
        /// </summary>
        public bool IsTagsSequentialSorted
        {
            get
            {
                if (Tags != null)
                {
                    foreach (var tag in Tags)
                    {
                        if (!tag.SequentialSorted)
                            return false;
                    }
                }
                return true;
            }
        }

        #region document storage

        /// <summary>
        /// Cache for the group table. The getter builds it once from the document's data storage
        /// and keeps returning null while Doc is null, so callers such as WriteDoc check Doc first.
        /// </summary>
        DMTable _tblFeederTagGroup;
        /// <summary>
        /// Stores raw document data for feeder tag groups.
        /// </summary>
        DMTable TblFeederTagGroup
        {
            get
            {
                if (_tblFeederTagGroup == null && Doc != null)
                {
                    var docData = ElementInfo.GetDocumentDataStorage(Doc);
                    _tblFeederTagGroup = new DMTable(ElectricalSchemas.GetFeederTagGroupSchema(), docData);
                }

                return _tblFeederTagGroup;
            }
            set { _tblFeederTagGroup = value; }
        }

        /// <summary>
        /// Cache for the tag table, built the same way as the group table but with the feeder tag
        /// schema.
        /// </summary>
        DMTable _tblFeederTag;
        /// <summary>
        /// Stores raw document data for each feeder tag.
        /// </summary>
        DMTable TblFeederTag
        {
            get
            {
                if (_tblFeederTag == null && Doc != null)
                {
                    var docData = ElementInfo.GetDocumentDataStorage(Doc);
                    _tblFeederTag = new DMTable(ElectricalSchemas.GetFeederTagSchema(), docData);
                }

                return _tblFeederTag;
            }
            set { _tblFeederTag = value; }
        }

        string _serviceGroundLetter;
        /// <summary>
        /// Passed to FeederTagCreator in MakeId. The value is read from the document setting with
        /// "T" as the fallback argument, and it is re-read on every access while the cached value
        /// is empty.
        /// </summary>
        public string ServiceGroundLetter
        {
            get
            {
                if (string.IsNullOrEmpty(_serviceGroundLetter))
                {
                    // append (-T) or (-H) to service grounds at end of tag
                    _serviceGroundLetter = TblDoc.GetString("FeederId_serviceGroundLetter", "T");
                }
                return _serviceGroundLetter;
            }
        }
        public Document Doc { get; set; }
        DMElementInfo _tblDoc;

        /// <summary>
        /// Built once from ElementInfo.GetDocumentInfo(Doc) and cached. Assigning a new Doc later,
        /// as LoadDoc(doc) does, doesn't rebuild this cache.
        /// </summary>
        public DMElementInfo TblDoc
        {
            get
            {
                if (_tblDoc == null)
                {
                    _tblDoc = ElementInfo.GetDocumentInfo(Doc);
                }

                return _tblDoc;
            }
            set { _tblDoc = value; }
        }
        #endregion

        string _tagsCustomizationPath;
        /// <summary>
        /// Joins the user customization folder with CustomizationFileName. When that folder is
        /// empty the result is empty and the lookup runs again on the next access;
        /// WriteCustomization then writes nothing.
        /// </summary>
        public string TagsCustomizationPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tagsCustomizationPath))
                {
                    _tagsCustomizationPath = UserOptions.CustomizationPath();

                    if (!string.IsNullOrEmpty(_tagsCustomizationPath))
                    {
                        _tagsCustomizationPath = Path.Combine(_tagsCustomizationPath, CustomizationFileName);
                    }
                }
                return _tagsCustomizationPath;
            }
        }

        public string CustomizationFileName => "dme-feederids.txt";

        /// <summary>
        /// Linear search that returns the first tag with that index; returns false with tagOut null
        /// when Tags is null or empty.
        /// </summary>
        public bool FindTag(int ixFeederTag, out FeederTagModel tagOut)
        {
            tagOut = null;

            if (Tags != null && Tags.Count > 0)
                tagOut = Tags.FirstOrDefault(a => a.IxFeederTag == ixFeederTag);

            return tagOut != null;
        }

        /// <summary>
        /// Matches only on ampacity, description and service ground, so tags that differ in phases,
        /// neutral wires or wire sizes are treated as the same tag.
        /// </summary>
        public bool FindTag(FeederTagModel tagInfo, out FeederTagModel tagOut)
        {
            return FindTag(tagInfo.Ampacity, tagInfo.FeederDescription, tagInfo.ServiceGround, out tagOut);
        }

        /// <summary>
        /// Builds the key with FeederTagModel.GetSx and returns the first tag whose ToString text
        /// equals it, so the lookup depends on both producing text in the same form.
        /// </summary>
        public bool FindTag(int iAmpacity, string sFeederDescription,
            bool bServiceGround, out FeederTagModel tagFound)
        {
            tagFound = null;

            if (Tags != null && Tags.Count > 0)
            {
                var sx = FeederTagModel.GetSx(iAmpacity, sFeederDescription, bServiceGround);
                tagFound = Tags.FirstOrDefault(a => a.ToString() == sx);
            }

            return tagFound != null;
        }

        /// <summary>
        /// Matches the name exactly, with case-sensitive comparison. A null or empty name returns
        /// false without searching.
        /// </summary>
        public bool FindGroup(string name, out FeederTagGroupModel group)
        {
            group = null;

            if (!string.IsNullOrEmpty(name))
            {
                if (TagGroups != null && TagGroups.Count > 0)
                    group = TagGroups.FirstOrDefault((a) => a.Name == name);
            }

            return group != null;
        }

        /// <summary>
        /// Only positive indexes are searched, so the zero or negative indexes that
        /// ResetGroupIndexes assigns can never be found here.
        /// </summary>
        public bool FindGroup(int ixFeederTagGroup, out FeederTagGroupModel group)
        {
            group = null;

            if (ixFeederTagGroup > 0)
            {
                if (TagGroups != null && TagGroups.Count > 0)
                    group = TagGroups.FirstOrDefault((a) => a.IxFeederTagGroup == ixFeederTagGroup);
            }

            return group != null;
        }

        /// <summary>
        /// Returns the next valid index available for a tag, sequentially incrementing.
        /// </summary>
        /// <returns></returns>
        public int FindNextTagIndex()
        {
            // Returns one more than the highest tag index and doesn't reuse gaps. Example: indexes
            // 1 and 4 give 5, and an empty list gives 1.
            int iOut = 1;

            // find next tag number available
            foreach (var tag in Tags)
            {
                if (tag.IxFeederTag >= iOut)
                    iOut = tag.IxFeederTag + 1;
            }

            return iOut;
        }

        /// <summary>
        /// Returns the next valid index available for a group, sequentially incrementing, or decrementing when negative.
        /// </summary>
        /// <returns></returns>
        public int FindNextGroupIndex(bool isNegative = false)
        {
            // Positive mode returns the highest index plus one, and at least 1. Negative mode
            // starts at 0 and returns one below the lowest index that is at or below zero.
            // Example: indexes 3 and -1 give -2, and only positive indexes give -1.
            int iOut = 1;

            if (isNegative)
            {
                iOut = 0;

                // find next group number available
                foreach (var group in TagGroups)
                {
                    if (group.IxFeederTagGroup <= iOut)
                        iOut = group.IxFeederTagGroup - 1;
                }
            }
            else
            {
                // find next group number available
                foreach (var group in TagGroups)
                {
                    if (group.IxFeederTagGroup >= iOut)
                        iOut = group.IxFeederTagGroup + 1;
                }
            }

            return iOut;
        }

        /// <summary>
        /// Resets each gorup index sequentially decrementing through available index.
        /// </summary>
        public void ResetGroupIndexes()
        {
            // Each call to FindNextGroupIndex(true) sees the groups already moved, so groups 1, 2
            // and 3 become -1, -2 and -3 in list order. Tags keep their old group indexes here.
            if (TagGroups != null && TagGroups.Count > 0)
            {
                foreach (var group in TagGroups)
                {
                    group.IxFeederTagGroup = FindNextGroupIndex(true);
                }
            }
        }

        /// <summary>
        /// Each tag goes through AddTag with default flags, so a tag that already matches by
        /// ampacity, description and service ground is left as it is.
        /// </summary>
        public void AddTags(IEnumerable<FeederTagModel> tagsToAdd, Document doc)
        {
            foreach (var tagInfo in tagsToAdd)
            {
                AddTag(tagInfo, doc);
            }
        }

        /// <summary>
        /// Forwards the model's own FeederId, which AddTag keeps when it is non-empty. The model's
        /// IxFeederTag is overwritten inside AddTag.
        /// </summary>
        public FeederTagModel AddTag(FeederTagModel tagInfo, Document doc, 
            bool bUpdateExisting = false, bool bSearchByNameOnly = false)
        {
            return AddTag(doc, tagInfo.Ampacity, tagInfo.FeederDescription,
                tagInfo.ServiceGround, tagInfo.IsoGround, tagInfo.Phases, tagInfo.NeutralWires,
                tagInfo.SxNeutralWireSize, tagInfo.SxGroundWireSize,
                tagInfo.IxFeederTagGroup, tagInfo.IxFeederTag, tagInfo.FeederId, bUpdateExisting);
        }

        /// <summary>
        /// When a match exists and bUpdateExisting is false, the existing tag is returned
        /// unchanged. Otherwise a new model object is built and added, replacing the old instance
        /// when updating. Returns null when no id can be made or nothing is added.
        /// </summary>
        public FeederTagModel AddTag(Document doc, int iAmpacity, string sFeederDesc,
            bool bServiceGround, bool bIsoGround, int iPhases, int iNeutralWires,
            string sxNeutralWireSize = "", string sxGroundWireSize = "",
            int ixFeederTagGroup = -1, int ixFeederTag = -1,
            string sFeederId = "", bool bUpdateExisting = false)
        {
            FeederTagModel tagInfo = null;
            bool bIsNew = false;

            // tagInfo keeps the matched tag, or null, so it can be taken out of Tags and the side
            // lists below before its replacement goes in.
            if (FindTag(iAmpacity, sFeederDesc, bServiceGround, out tagInfo))
            {
                if (!bUpdateExisting)
                    return tagInfo;
                else
                    ixFeederTag = tagInfo.IxFeederTag;
            }
            else
            {
                // In both branches the ixFeederTag argument is replaced: an update reuses the
                // matched tag's index, and a new tag gets the next free index.
                ixFeederTag = FindNextTagIndex();
                bIsNew = true;
            }

            if (ixFeederTag > 0)
            {
                // add new custom group (default if nothing else around)
                if (TagGroups.Count <= 0)
                {
                    // Makes sure at least one group exists so that TagGroups[0] below has
                    // something to read.
                    AddGroup("General", doc);
                }

                // find our group
                FeederTagGroupModel groupTemp = null;

                // A group index that isn't positive, or that matches no group, falls back to the
                // first group in the list's current order.
                if (ixFeederTagGroup > 0)
                {
                    groupTemp = TagGroups.FirstOrDefault(a => a.IxFeederTagGroup == ixFeederTagGroup);
                }

                // if still no group, format the first available
                if (groupTemp == null)
                    groupTemp = TagGroups[0];

                if (groupTemp != null)
                {
                    string sFormat = TblDoc.GetString("FeederId_format");
                    // Sequential format is detected by comparing the stored setting text with the
                    // enum member's name.
                    var isSequential = sFormat == FeederTagFormat.Sequential.ToString();

                    // NeutralSeparate comes from the document setting, not from the caller.
                    // IsDirty lets WriteDoc(bool) pick this tag up, and IsCreated marks new tags
                    // for copying in SaveChanges.
                    FeederTagModel tagNew = new FeederTagModel()
                    {
                        IxFeederTag = ixFeederTag,
                        IxFeederTagGroup = groupTemp.IxFeederTagGroup,
                        Ampacity = iAmpacity,
                        FeederDescription = sFeederDesc,
                        NeutralSeparate = TblDoc.GetBool("bNeutralSeparate", true),
                        ServiceGround = bServiceGround,
                        IsoGround = bIsoGround,
                        Phases = iPhases,
                        NeutralWires = iNeutralWires,
                        SxNeutralWireSize = sxNeutralWireSize,
                        SxGroundWireSize = sxGroundWireSize,
                        SequentialSorted = isSequential,
                        IsDirty = true,
                        IsCreated = bIsNew
                    };

                    // The new tag isn't in Tags yet, so it isn't counted by the uniqueness check.
                    // In Sequential format this call also renumbers every unsorted tag through
                    // UpdateSequentialIds.
                    if (string.IsNullOrEmpty(sFeederId))
                        sFeederId = MakeId(tagNew, sFormat);

                    // An empty id, for example when the format setting is empty, means the tag is
                    // not added and null is returned.
                    if (!string.IsNullOrEmpty(sFeederId))
                    {
                        if (!Tags.Contains(tagNew) || bUpdateExisting)
                        {
                            // The old instance is taken out of Tags and both side lists before its
                            // replacement is added, so only one entry for this key stays in each
                            // list.
                            DMUtil.RemoveAll(Tags, tagInfo);
                            TagsAdded.Remove(tagInfo);
                            TagsAdded.Remove(tagInfo);
                            TagsRemoved.Remove(tagInfo);

                            tagNew.FeederId = sFeederId;
                            Tags.Add(tagNew);
                            TagsAdded.Add(tagNew);

                            // SortNewSequential renumbers all of TagsAdded, so the id just
                            // assigned to tagNew may change before it is returned.
                            if (isSequential)
                            {
                                SortNewSequential();
                            }

                            return tagNew;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Makes id of the desired format given tag info.
        /// </summary>
        /// <param name="tagInfo"></param>
        /// <param name="sFormat"></param>
        /// <returns></returns>
        public string MakeId(FeederTagModel tagInfo, string sFormat = "")
        {
            // With no format passed, the document's "FeederId_format" setting is used. An empty
            // format yields an empty id, and an unrecognised format falls back to the Short form.
            string sFeederId = "";

            if (string.IsNullOrEmpty(sFormat))
                sFormat = TblDoc.GetString("FeederId_format");

            if (!string.IsNullOrEmpty(sFormat))
            {
                FeederTagCreator feederCreator = new FeederTagCreator(tagInfo, ServiceGroundLetter);

                if (sFormat == FeederTagFormat.Short.ToString())
                {
                    sFeederId = feederCreator.Short();
                }
                else if (sFormat == FeederTagFormat.Long.ToString())
                {
                    sFeederId = feederCreator.Long();
                }
                else if (sFormat == FeederTagFormat.SizeLetter.ToString())
                {
                    sFeederId = feederCreator.SizeLetter();
                }
                else if (sFormat == FeederTagFormat.Sequential.ToString())
                {
                    // Every tag is numbered first so GetNextSequential sees all ids. Example:
                    // sequential ids "1", "2" and "5" give "6".
                    UpdateSequentialIds();
                    sFeederId = GetNextSequential().ToString();
                }
                else
                {
                    sFeederId = feederCreator.Short();
                }

                if (!string.IsNullOrEmpty(sFeederId))
                {
                    // Uniqueness is checked against every tag in all groups, ignoring case.
                    sFeederId = MakeIdUnique(sFeederId, sFormat);
                }
            }

            return sFeederId;
        }

        /// <summary>
        /// Returns true if the given id exists.
        /// </summary>
        /// <param name="sId"></param>
        /// <returns></returns>
        public bool IdExists(string sId)
        {
            // Case-insensitive match across all groups.
            return Tags.Any(a => string.Equals(a.FeederId, sId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true if the given id exists.
        /// </summary>
        /// <param name="sId"></param>
        /// <returns></returns>
        public bool IdExists(string sId, int ixFeederTagGroup)
        {
            // Same as above, but only tags in the given group count.
            return Tags.Any(a => string.Equals(a.FeederId, sId, StringComparison.OrdinalIgnoreCase) 
                && a.IxFeederTagGroup == ixFeederTagGroup);
        }

        /// <summary>
        /// Returns a unique id.
        /// </summary>
        /// <param name="sID"></param>
        /// <returns></returns>
        public string MakeIdUnique(string sID, string sFormat)
        {
            // A free id is returned as it is. For Short ('.') and Long ('-'), "12" becomes "12.A"
            // through "12.Z", then "12.AA" through "12.AZ", then "12.AAA", and so on. The loop
            // tests exact, case-sensitive matches, unlike the IdExists check that starts it.
            string sTemp = sID;

            if (IdExists(sTemp))
            {
                if (sFormat == FeederTagFormat.Short.ToString() ||
                    sFormat == FeederTagFormat.Long.ToString())
                {
                    char sep = '.';
                    if (sFormat == FeederTagFormat.Long.ToString())
                        sep = '-';

                    char c = 'A';
                    string moreA = "";

                    sTemp = string.Format("{0}{1}{2}", sID, sep, c);

                    while (Tags.Any(a => a.FeederId == sTemp))
                    {
                        if (c >= 'Z')
                        {
                            moreA += "A";
                            c = 'A';
                        }
                        else
                        {
                            c++;
                        }

                        sTemp = string.Format("{0}{1}{2}{3}", sID, sep, moreA, c);
                    }
                }
                else
                {
                    // Other formats add a counter: "7" becomes "7 (1)", then "7 (2)", until
                    // IdExists finds no case-insensitive match.
                    int counter = 1;


                    sTemp = sID + " (" + counter.ToString() + ")";
                    while (IdExists(sTemp))
                    {
                        counter++;
                        sTemp = sID + " (" + counter.ToString() + ")";
                    }
                }
            }

            return sTemp;
        }

        /// <summary>
        /// Runs only when two or more tags are pending. The starting number is the last numeric id
        /// in list order, not the highest. Example: existing ids "1", "3", "2" set counter to 2,
        /// then 3; 3 is taken, so the two added tags get "4" and "5".
        /// </summary>
        public void SortNewSequential()
        {
            if (TagsAdded != null && TagsAdded.Count > 1)
            {
                // Ids of the tags being added are removed by value, so they don't block the
                // numbers handed out below.
                var previousFeederIds = Tags.Select(a => a.FeederId).ToList();

                // don't compare ids with the ones being added
                foreach (var tagToBeAdded in TagsAdded)
                {
                    previousFeederIds.Remove(tagToBeAdded.FeederId);
                }

                int counter = 0;
                // get the last numeric feederid
                foreach (var prevId in previousFeederIds)
                {
                    int parsedId;
                    if (int.TryParse(prevId, out parsedId))
                    {
                        counter = parsedId;
                    }
                }

                // update by one
                counter++;

                // sort should be what the user is seeing in form datagrid
                foreach (var tag in TagsAdded.OrderBy(a => a.Ampacity).ThenByDescending(b => b.FeederDescription))
                {
                    // counter already occupied? advance to the next available number
                    while (previousFeederIds.Contains(counter.ToString()))
                    {
                        counter++;
                    }

                    tag.FeederId = counter.ToString();

                    counter++;
                }
            }
        }

        /// <summary>
        /// Returns the next sequential number available.
        /// </summary>
        /// <returns></returns>
        public int GetNextSequential()
        {
            // Only sequentially sorted tags count, and all digits in an id are joined, so "12.A"
            // reads as 12 and "3 (1)" reads as 31. Ids with no digits, or too many digits for an
            // int, fail TryParse and are skipped.
            int iNext = 1;

            foreach (var tag in Tags.Where((a) => a.SequentialSorted))
            {
                int itemp = 0;
                // get all the numbers in the id
                var strId = new string(tag.FeederId.Where(char.IsDigit).ToArray());

                if (int.TryParse(strId, out itemp))
                {
                    if (itemp >= iNext)
                    {
                        // go to the next available number
                        iNext = itemp + 1;
                    }
                }
            }

            return iNext;
        }

        /// <summary>
        /// Only runs when some tag is unsorted. It numbers just the unsorted tags from 1, by
        /// ampacity and then description descending, whatever ids sorted tags already hold. Returns
        /// the next number, or 1 when nothing was renumbered.
        /// </summary>
        public int UpdateSequentialIds()
        {
            int sequence = 1;

            if (Tags != null)
            {
                if (!IsTagsSequentialSorted)
                {
                    foreach (var tag in Tags.Where(
                        (c) => !c.SequentialSorted).OrderBy(a => a.Ampacity).ThenByDescending(b => b.FeederDescription))
                    {
                        tag.FeederId = sequence.ToString();
                        tag.SequentialSorted = true;
                        sequence++;
                    }
                }
            }

            return sequence;
        }

        /// <summary>
        /// Each group goes through AddGroup(model), so a group whose name already exists is
        /// returned unchanged and not updated.
        /// </summary>
        public void AddGroups(IEnumerable<FeederTagGroupModel> groupsToAdd)
        {
            foreach (var tagGroup in groupsToAdd)
            {
                AddGroup(tagGroup);
            }
        }

        /// <summary>
        /// Finds or creates a group with the given name and updates remaining properties.
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sFeederIdGraphic"></param>
        /// <param name="sFeederIdType"></param>
        /// <param name="addIfNotExists"></param>
        /// <returns></returns>
        public FeederTagGroupModel AddOrUpdateGroup(string sName, string sFeederIdGraphic, string sFeederIdType, bool addIfNotExists = true)
        {
            // An existing group found by exact name has its graphic and type overwritten in place
            // and is not added to TagGroupsAdded. When the group is missing and addIfNotExists is
            // false, null is returned.
            FeederTagGroupModel groupOut;

            if (FindGroup(sName, out groupOut))
            {
                // just update
                groupOut.FeederIdGraphic = sFeederIdGraphic;
                groupOut.FeederIdType = sFeederIdType;
                return groupOut;
            }
            else if (addIfNotExists)
            {
                return AddGroup(sName, sFeederIdGraphic, sFeederIdType);
            }

            return null;
        }

        /// <summary>
        /// Always adds the group when it is missing, because addIfNotExists keeps its default.
        /// </summary>
        public FeederTagGroupModel AddOrUpdateGroup(FeederTagGroupModel group)
        {
            return AddOrUpdateGroup(group.Name, group.FeederIdGraphic, group.FeederIdType);
        }

        /// <summary>
        /// Only name, graphic and type are passed on, so the model's own index is ignored and a new
        /// group gets the next free index.
        /// </summary>
        public FeederTagGroupModel AddGroup(FeederTagGroupModel groupToAdd)
        {
            return AddGroup(groupToAdd.Name, groupToAdd.FeederIdGraphic, groupToAdd.FeederIdType);
        }

        /// <summary>
        /// Moves every tag from the old group index to the new one; the loop is skipped when the
        /// two are equal.
        /// </summary>
        public void UpdateGroupTags(int ixGroupOld, int ixGroupNew)
        {
            if (ixGroupOld != ixGroupNew)
            {
                // update the group index of existing tags, also the tags in grid
                foreach (var tag in Tags.Where(a => a.IxFeederTagGroup == ixGroupOld))
                {
                    tag.IxFeederTagGroup = ixGroupNew;
                }
            }
        }

        /// <summary>
        /// The temporary group serves only to get default graphic and type values from
        /// SetDefaultFamily for this document.
        /// </summary>
        public FeederTagGroupModel AddGroup(string sName, Document doc)
        {
            FeederTagGroupModel group = new FeederTagGroupModel();
            group.SetDefaultFamily(doc);

            return AddGroup(sName, group.FeederIdGraphic, group.FeederIdType);
        }

        /// <summary>
        /// Creates new group and adds to list.
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public FeederTagGroupModel AddGroup(string sName, string sFeederIdGraphic, string sFeederIdType)
        {
            // A null or empty name returns null. An existing name returns that group untouched.
            // Otherwise a new group is created with the next positive index and IsCreated set.
            if (!string.IsNullOrEmpty(sName))
            {
                FeederTagGroupModel existingGroup = null;
                bool bIsNew = false;
                int ixGroup = 0;

                if (FindGroup(sName, out existingGroup))
                {
                    return existingGroup;
                }

                if (existingGroup == null)
                {
                    ixGroup = FindNextGroupIndex();
                    bIsNew = true;
                }

                if (ixGroup > 0)
                {
                    if (existingGroup != null)
                    {
                        UpdateGroupTags(existingGroup.IxFeederTagGroup, ixGroup);

                        DMUtil.RemoveAll(TagGroups, existingGroup);
                        TagGroupsAdded.Remove(existingGroup);
                        TagGroupsRemoved.Remove(existingGroup);
                    }

                    // SxFeederTagGroup holds the name here, whereas LoadDoc fills it with the key
                    // text read from the table.
                    FeederTagGroupModel groupInfo = new FeederTagGroupModel()
                    {
                        FeederIdGraphic = sFeederIdGraphic,
                        FeederIdType = sFeederIdType,
                        Name = MakeGroupUnique(sName),
                        IxFeederTagGroup = ixGroup,
                        SxFeederTagGroup = sName,
                        IsCreated = bIsNew
                    };

                    if (groupInfo != null && !TagGroups.Contains(groupInfo))
                    {
                        TagGroups.Add(groupInfo);
                        TagGroupsAdded.Add(groupInfo);
                    }

                    return groupInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive name check. Example: with "Panel" and "Panel (1)" taken, "Panel"
        /// becomes "Panel (2)".
        /// </summary>
        public string MakeGroupUnique(string name)
        {
            string sTemp = name;

            if (TagGroups.Any(a => a.Name == name))
            {
                int counter = 1;
                sTemp = sTemp + " (" + counter.ToString() + ")";
                while (TagGroups.Any(a => a.Name == sTemp))
                {
                    counter++;
                    sTemp = name + " (" + counter.ToString() + ")";
                }
            }

            return sTemp;
        }

        #region io

        /// <summary>
        /// Sorting happens before the path check, so bSort reorders the lists even when the path is
        /// empty. Groups are written before tags into one text, and a failed write shows the
        /// streamer's error.
        /// </summary>
        public void WriteFile(string filePath, bool bSort = false)
        {
            if (bSort)
                Sort();

            if (!string.IsNullOrEmpty(filePath))
            {
                TsvStreamer ts = new TsvStreamer("", filePath);
                ts.ResetText();
                ts.AppendText(TagGroups);
                ts.AppendText(Tags);

                if (!ts.WriteText())
                {
                    ShowWriteError(ts.Error);
                }
            }
        }

        /// <summary>
        /// The message box is tried directly first. If it throws InvalidOperationException, the
        /// same message is queued on the current thread's dispatcher through BeginInvoke instead.
        /// </summary>
        private static void ShowWriteError(string sError)
        {
            try
            {
                DMUtil.MessageBox(sError);
            }
            catch (System.InvalidOperationException)
            {
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => DMUtil.MessageBox(sError)));
            }
        }

        /// <summary>
        /// Writes the lists in their current order, without sorting.
        /// </summary>
        public void WriteCustomization()
        {
            if (!string.IsNullOrEmpty(TagsCustomizationPath))
            {
                WriteFile(TagsCustomizationPath);
            }
        }

        /// <summary>
        /// File.Exists returns false for a null or empty path, so an unknown customization folder
        /// reads as no file.
        /// </summary>
        public bool CustomizationExists()
        {
            return File.Exists(TagsCustomizationPath);
        }

        /// <summary>
        /// ClearLists resets IsFileLoaded, so the flag must be set after it. An empty path still
        /// leaves the list marked as file-loaded. Because "General" is added when no group was
        /// read, the result is true unless that add fails.
        /// </summary>
        public bool LoadFile(string filepath, bool bSort = true)
        {
            ClearLists();
            IsFileLoaded = true;

            if (!string.IsNullOrEmpty(filepath))
            {
                TsvStreamer ts = new TsvStreamer(filepath, "");
                // Groups and tags are both read from the same file, picked out by model type.
                TagGroups = new UIForm.Custom.ParentCollection<FeederTagGroupModel>(ts.ReadFile<FeederTagGroupModel>());
                Tags = new UIForm.Custom.ParentCollection<FeederTagModel>(ts.ReadFile<FeederTagModel>());
            }
            if (bSort) 
                Sort();

            if (TagGroups.Count <= 0)
                AddGroup("General", Doc);

            return (TagGroups.Count + Tags.Count) > 0;
        }

        /// <summary>
        /// Reads the file at TagsCustomizationPath, which may be empty if the customization folder
        /// is unknown.
        /// </summary>
        public bool LoadCustomization(bool sort = true)
        {
            return LoadFile(TagsCustomizationPath, sort);
        }

        /// <summary>
        /// Writes every group but only the tags marked dirty.
        /// </summary>
        public void WriteDoc(bool resetMap = false)
        {
            if (Tags != null)
            {
                WriteDoc(TagGroups, Tags.Where(a => a.IsDirty), resetMap);
            }
            else
            {
                WriteDoc(TagGroups, null, resetMap);
            }
        }

        /// <summary>
        /// Writes new groups and tags to the doc.
        /// </summary>
        /// <param name="saveGroups"></param>
        /// <param name="saveTags"></param>
        /// <param name="resetMap"></param>
        private void WriteDoc(IEnumerable<FeederTagGroupModel> saveGroups,
            IEnumerable<FeederTagModel> saveTags, bool resetMap = false)
        {
            // Steps run in this order: delete removed groups, write groups, optionally rebuild the
            // id map, delete removed tags, write tags, then save the per-document data. Each table
            // change is saved in its own transaction, and pending removals are applied even when
            // there is nothing to save.
            if (Doc != null && (saveGroups != null || saveTags != null))
            {
                // Per-document id map that is kept in step with the tag rows written below.
                var dDocData = PerDocumentData.GetData(Doc);

                #region groups
                if (TagGroupsRemoved != null && TagGroupsRemoved.Count > 0)
                {
                    foreach (var itemToDelete in TagGroupsRemoved.ToArray())
                    {
                        DeleteGroupFromDoc(itemToDelete);
                    }

                    // delete feeder tag groups
                    TblFeederTagGroup.TrySaveTransaction(Doc, "Removing feeder tag groups");
                    TagGroupsRemoved.Clear();
                }

                if (saveGroups != null && saveGroups.Count() > 0)
                {
                    foreach (var groupItem in saveGroups.ToArray())
                    {
                        // The model's index is used when it is positive. Otherwise the table is
                        // searched for the group's ToString key, and if that key is absent, the
                        // table's next free index is taken.
                        int ixGroup = groupItem.IxFeederTagGroup;

                        // get next available sx
                        if (ixGroup <= 0 && !TblFeederTagGroup.FieldIntExists(FeederTagGroupField.fieldSx, groupItem.ToString(), out ixGroup))
                            ixGroup = TblFeederTagGroup.GetNextIndexSx(FeederTagGroupField.fieldSx);

                        if (ixGroup > 0)
                        {
                            // fieldSx maps the key text to an index, and the remaining fields are
                            // stored under that index.
                            TblFeederTagGroup.SetField(FeederTagGroupField.fieldSx, groupItem.ToString(), ixGroup);
                            TblFeederTagGroup.SetField(FeederTagGroupField.fieldName, ixGroup, groupItem.Name);
                            TblFeederTagGroup.SetField(FeederTagGroupField.fieldFeederIdGraphic, ixGroup, groupItem.FeederIdGraphic);
                            TblFeederTagGroup.SetField(FeederTagGroupField.fieldFeederIdType, ixGroup, groupItem.FeederIdType);
                        }
                    }

                    // save feeder tag groups
                    TblFeederTagGroup.TrySaveTransaction(Doc, "Saving feeder tag groups");
                }
                #endregion

                // resetMap clears the per-document id map only after the groups are written. Clean
                // tags are added back here, and the dirty tags written below add theirs.
                if (resetMap)
                {
                    dDocData.ClearFeederIds();

                    if (Tags != null)
                    {
                        foreach (var cleanTag in Tags.Where(a => !a.IsDirty).ToArray())
                        {
                            dDocData.AddFeederId(cleanTag.ToString(), cleanTag.FeederId, cleanTag.IxFeederTagGroup);
                        }
                    }
                }

                #region tags
                if (TagsRemoved != null && TagsRemoved.Count > 0)
                {
                    foreach (var itemToDelete in TagsRemoved.ToArray())
                    {
                        DeleteTagFromDoc(itemToDelete);
                    }

                    // delete feeder tags
                    TblFeederTag.TrySaveTransaction(Doc, "Removing feeder tags");
                    TagsRemoved.Clear();
                }

                if (saveTags != null && saveTags.Count() > 0)
                {
                    foreach (var tagItem in saveTags.ToArray())
                    {
                        // Same index choice as for groups, using the tag's ToString key.
                        int ixTag = tagItem.IxFeederTag;

                        // get next available sx
                        if (ixTag <= 0 && !TblFeederTag.FieldIntExists(FeederTagField.fieldSx, tagItem.ToString(), out ixTag))
                            ixTag = TblFeederTag.GetNextIndexSx(FeederTagField.fieldSx);

                        if (ixTag > 0)
                        {
                            // The key field is set with UpdateSxField and every other field with
                            // SetField under the same index.
                            TblFeederTag.UpdateSxField(FeederTagField.fieldSx, ixTag, tagItem.ToString());
                            TblFeederTag.SetField(FeederTagField.fieldIxGroup, ixTag, tagItem.IxFeederTagGroup);
                            TblFeederTag.SetField(FeederTagField.fieldAmpacity, ixTag, tagItem.Ampacity);
                            TblFeederTag.SetField(FeederTagField.fieldFeederDescription, ixTag, tagItem.FeederDescription);
                            TblFeederTag.SetField(FeederTagField.fieldFeederId, ixTag, tagItem.FeederId);
                            TblFeederTag.SetField(FeederTagField.fieldSequentialSorted, ixTag, tagItem.SequentialSorted);
                            TblFeederTag.SetField(FeederTagField.fieldServiceGround, ixTag, tagItem.ServiceGround);

                            // Only tags written with a positive index are marked clean; any others
                            // stay dirty.
                            tagItem.IsDirty = false;

                            // Dirty tags add their ids to the map here, while clean tags were
                            // added during the reset above.
                            dDocData.AddFeederId(tagItem.ToString(), tagItem.FeederId, tagItem.IxFeederTagGroup);
                        }
                    }

                    // save feeder tags
                    TblFeederTag.TrySaveTransaction(Doc, "Saving feeder tags");
                }
                // Runs whenever Doc is set and either input is non-null, even if no group or tag
                // row changed.
                dDocData.SaveData();
                #endregion


            }
        }

        /// <summary>
        /// Removes the group from the document.
        /// </summary>
        /// <param name="groupToDelete"></param>
        public void DeleteGroupFromDoc(FeederTagGroupModel groupToDelete)
        {
            // Uses the model's index when it is positive; otherwise it looks the index up by the
            // group's ToString key. It removes the key mapping and each stored field but leaves
            // saving the transaction to the caller.
            if (groupToDelete != null)
            {
                int ixFeederTagGroup = groupToDelete.IxFeederTagGroup;
                if (ixFeederTagGroup > 0 || TblFeederTagGroup.FieldIntExists(FeederTagGroupField.fieldSx, groupToDelete.ToString(), out ixFeederTagGroup))
                {
                    TblFeederTagGroup.RemoveFieldSx(FeederTagGroupField.fieldSx, groupToDelete.ToString());
                    TblFeederTagGroup.RemoveFieldString(FeederTagGroupField.fieldName, ixFeederTagGroup);
                    TblFeederTagGroup.RemoveFieldString(FeederTagGroupField.fieldFeederIdGraphic, ixFeederTagGroup);
                    TblFeederTagGroup.RemoveFieldString(FeederTagGroupField.fieldFeederIdType, ixFeederTagGroup);
                }
            }
        }

        /// <summary>
        /// Removes the tag from the doc.
        /// </summary>
        /// <param name="tagToDelete"></param>
        public void DeleteTagFromDoc(FeederTagModel tagToDelete)
        {
            if (tagToDelete != null)
            {
                int ixFeederTag = tagToDelete.IxFeederTag;

                // The index lookup works the same way as for groups, and the row is then removed
                // by index.
                if (ixFeederTag > 0 || TblFeederTag.FieldIntExists(FeederTagField.fieldSx, tagToDelete.ToString(), out ixFeederTag))
                {
                    DeleteTagFromDoc(ixFeederTag);
                }
            }
        }

        /// <summary>
        /// Removes tags in doc at the given index.
        /// </summary>
        /// <param name="ixFeederTag"></param>
        public void DeleteTagFromDoc(int ixFeederTag)
        {
            // Every field of the row is removed, but nothing is saved; WriteDoc saves the tag
            // table after its deletions.
            TblFeederTag.RemoveFieldIx(FeederTagField.fieldSx, ixFeederTag);
            TblFeederTag.RemoveFieldInt(FeederTagField.fieldIxGroup, ixFeederTag);
            TblFeederTag.RemoveFieldInt(FeederTagField.fieldAmpacity, ixFeederTag);
            TblFeederTag.RemoveFieldString(FeederTagField.fieldFeederDescription, ixFeederTag);
            TblFeederTag.RemoveFieldString(FeederTagField.fieldFeederId, ixFeederTag);
            TblFeederTag.RemoveFieldBool(FeederTagField.fieldSequentialSorted, ixFeederTag);
            TblFeederTag.RemoveFieldBool(FeederTagField.fieldServiceGround, ixFeederTag);
        }

        /// <summary>
        /// Writes datagrids based on cutomization vs. doc.
        /// </summary>
        /// <param name="clearNew"></param>
        public void SaveChanges(bool clearNew = true)
        {
            // A file-loaded list writes the customization file and, when "FeederId_copyFromMaster"
            // is set, merges its created groups and tags into a freshly loaded document list and
            // writes that to the document.
            if (IsFileLoaded)
            {
                // write customization
                // write doc

                WriteCustomization();

                var tblDoc = ElementInfo.GetDocumentInfo(Doc);

                if (tblDoc.GetBool("FeederId_copyFromMaster"))
                {
                    // The new list loads the document tables, so Merge reuses document groups with
                    // the same names and adds only what is missing.
                    var listDoc = new FeederTagList(Doc);
                    listDoc.Merge(TagGroupsAdded.Where(a => a.IsCreated).ToArray(),
                        TagsAdded.Where(a => a.IsCreated).ToArray());
                    listDoc.WriteDoc();
                }
            }
            else
            {
                // Only groups added since the last clear are written, together with all dirty
                // tags. WriteDoc also applies the pending removals in TagGroupsRemoved and
                // TagsRemoved.
                WriteDoc(TagGroupsAdded, Tags.Where(a => a.IsDirty));

                var tblDoc = ElementInfo.GetDocumentInfo(Doc);

                // When "FeederId_copyToMaster" is set, created groups and tags are merged into a
                // freshly loaded customization list, which is then written to the file.
                if (tblDoc.GetBool("FeederId_copyToMaster"))
                {
                    var listCustomization = new FeederTagList(Doc, true);

                    listCustomization.Merge(TagGroupsAdded.Where(a => a.IsCreated).ToArray(),
                        TagsAdded.Where(a => a.IsCreated).ToArray());

                    listCustomization.WriteCustomization();
                }
            }
            // Keeping the Added lists when clearNew is false lets a later save copy the same
            // created entries again.
            if (clearNew)
            {
                TagGroupsAdded.Clear();  // reset
                TagsAdded.Clear();  // reset
            }

            // In the document branch WriteDoc has already cleaned the tags it wrote; in the file
            // branch this loop is what clears the flags.
            foreach (var item in Tags.Where(a => a.IsDirty))
            {
                item.IsDirty = false;
            }
        }

        /// <summary>
        /// Writes group and tag changes to the customization or doc, depending.
        /// </summary>
        /// <param name="saveGroups"></param>
        /// <param name="saveTags"></param>
        public void Save(IEnumerable<FeederTagGroupModel> saveGroups = null,
            IEnumerable<FeederTagModel> saveTags = null, bool reload = false)
        {
            // Given groups and tags are merged into this list first, reusing groups by name and
            // tags by key.
            if (saveGroups != null || saveTags != null)
            {
                // update lists
                Merge(saveGroups, saveTags);
            }

            if (IsFileLoaded)
            {
                // write customization based on list
                WriteCustomization();

                if (reload)
                    LoadCustomization(true);
            }
            else
            {
                // write doc based on list
                WriteDoc(true);

                if (reload)
                    LoadDoc(true);
            }
        }

        public void LoadDoc(bool sort = true)
        {
            if (Doc != null)
            {
                LoadDoc(Doc, sort);
            }
        }

        /// <summary>
        /// Groups are added by name, and a name that already exists reuses the existing group.
        /// groupMap converts each incoming group index to its index in this list so incoming tags
        /// land in the right group. Example: incoming group 2 "Lighting" stored here as 5 gives
        /// 2→5, and a tag in group 2 is added to group 5.
        /// </summary>
        public void Merge(IEnumerable<FeederTagGroupModel> groups,
            IEnumerable<FeederTagModel> tags, bool bUpdateExisting = false)
        {
            Dictionary<int, int> groupMap = null;
            if (groups != null)
            {
                // could be customization OR document
                groupMap = new Dictionary<int, int>();

                foreach (var group in groups.ToList())
                {
                    // make sure saved group ixs are added sequentially
                    int ixGroup = group.IxFeederTagGroup;
                    // The incoming model's index is set aside and restored after AddGroup, so the
                    // caller's object keeps its original index.
                    group.IxFeederTagGroup = -1;

                    var addedGroup = AddGroup(group);

                    group.IxFeederTagGroup = ixGroup;

                    if (addedGroup != null)
                    {
                        // A mapping is only recorded when the index changed. If two incoming
                        // groups share an index, the first mapping is kept.
                        if (ixGroup > 0 && ixGroup != addedGroup.IxFeederTagGroup)
                        {
                            if (!groupMap.ContainsKey(ixGroup))
                            {
                                // for updating tags
                                groupMap.Add(ixGroup, addedGroup.IxFeederTagGroup);
                            }
                        }
                    }
                }
            }

            if (tags != null)
            {
                foreach (var tag in tags.ToList())
                {
                    // make sure saved tag ixs are added sequentially
                    int ixTag = tag.IxFeederTag;
                    tag.IxFeederTag = -1;

                    int ixGroup = tag.IxFeederTagGroup;
                    if (groupMap != null)
                    {
                        // see if group ix has a map
                        if (groupMap.ContainsKey(tag.IxFeederTagGroup))
                        {
                            tag.IxFeederTagGroup = groupMap[tag.IxFeederTagGroup];
                        }
                    }

                    // AddTag builds its own model, so the caller's tag object is never put into
                    // Tags. A mapped group index that matches no group falls back to the first
                    // group.
                    AddTag(tag, Doc, bUpdateExisting);

                    // Restores the caller's tag index and group index after the add, leaving the
                    // caller's model as it was.
                    tag.IxFeederTag = ixTag;
                    tag.IxFeederTagGroup = ixGroup;
                }
            }
        }

        /// <summary>
        /// Returns true if both datagrids are the same as this list.
        /// </summary>
        /// <returns></returns>
        public bool ListsEqual(FeederTagList tempList)
        {
            // Compares against the other list's current groups and tags.
            return ListsEqual(tempList.TagGroups.ToArray(), tempList.Tags.ToArray());
        }

        /// <summary>
        /// True when the groups and tags hold the same records as this list: same keys, names,
        /// graphics, ids and tag group names, in any order.
        /// </summary>
        public bool ListsEqual(FeederTagGroupModel[] groups, FeederTagModel[] tags)
        {
            // Counts are compared first. Tags are then matched by Equals and FeederId, and their
            // groups by name, each looked up in its own side's group list. A tag therefore still
            // matches when the two sides store its group under different indexes, as long as the
            // group names agree.
            return groups.Length == TagGroups.Count && tags.Length == Tags.Count &&
                groups.All(g => TagGroups.Any(a => a.Name == g.Name && a.FeederIdGraphic == g.FeederIdGraphic && a.FeederIdType == g.FeederIdType)) &&
                tags.All(t => Tags.Any(a => a.Equals(t) && a.FeederId == t.FeederId &&
                    TagGroups.FirstOrDefault(g => g.IxFeederTagGroup == a.IxFeederTagGroup)?.Name == groups.FirstOrDefault(g => g.IxFeederTagGroup == t.IxFeederTagGroup)?.Name));
        }

        /// <summary>
        /// Returns false if the feeder tag group stuff is null or no records in doc or error.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public bool LoadDoc(Document doc, bool bSort = true)
        {
            // ClearLists empties all six lists and refreshes both tables before they are read.
            // With a null doc, the lists end up empty apart from the added "General" group.
            ClearLists();

            IsFileLoaded = false;

            if (doc != null)
                Doc = doc;

            if (doc != null)
            {
                // Reads the group table's key-to-index map. Only entries with a positive index
                // whose key text equals that index are loaded; the rest are queued in
                // TagGroupsRemoved so the next WriteDoc deletes them.
                var mapGroupIndex = TblFeederTagGroup.GetMapIndex(FeederTagGroupField.fieldSx);

                foreach (var kvp in mapGroupIndex)
                {
                    // may be removed
                    if (kvp.Value > 0)
                    {
                        int ixGroup = kvp.Value;
                        string sxGroup = kvp.Key;
                        FeederTagGroupModel groupModel = new FeederTagGroupModel();
                        groupModel.IxFeederTagGroup = ixGroup;
                        groupModel.SxFeederTagGroup = sxGroup;

                        if (ixGroup > 0 && ixGroup.ToString() == sxGroup)
                        {
                            groupModel.Name = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldName, ixGroup);
                            groupModel.FeederIdGraphic = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldFeederIdGraphic, ixGroup);
                            groupModel.FeederIdType = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldFeederIdType, ixGroup);

                            // Remove before Add means a group already present and equal to this
                            // one is replaced, not listed twice.
                            TagGroups.Remove(groupModel);
                            TagGroups.Add(groupModel);
                        }
                        else
                        {
                            TagGroupsRemoved.Remove(groupModel);
                            TagGroupsRemoved.Add(groupModel);
                        }
                    }
                }

                // With no loaded groups, no tags are read at all.
                if (TagGroups.Count > 0)
                {
                    // load feeder tags
                    var mapFeederIndex = TblFeederTag.GetMapIndex(FeederTagField.fieldSx);
                    // NeutralSeparate is not stored per tag, so every loaded tag gets the
                    // document's setting.
                    bool neutralSeparate = TblDoc.GetBool("bNeutralSeparate", true);

                    foreach (var kvp in mapFeederIndex)
                    {
                        // may be removed
                        if (kvp.Value > 0)
                        {
                            int ixTag = kvp.Value;
                            string sxTag = kvp.Key;

                            if (ixTag > 0)
                            {
                                FeederTagModel model = new FeederTagModel()
                                {
                                    IxFeederTag = ixTag,
                                    IxFeederTagGroup = TblFeederTag.GetFieldInt(FeederTagField.fieldIxGroup, ixTag),
                                    FeederDescription = TblFeederTag.GetFieldString(FeederTagField.fieldFeederDescription, ixTag),
                                    FeederId = TblFeederTag.GetFieldString(FeederTagField.fieldFeederId, ixTag),
                                    Ampacity = TblFeederTag.GetFieldInt(FeederTagField.fieldAmpacity, ixTag),
                                    ServiceGround = TblFeederTag.GetFieldBool(FeederTagField.fieldServiceGround, ixTag),
                                    SequentialSorted = TblFeederTag.GetFieldBool(FeederTagField.fieldSequentialSorted, ixTag),
                                    NeutralSeparate = neutralSeparate,
                                    IsDirty = false
                                };

                                // A tag whose group index matches no loaded group goes to
                                // TagsRemoved, so the next WriteDoc deletes its row.
                                var groupTemp = TagGroups.FirstOrDefault(group => group.IxFeederTagGroup == model.IxFeederTagGroup);

                                if (groupTemp != null)
                                {
                                    // make sure the tag is always element of the group
                                    model.IxFeederTagGroup = groupTemp.IxFeederTagGroup;
                                    model.SxFeederTagGroup = groupTemp.SxFeederTagGroup;

                                    // add to list
                                    Tags.Add(model);
                                }
                                else
                                {
                                    TagsRemoved.Add(model);
                                }
                            }
                        }
                    }
                }
            }

            if (bSort)
                Sort();

            // A "General" group added here is marked IsCreated and sits in TagGroupsAdded, so the
            // next SaveChanges writes it to the document.
            if (TagGroups.Count <= 0)
                AddGroup("General", Doc);

            return (TagGroups.Count + Tags.Count) > 0;
        }

        /// <summary>
        /// Only the in-memory lists change; the document rows are deleted at the next WriteDoc. A
        /// tag already queued for removal is not added to TagsRemoved twice.
        /// </summary>
        public void DeleteTags(IEnumerable<FeederTagModel> deleteList, Document doc = null)
        {
            if (deleteList != null && deleteList.Count() > 0)
            {
                if (doc == null)
                    doc = Doc;

                foreach (var tagItem in deleteList)
                {
                    Tags.Remove(tagItem);

                    if (!TagsRemoved.Contains(tagItem))
                    {
                        TagsRemoved.Add(tagItem);
                    }
                }
            }
        }

        public void DeleteAllTags(Document doc = null)
        {
            if (Tags != null && Tags.Count > 0)
            {
                if (doc == null)
                    doc = Doc;

                // A copy is passed because DeleteTags removes items from Tags while it iterates
                // its argument.
                DeleteTags(Tags.ToList(), doc);
            }
        }
        #endregion

        #region clear methods
        /// <summary>
        /// Empties both document tables and saves each in its own transaction; the in-memory lists
        /// are left as they are.
        /// </summary>
        public void ClearDoc()
        {
            if (Doc != null)
            {
                TblFeederTagGroup.ClearTable();
                TblFeederTagGroup.TrySaveTransaction(Doc, "Resetting tag groups.");

                TblFeederTag.ClearTable();
                TblFeederTag.TrySaveTransaction(Doc, "Resetting tags.");
            }
        }

        /// <summary>
        /// Deletes all groups in the list and all tags in grid that use their ix.
        /// </summary>
        /// <param name="deleteList"></param>
        /// <param name="byStr"></param>
        public void DeleteGroups(IEnumerable<FeederTagGroupModel> deleteList, bool byStr = false)
        {
            // Each group is handled by DeleteGroup, so the tags that use it are removed as well.
            foreach (var groupItem in deleteList)
            {
                DeleteGroup(groupItem, byStr);
            }
        }

        /// <summary>
        /// Removes a group from the list and deletes all tags using the ix.
        /// </summary>
        /// <param name="groupDelete"></param>
        public void DeleteGroup(FeederTagGroupModel groupDelete, bool byStr = false)
        {
            // remove all tags that use the given group
            int ixFeederTagGroup = groupDelete.IxFeederTagGroup;
            // Tags are picked by the given group's index only, even when byStr widens the group
            // match to every group with the same name.
            DeleteTags(Tags.Where(a => a.IxFeederTagGroup == ixFeederTagGroup).ToArray());

            FeederTagGroupModel[] groupsToDelete = null;
            if (byStr)
            {
                groupsToDelete = TagGroups.Where(a => a.Name == groupDelete.Name).ToArray();
            }
            else
            {
                groupsToDelete = TagGroups.Where(a => a.IxFeederTagGroup == ixFeederTagGroup).ToArray();
            }

            if (groupsToDelete != null)
            {
                foreach (var group in groupsToDelete)
                {
                    // remove the group and add in removal field for doc deletion

                    TagGroups.Remove(group);
                    // Remove before Add keeps one entry per group in TagGroupsRemoved.
                    TagGroupsRemoved.Remove(group);
                    TagGroupsRemoved.Add(group);
                }
            }
        }

        /// <summary>
        /// The table getters create the tables when Doc is set, and refreshing them makes the next
        /// reads reflect the document's current data.
        /// </summary>
        private void ClearLists()
        {
            Tags.Clear();
            TagsAdded.Clear();
            TagsRemoved.Clear();

            TagGroups.Clear();
            TagGroupsAdded.Clear();
            TagGroupsRemoved.Clear();

            if (TblFeederTagGroup != null)
                TblFeederTagGroup.RefreshTable();

            if (TblFeederTag != null)
                TblFeederTag.RefreshTable();

            IsFileLoaded = false;
        }
        #endregion

        #region output text
        /// <summary>
        /// Builds the same text WriteFile would write, groups before tags, without sorting and
        /// without touching disk.
        /// </summary>
        public string SavedText()
        {
            TsvStreamer ts = new TsvStreamer("", "");
            ts.ResetText();
            ts.AppendText(TagGroups);
            ts.AppendText(Tags);

            return ts.TextToWrite;
        }

        /// <summary>
        /// Sorts groups by name and tags by ampacity and id.
        /// </summary>
        public void Sort()
        {
            // Builds new collection instances, so references to the old ones go stale. FeederId is
            // compared as text, so within one ampacity "10" sorts before "9".
            if (TagGroups.Count > 0)
            {
                TagGroups = new UIForm.Custom.ParentCollection<FeederTagGroupModel>(
                    TagGroups.OrderBy(a => a.Name).ToList());
            }
            if (Tags.Count > 0)
            {
                Tags = new UIForm.Custom.ParentCollection<FeederTagModel>(
                    Tags.OrderBy(a => a.Ampacity).ThenBy(b => b.FeederId).ToList());
            }
        }
        #endregion
    }
}
