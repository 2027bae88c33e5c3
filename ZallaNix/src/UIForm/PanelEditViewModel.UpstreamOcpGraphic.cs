/*
 * Handles the upstream OCP graphic pickers of a panel editor: a group list, a graphic (family)
 * list and a type list for the first feeder, and group and graphic controls for a second feeder.
 * Each picker exposes an item source, a selected item and an enabled flag, and reports changes
 * through RaisePropertyChanged. The UpstreamOcpFamilyItemSource getter does most of the work. It
 * reads the selected panels' stored custom flag and graphic, or the panel family's defaults
 * through per-panel caches, and works out whether values vary. From that it rebuilds the group
 * list and selection and the type list. Picking a group goes through ApplyGraphicGroupChange,
 * which writes family and type through save delegates passed to SaveField; picking a graphic or
 * type saves directly, and each change sets updateOneLine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Application = Autodesk.Revit.ApplicationServices.Application;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Sets sCustomOneLineType on the panel's class object and then commits the panel info with
        /// SaveDuringTransaction. The signature matches the (PanelListItem, string) save delegates
        /// used elsewhere in this class.
        /// </summary>
        private void OneLineTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo panelInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(
                "sCustomOneLineType", value
            );
            panelInfo.SaveDuringTransaction();
        }

        #region upstream OCP first feeder graphic group abstraction

        /// <summary>
        /// Builds the group list in a fixed order. The mixed-value marker comes first, and only
        /// when varies is set. Then come the default entry, the None name and the set's group
        /// names. The orphan group goes last. For example, with varies false, group names A and B,
        /// and orphan C, the list is default entry, None name, A, B, C.
        /// </summary>
        private List<string> BuildGraphicGroupItemSource(
            GraphicGroupSet set,
            string defaultEntry,
            bool varies,
            string orphanGroup
            )
        {
            List<string> source = new List<string>();
            if (varies)
            {
                source.Add(EditMultiUtil.Varies);
            }
            source.Add(defaultEntry);
            source.Add(OneLineDiagram.FeederGraphics.NoneName);
            source.AddRange(set.GroupNames);
            // A null orphan adds nothing. The Contains check keeps the list free of a duplicate
            // when the orphan name is already one of the entries.
            if (orphanGroup != null && !source.Contains(orphanGroup))
            {
                source.Add(orphanGroup);
            }
            return source;
        }

        /// <summary>
        /// Picks the selected group by precedence: the mixed-value marker wins, then a non-custom
        /// panel gets the default entry, then the None file maps to the None name. Otherwise the
        /// result is the group that owns the family, or sCustomOcpGroup when no group claims it.
        /// That is the same orphan entry the caller adds to the list, so the selection always has a
        /// matching item.
        /// </summary>
        private string GetGraphicGroupSelectedItem(
            GraphicGroupSet set,
            bool bCustom,
            string sCustomFamily,
            string defaultEntry,
            bool varies
            )
        {
            if (varies)
                return EditMultiUtil.Varies;
            if (!bCustom)
                return defaultEntry;
            if (sCustomFamily == OneLineDiagram.FeederGraphics.NoneFile)
                return OneLineDiagram.FeederGraphics.NoneName;
            return set.GroupNameForFamily(sCustomFamily) ?? sCustomOcpGroup;
        }

        /// <summary>
        /// True for entries with no dependent graphics, meaning any name the set does not list,
        /// such as the default entry or the mixed-value marker. sCustomOcpGroup is checked first
        /// and never counts as fixed, because it stands for a single custom graphic.
        /// </summary>
        private bool IsFixedGraphicGroup(GraphicGroupSet set, string groupName)
        {
            if (groupName == sCustomOcpGroup)
                return false;
            return !set.GroupNames.Contains(groupName);
        }

        /// <summary>
        /// Returns the label already mapped to the family. For an unknown family, the family name
        /// becomes its own label in both dictionaries and in the list, so a later label-to-family
        /// lookup (as in UpstreamOcpFamilySave) resolves. For example, an unmapped family F gives F
        /// to F both ways, F is added to the list, and the method returns F. The passed Model
        /// collections are changed in place.
        /// </summary>
        private string GraphicLabelForFamily(
            string sFamily,
            Dictionary<string, string> labelToFamily,
            Dictionary<string, string> familyToLabel,
            List<string> labelList
            )
        {
            if (familyToLabel.ContainsKey(sFamily))
            {
                return familyToLabel[sFamily];
            }
            labelToFamily[sFamily] = sFamily;
            familyToLabel[sFamily] = sFamily;
            if (!labelList.Contains(sFamily))
            {
                labelList.Add(sFamily);
            }
            return sFamily;
        }

        /// <summary>
        /// Turns a group choice into saved values for every panel handled by SaveField. Nothing is
        /// written for the mixed-value entry or for the custom group, so each panel keeps its
        /// stored values. The None name is written to both family and type. An empty group stores
        /// the group name as the family. Otherwise the group's first graphic becomes the family,
        /// and its default type becomes the type.
        /// </summary>
        private void ApplyGraphicGroupChange(
            GraphicGroupSet set,
            string groupName,
            Action<PanelListItem, string> familySave,
            Action<PanelListItem, string> typeSave
            )
        {
            if (IsVaries(groupName))
                return;
            if (groupName == OneLineDiagram.FeederGraphics.NoneName)
            {
                // Family and type are both set to the None name, so the type list later collapses
                // to that single entry.
                SaveField(familySave, OneLineDiagram.FeederGraphics.NoneName);
                SaveField(typeSave, OneLineDiagram.FeederGraphics.NoneName);
                return;
            }
            // The custom group has no graphics to choose from, so returning here keeps the panel's
            // stored custom family and type untouched.
            if (groupName == sCustomOcpGroup)
                return;
            List<OneLineDiagram.FeederGraphics.OneLine> graphics = set.GraphicsInGroup(groupName);
            if (graphics.Count == 0)
            {
                // With no graphics in the group, the group name itself is stored as the family and
                // the type is left as it was.
                SaveField(familySave, groupName);
                return;
            }
            OneLineDiagram.FeederGraphics.OneLine graphic = graphics.First();
            SaveField(familySave, graphic.Name);
            // The type comes from the family's default type. If that is null or empty, the first
            // entry of the family's type list is used instead. When the list is empty,
            // FirstOrDefault gives null, which is stored below as an empty string.
            string sType = OneLineDiagram.GetDefaultTypeFromFamily(graphic.File, doc);
            if (string.IsNullOrEmpty(sType))
            {
                sType = OneLineDiagram.FeederGraphics.TypeList(graphic.File, doc).FirstOrDefault();
            }
            SaveField(typeSave, sType ?? "");
            // The existence check runs after both fields are saved, using the graphic's file
            // rather than its display name.
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(
                doc,
                graphic.File,
                OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL
            );
        }

        /// <summary>
        /// Created on first read and then reused. The three members are bound to Model's OCP group
        /// lookups, so the shared group helpers above can work on OCP groups.
        /// </summary>
        private GraphicGroupSet OcpGroupSet
        {
            get
            {
                if (_ocpGroupSet == null)
                {
                    _ocpGroupSet = new GraphicGroupSet
                    {
                        GroupNames = Model.OcpGroupNameList,
                        GroupNameForFamily = Model.OcpGroupNameForFamily,
                        GraphicsInGroup = Model.OcpGraphicsInGroup,
                    };
                }
                return _ocpGroupSet; 
            }
        }

        /// <summary>
        /// Same lazy pattern as OcpGroupSet, but bound to Model's feeder id group lookups.
        /// </summary>
        private GraphicGroupSet FeederIdGroupSet
        {
            get
            {
                if (_feederIdGroupSet == null)
                {
                    _feederIdGroupSet = new GraphicGroupSet
                    {
                        GroupNames = Model.FeederIdGroupNameList,
                        GroupNameForFamily = Model.FeederIdGroupNameForFamily,
                        GraphicsInGroup = Model.FeederIdGraphicsInGroup,
                    };
                }
                return _feederIdGroupSet; 
            }
        }

        #endregion

        #region upstream OCP first feeder graphic group

        public bool UpstreamOcpGroupVisible
        {
            get { return true; }
        }

        private bool _upstreamOcpGroupIsEnabled { get; set; }

        /// <summary>
        /// The setter raises a change on every assignment, even when the value is unchanged.
        /// </summary>
        public bool UpstreamOcpGroupIsEnabled
        {
            get { return _upstreamOcpGroupIsEnabled; }
            set
            {
                _upstreamOcpGroupIsEnabled = value;
                RaisePropertyChanged("UpstreamOcpGroupIsEnabled");
            }
        }

        private List<string> upstreamOcpGroupItemSource { get; set; }

        /// <summary>
        /// The group list is only filled as a side effect of the UpstreamOcpFamilyItemSource
        /// getter. When it is still null, reading that getter builds it, and the change
        /// notification makes the graphic binding read again. On that first read this getter
        /// returns the freshly built list.
        /// </summary>
        public List<string> UpstreamOcpGroupItemSource
        {
            get
            {
                if (upstreamOcpGroupItemSource == null)
                {
                    List<string> temp = UpstreamOcpFamilyItemSource;
                    RaisePropertyChanged("UpstreamOcpFamilyItemSource");
                }
                return upstreamOcpGroupItemSource;
            }
        }

        public string UpstreamOcpGroupSelectedItem
        {
            get { return upstreamOcpGroupSelectedItem; }
            set { SetUpstreamOcpGroupSelectedItem(value); }
        }

        /// <summary>
        /// Null or empty values and unchanged values are ignored. Without this, re-reading the
        /// rebuilt list with the same selection would save again. The group change is saved before
        /// the dependent notifications are raised, so the graphic and type getters then rebuild
        /// from the new stored values.
        /// </summary>
        private void SetUpstreamOcpGroupSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            if (upstreamOcpGroupSelectedItem == value)
            {
                return;
            }
            upstreamOcpGroupSelectedItem = value;
            RaisePropertyChanged("UpstreamOcpGroupSelectedItem");
            ApplyGraphicGroupChange(
                OcpGroupSet,
                value,
                UpstreamOcpFamilySave,
                UpstreamOcpTypeSave
            );
            RaisePropertyChanged("UpstreamOcpFamilyItemSource");
            RaisePropertyChanged("UpstreamOcpFamilySelectedItem");
            RaisePropertyChanged("UpstreamOcpTypeItemSource");
            RaisePropertyChanged("UpstreamOcpTypeSelectedItem");
            // Tells the one-line update logic that the diagram needs refreshing.
            updateOneLine = true;
        }

        #endregion

        #region upstream OCP first feeder graphic

        public bool UpstreamOcpFamilyVisible
        {
            get { return true; }
        }

        private bool _upstreamOcpFamilyIsEnabled { get; set; }

        public bool UpstreamOcpFamilyIsEnabled
        {
            get { return _upstreamOcpFamilyIsEnabled; }
            set
            {
                _upstreamOcpFamilyIsEnabled = value;
                RaisePropertyChanged("UpstreamOcpFamilyIsEnabled");
            }
        }

        /// <summary>
        /// Caches are keyed by panel id, with separate dictionaries for feeder 1 and feeder 2. Any
        /// other feeder number is ignored and nothing is cached.
        /// </summary>
        private void SetUpstreamOcpGraphicAndTypeFromFamilyCache(
            PanelListItem pli, 
            string upstreamOcpGraphic,
            string upstreamOcpType,
            int iFeederNum
        )
        {
            if (iFeederNum == 1)
            {
                _upstreamOcpGraphicFamilyCache[pli.PanelId] = upstreamOcpGraphic;
                _upstreamOcpTypeFamilyCache[pli.PanelId] = upstreamOcpType;
            }
            else if (iFeederNum == 2)
            {
                _upstreamOcpGraphicFamilyCache2[pli.PanelId] = upstreamOcpGraphic;
                _upstreamOcpTypeFamilyCache2[pli.PanelId] = upstreamOcpType;
            }
        }

        /// <summary>
        /// A null item gives sUseUpstreamOCP for both outputs. A cache hit returns the cached type
        /// and the cached graphic mapped to its label. Otherwise the values are read from the panel
        /// family's per-type OCP fields. Only a custom family result is cached, so non-custom
        /// panels are read again on every call. The cache stores the already-mapped label, and the
        /// label lookup runs again on the next read.
        /// </summary>
        private void GetUpstreamOcpGraphicAndTypeFromFamily(
            PanelListItem pli, 
            int iFeederNum, 
            out string upstreamOcpGraphic,
            out string upstreamOcpType
        )
        {
            if (pli == null)
            {
                upstreamOcpGraphic = Display_Strings.sUseUpstreamOCP;
                upstreamOcpType = Display_Strings.sUseUpstreamOCP;
            }
            else if (
                iFeederNum == 1 && 
                _upstreamOcpGraphicFamilyCache.ContainsKey(pli.PanelId) &&
                _upstreamOcpTypeFamilyCache.ContainsKey(pli.PanelId)
            )
            {
                upstreamOcpGraphic = _upstreamOcpGraphicFamilyCache[pli.PanelId];
                upstreamOcpType = _upstreamOcpTypeFamilyCache[pli.PanelId];
                if (Model.UpstreamOcpGraphicFamilyToLabel.ContainsKey(upstreamOcpGraphic))
                {
                    upstreamOcpGraphic = Model.UpstreamOcpGraphicFamilyToLabel[upstreamOcpGraphic];
                }
            }
            else if (
                iFeederNum == 2 && 
                _upstreamOcpGraphicFamilyCache2.ContainsKey(pli.PanelId) &&
                _upstreamOcpTypeFamilyCache2.ContainsKey(pli.PanelId)
            )
            {
                upstreamOcpGraphic = _upstreamOcpGraphicFamilyCache2[pli.PanelId];
                upstreamOcpType = _upstreamOcpTypeFamilyCache2[pli.PanelId];
                if (Model.UpstreamOcpGraphicFamilyToLabel.ContainsKey(upstreamOcpGraphic))
                {
                    upstreamOcpGraphic = Model.UpstreamOcpGraphicFamilyToLabel[upstreamOcpGraphic];
                }
            }
            else
            {
                DMElementInfo panelInfo = pli.InfoFamilyClassObject.Info;
                // The family info's integer for this symbol's type name serves as the index for
                // the per-type OCP fields read below.
                int iPanelType = pli.InfoFamilyClassObject.Info.GetInt(
                    DMFamily.TypeName(pli.fi.Symbol.Name)
                );
                int upstreamOcpFamily = panelInfo.GetInt(
                    iPanelType, OneLineDiagram.OCPFieldName.iFamily
                );
                // Only the custom value leads to stored graphic and type strings. Every other
                // family setting falls back to sUseUpstreamOCP for both.
                if (upstreamOcpFamily == OneLineDiagram.OCPFieldValue.iCustom)
                {
                    upstreamOcpGraphic = panelInfo.GetString(
                        iPanelType, OneLineDiagram.OCPFieldName.sFamily
                    );
                    if (Model.UpstreamOcpGraphicFamilyToLabel.ContainsKey(upstreamOcpGraphic))
                    {
                        upstreamOcpGraphic = Model.UpstreamOcpGraphicFamilyToLabel[upstreamOcpGraphic];
                    }
                    upstreamOcpType = panelInfo.GetString(
                        iPanelType, OneLineDiagram.OCPFieldName.sType
                    );
                    SetUpstreamOcpGraphicAndTypeFromFamilyCache(
                        pli,
                        upstreamOcpGraphic,
                        upstreamOcpType,
                        iFeederNum
                    );
                }
                else
                {
                    upstreamOcpGraphic = Display_Strings.sUseUpstreamOCP;
                    upstreamOcpType = Display_Strings.sUseUpstreamOCP;
                }
            }
        }

        public List<string> UpstreamOcpFamilyItemSource
        {
            get
            {
                // Every return path passes the flag returned by TurnOn_IgnoreSave_UpdatingField
                // back to TurnOff_IgnoreSave_UpdatingField, so the field assignments and the type
                // rebuild below happen inside that window.
                bool saveTurnedOn = TurnOn_IgnoreSave_UpdatingField();
                string upstreamOcpGraphic;
                string upstreamOcpType;
                GetUpstreamOcpGraphicAndTypeFromFamily(
                    FirstSelectedPanelListItem,
                    1,
                    out upstreamOcpGraphic,
                    out upstreamOcpType
                );
                string upstreamOcpGraphic2;
                string upstreamOcpType2;
                // Each selected panel's feeder-1 graphic is compared with the first panel's. After
                // one mismatch the value becomes the mixed-value marker, and later panels only
                // compare against that marker.
                foreach (PanelListItem item in SelectedPanels)
                {
                    GetUpstreamOcpGraphicAndTypeFromFamily(
                        item,
                        1,
                        out upstreamOcpGraphic2,
                        out upstreamOcpType2
                    );
                    if (upstreamOcpGraphic2 != upstreamOcpGraphic)
                    {
                        upstreamOcpGraphic = EditMultiUtil.Varies;
                    }
                }

                // When every selected panel has the distribution-equipment device bit, the entry
                // is wrapped with DMFamily.FamilyDefault; otherwise the raw graphic is used. An
                // empty selection makes All return true.
                string defaultEntry = SelectedPanels.All(x =>
                    ((x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType)
                     & FamilyOptions.iDevice_distributionEquipment) != 0)
                ) ? DMFamily.FamilyDefault(upstreamOcpGraphic) : upstreamOcpGraphic;

                bool bCustomUpstreamOCPFamily = false;
                string sCustomUpstreamOCPFamily = "";
                if (FirstSelectedPanelListItem != null)
                {
                    bCustomUpstreamOCPFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool(
                        "bCustomUpstreamOCPFamily"
                    );
                    sCustomUpstreamOCPFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(
                        "sCustomUpstreamOCPFamily"
                    );
                }

                // Both checks compare each selected panel against the first one. With a single
                // panel they are false, and SinglePanel also suppresses them below.
                bool bCustomUpstreamOCPFamilyVaries =
                    (!SelectedPanels.All(x =>
                        x.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily") == bCustomUpstreamOCPFamily
                    ));

                bool sCustomUpstreamOCPFamilyVaries =
                    (!SelectedPanels.All(x =>
                        x.InfoPanelClassObject.GetString("sCustomUpstreamOCPFamily") == sCustomUpstreamOCPFamily
                    ));

                // The list shows the mixed-value entry only when several panels are selected and
                // the custom flag or the stored custom graphic differs across them.
                bool bVaries = (!SinglePanel) && (bCustomUpstreamOCPFamilyVaries || sCustomUpstreamOCPFamilyVaries);

                // An orphan entry is added only for a single, custom, non-None family that no OCP
                // group claims. This gives the sCustomOcpGroup selection from
                // GetGraphicGroupSelectedItem an item to match in the list.
                string orphanGroup = null;
                if (
                    !bVaries & 
                    bCustomUpstreamOCPFamily && 
                    sCustomUpstreamOCPFamily != OneLineDiagram.FeederGraphics.NoneFile &&
                    Model.OcpGroupNameForFamily(sCustomUpstreamOCPFamily) == null
                )
                {
                    orphanGroup = sCustomOcpGroup;
                }
                upstreamOcpGroupItemSource = BuildGraphicGroupItemSource(
                    OcpGroupSet, defaultEntry, bVaries, orphanGroup
                );
                RaisePropertyChanged("UpstreamOcpGroupItemSource");

                // The selection is assigned to the backing field, not the property, so
                // SetUpstreamOcpGroupSelectedItem and its save do not run during this rebuild.
                upstreamOcpGroupSelectedItem = GetGraphicGroupSelectedItem(
                    OcpGroupSet, bCustomUpstreamOCPFamily, sCustomUpstreamOCPFamily, defaultEntry, bVaries
                );
                RaisePropertyChanged("UpstreamOcpGroupSelectedItem");
                UpstreamOcpGroupIsEnabled = true;

                // For non-custom panels, or a fixed entry such as None or the default entry, the
                // graphic and type lists collapse to the group entry and both are disabled. For
                // example, a non-custom panel gets the default entry as group, graphic and type.
                // Backing fields are set directly, so nothing is saved.
                if (!bCustomUpstreamOCPFamily || IsFixedGraphicGroup(OcpGroupSet, upstreamOcpGroupSelectedItem))
                {
                    // no dependent graphics
                    List<string> source = new List<string>() { upstreamOcpGroupSelectedItem };
                    upstreamOcpFamilySelectedItem = upstreamOcpGroupSelectedItem;
                    RaisePropertyChanged("UpstreamOcpFamilySelectedItem");
                    UpstreamOcpFamilyIsEnabled = false;
                    upstreamOcpTypeItemSource = new List<string>() { upstreamOcpGroupSelectedItem };
                    RaisePropertyChanged("UpstreamOcpTypeItemSource");
                    upstreamOcpTypeSelectedItem = upstreamOcpGroupSelectedItem;
                    RaisePropertyChanged("UpstreamOcpTypeSelectedItem");
                    UpstreamOcpTypeIsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(saveTurnedOn);
                    return source;
                }

                // The stored custom family is turned into its label, and is registered as its own
                // label if Model does not know it yet.
                string label = GraphicLabelForFamily(
                    sCustomUpstreamOCPFamily,
                    Model.UpstreamOcpGraphicLabelToFamily,
                    Model.UpstreamOcpGraphicFamilyToLabel,
                    Model.UpstreamOcpGraphicLabelList
                );
                List<string> lst;
                // The custom group offers only the stored graphic's label. A real group offers the
                // names of all its graphics.
                if (upstreamOcpGroupSelectedItem == sCustomOcpGroup)
                {
                    lst = new List<string> { label };
                }
                else
                {
                    lst = Model.OcpGraphicsInGroup(upstreamOcpGroupSelectedItem)
                        .Select(x => x.Name).ToList();
                }
                List<string> source2 = lst;
                UpstreamOcpFamilyIsEnabled = true;
                // If the stored label is not among the group's graphics, the first graphic is
                // shown instead, or an empty string for an empty group.
                if (!source2.Contains(label))
                {
                    label = source2.FirstOrDefault() ?? "";
                }
                upstreamOcpFamilySelectedItem = label;
                RaisePropertyChanged("UpstreamOcpFamilySelectedItem");
                // SetUpstreamOcpTypeItemSource assigns UpstreamOcpTypeSelectedItem through its
                // property, so SaveField runs for the type here as well, inside the window opened
                // above.
                SetUpstreamOcpTypeItemSource();
                RaisePropertyChanged("UpstreamOcpTypeItemSource");
                RaisePropertyChanged("UpstreamOcpTypeSelectedItem");
                TurnOff_IgnoreSave_UpdatingField(saveTurnedOn);
                return source2;
            }
        }

        public string UpstreamOcpFamilySelectedItem
        {
            get { return upstreamOcpFamilySelectedItem; }
            set { SetUpstreamOcpFamilySelectedItem(value); }
        }

        /// <summary>
        /// Saves the label for each panel handled by SaveField and then rebuilds the type list,
        /// which also saves a type through the type property. The family existence check runs only
        /// for real graphic labels, meaning not a family-default entry and not sUseUpstreamOCP, and
        /// only when the label maps to a family.
        /// </summary>
        private void SetUpstreamOcpFamilySelectedItem(string value)
        {
            upstreamOcpFamilySelectedItem = value;
            SaveField(UpstreamOcpFamilySave, value);
            RaisePropertyChanged("UpstreamOcpFamilySelectedItem");
            SetUpstreamOcpTypeItemSource();
            RaisePropertyChanged("UpstreamOcpTypeItemSource");
            RaisePropertyChanged("UpstreamOcpTypeSelectedItem");
            if (!DMFamily.IsFamilyDefault(value) && value != Display_Strings.sUseUpstreamOCP)
            {
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(value))
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(
                        doc,
                        Model.UpstreamOcpGraphicLabelToFamily[value],
                        OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL
                    );
                }
            }
            updateOneLine = true;
        }

        /// <summary>
        /// Registers the panel's starting graphic with InitPanelState_Add. A custom panel uses its
        /// stored family. Otherwise the value comes from the feeder-1 lookup, mapped to a label,
        /// and is wrapped with DMFamily.FamilyDefault when the device type shares any bit with the
        /// mask 28.
        /// </summary>
        private void UpstreamOcpFamilyInitValue(PanelListItem pli)
        {
            bool bCustomUpstreamOCPFamily = pli.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily");
            string sCustomUpstreamOCPFamily = "";
            if (bCustomUpstreamOCPFamily)
            {
                sCustomUpstreamOCPFamily = pli.InfoPanelClassObject.GetString("sCustomUpstreamOCPFamily");
            }
            else
            {
                string upstreamOcpGraphic;
                string upstreamOcpType;
                GetUpstreamOcpGraphicAndTypeFromFamily(
                    FirstSelectedPanelListItem,
                    1,
                    out upstreamOcpGraphic,
                    out upstreamOcpType
                );
                if (Model.UpstreamOcpGraphicFamilyToLabel.ContainsKey(upstreamOcpGraphic))
                {
                    upstreamOcpGraphic = Model.UpstreamOcpGraphicFamilyToLabel[upstreamOcpGraphic];
                }
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & 
                    28) != 0)
                {
                    sCustomUpstreamOCPFamily = DMFamily.FamilyDefault(upstreamOcpGraphic);
                }
                else
                {
                    sCustomUpstreamOCPFamily = upstreamOcpGraphic;
                }
            }
            InitPanelState_Add(pli.fi, UpstreamOcpFamilySave, sCustomUpstreamOCPFamily);
        }

        /// <summary>
        /// Turns a displayed label into stored fields. A family-default entry or sUseUpstreamOCP
        /// clears the custom flag and stores an empty family. Any other value sets the flag and
        /// stores the mapped family, or an empty string if the label is unknown.
        /// </summary>
        private void UpstreamOcpFamilySave(PanelListItem pli, string value)
        {
            DMElementInfo panelInfo = pli.InfoPanelClassObject.Info;
            bool bCustomUpstreamOCPFamily = false;
            string sCustomUpstreamOCPFamily = "";
            if (!DMFamily.IsFamilyDefault(value) && value != Display_Strings.sUseUpstreamOCP)
            {
                bCustomUpstreamOCPFamily = true;
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(value))
                {
                    sCustomUpstreamOCPFamily = Model.UpstreamOcpGraphicLabelToFamily[value];
                }
            }
            pli.InfoPanelClassObject.SetBool(
                "bCustomUpstreamOCPFamily", bCustomUpstreamOCPFamily
            );
            pli.InfoPanelClassObject.SetString(
                "sCustomUpstreamOCPFamily", sCustomUpstreamOCPFamily
            );
            panelInfo.SaveDuringTransaction();
        }

        #endregion

        #region upstream OCP first feeder graphic type

        public bool UpstreamOcpTypeVisible
        {
            get { return true; }
        }

        private bool _upstreamOcpTypeIsEnabled { get; set; }

        public bool UpstreamOcpTypeIsEnabled
        {
            get { return _upstreamOcpTypeIsEnabled; }
            set
            {
                _upstreamOcpTypeIsEnabled = value;
                RaisePropertyChanged("UpstreamOcpTypeIsEnabled");
            }
        }

        /// <summary>
        /// Derives the type list from the current graphic selection. The mixed-value marker, its
        /// family-default form, None and sUseUpstreamOCP each give a disabled one-item list. Other
        /// family-default entries give a disabled entry built from the cached feeder-1 type. A
        /// label with no mapped family gives an empty list and an empty selection. Only a mapped
        /// custom graphic gives an enabled list read from the document.
        /// </summary>
        private void SetUpstreamOcpTypeItemSource()
        {
            if (upstreamOcpFamilySelectedItem == EditMultiUtil.Varies)
            {
                upstreamOcpTypeItemSource = new List<string>() { EditMultiUtil.Varies };
                UpstreamOcpTypeSelectedItem = EditMultiUtil.Varies;
                UpstreamOcpTypeIsEnabled = false;
            }
            else if (upstreamOcpFamilySelectedItem == DMFamily.FamilyDefault(EditMultiUtil.Varies))
            {
                upstreamOcpTypeItemSource = new List<string>() { DMFamily.FamilyDefault(EditMultiUtil.Varies) };
                UpstreamOcpTypeSelectedItem = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                UpstreamOcpTypeIsEnabled = false;
            }
            else if (upstreamOcpFamilySelectedItem == "None")
            {
                upstreamOcpTypeItemSource = new List<string>() { "None" };
                UpstreamOcpTypeSelectedItem = "None";
                UpstreamOcpTypeIsEnabled = false;
            }
            else if (upstreamOcpFamilySelectedItem == Display_Strings.sUseUpstreamOCP)
            {
                upstreamOcpTypeItemSource = new List<string>() { Display_Strings.sUseUpstreamOCP };
                UpstreamOcpTypeSelectedItem = upstreamOcpTypeItemSource.First();
                UpstreamOcpTypeIsEnabled = false;
            }
            else if (DMFamily.IsFamilyDefault(upstreamOcpFamilySelectedItem))
            {
                if (upstreamOcpFamilySelectedItem == DMFamily.FamilyDefault(Display_Strings.sUseUpstreamOCP))
                {
                    upstreamOcpTypeItemSource = new List<string>() { "Family default" };
                }
                else if (FirstSelectedFamilyInstance != null 
                    && _upstreamOcpTypeFamilyCache.ContainsKey(FirstSelectedFamilyInstance.Id))
                {
                    upstreamOcpTypeItemSource = new List<string>()
                    {
                        DMFamily.FamilyDefault(_upstreamOcpTypeFamilyCache[FirstSelectedFamilyInstance.Id])
                    };
                }
                else
                {
                    upstreamOcpTypeItemSource = new List<string>() { DMFamily.FamilyDefault("Default") };
                }
                UpstreamOcpTypeSelectedItem = upstreamOcpTypeItemSource.First();
                UpstreamOcpTypeIsEnabled = false;
            }
            else
            {
                if (!Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(upstreamOcpFamilySelectedItem))
                {
                    UpstreamOcpTypeIsEnabled = false;
                    upstreamOcpTypeItemSource = new List<string>();
                    UpstreamOcpTypeSelectedItem = "";
                    return;
                }
                string sCustomUpstreamOCPFamily =
                    Model.UpstreamOcpGraphicLabelToFamily[upstreamOcpFamilySelectedItem];
                UpstreamOcpTypeIsEnabled = true;
                upstreamOcpTypeItemSource = OneLineDiagram.FeederGraphics.TypeList(
                    sCustomUpstreamOCPFamily, doc);
                // The stored type is read from the first selected panel only and compared against
                // every other selected panel below.
                string sCustomUpstreamOCPType =
                    FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomUpstreamOCPType");
                // The stored type is kept only if it is in the family's type list. Otherwise the
                // first type is used, or an empty string for an empty list. When the stored types
                // differ across panels, the mixed-value marker is put first in the list.
                if ((SinglePanel) || (SelectedPanels.All(x =>
                    x.InfoPanelClassObject.GetString("sCustomUpstreamOCPType") == sCustomUpstreamOCPType)))
                {
                    UpstreamOcpTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(
                        sCustomUpstreamOCPFamily, doc
                    );
                    if (upstreamOcpTypeItemSource.Contains(sCustomUpstreamOCPType))
                    {
                        UpstreamOcpTypeSelectedItem = sCustomUpstreamOCPType;
                    }
                    else
                    {
                        UpstreamOcpTypeSelectedItem = upstreamOcpTypeItemSource.FirstOrDefault() ?? "";
                    }
                }
                else
                {
                    // The mixed-value marker is inserted at the front of the list returned by
                    // TypeList and selected, so no single type is applied while the panels
                    // disagree.
                    upstreamOcpTypeItemSource.Insert(0, EditMultiUtil.Varies);
                    UpstreamOcpTypeSelectedItem = EditMultiUtil.Varies;
                }
            }
        }

        private List<string> upstreamOcpTypeItemSource { get; set; }

        /// <summary>
        /// A null list only triggers a rebuild through the graphic item source notification, and
        /// this read still returns null. The binding picks up the list when
        /// UpstreamOcpTypeItemSource is raised during that rebuild.
        /// </summary>
        public List<string> UpstreamOcpTypeItemSource
        {
            get
            {
                if (upstreamOcpTypeItemSource == null)
                {
                    RaisePropertyChanged("UpstreamOcpFamilyItemSource");
                }
                return upstreamOcpTypeItemSource;
            }
        }

        /// <summary>
        /// Unlike the group setter, this one has no empty-value or unchanged-value check, so every
        /// assignment goes through SaveField and flags the one-line diagram for update.
        /// </summary>
        public string UpstreamOcpTypeSelectedItem
        {
            get { return upstreamOcpTypeSelectedItem; }
            set
            {
                upstreamOcpTypeSelectedItem = value;
                SaveField(UpstreamOcpTypeSave, value);
                RaisePropertyChanged("UpstreamOcpTypeSelectedItem");
                updateOneLine = true;
            }
        }

        /// <summary>
        /// The stored type is used only when the custom flag is set; otherwise the starting value
        /// is an empty string.
        /// </summary>
        private void UpstreamOcpTypeInitValue(PanelListItem pli)
        {
            bool bCustomUpstreamOCPFamily = pli.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily");
            string sCustomUpstreamOCPType = "";
            if (bCustomUpstreamOCPFamily)
            {
                sCustomUpstreamOCPType = pli.InfoPanelClassObject.GetString("sCustomUpstreamOCPType");
            }
            InitPanelState_Add(pli.fi, UpstreamOcpTypeSave, sCustomUpstreamOCPType);
        }

        /// <summary>
        /// Writes the value unchanged into sCustomUpstreamOCPType and then commits the panel info.
        /// </summary>
        private void UpstreamOcpTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo panelInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(
                "sCustomUpstreamOCPType", value
            );
            panelInfo.SaveDuringTransaction();
        }

        #endregion

        #region upstream OCP second feeder graphic group

        /// <summary>
        /// The second-feeder controls are shown only when
        /// SelectedPanelsAllHaveConnectedSecondFeeder is true.
        /// </summary>
        public bool UpstreamOcpGroupVisible2
        {
            get 
            {
                return SelectedPanelsAllHaveConnectedSecondFeeder; 
            }
        }

        private bool _upstreamOcpGroupIsEnabled2 { get; set; }

        public bool UpstreamOcpGroupIsEnabled2
        {
            get { return _upstreamOcpGroupIsEnabled2; }
            set
            {
                _upstreamOcpGroupIsEnabled2 = value;
                RaisePropertyChanged("UpstreamOcpGroupIsEnabled2");
            }
        }

        private List<string> upstreamOcpGroupItemSource2 { get; set; }

        /// <summary>
        /// Same lazy pattern as the first feeder: reading UpstreamOcpFamilyItemSource2 is what
        /// fills upstreamOcpGroupItemSource2.
        /// </summary>
        public List<string> UpstreamOcpGroupItemSource2
        {
            get
            {
                if (upstreamOcpGroupItemSource2 == null)
                {
                    List<string> temp = UpstreamOcpFamilyItemSource2;
                    RaisePropertyChanged("UpstreamOcpFamilyItemSource2");
                }
                return upstreamOcpGroupItemSource2;
            }
        }

        public string UpstreamOcpGroupSelectedItem2
        {
            get { return upstreamOcpGroupSelectedItem2; }
            set { SetUpstreamOcpGroupSelectedItem2(value); }
        }

        /// <summary>
        /// Same steps as SetUpstreamOcpGroupSelectedItem. It uses the same OcpGroupSet but saves
        /// through UpstreamOcpFamily2Save and UpstreamOcpType2Save, and raises the second-feeder
        /// property names.
        /// </summary>
        private void SetUpstreamOcpGroupSelectedItem2(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            if (upstreamOcpGroupSelectedItem2 == value)
            {
                return;
            }
            upstreamOcpGroupSelectedItem2 = value;
            RaisePropertyChanged("UpstreamOcpGroupSelectedItem2");
            ApplyGraphicGroupChange(
                OcpGroupSet,
                value,
                UpstreamOcpFamily2Save,
                UpstreamOcpType2Save
            );
            RaisePropertyChanged("UpstreamOcpFamilyItemSource2");
            RaisePropertyChanged("UpstreamOcpFamilySelectedItem2");
            RaisePropertyChanged("UpstreamOcpTypeItemSource2");
            RaisePropertyChanged("UpstreamOcpTypeSelectedItem2");
            updateOneLine = true;
        }

        #endregion

        #region upstream OCP second feeder graphic

        /// <summary>
        /// Shares its visibility rule with UpstreamOcpGroupVisible2, so the group and graphic
        /// controls of the second feeder appear together.
        /// </summary>
        public bool UpstreamOcpFamilyVisible2
        {
            get
            {
                return SelectedPanelsAllHaveConnectedSecondFeeder;
            }
        }

        private bool _upstreamOcpFamilyIsEnabled2 { get; set; }

        /// <summary>
        /// Raises its change notification on every assignment, like the first feeder's flag.
        /// </summary>
        public bool UpstreamOcpFamilyIsEnabled2
        {
            get { return _upstreamOcpFamilyIsEnabled2; }
            set
            {
                _upstreamOcpFamilyIsEnabled2 = value;
                RaisePropertyChanged("UpstreamOcpFamilyIsEnabled2");
            }
        }
        #endregion
    }
}
