/*
 * Loads the document's electrical lookup data once, when the object is constructed, into lists and
 * label-keyed maps for the circuit editing UI. Wire ampacity records produce three maps, keyed by
 * label, by label with size, and by index, plus string lists of trip sizes and conductor choices.
 * Wire and conduit sizes are read from DMTable storage, grouped by their group name, and sorted by
 * area within each group. The constructor also reads two document settings: whether circuit
 * descriptions are left to Revit and whether room names go into circuits.
 */
#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using System.Collections.Generic;
using System.Linq;

using ZallaNix.Utilities.Extensions;
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// All collections are filled in the constructor and replaced wholesale by each Build method;
    /// nothing here reloads them later.
    /// </summary>
    public class EditCircuitsModel
    {
        #region Properties
        public List<ConduitSize> conduitSizes { get; set; }
        /// <summary>
        /// Keys are the records' ToString labels, so a UI string chosen from a list can be turned
        /// back into its ConduitSize.
        /// </summary>
        public IDictionary<string, ConduitSize> conduitSizeLabelToRecord { get; set; }
        public List<WireSize> wireSizes { get; set; }
        public IDictionary<string, WireSize> wireSizeLabelToRecord { get; set; }
        public ConductorOptions conductor_options { get; set; }
        public Dictionary<string, WireAmpacity> wireAmpacityLabelToRecord { get; set; }
        public Dictionary<string, WireAmpacity> wireAmpacityAndSizeLabelToRecord { get; set; }
        /// <summary>
        /// Keyed by ixWireAmpacity, so code holding only a stored index can fetch the full record.
        /// </summary>
        public Dictionary<int, WireAmpacity> wireAmpacityIndexToRecord { get; set; }
        public List<string> breakerTripSizeList { get; set; }
        public List<string> breakerFrameSizeList { get; set; }
        public List<string> conductorAmpsList { get; set; }
        public Document Doc { get; set; }
        public DMElementInfo InfoDoc { get; set; }
        public bool IsDescriptionControlledByRevit { get; set; }
        public bool bRoomNameInCircuit { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Runs every Build method, so building this model reads all the ampacity, wire size and
        /// conduit size storage in the document.
        /// </summary>
        public EditCircuitsModel(Document doc)
        {
            Doc = doc;
            InfoDoc = ElementInfo.GetDocumentInfo(doc);
            // Only the one stored value equal to Options.iCircuitDescription_DM leaves
            // descriptions to this program. Any other value hands them to Revit.
            if (InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM)
            {
                IsDescriptionControlledByRevit = false;
            }
            else
            {
                IsDescriptionControlledByRevit = true;
            }

            // Room name in circuit descriotions
            bRoomNameInCircuit = InfoDoc.GetBool("bRoomNameInCircuit");

            BuildAmpacityList();
            conductor_options = new ConductorOptions(doc, true);
            BuildWireSizeList();
            BuildConduitSizeList();
        }
        #endregion

        #region Methods
        /// <summary>
        /// The outer loop walks the group table and the inner loop picks the sizes in that group,
        /// so a size whose group name matches no group row is left out. Each group's sizes are
        /// sorted by area and appended, so the list is ordered by group and then by area. For
        /// example, a group holding sizes of area 0.3 and 0.1 adds 0.1 first. A repeated label
        /// makes Dictionary.Add throw.
        /// </summary>
        private void BuildConduitSizeList()
        {
            conduitSizeLabelToRecord = new Dictionary<string, ConduitSize>();
            DMTable conduitSizeGroupTable = new DMTable(ElectricalSchemas.GetConduitSizeGroupSchema(), ElementInfo.GetDocumentDataStorage(Doc));
            IDictionary<int, string> sGroupNames = conduitSizeGroupTable.GetMapString("sName");

            DMTable conduitSizeTable = new DMTable(ElectricalSchemas.GetConduitSizeSchema(), ElementInfo.GetDocumentDataStorage(Doc));
            IDictionary<int, string> SizeNames = conduitSizeTable.GetMapString("sName");
            IDictionary<int, string> SizeGroups = conduitSizeTable.GetMapString("sxConduitSizeGroup");
            // Areas are converted to square inches, so CompareArea orders every size in the same
            // unit.
            IDictionary<int, double> SizeAreas = conduitSizeTable.GetMapDouble("dArea", UnitTypeId.SquareInches);
            List<ConduitSize> sizes = new List<ConduitSize>();

            conduitSizes = new List<ConduitSize>();
            foreach (KeyValuePair<int, string> conduitSizeGroup in sGroupNames)
            {
                // The scratch list is reused for each group. AddRange has already copied the
                // previous group's records into conduitSizes, so clearing it loses nothing.
                sizes.Clear();
                string currentGroupName = conduitSizeGroup.Value;
                foreach (KeyValuePair<int, string> SizeGroup in SizeGroups)
                {
                    if (SizeGroup.Value == currentGroupName)
                    {
                        var record = new ConduitSize();
                        record.IxConduitSize = SizeGroup.Key;
                        record.SxConduitSizeGroup = currentGroupName;
                        // Name and area are read by the same row key as the group, so each size
                        // row needs entries in all three maps or the indexer throws.
                        record.Name = SizeNames[SizeGroup.Key];
                        record.Area = SizeAreas[SizeGroup.Key];
                        sizes.Add(record);
                        conduitSizeLabelToRecord.Add(record.ToString(), record);
                    }
                }
                sizes.Sort(ConduitSize.CompareArea);
                conduitSizes.AddRange(sizes);
            }
        }

        /// <summary>
        /// Follows the same pattern as BuildConduitSizeList: sizes go out in group-table order,
        /// sorted by area within each group, and each label must be unique for the Dictionary.Add
        /// call to succeed.
        /// </summary>
        private void BuildWireSizeList()
        {
            wireSizeLabelToRecord = new Dictionary<string, WireSize>();
            DMTable wiresizeGroupTable = new DMTable(ElectricalSchemas.GetWireSizeGroupSchema(), ElementInfo.GetDocumentDataStorage(Doc));
            IDictionary<int, string> sGroupNames = wiresizeGroupTable.GetMapString("sName");

            DMTable wiresizeTable = new DMTable(ElectricalSchemas.GetWireSizeSchema(), ElementInfo.GetDocumentDataStorage(Doc));
            IDictionary<int, string> SizeNames = wiresizeTable.GetMapString("sName");
            IDictionary<int, string> SizeGroups = wiresizeTable.GetMapString("sxWireSizeGroup");
            // Wire areas are converted to square inches too, so WireSize.CompareArea compares like
            // units.
            IDictionary<int, double> SizeAreas = wiresizeTable.GetMapDouble("dArea", UnitTypeId.SquareInches);
            List<WireSize> sizes = new List<WireSize>();

            wireSizes = new List<WireSize>();
            foreach (KeyValuePair<int, string> wireSizeGroup in sGroupNames)
            {
                sizes.Clear();
                string currentGroupName = wireSizeGroup.Value;
                foreach (KeyValuePair<int, string> sizeGroup in SizeGroups)
                {
                    if (sizeGroup.Value == currentGroupName)
                    {
                        var record = new WireSize();
                        record.ixWireSize = sizeGroup.Key;
                        record.sxWireSizeGroup = currentGroupName;
                        record.sName = SizeNames[sizeGroup.Key];
                        record.dArea = SizeAreas[sizeGroup.Key];
                        sizes.Add(record);
                        wireSizeLabelToRecord.Add(record.ToString(), record);
                    }
                }
                sizes.Sort(WireSize.CompareArea);
                wireSizes.AddRange(sizes);
            }
        }

        /// <summary>
        /// Reads every WireAmpacity record once and fills all three maps in the same pass. A
        /// duplicate ToString label, size label or ixWireAmpacity makes the matching Add throw
        /// partway through the loop.
        /// </summary>
        private void BuildAmpacityList()
        {
            List<WireAmpacity> ampacityRecords = WireAmpacity.GetList(Doc);
            wireAmpacityLabelToRecord = new Dictionary<string, WireAmpacity>();
            wireAmpacityAndSizeLabelToRecord = new Dictionary<string, WireAmpacity>();
            wireAmpacityIndexToRecord = new Dictionary<int, WireAmpacity>();

            breakerTripSizeList = new List<string>();
            breakerFrameSizeList = new List<string>();
            conductorAmpsList = new List<string>();

            foreach (var record in ampacityRecords)
            {
                wireAmpacityLabelToRecord.Add(record.ToString(), record);
                wireAmpacityAndSizeLabelToRecord.Add(record.WireAmpacityToStringWithSize(), record);
                wireAmpacityIndexToRecord.Add(record.ixWireAmpacity, record);

                // The trip and frame lists get the same ampacity text and the same duplicate
                // check, so they end up with identical contents in first-seen order. For
                // ampacities 20, 20 and 30, both lists hold "20" and "30".
                string _trip = record.iAmpacity.ToString();
                if (!breakerTripSizeList.Contains(_trip))
                {
                    breakerTripSizeList.Add(_trip);
                }
                if (!breakerFrameSizeList.Contains(_trip))
                {
                    breakerFrameSizeList.Add(_trip);
                }

                // Not de-duplicated: this list has one entry per record, in record order, so three
                // records give three entries even when two share an ampacity.
                conductorAmpsList.Add(record.WireAmpacityToStringWithSize());
            }
        }
        #endregion
    }
}
