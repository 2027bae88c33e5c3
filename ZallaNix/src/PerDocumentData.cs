/*
 * Keeps a cache of settings and lookup maps for each open Revit document in one static list, with
 * the most recently used document at the front. GetData finds or creates the instance for a
 * document and drops entries whose document is null or no longer valid. A new instance is only
 * stored once SaveData is called on it. The feeder ID map is filled lazily from a FeederTagList
 * the first time an ID is requested.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace ZallaNix
{
    class PerDocumentData
    {
        /// <summary>
        /// Shared by all instances and ordered most-recently-used first, so repeated lookups for
        /// the active document stop at index 0.
        /// </summary>
        static List<KeyValuePair<Document, PerDocumentData>> data;
        public Dictionary<string, int> FamilyTypes = new Dictionary<string, int>();
        public bool bUpdateSequential = false;
        public bool bFamilyTypesChanged = false;
        public bool bConnectorsChanged = false;
        public Document doc = null;
        /// <summary>
        /// Set by UpdateFeederIdMap; while false, GetFeederId rebuilds the feeder map before
        /// reading it.
        /// </summary>
        public bool bFeedersRead = false;

        public PerDocumentData()
        {
            createEquipmentData = new CreateEquipmentDataClass();
            OCP_FeederIdFamilyType = new OCP_FeederIdFamilyTypeClass();
        }
        public static void InitData()
        {
            if (data == null)
            {
                data = new List<KeyValuePair<Document, PerDocumentData>>();
            }
        }
        /// <summary>
        /// Scans the list, matching documents with Equals and moving a hit to the front; for
        /// example, looking up C in [A, B, C] leaves [C, A, B]. If nothing matches, the new
        /// instance it returns is not added to the list. The caller must call SaveData to keep it.
        /// In both cases doc is set to the requested document.
        /// </summary>
        public static PerDocumentData GetData(Document doc)
        {
            InitData();
            PerDocumentData result = null;
            for (int i = 0; i < data.Count; ++i)
            {
                var item = data[i];
                if ((item.Key != null) && item.Key.IsValidObject)
                {
                    if (doc.Equals(item.Key))
                    {
                        if (i != 0)
                        {
                            data.RemoveAt(i);
                            data.Insert(0, item);
                        }
                        result = item.Value;
                        break;
                    }
                }
                else
                {
                    // Decrementing i after the removal makes the next pass re-check the same
                    // index, which now holds the following entry.
                    data.RemoveAt(i);
                    --i;
                }
            }
            if (result == null)
            {
                result = new PerDocumentData();
            }
            result.doc = doc;
            return result;
        }
        /// <summary>
        /// Replaces the stored entry for doc with this instance at the front, or inserts it at the
        /// front if none exists. It expects the list to have been created already by InitData,
        /// which GetData does.
        /// </summary>
        public void SaveData()
        {
            var pdd = new KeyValuePair<Document, PerDocumentData>(doc, this);
            for (int i = 0; i < data.Count; ++i)
            {
                var item = data[i];
                if ((item.Key != null) && item.Key.IsValidObject)
                {
                    if (doc.Equals(item.Key))
                    {
                        data.RemoveAt(i);
                        data.Insert(0, pdd);
                        return;
                    }
                }
            }
            data.Insert(0, pdd);
        }
        /// <summary>
        /// Removes only the first valid entry that matches. Entries with invalid documents are left
        /// for GetData to prune.
        /// </summary>
        public static void RemoveDocument(Document doc)
        {
            InitData();
            for (int i = 0; i < data.Count; ++i)
            {
                var item = data[i];
                if ((item.Key != null) && item.Key.IsValidObject)
                {
                    if (doc.Equals(item.Key))
                    {
                        data.RemoveAt(i);
                        return;
                    }
                }
            }
        }
        #region createEquipmentData
        /// <summary>
        /// Remembered values for creating equipment; DoesSavedDataExists starts false until a
        /// caller records a choice.
        /// </summary>
        public class CreateEquipmentDataClass
        {
            public CreateEquipmentDataClass()
            {
                DoesSavedDataExists = false;
            }
            public bool DoesSavedDataExists { get; set; }
            public string DistributionSystem { get; set; }
            public string SecondaryDistributionSystem { get; set; }
            public OneLineDiagram.EquipmentGraphics.Group Group { get; set; }
            public OneLineDiagram.EquipmentGraphics.OneLine OneLineGraphic { get; set; }
            public string OneLineType { get; set; }
            public OneLineDiagram.EquipmentGraphics.Model ModelFamily { get; set; }
            public string ModelType { get; set; }
            public string Level { get; set; }
        }
        public CreateEquipmentDataClass createEquipmentData { get; set; }
        #endregion
        #region OCP_FeederIdFamilyType
        /// <summary>
        /// Remembered group indices, graphics and types for overcurrent-protection and feeder ID
        /// tags. DoesSavedDataExists starts false, as above.
        /// </summary>
        public class OCP_FeederIdFamilyTypeClass
        {
            public OCP_FeederIdFamilyTypeClass()
            {
                DoesSavedDataExists = false;
            }
            public bool DoesSavedDataExists { get; set; }
            public int iOCPGroupId { get; set; }
            public string sOCPGraphic { get; set; }
            public string sOCPType { get; set; }
            public int iFeederIdGroupId { get; set; }
            public string sFeederIdGraphic { get; set; }
            public string sFeederIdType { get; set; }
        }
        public OCP_FeederIdFamilyTypeClass OCP_FeederIdFamilyType { get; set; }
        #endregion
        #region FeederIds
        /// <summary>
        /// Maps a tag's ToString() text to its feeder ID and tag group index.
        /// </summary>
        public IDictionary<string, Tuple<string,int>> feederIdMap = new Dictionary<string, Tuple<string, int>>();
        /// <summary>
        /// Ignores a null or empty key or feeder ID. An existing key is overwritten, so the latest
        /// value wins.
        /// </summary>
        public void AddFeederId(string sKey, string sFeederId, int ixFeederTagGroup)
        {
            if (!string.IsNullOrEmpty(sKey) && !string.IsNullOrEmpty(sFeederId))
            {
                if (feederIdMap.ContainsKey(sKey))
                {
                    feederIdMap[sKey] = new Tuple<string, int>(sFeederId, ixFeederTagGroup);
                }
                else
                {
                    feederIdMap.Add(sKey, new Tuple<string, int>(sFeederId, ixFeederTagGroup));
                }
            }
        }
        public void RemoveFeederId(string sKey)
        {
            if (!string.IsNullOrEmpty(sKey) && feederIdMap.ContainsKey(sKey))
            {
                feederIdMap.Remove(sKey);
            }
        }
        public void ClearFeederIds()
        {
            feederIdMap.Clear();
        }
        /// <summary>
        /// Rebuilds the map from scratch. A null tagList makes it read tags from this document with
        /// a new FeederTagList. Marking the map as read and saving keeps this instance cached for
        /// the document.
        /// </summary>
        public void UpdateFeederIdMap(FeederTagList tagList)
        {
            ClearFeederIds();
            if (tagList == null) tagList = new FeederTagList(doc, false, false, true);
            foreach (FeederTagModel feederTag in tagList.Tags)
            {
                AddFeederId(feederTag.ToString(), feederTag.FeederId, feederTag.IxFeederTagGroup);
            }
            bFeedersRead = true;
            SaveData();
        }
        /// <summary>
        /// On the first call, it loads the map from the document. An empty key or a key that is not
        /// found returns an empty ID and a group index of -1.
        /// </summary>
        public void GetFeederId(string sKey, out string sFeederId, out int ixFeederTagGroup)
        {
            if (!bFeedersRead)
            {
                UpdateFeederIdMap(null);
            }
            sFeederId = "";
            ixFeederTagGroup = -1;
            if (!string.IsNullOrEmpty(sKey))
            {
                Tuple<string, int> tuple;
                if (feederIdMap.TryGetValue(sKey, out tuple))
                {
                    sFeederId = tuple.Item1;
                    ixFeederTagGroup = tuple.Item2;
                }
            }
        }
        #endregion
        #region LineTypeMap
        /// <summary>
        /// Maps a string key to a Revit GraphicsStyle and is cached with the rest of this
        /// document's data.
        /// </summary>
        public IDictionary<string, GraphicsStyle> LinetypeMap = new Dictionary<string, GraphicsStyle>();
        #endregion
    }
}
