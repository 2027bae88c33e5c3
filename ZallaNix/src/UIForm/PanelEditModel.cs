/*
 * Gathers, once per document, the lookup data a panel editing form needs: wire ampacities, wire
 * and conduit sizes, transformer sizes, conductor options and one-line graphic choices. The
 * constructor stores the UIDocument and its Document first, because every builder reads from that
 * Document, and then runs each builder in turn. After construction the public lists and
 * dictionaries are filled and ready for callers. The one-line part copies data from the static
 * FeederGraphics and EquipmentGraphics loaders into instance lists, and the group lookup methods
 * search those copies. Wire and conduit size lists come from extensible-storage entities on the
 * document's data storage, grouped and then sorted by area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using static ZallaNix.GenerateSingleLine.GenerateSettings;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.UIForm.XfmrSize.XfmrSizeList;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public class PanelEditModel
    {
        /// <summary>
        /// The private builders are called only from here, so every list reflects the document as
        /// it was when the model was created.
        /// </summary>
        public PanelEditModel(UIDocument _uidoc)
        {
            // Doc must be assigned before any builder below runs, since each one reads from it.
            Uidoc = _uidoc;
            Doc = Uidoc.Document;
            //Initialize the wire ampacity table reader object.
            tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(Doc));
            BuildWireAmpacityList();
            BuildWireSizeList();
            BuildConduitSizeList();
            XfmrSizesList = new XfmrSize.XfmrSizeList(Doc);
            Conductor_Options = new ConductorOptions(Doc, true);
            BuildOneLineList();
            OneLineFamilySettings = new GenerateOneLineFamilySettings(ElementInfo.GetDocumentInfo(Doc), true);

        }

        public GenerateOneLineFamilySettings OneLineFamilySettings { get; private set; }

        public List<string> OneLineGraphicPanelLabelList { get; private set; }
        public List<string> OneLineGraphicXfmrLabelList { get; private set; }

        public Dictionary<string, string> UpstreamOcpGraphicLabelToFamily { get; private set; }
        public Dictionary<string, string> UpstreamOcpGraphicFamilyToLabel { get; private set; }
        public List<string> UpstreamOcpGraphicLabelList { get; private set; }

        public Dictionary<string, string> OcpPanelLabelToFamily { get; private set; }
        public Dictionary<string, string> OcpPanelFamilyToLabel { get; private set; }
        public List<string> OcpPanelLabelList { get; private set; }

        public Dictionary<string, string> FeederIdLabelToFamily { get; private set; }
        public Dictionary<string, string> FeederIdFamilyToLabel { get; private set; }
        public List<string> FeederIdLabelList { get; private set; }

        public ConductorOption ConductorUpsized { get; set; }
        public ConductorOption ConductorUpsized2 { get; set; }


        public List<int> Panels;

        #region One Line Diagrams
        public List<OneLineDiagram.EquipmentGraphics.Group> oneLineGroupsPanel { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.Group> { };
        public List<OneLineDiagram.EquipmentGraphics.Group> oneLineGroupsTransformer { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.Group> { };
        public List<OneLineDiagram.EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.OneLine> { };

        public List<OneLineDiagram.FeederGraphics.Group> ocpGroups { get; private set; } = new List<OneLineDiagram.FeederGraphics.Group> { };
        public List<OneLineDiagram.FeederGraphics.OneLine> ocpOneLines { get; private set; } = new List<OneLineDiagram.FeederGraphics.OneLine> { };
        public List<string> OcpGroupNameList { get; private set; } = new List<string> { };

        public List<OneLineDiagram.FeederGraphics.Group> feederIdGroups { get; private set; } = new List<OneLineDiagram.FeederGraphics.Group> { };
        public List<OneLineDiagram.FeederGraphics.OneLine> feederIdOneLines { get; private set; } = new List<OneLineDiagram.FeederGraphics.OneLine> { };
        public List<string> FeederIdGroupNameList { get; private set; } = new List<string> { };

        /// <summary>
        /// Both static graphics loaders must run first, because every list below is read from their
        /// static members. The instance lists are snapshots made with ToList, so later changes to
        /// those static lists are not seen here.
        /// </summary>
        private void BuildOneLineList()
        {
            //Get one line graphics
            OneLineDiagram.FeederGraphics.Load(Doc);
            OneLineDiagram.EquipmentGraphics.Load(Doc);

            // Panel Groups
            oneLineGroupsPanel = OneLineDiagram.EquipmentGraphics.GroupList
                .Where(x => x.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL)
                .Select(x => x)
                .ToList();

            // Transfomer Groups
            oneLineGroupsTransformer = OneLineDiagram.EquipmentGraphics.GroupList
                .Where(x => x.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER)
                .Select(x => x)
                .ToList();

            // Panel OneLines
            oneLineOneLines = OneLineDiagram.EquipmentGraphics.OneLineListPanel.ToList();
            // Transfomer OneLines
            oneLineOneLines.AddRange(OneLineDiagram.EquipmentGraphics.OneLineListTransformer);
            // Other Eqp OneLines
            oneLineOneLines.AddRange(OneLineDiagram.EquipmentGraphics.OneLineListOther);

            // Display Name list for confirm screen combobox
            OneLineGraphicPanelLabelList = new List<string>();
            // Label lists keep every name in source order, duplicates included.
            foreach (var oneline in OneLineDiagram.EquipmentGraphics.OneLineListPanel)
            {
                OneLineGraphicPanelLabelList.Add(oneline.Name);
            }

            // Display Name list for confirm screen combobox
            OneLineGraphicXfmrLabelList = new List<string>();
            foreach (var oneline in OneLineDiagram.EquipmentGraphics.OneLineListTransformer)
            {
                OneLineGraphicXfmrLabelList.Add(oneline.Name);
            }

            UpstreamOcpGraphicLabelToFamily = new Dictionary<string, string>();
            UpstreamOcpGraphicFamilyToLabel = new Dictionary<string, string>();
            UpstreamOcpGraphicLabelList = new List<string>();

            OcpPanelLabelToFamily = new Dictionary<string, string>();
            OcpPanelFamilyToLabel = new Dictionary<string, string>();
            OcpPanelLabelList = new List<string>();

            // The upstream OCP maps and the panel OCP maps are filled from the same list, so they
            // start with identical contents. TryAdd keeps the first File for a repeated Name and
            // the first Name for a repeated File, while the label lists still add every Name. For
            // example, two entries named "A" with files f1 and f2 give LabelToFamily["A"] = f1,
            // FamilyToLabel holds both files, and "A" shows twice in the label list.
            foreach (var oneline in OneLineDiagram.FeederGraphics.OCPGraphicListWithNone)
            {
                UpstreamOcpGraphicLabelToFamily.TryAdd(oneline.Name, oneline.File);
                UpstreamOcpGraphicFamilyToLabel.TryAdd(oneline.File, oneline.Name);
                UpstreamOcpGraphicLabelList.Add(oneline.Name);

                OcpPanelLabelToFamily.TryAdd(oneline.Name, oneline.File);
                OcpPanelFamilyToLabel.TryAdd(oneline.File, oneline.Name);
                OcpPanelLabelList.Add(oneline.Name);
            }

            // ocpOneLines comes from OCPGraphicList rather than the WithNone list used for the
            // maps above, so the group lookups search that list only.
            ocpGroups = OneLineDiagram.FeederGraphics.OCPGroupList.ToList();
            ocpOneLines = OneLineDiagram.FeederGraphics.OCPGraphicList.ToList();
            OcpGroupNameList = ocpGroups
                .Select(x => x.Name)
                .ToList();

            // Feeder ID
            feederIdGroups = OneLineDiagram.FeederGraphics.FeederIdGroupList.ToList();
            feederIdOneLines = OneLineDiagram.FeederGraphics.FeederIdGraphicList.ToList();
            FeederIdGroupNameList = feederIdGroups
                .Select(x => x.Name)
                .ToList();

            FeederIdLabelToFamily = new Dictionary<string, string>();
            FeederIdFamilyToLabel = new Dictionary<string, string>();
            FeederIdLabelList = new List<string>();

            // The feeder ID maps follow the same TryAdd rule as the OCP maps: the first Name or
            // File wins, and the label list keeps duplicates.
            foreach (var oneline in OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone)
            {
                FeederIdLabelToFamily.TryAdd(oneline.Name, oneline.File);
                FeederIdFamilyToLabel.TryAdd(oneline.File, oneline.Name);
                FeederIdLabelList.Add(oneline.Name);
            }
        }

        /// <summary>
        /// Return list of OneLine graphics that are in the group with name sGroupName.
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="oneLines"></param>
        /// <param name="sGroupName"></param>
        /// <returns></returns>
        private static List<OneLineDiagram.FeederGraphics.OneLine> GraphicsInGroup
            (List<OneLineDiagram.FeederGraphics.Group> groups,
            List<OneLineDiagram.FeederGraphics.OneLine> oneLines,
            string sGroupName)
        {
            // Only the first group with a matching name is used. An unknown name returns a new
            // empty list rather than null, so callers can iterate the result directly.
            var group = groups.FirstOrDefault(x => x.Name == sGroupName);
            if (group == null)
            {
                return new List<OneLineDiagram.FeederGraphics.OneLine>();
            }

            // Matching compares each OneLine's GroupId with that group's Id. For example, group
            // "Breakers" with Id 3 returns every OneLine whose GroupId is 3, in list order.
            return oneLines.Where(x => x.GroupId == group.Id).ToList();
        }

        private static string GroupNameForFamily(
            List<OneLineDiagram.FeederGraphics.Group> groups,
            List<OneLineDiagram.FeederGraphics.OneLine> oneLines,
            string sFamily)
        {
            // The first OneLine whose File equals sFamily decides the group. Null is returned both
            // when no OneLine has that file and when its GroupId matches no group.
            var oneLine = oneLines.FirstOrDefault(x => x.File == sFamily);
            if (oneLine == null) { return null; }
            return groups.FirstOrDefault(x => x.Id == oneLine.GroupId)?.Name;
        }

        /// <summary>
        /// The OCP and feeder ID wrappers differ only in which pair of group and graphic lists they
        /// search.
        /// </summary>
        public List<FeederGraphics.OneLine> OcpGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(ocpGroups, ocpOneLines, sGroupName);
        }
        public string OcpGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(ocpGroups, ocpOneLines, sFamily);
        }


        public List<FeederGraphics.OneLine> FeederIdGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(feederIdGroups, feederIdOneLines, sGroupName);
        }
        public string FeederIdGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(feederIdGroups, feederIdOneLines, sFamily);
        }

        #endregion

        public ConductorOptions Conductor_Options { get; set; }

        public XfmrSize.XfmrSizeList XfmrSizesList { get; private set; }

        #region Conduit Size lookup
        public List<ConduitSize> ConduitSizesAll { get; private set; }

        private void BuildConduitSizeList()
        {
            Schema groupSchema = ElectricalSchemas.GetConduitSizeGroupSchema();
            // When the stored entity is not valid, a new entity of the same schema is used
            // instead, so the Get calls below still run against that schema.
            Entity groupEntity = ElementInfo.GetDocumentDataStorage(Doc).GetEntity(groupSchema);

            if (!groupEntity.IsValid())
            {
                groupEntity = new Entity(groupSchema);
            }

            // These are group names keyed by index, and the iteration order of this dictionary
            // sets the group order in ConduitSizesAll.
            IDictionary<int, string> dictName = groupEntity.Get<IDictionary<int, string>>(groupSchema.GetField("sName"));

            Schema schema = ElectricalSchemas.GetConduitSizeSchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(Doc).GetEntity(schema);

            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }

            IDictionary<int, string> dictDisplayName = entity.Get<IDictionary<int, string>>(schema.GetField("sName"));
            // The name, group and area maps share one integer key per conduit size. Every key in
            // the group map must also be in the name and area maps, or the indexers below throw
            // KeyNotFoundException.
            IDictionary<int, string> dictGroup = entity.Get<IDictionary<int, string>>(schema.GetField("sxConduitSizeGroup"));
            // Areas are read converted to square inches, which is the unit CompareArea then sorts
            // on.
            IDictionary<int, double> dictArea = entity.Get<IDictionary<int, double>>(
                schema.GetField("dArea"), UnitTypeId.SquareInches);

            List<ConduitSize> list = new List<ConduitSize> { };
            ConduitSizesAll = new List<ConduitSize> { };

            // Sizes are collected one group at a time: each group's matching sizes are sorted by
            // area and then appended. For groups A then B, the result is all A sizes smallest to
            // largest, then all B sizes. A size whose group name matches no entry is left out, and
            // a group name listed twice adds its sizes twice.
            foreach (var kvpGroup in dictName)
            {
                // The scratch list is reused for each group. Clearing it is safe because AddRange
                // has already copied its items into ConduitSizesAll.
                list.Clear();
                string name = kvpGroup.Value;
                foreach (var kvpSet in dictGroup)
                {
                    if (kvpSet.Value == name)
                    {
                        ConduitSize sizeConduit = new ConduitSize();
                        {
                            sizeConduit.IxConduitSize = kvpSet.Key;
                            sizeConduit.SxConduitSizeGroup = name;
                            sizeConduit.Name = dictDisplayName[kvpSet.Key];
                            sizeConduit.Area = dictArea[kvpSet.Key];
                        }
                        list.Add(sizeConduit);
                    }
                }

                list.Sort(ConduitSize.CompareArea);

                ConduitSizesAll.AddRange(list);
            }
        }
        #endregion
        #region Set Ampacity Lookups
        /// <summary>
        /// This follows the same steps as BuildConduitSizeList, but reads the wire size schemas
        /// into WireSizesAll, grouped and sorted by area within each group.
        /// </summary>
        private void BuildWireSizeList()
        {
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity groupEntity = ElementInfo.GetDocumentDataStorage(Doc).GetEntity(groupSchema);
            if (!groupEntity.IsValid())
            {
                groupEntity = new Entity(groupSchema);
            }
            IDictionary<int, string> dictName = groupEntity.Get<IDictionary<int, string>>(groupSchema.GetField("sName"));

            Schema schema = ElectricalSchemas.GetWireSizeSchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(Doc).GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }
            IDictionary<int, string> dictDisplayName = entity.Get<IDictionary<int, string>>(schema.GetField("sName"));
            IDictionary<int, string> dictGroup = entity.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> dictArea = entity.Get<IDictionary<int, double>>(
                schema.GetField("dArea"), UnitTypeId.SquareInches);

            List<WireSize> list = new List<WireSize> { };
            WireSizesAll = new List<WireSize> { };

            foreach (var kvpGroup in dictName)
            {
                list.Clear();
                string name = kvpGroup.Value;
                foreach (var kvpSet in dictGroup)
                {
                    if (kvpSet.Value == name)
                    {
                        WireSize sizeWire = new WireSize();
                        {
                            sizeWire.ixWireSize = kvpSet.Key;
                            sizeWire.sxWireSizeGroup = name;
                            sizeWire.sName = dictDisplayName[kvpSet.Key];
                            sizeWire.dArea = dictArea[kvpSet.Key];
                        }
                        list.Add(sizeWire);
                    }
                }

                list.Sort(WireSize.CompareArea);

                WireSizesAll.AddRange(list);
            }
        }
        /// <summary>
        /// Calls to fill the wire ampacity lists.
        /// </summary>
        private void BuildWireAmpacityList()
        {
            // All seven collections are recreated before filling, so each call starts from empty.
            List<WireAmpacity> ampacityList = WireAmpacity.GetList(Doc);
            WireAmpacitiesMainBreakerTrip = new List<string>();
            WireAmpacitiesMainBreakerFrame = new List<string>();
            WireAmpacitiesPanel = new List<string>();
            WireAmpacitiesXFMR = new List<string>();
            WireAmpacityLabelToRecord = new Dictionary<string, WireAmpacity>();
            WireAmpacityAndSizeLabelToRecord = new Dictionary<string, WireAmpacity>();
            WireAmpacityIndexToRecord = new Dictionary<int, WireAmpacity>();

            //Add the custom entries at the top of the lists
            WireAmpacitiesMainBreakerTrip.Add(PanelEditViewModel.Display_Strings.sMainTripBusAmps);
            WireAmpacitiesMainBreakerFrame.Add(PanelEditViewModel.Display_Strings.sMainFrameBusAmps);

            foreach (WireAmpacity ampacity in ampacityList)
            {
                string sAmp = ampacity.iAmpacity.ToString();
                // Dictionary.Add throws ArgumentException on a repeated key, so every record needs
                // a distinct ToString label, a distinct size label and a distinct ixWireAmpacity.
                WireAmpacityLabelToRecord.Add(ampacity.ToString(), ampacity);
                WireAmpacityAndSizeLabelToRecord.Add(ampacity.WireAmpacityToStringWithSize(), ampacity);
                WireAmpacityIndexToRecord.Add(ampacity.ixWireAmpacity, ampacity);
                // Each amp list holds each value once, in first-seen order. For example, records
                // of 100, 100 and 200 give the panel list "100", "200", and the trip list the
                // custom entry followed by "100", "200".
                if (!WireAmpacitiesMainBreakerTrip.Contains(sAmp))
                {
                    WireAmpacitiesMainBreakerTrip.Add(sAmp);
                }
                if (!WireAmpacitiesMainBreakerFrame.Contains(sAmp))
                {
                    WireAmpacitiesMainBreakerFrame.Add(sAmp);
                }
                if (!WireAmpacitiesPanel.Contains(sAmp))
                {
                    WireAmpacitiesPanel.Add(sAmp);
                }
                if (!WireAmpacitiesXFMR.Contains(sAmp))
                {
                    WireAmpacitiesXFMR.Add(sAmp);
                }
            }
        }
        public UIDocument Uidoc { get; set; }
        public Document Doc { get; set; }
        public DMTable tblWireAmpacity { get; private set; }
        public IDictionary<string, WireAmpacity> WireAmpacityLabelToRecord { get; private set; }
        public IDictionary<string, WireAmpacity> WireAmpacityAndSizeLabelToRecord { get; private set; }
        public IDictionary<int, WireAmpacity> WireAmpacityIndexToRecord { get; private set; }
        public List<string> WireAmpacitiesMainBreakerTrip { get; private set; }
        public List<string> WireAmpacitiesMainBreakerFrame { get; private set; }
        public List<string> WireAmpacitiesPanel { get; private set; }
        public List<string> WireAmpacitiesXFMR { get; private set; }
        #endregion

        public List<WireSize> WireSizesAll { get; private set; }

    }
}
