using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Gathers the single-line, overcurrent-device and feeder-label graphics for the family-type
    /// editor, with lookups between display labels and family files.
    /// </summary>
    public class EditFamilyModel
    {
        public Document doc { get; private set; }

        public List<EquipmentGraphics.Group> oneLineGroupsPanel { get; private set; } =
            new List<EquipmentGraphics.Group>();

        public List<EquipmentGraphics.Group> oneLineGroupsTransformer { get; private set; } =
            new List<EquipmentGraphics.Group>();

        public List<EquipmentGraphics.Group> oneLineGroupsDevice { get; private set; } =
            new List<EquipmentGraphics.Group>();

        public List<EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } =
            new List<EquipmentGraphics.OneLine>();

        public List<FeederGraphics.Group> ocpGroups { get; private set; } =
            new List<FeederGraphics.Group>();

        public Dictionary<string, string> ocpFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> ocpFamilyToLabel { get; private set; }

        public List<FeederGraphics.OneLine> ocpOneLines { get; private set; } =
            new List<FeederGraphics.OneLine>();

        public List<string> OcpGroupNameList { get; private set; } = new List<string>();

        public List<FeederGraphics.Group> feederIdGroups { get; private set; } =
            new List<FeederGraphics.Group>();

        public Dictionary<string, string> feederIdFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> feederIdFamilyToLabel { get; private set; }

        public List<FeederGraphics.OneLine> feederIdOneLines { get; private set; } =
            new List<FeederGraphics.OneLine>();

        public List<string> FeederIdGroupNameList { get; private set; } = new List<string>();

        public Dictionary<string, string> scheduleValueToLabel { get; private set; }
        public Dictionary<string, string> scheduleLabelToValue { get; private set; }

        public EditFamilyModel(Document doc)
        {
            this.doc = doc;

            // Both graphics sources must be loaded before the Build methods run, since those read
            // the static lists filled here.
            EquipmentGraphics.Load(doc);
            FeederGraphics.Load(doc);
            BuildSingleLineList();
            BuildOcpGraphicList();
            BuildFeederIdGraphicList();
        }

        /// <summary>
        /// True when at least one family type has a name with a non-whitespace character; e.g. "  "
        /// is skipped, " A " counts.
        /// </summary>
        public static bool HasValidTypes(Document doc)
        {
            foreach (FamilyType t in doc.FamilyManager.Types)
            {
                string name = t.Name;
                if (name == string.Empty) continue;
                name = string.Concat(name.Where(c => !char.IsWhiteSpace(c)));
                if (name == "") continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads each distinct non-default family template named by any family type, so each
        /// template file is loaded at most once.
        /// </summary>
        public static void UpdateSLDFamilies(Document doc)
        {
            Family g = doc.OwnerFamily;
            DMElementInfo twi = ElementInfo.GetFamilyInfo(g);

            List<string> families = new List<string>();
            foreach (FamilyType ft in doc.FamilyManager.Types)
            {
                // Types with no stored row are skipped.
                if (!twi.TryGetInt(DMFamily.TypeName(ft.Name), out int rowId)) continue;

                if (twi.GetInt(rowId, OneLineFieldName.iOneLineFamily0) !=
                    OneLineFieldValue.iDefault)
                {
                    string familyTemplate = twi.GetString(rowId, OneLineFieldName.sOneLineFamily0);
                    if (familyTemplate != "**DEFAULT**" && !families.Contains(familyTemplate))
                    {
                        OneLineDiagram.LoadFamilySymbolList(familyTemplate, doc);
                        families.Add(familyTemplate);
                    }
                }

                if (twi.GetInt(rowId, OneLineFieldName.iOneLineFamily2) !=
                    OneLineFieldValue.iDefault)
                {
                    string familyTemplate = twi.GetString(rowId, OneLineFieldName.sOneLineFamily2);
                    if (familyTemplate != "**DEFAULT**" && !families.Contains(familyTemplate))
                    {
                        OneLineDiagram.LoadFamilySymbolList(familyTemplate, doc);
                        families.Add(familyTemplate);
                    }
                }

                if (twi.GetInt(rowId, DownstreamOCPFieldName.iFamily) !=
                    DownstreamOCPFieldValue.iDefault)
                {
                    string familyTemplate = twi.GetString(rowId, DownstreamOCPFieldName.sFamily);
                    if (familyTemplate != "**DEFAULT**" && !families.Contains(familyTemplate))
                    {
                        OneLineDiagram.LoadFamilySymbolList(familyTemplate, doc);
                        families.Add(familyTemplate);
                    }
                }

                if (twi.GetInt(rowId, FeederIdFieldName.iFamily) !=
                    FeederIdFieldValue.iDefault)
                {
                    string familyTemplate = twi.GetString(rowId, FeederIdFieldName.sFamily);
                    if (familyTemplate != "**DEFAULT**" && !families.Contains(familyTemplate))
                    {
                        OneLineDiagram.LoadFamilySymbolList(familyTemplate, doc);
                        families.Add(familyTemplate);
                    }
                }

                if (twi.GetInt(rowId, OCPFieldName.iFamily) !=
                    OCPFieldValue.iDefault)
                {
                    string familyTemplate = twi.GetString(rowId, OCPFieldName.sFamily);
                    if (familyTemplate == "**DEFAULT**") continue;
                    if (families.Contains(familyTemplate)) continue;
                    OneLineDiagram.LoadFamilySymbolList(familyTemplate, doc);
                    families.Add(familyTemplate);
                }
            }
        }

        private void BuildSingleLineList()
        {
            // One Line Diagram

            oneLineGroupsPanel = EquipmentGraphics.GroupListPanel.ToList();
            oneLineGroupsTransformer = EquipmentGraphics.GroupListTransformer.ToList();
            oneLineGroupsDevice = EquipmentGraphics.GroupListOther.ToList();

            // Copied, so the AddRange calls below leave EquipmentGraphics.OneLineListPanel as
            // loaded.
            oneLineOneLines = EquipmentGraphics.OneLineListPanel.ToList();
            oneLineOneLines.AddRange(EquipmentGraphics.OneLineListOther);
            oneLineOneLines.AddRange(EquipmentGraphics.OneLineListTransformer);
        }

        private void BuildOcpGraphicList()
        {
            // Fresh dictionaries per build; TryAdd keeps the first entry when a label or file
            // repeats, so later duplicates are dropped silently.
            ocpFamilyLabelToFamily = new Dictionary<string, string>();
            ocpFamilyToLabel = new Dictionary<string, string>();
            // The lookup uses the list that includes a "none" entry, while ocpOneLines below uses
            // the list without it.
            foreach (FeederGraphics.OneLine graphic in FeederGraphics.OCPGraphicListWithNone)
            {
                ocpFamilyLabelToFamily.TryAdd(graphic.Name, graphic.File);
                ocpFamilyToLabel.TryAdd(graphic.File, graphic.Name);
            }

            ocpGroups = FeederGraphics.OCPGroupList.ToList();
            ocpOneLines = FeederGraphics.OCPGraphicList.ToList();
            OcpGroupNameList = ocpGroups.Select(x => x.Name).ToList();
        }

        private void BuildFeederIdGraphicList()
        {
            // Same first-wins rule as the OCP lookups: a repeated label or file keeps its first
            // pairing.
            feederIdFamilyLabelToFamily = new Dictionary<string, string>();
            feederIdFamilyToLabel = new Dictionary<string, string>();
            foreach (FeederGraphics.OneLine graphic in FeederGraphics.FeederIdGraphicListWithNone)
            {
                feederIdFamilyLabelToFamily.TryAdd(graphic.Name, graphic.File);
                feederIdFamilyToLabel.TryAdd(graphic.File, graphic.Name);
            }

            feederIdGroups = FeederGraphics.FeederIdGroupList.ToList();
            feederIdOneLines = FeederGraphics.FeederIdGraphicList.ToList();
            FeederIdGroupNameList = feederIdGroups.Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Returns an empty list when no group has that name; when names repeat, only the first
        /// matching group is used.
        /// </summary>
        private static List<FeederGraphics.OneLine> GraphicsInGroup(
            List<FeederGraphics.Group> groups,
            List<FeederGraphics.OneLine> oneLines, string sGroupName)
        {
            FeederGraphics.Group group = groups.FirstOrDefault(x => x.Name == sGroupName);
            return group == null ? new List<FeederGraphics.OneLine>() :
                oneLines.Where(x => x.GroupId == group.Id).ToList();
        }

        /// <summary>
        /// Returns null when the family has no graphic or its group id matches no group.
        /// </summary>
        private static string GroupNameForFamily(
            List<FeederGraphics.Group> groups,
            List<FeederGraphics.OneLine> oneLines, string sFamily)
        {
            FeederGraphics.OneLine graphic = oneLines.FirstOrDefault(x => x.File == sFamily);
            if (graphic == null) return null;
            FeederGraphics.Group group = groups.FirstOrDefault(x => x.Id == graphic.GroupId);
            return group?.Name;
        }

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
    }
}
