/*
 * Drives the first one-line group, graphic and type pickers of the family editor, and checks that
 * the chosen graphic families are loaded in the document. Groups come from one of three lists,
 * picked by whether the edited equipment is a transformer, a branch circuit device or a panel, and
 * graphics are the one-lines whose group id matches the selected group. The group item source is
 * built lazily and, as a side effect, sets the selected group and locks the graphic and type
 * pickers when the choice varies or uses the project option. The graphic item source builds the
 * group source first, because it depends on that selection. Setting a group or graphic saves the
 * choice and resets the dependent pickers; for a real graphic it also picks the family's default
 * type and checks that the family exists.
 */
using ZallaNix.UIForm;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        /// <summary>
        /// Check if oneline, ocp, downstream ocp, and feeder families exist
        /// </summary>
        private void CheckIfDistributionEquipmentSingleLineGraphicsExists()
        {
            // Collects the family file of each slot whose choice names a real graphic and hands
            // the whole list to CheckFamilyExists at the end, so a slot that fails its test is
            // simply left out.
            var families = new List<string>();

            // A slot counts only if it holds neither the project option nor Varies and its name is
            // among the one-lines of its selected group; a group that cannot be resolved yields an
            // empty list, so Any fails and the slot is skipped.
            if (IsUserSelectedGraphic(oneLineGraphic0SelectedItem)
                && GetOneLines(oneLineGroup0SelectedItem).Any(x => x.Name == oneLineGraphic0SelectedItem))
            {
                families.Add(GetOneLines(oneLineGroup0SelectedItem).First(x => x.Name == oneLineGraphic0SelectedItem).File);
            }

            if (IsUserSelectedGraphic(oneLineGraphic1SelectedItem)
                && GetOneLines(oneLineGroup1SelectedItem).Any(x => x.Name == oneLineGraphic1SelectedItem))
            {
                families.Add(GetOneLines(oneLineGroup1SelectedItem).First(x => x.Name == oneLineGraphic1SelectedItem).File);
            }
            if (IsUserSelectedGraphic(oneLineGraphic2SelectedItem)
                && GetOneLines(oneLineGroup2SelectedItem).Any(x => x.Name == oneLineGraphic2SelectedItem))
            {
                families.Add(GetOneLines(oneLineGroup2SelectedItem).First(x => x.Name == oneLineGraphic2SelectedItem).File);
            }

            // Riser slots resolve through the same GetOneLines lookup as one-line slots, so their
            // group names are matched against the same mode-specific group list.
            if (IsUserSelectedGraphic(riserGraphic0SelectedItem)
                && GetOneLines(riserGroup0SelectedItem).Any(x => x.Name == riserGraphic0SelectedItem))
            {
                families.Add(GetOneLines(riserGroup0SelectedItem).First(x => x.Name == riserGraphic0SelectedItem).File);
            }
            if (IsUserSelectedGraphic(riserGraphic1SelectedItem)
                && GetOneLines(riserGroup1SelectedItem).Any(x => x.Name == riserGraphic1SelectedItem))
            {
                families.Add(GetOneLines(riserGroup1SelectedItem).First(x => x.Name == riserGraphic1SelectedItem).File);
            }
            if (IsUserSelectedGraphic(riserGraphic2SelectedItem)
                && GetOneLines(riserGroup2SelectedItem).Any(x => x.Name == riserGraphic2SelectedItem))
            {
                families.Add(GetOneLines(riserGroup2SelectedItem).First(x => x.Name == riserGraphic2SelectedItem).File);
            }


            // OCP choices that are Varies, use-upstream or none have no family; any other label is
            // mapped to a family name, and a label absent from the map adds nothing.
            if (!IsVaries(ocpGraphicSelectedItem)
                && !IsUseUpstreamOCP(ocpGraphicSelectedItem)
                && !IsNoneOCP(ocpGraphicSelectedItem))
            {
                if (model.ocpFamilyLabelToFamily.TryGetValue(ocpGraphicSelectedItem, out string family))
                {
                    families.Add(family);
                }
            }

            if (!IsVaries(downstreamOcpGraphicSelectedItem)
                && !IsUseUpstreamOCP(downstreamOcpGraphicSelectedItem)
                && !IsNoneOCP(downstreamOcpGraphicSelectedItem))
            {
                if (model.ocpFamilyLabelToFamily.TryGetValue(downstreamOcpGraphicSelectedItem, out string family2))
                {
                    families.Add(family2);
                }
            }

            // Feeder-id choices follow the same pattern with their own sentinels and label map.
            if (!IsVaries(feederIdGraphicSelectedItem)
                && !IsUseDefaultFeederGroup(feederIdGraphicSelectedItem)
                && !IsNoneFeederGroup(feederIdGraphicSelectedItem))
            {
                if (model.feederIdFamilyLabelToFamily.TryGetValue(feederIdGraphicSelectedItem, out string family))
                {
                    families.Add(family);
                }
            }

            // The list may hold repeats, e.g. two slots with the same graphic add its file twice.
            CheckFamilyExistsClass.CheckFamilyExists(model.doc, families, CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        /// <summary>
        /// Check if oneline, ocp, downstream ocp, and feeder families exist
        /// </summary>
        private void CheckIfBranchCircuitSingleLineGraphicsExists()
        {
            // Gathers only slot 0 of the one-line and riser pickers plus the OCP and feeder
            // choices, leaving out slots 1 and 2 and the downstream OCP; each test matches the
            // distribution version.
            var families = new List<string>();

            if (IsUserSelectedGraphic(oneLineGraphic0SelectedItem)
                && GetOneLines(oneLineGroup0SelectedItem).Any(x => x.Name == oneLineGraphic0SelectedItem))
            {
                families.Add(GetOneLines(oneLineGroup0SelectedItem).First(x => x.Name == oneLineGraphic0SelectedItem).File);
            }

            if (IsUserSelectedGraphic(riserGraphic0SelectedItem)
                && GetOneLines(riserGroup0SelectedItem).Any(x => x.Name == riserGraphic0SelectedItem))
            {
                families.Add(GetOneLines(riserGroup0SelectedItem).First(x => x.Name == riserGraphic0SelectedItem).File);
            }

            if (!IsVaries(ocpGraphicSelectedItem)
                && !IsUseUpstreamOCP(ocpGraphicSelectedItem)
                && !IsNoneOCP(ocpGraphicSelectedItem))
            {
                if (model.ocpFamilyLabelToFamily.TryGetValue(ocpGraphicSelectedItem, out string family))
                {
                    families.Add(family);
                }
            }

            if (!IsVaries(feederIdGraphicSelectedItem)
                && !IsUseDefaultFeederGroup(feederIdGraphicSelectedItem)
                && !IsNoneFeederGroup(feederIdGraphicSelectedItem))
            {
                if (model.feederIdFamilyLabelToFamily.TryGetValue(feederIdGraphicSelectedItem, out string family))
                {
                    families.Add(family);
                }
            }

            CheckFamilyExistsClass.CheckFamilyExists(model.doc, families, CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }




        #region Property Helpers

        /// <summary>
        /// IsUserSelectedGraphic is true for every value other than the project option and Varies,
        /// including an empty string or a custom name, so callers still confirm the name against
        /// the group's one-lines.
        /// </summary>
        private bool IsUseProjectOption(string value) => value == sUseProjectOneLineGraphic;
        private bool IsVaries(string value) => value == EditMultiUtil.Varies;
        private bool IsUserSelectedGraphic(string value) => !IsUseProjectOption(value) && !IsVaries(value);

        #endregion

        #region Graphic Properties

        /// <summary>
        /// Transformer takes priority over branch circuit device, and panels are the fallback.
        /// </summary>
        private List<Group> GetSingleLineGroupList()
        {
            if (isTransformer)
            {
                return model.oneLineGroupsTransformer;
            }
            else if (isBrachCircuitDevice)
            {
                return model.oneLineGroupsDevice;
            }
            return model.oneLineGroupsPanel;
        }

        /// <summary>
        /// Returns the group name shown for one family type. An id of zero means the project
        /// graphic; otherwise the stored family file is looked up among all one-lines, and the
        /// first match's group is returned if that group is in the current mode's list. A file not
        /// found, or found under another mode's group, yields the custom group label.
        /// </summary>
        private string GetOneLineGroupFromInstance(PanelListItem pli, string iFamilyAtt, string sFamilyAtt)
        {
            var id = infoFamily.GetInt(pli.ixFamilyType, iFamilyAtt);
            if (id == 0)
            {
                return sUseProjectOneLineGraphic;
            }

            var sFamily = infoFamily.GetString(pli.ixFamilyType, sFamilyAtt);
            var oneLineGroups = GetSingleLineGroupList();
            if (model.oneLineOneLines.Any(x => x.File == sFamily))
            {
                var line = model.oneLineOneLines.First(x => x.File == sFamily);
                if (oneLineGroups.Any(x => x.Id == line.GroupId))
                {
                    return oneLineGroups.First(x => x.Id == line.GroupId).Name;
                }
            }
            return sCustomGraphicGroup;
        }

        /// <summary>
        /// Searches only one-lines whose group belongs to the current mode's list, so the same name
        /// in another mode's group is ignored.
        /// </summary>
        private string GetOneLineFamily(string name)
        {
            var oneLineGroups = GetSingleLineGroupList();
            var idList = oneLineGroups.Select(x => x.Id).ToList();
            var line = model.oneLineOneLines.FirstOrDefault(x => x.Name == name && idList.Contains(x.GroupId));
            if (line == null)
            {
                /// this can happen is no group is selected
                return name;
            }
            return line.File;
        }

        /// <summary>
        /// The list is picked by successive assignments, so the transformer list overrides the
        /// device list when both flags are set. A null or empty list gives null, a null name gives
        /// the first group, and a name not in the list (Varies, the project option, the custom
        /// label) gives null.
        /// </summary>
        private Group GetSelectedOneLineGroup(string groupSelectedItem)
        {
            /// Get List
            var oneLineGroups = model.oneLineGroupsPanel;
            if (isBrachCircuitDevice)
            {
                oneLineGroups = model.oneLineGroupsDevice;
            }
            if (isTransformer)
            {
                oneLineGroups = model.oneLineGroupsTransformer;
            }
            if (oneLineGroups == null || oneLineGroups.Count == 0)
            {
                return null;
            }
            if (groupSelectedItem == null)
            {
                return oneLineGroups.FirstOrDefault();
            }
            var group = oneLineGroups.FirstOrDefault(x => x.Name == groupSelectedItem);
            return group;
        }

        /// <summary>
        /// The result is empty rather than null when the group cannot be resolved, so callers chain
        /// Any and First without null checks.
        /// </summary>
        private List<OneLine> GetOneLines(string groupSelectedItem)
        {
            var selectedGroup = GetSelectedOneLineGroup(groupSelectedItem);
            if (selectedGroup == null)
                return new List<OneLine>();
            return model.oneLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }
        #endregion


        #region Get Type Data From Info

        /// <summary>
        /// Reads the raw type string stored on the family type, with no lookup.
        /// </summary>
        private string GetOneLineTypeFromInfo(PanelListItem pli, string sFamilyAtt)
        {
            return infoFamily.GetString(pli.ixFamilyType, sFamilyAtt);
        }

        /// <summary>
        /// Returns the graphic name for one family type. Default and project ids both map to the
        /// project option. Otherwise the stored file is translated to the name of the first
        /// one-line that uses it, across all groups; an unknown file falls back to the stored
        /// string itself, which is how custom graphics reach the picker.
        /// </summary>
        private string GetOneLineGraphicFromInfo(PanelListItem pli, string iFamiltAtt, string sFamilyAtt)
        {
            var id = infoFamily.GetInt(pli.ixFamilyType, iFamiltAtt);
            if (id == OneLineFieldValue.iDefault || id == OneLineFieldValue.iProject)
            {
                return sUseProjectOneLineGraphic;
            }

            var sFamily = infoFamily.GetString(pli.ixFamilyType, sFamilyAtt);
            if (model.oneLineOneLines.Any(x => x.File == sFamily))
            {
                var line = model.oneLineOneLines.First(x => x.File == sFamily);
                return line.Name;
            }
            return infoFamily.GetString(pli.ixFamilyType, sFamilyAtt);
        }

        #endregion

        #region OneLine0

        /// <summary>
        /// The wording depends on the equipment mode, with the branch-circuit case tested first
        /// here.
        /// </summary>
        public string OneLineGroup0Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Group:";
                }
                else if (isTransformer)
                {
                    return "One-Line Group (0 or 1 subpanels):";
                }
                return "One-Line Group (0 subpanels):";
            }
        }
        private List<string> oneLineGroup0ItemSource { get; set; }
        /// <summary>
        /// Built once, on first read, and then cached.
        /// </summary>
        public List<string> OneLineGroup0ItemSource
        {
            get
            {
                if (oneLineGroup0ItemSource == null)
                {
                    oneLineGroup0ItemSource = GetOneLineGroup0ItemSource();
                }
                return oneLineGroup0ItemSource;
            }
        }

        private List<string> GetOneLineGroup0ItemSource()
        {
            // Set while selections are assigned programmatically; each return path below clears it
            // again.
            IgnoreSave_UpdatingField = true;

            var oneLineGroups = GetSingleLineGroupList();
            var itemSource = oneLineGroups.Select(x => x.Name).ToList();

            // The project option always leads the list, e.g. groups A and B give [project, A, B].
            itemSource.Insert(0, sUseProjectOneLineGraphic);
            var iOneLineFamily0 = OneLineFieldName.iOneLineFamily0;
            var sOneLineFamily0 = OneLineFieldName.sOneLineFamily0;

            // The first selected family type sets the candidate, and every selected type must
            // agree with it.
            var selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, iOneLineFamily0, sOneLineFamily0);
            /// if group is vary, then set graphic to vary and select the varies
            var all = SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, iOneLineFamily0, sOneLineFamily0) == selectedItem);
            // When types disagree, Varies is put in front, e.g. [Varies, project, A, B], and the
            // graphic and type pickers are disabled and locked to Varies.
            if (!all)
            {
                oneLineGroup0SelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("OneLineGroup0SelectedItem");

                SetOneLineGraphic0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                itemSource.Insert(0, EditMultiUtil.Varies);
                return itemSource;
            }

            if (selectedItem == sUseProjectOneLineGraphic)
            {
                /// no group is selected, so set the graphic to Use Project
                oneLineGroup0SelectedItem = sUseProjectOneLineGraphic;
                RaisePropertyChanged("OneLineGroup0SelectedItem");

                SetOneLineGraphic0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }

            // A group not in the mode's list, such as the custom label, is inserted right after
            // the project option, e.g. [project, custom, A, B], so the picker can display it.
            if (!itemSource.Contains(selectedItem))
            {
                itemSource.Insert(1, selectedItem);
            }
            oneLineGroup0SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGroup0SelectedItem");
            IgnoreSave_UpdatingField = false;
            return itemSource;
        }

        /// <summary>
        /// Writes the backing fields directly, so the save in the public graphic setter is
        /// bypassed; a null item source makes the lazy public getter rebuild the list on its next
        /// read.
        /// </summary>
        private void SetOneLineGraphic0State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineGraphic0IsEnabled = isEnabled;
            OneLineGraphic0IsVisible = isVisible;
            oneLineGraphic0ItemSource = itemSource;
            oneLineGraphic0SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGraphic0SelectedItem");
            RaisePropertyChanged("OneLineGraphic0ItemSource");
        }

        /// <summary>
        /// Counterpart for the type picker; it also writes the backing fields directly.
        /// </summary>
        private void SetOneLineType0State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineType0IsEnabled = isEnabled;
            OneLineType0IsVisible = isVisible;
            oneLineType0ItemSource = itemSource;
            oneLineType0SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineType0SelectedItem");
            RaisePropertyChanged("OneLineType0ItemSource");
        }

        private string oneLineGroup0SelectedItem { get; set; }
        public string OneLineGroup0SelectedItem
        {
            get => oneLineGroup0SelectedItem;
            set => SetOneLineGroup0SelectedItem(value);
        }
        /// <summary>
        /// Null or empty input leaves every field unchanged.
        /// </summary>
        private void SetOneLineGroup0SelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            oneLineGroup0SelectedItem = value;
            RaisePropertyChanged("OneLineGroup0SelectedItem");

            // Varies and the project option are saved as the graphic value itself, and both
            // dependent pickers are locked to that single value.
            if (IsVaries(value) || IsUseProjectOption(value))
            {
                SaveField(OneLineGraphic0Save, value);
                SetOneLineGraphic0State(new List<string> { value }, value, false, true);
                SetOneLineType0State(new List<string> { value }, value, false, true);
                return;
            }
            /// user select actual graphic
            var graphic0Line = GetOneLines(oneLineGroup0SelectedItem).FirstOrDefault();
            if (graphic0Line != null)
            {
                SaveField(OneLineGraphic0Save, graphic0Line.Name);

                var typeList0 = OneLineDiagram.EquipmentGraphics.TypeList(graphic0Line.File, model.doc);
                if (typeList0.Count > 0)
                {
                    SaveField(OneLineType0Save, typeList0.First());
                }
            }
            // Nulling the graphic item source lets OneLineGraphic0ItemSource rebuild it from the
            // new group on its next read.
            SetOneLineGraphic0State(null, "", true, true);
            SetOneLineType0State(null, "", true, true);
            OneLineGraphic0SelectedItem = oneLineGraphic0ItemSource == null ? "" : oneLineGraphic0ItemSource.FirstOrDefault();
        }

        private bool oneLineGraphic0IsEnabled { get; set; }
        public bool OneLineGraphic0IsEnabled
        {
            get => oneLineGraphic0IsEnabled;
            set
            {
                oneLineGraphic0IsEnabled = value;
                RaisePropertyChanged("OneLineGraphic0IsEnabled");
            }
        }

        private bool oneLineGraphic0IsVisible { get; set; }
        public bool OneLineGraphic0IsVisible
        {
            get => oneLineGraphic0IsVisible;
            set
            {
                oneLineGraphic0IsVisible = value;
                RaisePropertyChanged("OneLineGraphic0IsVisible");
            }
        }

        public string OneLineGraphic0Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Graphic:";
                }
                else if (isTransformer)
                {
                    return "One-Line Graphic (0 or 1 subpanels):";
                }
                return "One-Line Graphic (0 subpanels):";
            }
        }

        private List<string> oneLineGraphic0ItemSource { get; set; }
        /// <summary>
        /// A null result (no selected family types) is not cached, so the next read tries again.
        /// </summary>
        public List<string> OneLineGraphic0ItemSource
        {
            get
            {
                if (oneLineGraphic0ItemSource == null)
                {
                    oneLineGraphic0ItemSource = GetOneLineGraphic0ItemSource();
                }
                return oneLineGraphic0ItemSource;

            }
        }
        private List<string> GetOneLineGraphic0ItemSource()
        {
            // The graphic list depends on the selected group, which is set only as a side effect
            // of building the group source, so that source is built first if needed.
            if (oneLineGroup0ItemSource == null)
            {
                oneLineGroup0ItemSource = GetOneLineGroup0ItemSource();
                RaisePropertyChanged("OneLineGroup0ItemSource");
            }

            if (SelectedFamilyTypes.Count == 0)
                return null;
            IgnoreSave_UpdatingField = true;

            // Varies and the project option yield a one-item list and disabled pickers, as in the
            // group source.
            if (oneLineGroup0SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineGraphic0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }

            if (oneLineGroup0SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineGraphic0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }

            /// Get list
            var iFamilyAtt = OneLineFieldName.iOneLineFamily0;
            var sFamilyAtt = OneLineFieldName.sOneLineFamily0;

            List<string> list;
            /// Get selected item
            var selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            // The custom group has no one-lines to list, so each selected type contributes its own
            // stored graphic, possibly with repeats; otherwise the list is the names of the
            // group's one-lines.
            if (oneLineGroup0SelectedItem == sCustomGraphicGroup)
            {
                list = new List<string>();
                foreach (var pli in SelectedFamilyTypes)
                {
                    list.Add(GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt));
                }
            }
            else
            {
                list = GetOneLines(oneLineGroup0SelectedItem).Select(x => x.Name).ToList();
            }
            // If the selected types disagree, Varies is placed first and selected.
            var all = SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem);
            if (!all)
            {
                selectedItem = EditMultiUtil.Varies;
                list.Insert(0, EditMultiUtil.Varies);
            }
            // A non-varying selection with an empty list is added so the picker can show it, e.g.
            // a group with no one-lines and a stored graphic X gives [X].
            if (selectedItem != EditMultiUtil.Varies && list.Count == 0 && !list.Contains(selectedItem))
            {
                list.Add(selectedItem);
            }
            // A selection missing from a non-empty list, such as a graphic stored under another
            // group, is replaced by the project option.
            if (selectedItem != EditMultiUtil.Varies && list.Count > 0 && !list.Contains(selectedItem))
            {
                selectedItem = sUseProjectOneLineGraphic;
            }

            // The graphic picker is enabled with the built list, and the type picker is reset to
            // empty.
            SetOneLineGraphic0State(list, selectedItem, true, true);
            SetOneLineType0State(null, "", true, true);
            IgnoreSave_UpdatingField = false;
            return list;
        }

        public string OneLineGraphic0SelectedItem
        {
            get => oneLineGraphic0SelectedItem;
            set => SetOneLineGraphic0SelectedItem(value);
        }
        /// <summary>
        /// Saves the new graphic first, then clears the type picker before choosing a default type.
        /// </summary>
        private void SetOneLineGraphic0SelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            oneLineGraphic0SelectedItem = value;
            SaveField(OneLineGraphic0Save, value);
            RaisePropertyChanged("OneLineGraphic0SelectedItem");

            SetOneLineType0State(null, "", true, true);

            // Only a graphic found in the current group sets a type: the family's default type
            // goes through the public setter, and the family is checked for presence in the
            // document. The project option and names outside the group stop after the save.
            if (oneLineGraphic0SelectedItem != sUseProjectOneLineGraphic && GetOneLines(oneLineGroup0SelectedItem).Any(x => x.Name == value))
            {
                OneLine line = GetOneLines(oneLineGroup0SelectedItem).First(x => x.Name == value);
                OneLineType0SelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(line.File, model.doc);
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, line.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        #endregion
    }
}
