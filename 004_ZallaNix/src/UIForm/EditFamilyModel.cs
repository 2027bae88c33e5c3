/*
 * Gathers, for a family document, the single-line, OCP and feeder-ID graphic data that an editing
 * form binds to. The constructor runs the EquipmentGraphics and FeederGraphics Load calls for the
 * document. The three Build methods then copy those static lists into this instance and build
 * label/file dictionaries for OCP and feeder-ID graphics. The public lookup methods answer group
 * questions against these copies through two shared static helpers. The two static methods stand
 * apart: one tests whether any family type has a non-blank name, and the other loads the
 * single-line families named by the types' stored settings.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZallaNix.UIForm;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

using ZallaNix.Utilities;
using OneLineDiagram;

using Architecture = Autodesk.Revit.DB.Architecture;
using Element = Autodesk.Revit.DB.Element;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using View = Autodesk.Revit.DB.View;
using ElementId = Autodesk.Revit.DB.ElementId;
using Group = OneLineDiagram.EquipmentGraphics.Group;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Instance state is filled once, in the constructor. Every list and dictionary has a private
    /// setter, so callers can read them but not replace them.
    /// </summary>
    public class EditFamilyModel
    {
        public Document doc { get; private set; }

        public List<Group> oneLineGroupsPanel { get; private set; } = [];
        public List<Group> oneLineGroupsTransformer { get; private set; } = [];
        public List<Group> oneLineGroupsDevice { get; private set; } = [];
        public List<OneLineDiagram.EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } = [];

        /// <summary>
        /// Inverse pair filled by BuildOcpGraphicList: display label to family file, and family
        /// file back to label.
        /// </summary>
        public Dictionary<string, string> ocpFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> ocpFamilyToLabel { get; private set; }
        public List<OneLineDiagram.FeederGraphics.Group> ocpGroups { get; private set; } = [];
        public List<OneLineDiagram.FeederGraphics.OneLine> ocpOneLines { get; private set; } = [];
        public List<string> OcpGroupNameList { get; private set; } = [];

        public Dictionary<string, string> feederIdFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> feederIdFamilyToLabel { get; private set; }
        public List<OneLineDiagram.FeederGraphics.Group> feederIdGroups { get; private set; } = [];
        public List<OneLineDiagram.FeederGraphics.OneLine> feederIdOneLines { get; private set; } = [];
        public List<string> FeederIdGroupNameList { get; private set; } = [];

        public Dictionary<string, string> scheduleValueToLabel { get; private set; }
        public Dictionary<string, string> scheduleLabelToValue { get; private set; }

        /// <summary>
        /// Returns the one-line graphics whose GroupId matches the Id of the first group named
        /// exactly sGroupName. An unknown name gives an empty list rather than null, and if two
        /// groups share a name, only the first group's graphics are returned.
        /// </summary>
        private static List<OneLineDiagram.FeederGraphics.OneLine> GraphicsInGroup(List<OneLineDiagram.FeederGraphics.Group> groups, List<OneLineDiagram.FeederGraphics.OneLine> oneLines, string sGroupName)
        {
            // Find the group first.
            OneLineDiagram.FeederGraphics.Group group = groups.FirstOrDefault(x => x.Name == sGroupName);
            if (group == null) { return []; }
            return [.. oneLines.Where(x => x.GroupId == group.Id)];
        }

        /// <summary>
        /// Works the other way from GraphicsInGroup: the first graphic whose File equals sFamily
        /// gives a GroupId, which is mapped to a group name. Returns null when no graphic uses the
        /// file, or when its GroupId matches no group.
        /// </summary>
        private static string GroupNameForFamily(List<OneLineDiagram.FeederGraphics.Group> groups, List<OneLineDiagram.FeederGraphics.OneLine> oneLines, string sFamily)
        {
            // Find the one line
            OneLineDiagram.FeederGraphics.OneLine oneLine = oneLines.FirstOrDefault(x => x.File == sFamily);
            if (oneLine == null) { return null; }

            // Find the group.
            OneLineDiagram.FeederGraphics.Group group = groups.FirstOrDefault(x => x.Id == oneLine.GroupId);
            return group?.Name;
        }

        /// <summary>
        /// The four public lookups pass this instance's copied OCP or feeder-ID lists to the static
        /// helpers, so results reflect the lists as they were copied at construction.
        /// </summary>
        public List<OneLineDiagram.FeederGraphics.OneLine> OcpGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(ocpGroups, ocpOneLines, sGroupName);
        }

        public string OcpGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(ocpGroups, ocpOneLines, sFamily);
        }

        public List<OneLineDiagram.FeederGraphics.OneLine> FeederIdGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(feederIdGroups, feederIdOneLines, sGroupName);
        }

        public string FeederIdGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(feederIdGroups, feederIdOneLines, sFamily);
        }

        public EditFamilyModel(Document doc)
        {
            this.doc = doc;
            // The Build methods below read static lists on EquipmentGraphics and FeederGraphics,
            // so both Load calls for this document run before them.
            OneLineDiagram.EquipmentGraphics.Load(doc);
            OneLineDiagram.FeederGraphics.Load(doc);

            // Build SLD tab lists.
            BuildSingleLineList();

            // Build All OCP tab lists.
            BuildOcpGraphicList();

            // Build All FeederId tab lists.
            BuildFeederIdGraphicList();
        }

        /// <summary>
        /// Returns true at the first family type whose name still has characters after every
        /// whitespace character is stripped. A name made only of spaces or tabs is passed over, and
        /// with no types, or only blank names, the result is false.
        /// </summary>
        public static bool HasValidTypes(Document doc)
        {
            foreach (FamilyType type in doc.FamilyManager.Types)
            {
                string name = type.Name;
                if (name == string.Empty) { continue; }
                name = name.Replace(" ", ""); // Remove spaces from the name.
                name = new string([.. name.Where(c => !char.IsWhiteSpace(c))]); // Remove whitespace characters.
                if (name == "") { continue; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each family type that has an entry in the owner family's element info, checks five
        /// single-line settings: panel feeder, equipment, downstream OCP, feeder ID and OCP. When a
        /// setting's integer field differs from its default value, its string field names a family.
        /// That family is loaded unless the name is the placeholder checked below or was already
        /// loaded during this call.
        /// </summary>
        public static void UpdateSLDFamilies(Document doc)
        {
            // Get the existing OneLineFamily names. This shared parameter is present in all Fire, Elec, and Data EDWO
            // families.
            Family family = doc.OwnerFamily;
            DMElementInfo eInfo = ElementInfo.GetFamilyInfo(family);

            // Names already loaded during this call, so two types that point at the same family
            // trigger only one load.
            List<string> loaded = [];

            // For each type, load the single line families it refers to.
            foreach (FamilyType type in doc.FamilyManager.Types)
            {
                // Only continue with valid types.
                if (!eInfo.TryGetInt(DMFamily.TypeName(type.Name), out int iType)) { continue; }
                // Single line = panel feeder sld fam
                if (eInfo.GetInt(iType, OneLineFieldName.iOneLineFamily0) != OneLineFieldValue.iDefault)
                {
                    string line = eInfo.GetString(iType, OneLineFieldName.sOneLineFamily0)!;
                    // The placeholder string is never loaded, even when the integer field is not
                    // at its default.
                    if (line != "**DEFAULT**" && !loaded.Contains(line))
                    {
                        OneLineDiagram.OneLineDiagram.LoadFamilySymbolList(line, doc);
                        loaded.Add(line);
                    }
                }
                // Single line = equipment sld fam
                if (eInfo.GetInt(iType, OneLineFieldName.iOneLineFamily2) != OneLineFieldValue.iDefault)
                {
                    string line = eInfo.GetString(iType, OneLineFieldName.sOneLineFamily2)!;
                    if (line != "**DEFAULT**" && !loaded.Contains(line))
                    {
                        OneLineDiagram.OneLineDiagram.LoadFamilySymbolList(line, doc);
                        loaded.Add(line);
                    }
                }
                // Single line - downstream OCP
                if (eInfo.GetInt(iType, DownstreamOCPFieldName.iFamily) != DownstreamOCPFieldValue.iDefault)
                {
                    string line = eInfo.GetString(iType, DownstreamOCPFieldName.sFamily)!;
                    if (line != "**DEFAULT**" && !loaded.Contains(line))
                    {
                        OneLineDiagram.OneLineDiagram.LoadFamilySymbolList(line, doc);
                        loaded.Add(line);
                    }
                }
                // Single line - FeederID
                if (eInfo.GetInt(iType,FeederIdFieldName.iFamily) != FeederIdFieldValue.iDefault)
                {
                    string line = eInfo.GetString(iType,FeederIdFieldName.sFamily)!;
                    if (line != "**DEFAULT**" && !loaded.Contains(line))
                    {
                        OneLineDiagram.OneLineDiagram.LoadFamilySymbolList(line, doc);
                        loaded.Add(line);
                    }
                }
                // Single line - OCP
                if (eInfo.GetInt (iType, OCPFieldName.iFamily) != OCPFieldValue.iDefault)
                {
                    string line = eInfo.GetString(iType, OCPFieldName.sFamily)!;
                    if (line != "**DEFAULT**" && !loaded.Contains(line))
                    {
                        OneLineDiagram.OneLineDiagram.LoadFamilySymbolList(line, doc);
                        loaded.Add(line);
                    }
                }
            }
        }

        /// <summary>
        /// Panel, transformer and device groups are kept in separate lists. All one-line graphics
        /// go into a single list, in the order panel, other, transformer.
        /// </summary>
        private void BuildSingleLineList()
        {
            // The lists are copied, so a change here does not change the EquipmentGraphics
            // lists.
            this.oneLineGroupsPanel = [.. OneLineDiagram.EquipmentGraphics.GroupListPanel];
            this.oneLineGroupsTransformer = [.. OneLineDiagram.EquipmentGraphics.GroupListTransformer];
            this.oneLineGroupsDevice = [.. OneLineDiagram.EquipmentGraphics.GroupListOther];
            this.oneLineOneLines = [.. OneLineDiagram.EquipmentGraphics.OneLineListPanel];
            oneLineOneLines.AddRange(OneLineDiagram.EquipmentGraphics.OneLineListOther);
            oneLineOneLines.AddRange(OneLineDiagram.EquipmentGraphics.OneLineListTransformer);
        }

        private void BuildOcpGraphicList()
        {
            // TryAdd keeps the first entry when a key repeats: if two graphics share a label, the
            // label maps to the earlier file, and the same holds for a shared file.
            ocpFamilyLabelToFamily = [];
            ocpFamilyToLabel = [];
            foreach (OneLineDiagram.FeederGraphics.OneLine oneLine in OneLineDiagram.FeederGraphics.OCPGraphicListWithNone) 
            {
                ocpFamilyLabelToFamily.TryAdd(oneLine.Name, oneLine.File);
                ocpFamilyToLabel.TryAdd(oneLine.File, oneLine.Name);
            }

            // Groups and graphics come from OCPGraphicList, not the WithNone list used for the
            // dictionaries, so group lookups draw on a different source than label lookups.
            this.ocpGroups = [.. OneLineDiagram.FeederGraphics.OCPGroupList];
            this.ocpOneLines = [.. OneLineDiagram.FeederGraphics.OCPGraphicList];
            this.OcpGroupNameList = [.. ocpGroups.Select(x => x.Name)];
        }

        private void BuildFeederIdGraphicList()
        {
            // Same build as the OCP lists, using the feeder-ID sources; a repeated key again keeps
            // its first entry.
            feederIdFamilyLabelToFamily = [];
            feederIdFamilyToLabel = [];
            foreach (OneLineDiagram.FeederGraphics.OneLine oneLine in OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone)
            {
                feederIdFamilyLabelToFamily.TryAdd(oneLine.Name, oneLine.File);
                feederIdFamilyToLabel.TryAdd(oneLine.File, oneLine.Name);
            }

            this.feederIdGroups = [.. OneLineDiagram.FeederGraphics.FeederIdGroupList];
            feederIdOneLines = [.. OneLineDiagram.FeederGraphics.FeederIdGraphicList];
            this.FeederIdGroupNameList = [.. feederIdGroups.Select(x => x.Name)];
        }
    }
}
