/*
 * Edits one-line diagram settings for the family types selected in the editor. Slot 0 has a
 * graphic and a type, slot 1 has a cascade of group, graphic and type pickers, and slot 2 has a
 * group picker. Each list is built lazily on first read. A type list first makes sure its graphic
 * list exists, and a graphic list first makes sure its group list exists, so the selection
 * upstream is already set when a list downstream is computed. While a list is being built,
 * IgnoreSave_UpdatingField is held true and selections are written to backing fields. User choices
 * instead go through SaveField with a per-field save callback that writes into infoFamily. When
 * the selected types disagree, a single disabled Varies entry is shown, and the use-project
 * sentinel disables the pickers below it.
 */
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region bound


        #region OneLineGraphic0
        /// <summary>
        /// Reads the graphic stored for this type from its two attributes, an int flag and a
        /// string, and registers it as the type's starting value with OneLineGraphic0Save as the
        /// callback that writes it back.
        /// </summary>
        private void OneLineGraphic0InitValue(PanelListItem pli)
        {
            string sDefaultNameAtt = OneLineFieldName.iOneLineFamily0;
            string sDefaultConfigAtt = OneLineFieldName.sOneLineFamily0;
            string selectedItem = GetOneLineGraphicFromInfo(pli, sDefaultNameAtt, sDefaultConfigAtt);

            InitFamilyTypeState_Add(pli.type, OneLineGraphic0Save, selectedItem);
        }

        private void OneLineGraphic0Save(PanelListItem pli, string value)
        {
            // The use-project sentinel is never resolved to a family: it is stored as the default
            // flag with an empty string, so no custom family is kept for slot 0.
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iOneLineFamily0, OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineFamily0, "");
                // infoFamily is dereferenced here and then set to null, so it must be assigned
                // again before each call of this callback.
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
                return;
            }

            // Any other value is a graphic display name; GetOneLineFamily turns it into the stored
            // string and the flag is set to custom.
            string sOneLine = GetOneLineFamily(value);
            infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iOneLineFamily0, OneLineFieldValue.iCustom);
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineFamily0, sOneLine);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion OneLineGraphic0

        #region OneLineType0
        private bool oneLineType0IsVisible { get; set; }
        public bool OneLineType0IsVisible
        {
            get => oneLineType0IsVisible;
            set
            {
                oneLineType0IsVisible = value;
                RaisePropertyChanged("OneLineType0IsVisible");
            }
        }

        /// <summary>
        /// Branch-circuit devices are tested first, so an item flagged as both a branch-circuit
        /// device and a transformer gets the plain label.
        /// </summary>
        public string OneLineType0Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Type:";
                }
                else if (isTransformer)
                {
                    return "One-Line Type (0 or 1 subpanels):";
                }

                return "One-Line Type (0 subpanels):";
            }
        }

        private List<string> oneLineType0ItemSource { get; set; }
        public List<string> OneLineType0ItemSource
        {
            get
            {
                // A null backing list means it has not been built yet; if building returns null,
                // because nothing is selected, the next read tries again.
                if (oneLineType0ItemSource == null)
                {
                    oneLineType0ItemSource = GetOneLineType0ItemSource();
                }

                return oneLineType0ItemSource;
            }
        }

        /// <summary>
        /// Builds the slot 0 type list from the current group and graphic choice and pushes the
        /// list, selection and enabled state through SetOneLineType0State. It returns null before
        /// raising IgnoreSave_UpdatingField when nothing is selected, and lowers the flag again on
        /// every other return.
        /// </summary>
        private List<string> GetOneLineType0ItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;
            // The graphic list is built first because building it sets
            // oneLineGraphic0SelectedItem, which the branches below read.
            if (oneLineGraphic0ItemSource == null)
            {
                oneLineGraphic0ItemSource = GetOneLineGraphic0ItemSource();
                RaisePropertyChanged("OneLineGraphic0ItemSource");
            }
            IgnoreSave_UpdatingField = true;

            List<string> lstTypes = new List<string>();
            // With the project graphic or mixed graphics there is no single family to list types
            // from, so the picker shows just that entry and is disabled.
            if (oneLineGraphic0SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineType0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            if (oneLineGraphic0SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineType0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                lstTypes.Add(EditMultiUtil.Varies);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }

            // A custom group has no library file, so the list is the distinct saved type names of
            // the selected types; saved types A, B, A give [A, B].
            if (oneLineGroup0SelectedItem == sCustomGraphicGroup)
            {
                foreach (PanelListItem pli in SelectedFamilyTypes)
                {
                    string tess = GetOneLineTypeFromInfo(pli, OneLineFieldName.sOneLineType0);
                    if (!lstTypes.Contains(tess))
                    {
                        lstTypes.Add(tess);
                    }
                }
            }
            else
            {
                // For a library group, the graphic is looked up by name and its family file's
                // types are read from the document; if the name is not in the group, the list
                // stays empty here.
                if (GetOneLines(oneLineGroup0SelectedItem).Any(x => x.Name == oneLineGraphic0SelectedItem))
                {
                    OneLine tess = GetOneLines(oneLineGroup0SelectedItem).First(x => x.Name == oneLineGraphic0SelectedItem);

                    lstTypes.AddRange(EquipmentGraphics.TypeList(tess.File, model.doc).ToArray());
                }
            }

            // If any selected type's saved type differs from the first one, Varies is put at the
            // head and selected.
            string selectedItem = GetOneLineTypeFromInfo(FirstSelectedPanelListItem, OneLineFieldName.sOneLineType0);
            if (!SelectedFamilyTypes.All(x => GetOneLineTypeFromInfo(x, OneLineFieldName.sOneLineType0) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lstTypes.Insert(0, EditMultiUtil.Varies);
            }
            // An empty list still gets the current value, so the picker is never blank.
            if (lstTypes.Count == 0)
            {
                lstTypes.Add(selectedItem);
            }
            // A saved type missing from the library list falls back to the first entry; types [T1,
            // T2] with saved T3 select T1.
            if (!lstTypes.Contains(selectedItem))
            {
                selectedItem = lstTypes.First();
            }
            
            SetOneLineType0State(lstTypes, selectedItem, true, true);

            IgnoreSave_UpdatingField = false;
            return lstTypes;
        }

        public string OneLineType0SelectedItem
        {
            get => oneLineType0SelectedItem;
            set => SetOneLineType0SelectedItem(value);
        }

        /// <summary>
        /// The backing field is set before SaveField runs, then bindings are notified.
        /// </summary>
        private void SetOneLineType0SelectedItem(string value)
        {
            oneLineType0SelectedItem = value;
            SaveField(OneLineType0Save, value);
            RaisePropertyChanged(nameof(OneLineType0SelectedItem));

        }

        private bool oneLineType0IsEnabled { get; set; }

        public bool OneLineType0IsEnabled
        {
            get
            {
                return oneLineType0IsEnabled;
            }
            set
            {
                oneLineType0IsEnabled = value;
                RaisePropertyChanged("OneLineType0IsEnabled");
            }
        }

        /// <summary>
        /// Registers the slot 0 type stored for this family type, with OneLineType0Save as its
        /// write-back callback.
        /// </summary>
        private void OneLineType0InitValue(PanelListItem pli)
        {
            string selectedItem = GetOneLineTypeFromInfo(pli, OneLineFieldName.sOneLineType0);

            InitFamilyTypeState_Add(pli.type, OneLineType0Save, selectedItem);
        }

        /// <summary>
        /// Types are stored only as a string; unlike graphics there is no flag attribute.
        /// infoFamily must be set on entry and is cleared afterward.
        /// </summary>
        private void OneLineType0Save(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineType0, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion OneLineType0

        #region OneLineGraphic1

        #region OneLineGroup1
        /// <summary>
        /// The slot 1 group picker is hidden for branch-circuit devices and transformers.
        /// </summary>
        public bool OneLineGroup1IsVisible
        {
            get
            {
                if (isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return true;
            }
        }

        private List<string> oneLineGroup1ItemSource { get; set; }
        /// <summary>
        /// Also handles the initial actions
        /// </summary>
        public List<string> OneLineGroup1ItemSource
        {
            get
            {
                if (oneLineGroup1ItemSource == null)
                {
                    oneLineGroup1ItemSource = GetOneLineGroup1ItemSource();
                }

                return oneLineGroup1ItemSource;
            }
        }

        /// <summary>
        /// Builds the group names with the use-project sentinel at index 0, reads the group of the
        /// first selected type and sets the slot 1 group selection. It writes the backing field and
        /// raises the change itself instead of going through the setter, so no save or cascade
        /// runs. The graphic and type pickers below are reset only in the Varies and use-project
        /// cases; otherwise they are built later by their own lazy getters.
        /// </summary>
        private List<string> GetOneLineGroup1ItemSource()
        {
            IgnoreSave_UpdatingField = true;

            List<EquipmentGraphics.Group> lstGroup = GetSingleLineGroupList();
            List<string> lstCollection = lstGroup.Select(x => x.Name).ToList();
            lstCollection.Insert(0, sUseProjectOneLineGraphic);

            string sDefaultNameAtt = OneLineFieldName.iOneLineFamily1;
            string sDefaultConfigAtt = OneLineFieldName.sOneLineFamily1;
            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, sDefaultNameAtt, sDefaultConfigAtt);
            // Mixed groups put Varies ahead of the sentinel and lock both pickers below it to a
            // disabled Varies.
            if (!SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, sDefaultNameAtt, sDefaultConfigAtt) == selectedItem))
            {
                oneLineGroup1SelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("OneLineGroup1SelectedItem");
                SetOneLineGraphic1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                lstCollection.Insert(0, EditMultiUtil.Varies);
                return lstCollection;
            }
            else if (selectedItem == sUseProjectOneLineGraphic)
            {
                oneLineGroup1SelectedItem = sUseProjectOneLineGraphic;
                RaisePropertyChanged("OneLineGroup1SelectedItem");
                SetOneLineGraphic1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return lstCollection;
            }
            else
            {
                // A saved group that is no longer in the library is inserted at index 1, right
                // after the sentinel, so the current value stays selectable.
                if (!lstCollection.Contains(selectedItem))
                {
                    lstCollection.Insert(1, selectedItem);
                }
                oneLineGroup1SelectedItem = selectedItem;
                RaisePropertyChanged("OneLineGroup1SelectedItem");
                IgnoreSave_UpdatingField = false;
                return lstCollection;
            }
        }

        /// <summary>
        /// Writes the graphic picker's list and selection directly to backing fields, bypassing the
        /// selected-item setter so nothing is saved. Passing a null list clears the cache, so the
        /// next read of OneLineGraphic1ItemSource rebuilds it for the current group.
        /// </summary>
        private void SetOneLineGraphic1State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineGraphic1IsEnabled = isEnabled;
            OneLineGraphic1IsVisible = isVisible;
            oneLineGraphic1ItemSource = itemSource;
            oneLineGraphic1SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGraphic1SelectedItem");
            RaisePropertyChanged("OneLineGraphic1ItemSource");
        }

        /// <summary>
        /// Same as the graphic version, for the slot 1 type picker; a null list makes
        /// OneLineType1ItemSource rebuild on its next read.
        /// </summary>
        private void SetOneLineType1State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineType1IsEnabled = isEnabled;
            OneLineType1IsVisible = isVisible;
            oneLineType1ItemSource = itemSource;
            oneLineType1SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineType1SelectedItem");
            RaisePropertyChanged("OneLineType1ItemSource");
        }

        private string oneLineGroup1SelectedItem { get; set; }

        public string OneLineGroup1SelectedItem
        {
            get => oneLineGroup1SelectedItem;
            set => SetOneLineGroup1SelectedItem(value);
        }

        /// <summary>
        /// Handles a user change of the slot 1 group and cascades it down. Varies and the
        /// use-project sentinel are saved as the graphic value and lock both pickers below to that
        /// single entry.
        /// </summary>
        private void SetOneLineGroup1SelectedItem(string value)
        {
            oneLineGroup1SelectedItem = value;
            RaisePropertyChanged("OneLineGroup1SelectedItem");
            if (value == EditMultiUtil.Varies)
            {
                SaveField(OneLineGraphic1Save, value);
                SetOneLineGraphic1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
            }
            else if (value == sUseProjectOneLineGraphic)
            {
                SaveField(OneLineGraphic1Save, value);
                SetOneLineGraphic1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
            }
            else
            {
                // For a real group, the group's first graphic and the first type in its family
                // file are saved as new defaults. An empty group saves nothing, but both pickers
                // are still reset below.
                OneLine line = GetOneLines(oneLineGroup1SelectedItem).FirstOrDefault();
                if (line != null)
                {
                    SaveField(OneLineGraphic1Save, line.Name);
                    var list1 = EquipmentGraphics.TypeList(line.File, model.doc);
                    if (list1.Count > 0)
                    {
                        SaveField(OneLineType1Save, list1.First());
                    }
                }

                // Clearing both cached lists makes the pickers rebuild from the newly selected
                // group the next time they are read.
                SetOneLineGraphic1State(null, "", true, true);
                SetOneLineType1State(null, "", true, true);
                OneLineGraphic1SelectedItem = oneLineGraphic1ItemSource == null ? "": oneLineGraphic1ItemSource.FirstOrDefault();
            }
        }

        #endregion OneLineGroup1

        #region OneLineGraphic1
        private bool oneLineGraphic1IsEnabled { get; set; }

        public bool OneLineGraphic1IsEnabled
        {
            get => oneLineGraphic1IsEnabled;
            set
            {
                oneLineGraphic1IsEnabled = value;
                RaisePropertyChanged("OneLineGraphic1IsEnabled");
            }
        }

        private bool oneLineGraphic1IsVisible { get; set; }
        /// <summary>
        /// The getter forces false for branch-circuit devices and transformers whatever the stored
        /// flag holds, so callers that set visibility to true do not show it for those items.
        /// </summary>
        public bool OneLineGraphic1IsVisible
        {
            get
            {
                if (isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return oneLineGraphic1IsVisible;
            }
            set
            {
                oneLineGraphic1IsVisible = value;
                RaisePropertyChanged("OneLineGraphic1IsVisible");
            }
        }

        public string OneLineGraphic1Label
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

        private List<string> oneLineGraphic1ItemSource { get; set; }
        public List<string> OneLineGraphic1ItemSource
        {
            get
            {
                if (oneLineGraphic1ItemSource == null)
                {
                    oneLineGraphic1ItemSource = GetOneLineGraphic1ItemSource();
                }

                return oneLineGraphic1ItemSource;
            }
        }

        /// <summary>
        /// Builds the slot 1 graphic list. Unlike the type getter, it makes sure the group list
        /// exists before the empty-selection check, so the group selection is settled even with no
        /// types selected. The flag is raised only after that check and lowered on every return.
        /// </summary>
        private List<string> GetOneLineGraphic1ItemSource()
        {
            if (oneLineGroup1ItemSource == null)
            {
                oneLineGroup1ItemSource = GetOneLineGroup1ItemSource();
                RaisePropertyChanged("OneLineGroup1ItemSource");
            }

            if (SelectedFamilyTypes.Count == 0) return null;
            IgnoreSave_UpdatingField = true;
            // Varies or the project sentinel in the group lock both the graphic and type pickers
            // to that single disabled entry.
            if (oneLineGroup1SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineGraphic1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            if (oneLineGroup1SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineGraphic1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string>{ sUseProjectOneLineGraphic };
            }

            string iFamilyAtt = OneLineFieldName.iOneLineFamily1;
            string sFamilyAtt = OneLineFieldName.sOneLineFamily1;

            List<string> lstFamily;
            string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            // A custom group has no library, so each selected type adds its own saved graphic
            // name, in selection order.
            if (oneLineGroup1SelectedItem == sCustomGraphicGroup)
            {
                lstFamily = new List<string>();
                foreach (PanelListItem typ in SelectedFamilyTypes)
                {
                    lstFamily.Add(GetOneLineGraphicFromInfo(typ, iFamilyAtt, sFamilyAtt));
                }
            }
            else
            {
                lstFamily = GetOneLines(oneLineGroup1SelectedItem).Select(x => x.Name).ToList();

            }
            // Differing saved graphics put Varies at the head of the list and select it.
            if (!SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lstFamily.Insert(0, EditMultiUtil.Varies);
            }
            // With an empty list, the saved graphic becomes the only entry.
            if (selectedItem != EditMultiUtil.Varies && lstFamily.Count == 0 && !lstFamily.Contains(selectedItem))
            {
                lstFamily.Add(selectedItem);
            }

            // family saved elsewhere is not from current list, set to use project
            if (selectedItem != EditMultiUtil.Varies && lstFamily.Count > 0 && !lstFamily.Contains(selectedItem))
            {
                selectedItem = sUseProjectOneLineGraphic;
            }

            // The graphic picker gets the new list, and the type list is cleared so it is rebuilt
            // for the chosen graphic.
            SetOneLineGraphic1State(lstFamily, selectedItem, true, true);
            SetOneLineType1State(null, "", true, true);
            IgnoreSave_UpdatingField = false;
            return lstFamily;
        }

        public string OneLineGraphic1SelectedItem
        {
            get => oneLineGraphic1SelectedItem;
            set => SetOneLineGraphic1SelectedItem(value);
        }

        /// <summary>
        /// Empty or null values are ignored, which covers pickers reset with an empty selection.
        /// Otherwise the choice is stored and saved, and the type picker is reset to match.
        /// </summary>
        private void SetOneLineGraphic1SelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            oneLineGraphic1SelectedItem = value;
            SaveField(OneLineGraphic1Save, value);
            RaisePropertyChanged(nameof(OneLineGraphic1SelectedItem));

            // Varies or use-project graphics have no types of their own, so the type picker shows
            // that single value, disabled.
            if (IsVaries(value) || IsUseProjectOption(value))
            {
                SetOneLineType1State(new List<string> { value }, value, false, true);
            }
            else
            {
                SetOneLineType1State(null, "", true, true);
                // For a graphic found in the current group, the type is set through its public
                // property, so the family's default type is also saved; then the graphic's family
                // file is checked in the document.
                if (GetOneLines(oneLineGroup1SelectedItem).Any(x => x.Name == value))
                {
                    OneLine line = GetOneLines(oneLineGroup1SelectedItem).First(x => x.Name == value);
                    OneLineType1SelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(line.File, model.doc);
                    CheckFamilyExistsClass.CheckFamilyExists(model.doc, line.File, CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Registers the slot 1 graphic stored for this family type from its flag and string
        /// attributes, with OneLineGraphic1Save as its write-back callback.
        /// </summary>
        private void OneLineGraphic1InitValue(PanelListItem pli)
        {
            string sDefaultNameAtt = OneLineFieldName.iOneLineFamily1;
            string sDefaultConfigAtt = OneLineFieldName.sOneLineFamily1;
            string selectedItem = GetOneLineGraphicFromInfo(pli, sDefaultNameAtt, sDefaultConfigAtt);

            InitFamilyTypeState_Add(pli.type, OneLineGraphic1Save, selectedItem);
        }

        private void OneLineGraphic1Save(PanelListItem pli, string value)
        {
            // Same storage rule as slot 0: the sentinel stores the default flag and an empty
            // string, and infoFamily must be set on entry and is cleared after saving.
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iOneLineFamily1, OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineFamily1, "");
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
                return;
            }

            // A real graphic name is turned into the stored family string and flagged as custom.
            string sOneLine = GetOneLineFamily(value);
            infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iOneLineFamily1, OneLineFieldValue.iCustom);
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineFamily1, sOneLine);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion OneLineGraphic1

        #region OneLineType1
        private bool oneLineType1IsVisible { get; set; }

        /// <summary>
        /// Hidden for branch-circuit devices and transformers whatever the stored flag holds, as
        /// with the graphic picker.
        /// </summary>
        public bool OneLineType1IsVisible
        {
            get
            {
                if (isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return oneLineType1IsVisible;
            }
            set
            {
                oneLineType1IsVisible = value;
                RaisePropertyChanged("OneLineType1IsVisible");
            }
        }

        public string OneLineType1Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Type:";
                }
                else if (isTransformer)
                {
                    return "One-Line Type (0 or 1 subpanels):";
                }
                return "One-Line Type (0 subpanels):";
            }
        }

        private List<string> oneLineType1ItemSource { get; set; }
        public List<string> OneLineType1ItemSource
        {
            get
            {
                if (oneLineType1ItemSource == null)
                {
                    oneLineType1ItemSource = GetOneLineType1ItemSource();
                }

                return oneLineType1ItemSource;
            }
        }

        /// <summary>
        /// Same algorithm as the slot 0 type list, using slot 1 fields. The graphic list is built
        /// first so oneLineGraphic1SelectedItem is current, the flag is raised only after the
        /// empty-selection check, and it is lowered on every return.
        /// </summary>
        private List<string> GetOneLineType1ItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;
            if (oneLineGraphic1ItemSource == null)
            {
                oneLineGraphic1ItemSource = GetOneLineGraphic1ItemSource();
                RaisePropertyChanged("OneLineGraphic1ItemSource");
            }

            IgnoreSave_UpdatingField = true;

            List<string> lstTypes = new List<string>();
            if (oneLineGraphic1SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineType1State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            if (oneLineGraphic1SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineType1State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                lstTypes.Add(EditMultiUtil.Varies);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }

            // For a custom group, the list is the distinct saved slot 1 types of the selected
            // types.
            if (oneLineGroup1SelectedItem == sCustomGraphicGroup)
            {
                foreach (PanelListItem pli in SelectedFamilyTypes)
                {
                    string tess = GetOneLineTypeFromInfo(pli, OneLineFieldName.sOneLineType1);
                    if (!lstTypes.Contains(tess))
                    {
                        lstTypes.Add(tess);
                    }
                }
            }
            else
            {
                // For a library group, types are read from the selected graphic's family file in
                // the document; a graphic missing from the group leaves the list empty.
                if (GetOneLines(oneLineGroup1SelectedItem).Any(x => x.Name == oneLineGraphic1SelectedItem))
                {
                    OneLine tess = GetOneLines(oneLineGroup1SelectedItem).First(x => x.Name == oneLineGraphic1SelectedItem);

                    lstTypes.AddRange(EquipmentGraphics.TypeList(tess.File, model.doc).ToArray());
                }
            }

            // Mixed saved types select Varies at the head. An empty list gets the saved value, and
            // a value not in the list falls back to the first entry, so types [T1, T2] with saved
            // T3 select T1.
            string selectedItem = GetOneLineTypeFromInfo(FirstSelectedPanelListItem, OneLineFieldName.sOneLineType1);
            if (!SelectedFamilyTypes.All(x => GetOneLineTypeFromInfo(x, OneLineFieldName.sOneLineType1) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lstTypes.Insert(0, EditMultiUtil.Varies);
            }
            if (lstTypes.Count == 0)
            {
                lstTypes.Add(selectedItem);
            }
            if (!lstTypes.Contains(selectedItem))
            {
                selectedItem = lstTypes.First();
            }

            SetOneLineType1State(lstTypes, selectedItem, true, true);

            IgnoreSave_UpdatingField = false;
            return lstTypes;
        }

        public string OneLineType1SelectedItem
        {
            get => oneLineType1SelectedItem;
            set => SetOneLineType1SelectedItem(value);
        }

        /// <summary>
        /// Stores the value before handing it to SaveField with OneLineType1Save, then notifies
        /// bindings; SetOneLineGraphic1SelectedItem also sets a default type through this path.
        /// </summary>
        private void SetOneLineType1SelectedItem(string value)
        {
            oneLineType1SelectedItem = value;
            SaveField(OneLineType1Save, value);
            RaisePropertyChanged(nameof(OneLineType1SelectedItem));

        }

        private bool oneLineType1IsEnabled { get; set; }

        public bool OneLineType1IsEnabled
        {
            get
            {
                return oneLineType1IsEnabled;
            }
            set
            {
                oneLineType1IsEnabled = value;
                RaisePropertyChanged("OneLineType1IsEnabled");
            }
        }

        /// <summary>
        /// Registers the slot 1 type stored for this family type, with OneLineType1Save as its
        /// write-back callback.
        /// </summary>
        private void OneLineType1InitValue(PanelListItem pli)
        {
            string selectedItem = GetOneLineTypeFromInfo(pli, OneLineFieldName.sOneLineType1);

            InitFamilyTypeState_Add(pli.type, OneLineType1Save, selectedItem);
        }

        /// <summary>
        /// Writes only the type string for slot 1; infoFamily must be set on entry and is cleared
        /// after saving.
        /// </summary>
        private void OneLineType1Save(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sOneLineType1, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion OneLineType1

        #endregion OneLineGraphic1

        #region OneLineGraphic2

        #region OneLineGroup2
        /// <summary>
        /// Slot 2's group picker is hidden only for branch-circuit devices, so unlike slot 1 it
        /// stays visible for transformers.
        /// </summary>
        public bool OneLineGroup2IsVisible
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return false;
                }

                return true;
            }
        }

        private List<string> oneLineGroup2ItemSource { get; set; }
        /// <summary>
        /// Also handles the initial actions
        /// </summary>
        public List<string> OneLineGroup2ItemSource
        {
            get
            {
                // Built once on first read; the result stays cached while it is non-null.
                if (oneLineGroup2ItemSource == null)
                {
                    oneLineGroup2ItemSource = GetOneLineGroup2ItemSource();
                }

                return oneLineGroup2ItemSource;
            }
        }

        #endregion OneLineGroup2

        #endregion OneLineGraphic2

        #endregion bound
    }
}
