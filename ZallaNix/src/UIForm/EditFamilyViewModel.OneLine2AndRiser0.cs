/*
 * Drives three chained drop-downs, group then graphic then type, for one-line slot 2 and riser
 * slot 0 of the family types selected in the editor. Each item source is built lazily the first
 * time its public getter is read. Each builder first forces its parent list to build, so the
 * parent's selected value is known. While a builder writes backing fields it holds
 * IgnoreSave_UpdatingField true, and it sets the flag back before each return that follows.
 * Selection setters save the choice through SaveField with a per-slot save callback, then lock,
 * reset or rebuild the lists below them.
 */
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region OneLineGraphic2
        //this function does not set the item source, it only gets the item source
        //and then sets the local state for the selected item to what it should be
        private List<string> GetOneLineGroup2ItemSource()
        {
            // Held true for the whole build, and every return below sets it back to false.
            // Selections are written to the backing field rather than through
            // OneLineGroup2SelectedItem, so the setter's SaveField call and child cascade do not
            // run while the code only reflects stored data.
            IgnoreSave_UpdatingField = true;
            List<OneLineDiagram.EquipmentGraphics.Group> group_list = GetSingleLineGroupList();
            // The list always starts with the use-project option. For groups A and B the result is
            // [use-project, A, B].
            List<string> result = group_list.Select(x => x.Name).ToList();
            result.Insert(0, sUseProjectOneLineGraphic);

            string iFamilyAtt = OneLineDiagram.OneLineFieldName.iOneLineFamily2;
            string sFamilyAtt = OneLineDiagram.OneLineFieldName.sOneLineFamily2;

            // The first selected type supplies the candidate value, and the All check then
            // compares every selected type against it, the first included.
            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            if (SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, iFamilyAtt, sFamilyAtt) == selectedItem) == false)
            {
                // Mixed values turn the result into [Varies, use-project, A, B]. Both child lists
                // are locked to a single disabled Varies entry until one group is chosen.
                oneLineGroup2SelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("OneLineGroup2SelectedItem");
                SetOneLineGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                result.Insert(0, EditMultiUtil.Varies);
                return result;
            }
            else if (selectedItem == sUseProjectOneLineGraphic)
            {
                // When all types use the project graphic, the children show only that option and
                // are disabled. The group list is returned as built because the option is already
                // at index 0.
                oneLineGroup2SelectedItem = sUseProjectOneLineGraphic;
                RaisePropertyChanged("OneLineGroup2SelectedItem");
                SetOneLineGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return result;
            }
            else
            {
                //add the selectedItem to result so that SelectedItem is guaranteed
                //to be in result and so an exception will not be triggered for
                //selecting an item that is not in the item source
                //-could happen if the ItemsSource is from another family or file
                if (result.Contains(selectedItem) == false)
                {
                    // Index 1 keeps the use-project option first. A stored group C that is absent
                    // from [use-project, A, B] gives [use-project, C, A, B].
                    result.Insert(1, selectedItem);
                }
                // Unlike the other branches, this one leaves the child states as they are. The
                // graphic list builds its own entries from this group when it is read.
                oneLineGroup2SelectedItem = selectedItem;
                RaisePropertyChanged("OneLineGroup2SelectedItem");
                IgnoreSave_UpdatingField = false;
                return result;
            }
        }
        /// <summary>
        /// Enabled and visible go through the public setters so those raise their own
        /// notifications. The item source and selection are written to backing fields. A null item
        /// source makes the next read of OneLineGraphic2ItemSource rebuild the list.
        /// </summary>
        private void SetOneLineGraphic2State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineGraphic2IsEnabled = isEnabled;
            OneLineGraphic2IsVisible = isVisible;
            oneLineGraphic2ItemSource = itemSource;
            oneLineGraphic2SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGraphic2SelectedItem");
            RaisePropertyChanged("OneLineGraphic2ItemSource");
        }
        /// <summary>
        /// Same pattern as SetOneLineGraphic2State, for the type drop-down. A null item source here
        /// triggers GetOneLineType2ItemSource on the next read of OneLineType2ItemSource.
        /// </summary>
        private void SetOneLineType2State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            OneLineType2IsEnabled = isEnabled;
            OneLineType2IsVisible = isVisible;
            oneLineType2ItemSource = itemSource;
            oneLineType2SelectedItem = selectedItem;
            RaisePropertyChanged("OneLineType2SelectedItem");
            RaisePropertyChanged("OneLineType2ItemSource");
        }
        /// <summary>
        /// Starts null and is filled only by GetOneLineGroup2ItemSource or the setter. Reading
        /// OneLineGroup2SelectedItem before the group list is built therefore returns null.
        /// </summary>
        private string oneLineGroup2SelectedItem { get; set; } = null;
        public string OneLineGroup2SelectedItem
        {
            get { return oneLineGroup2SelectedItem; }
            set { SetOneLineGroup2SelectedItem(value); }
        }
        /// <summary>
        /// The backing field is written first so that code reached through the cascade below, such
        /// as GetOneLines and the graphic rebuild, sees the new group.
        /// </summary>
        private void SetOneLineGroup2SelectedItem(string value)
        {
            oneLineGroup2SelectedItem = value;
            RaisePropertyChanged("OneLineGroup2SelectedItem");
            // Varies and use-project are passed to SaveField as the graphic value itself and lock
            // both children to that single entry.
            if (value == EditMultiUtil.Varies)
            {
                SaveField(OneLineGraphic2Save, value);
                SetOneLineGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
            }
            else if (value == sUseProjectOneLineGraphic)
            {
                SaveField(OneLineGraphic2Save, value);
                SetOneLineGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
            }
            else
            {
                //select the first graphic based on the selected group
                OneLineDiagram.EquipmentGraphics.OneLine oneline = GetOneLines(oneLineGroup2SelectedItem).FirstOrDefault();
                // If the group has no graphics nothing is saved, but the child lists are still
                // reset below.
                if (oneline != null)
                {
                    SaveField(OneLineGraphic2Save, oneline.Name);
                    // TypeList is called here with the graphic's File, as GetOneLineType2ItemSource
                    // and SetOneLineGraphic2SelectedItem also work from oneline.File.
                    List<string> type_list = OneLineDiagram.EquipmentGraphics.TypeList(oneline.File, model.doc);
                    // An empty type list leaves the stored type as it was.
                    if (type_list.Count > 0)
                    {
                        SaveField(OneLineType2Save, type_list.First());
                    }
                }
                // Nulling both item sources marks them stale. The empty string clears the shown
                // selection until the rebuild below picks a value.
                SetOneLineGraphic2State(null, "", true, true);
                SetOneLineType2State(null, "", true, true);
                // This reads the public property, which rebuilds the list from the new group, so
                // the first graphic of that list is selected.
                OneLineGraphic2SelectedItem = OneLineGraphic2ItemSource == null ? "" : OneLineGraphic2ItemSource.FirstOrDefault();
            }
        }
        /// <summary>
        /// Defaults to enabled. SetOneLineGraphic2State overwrites it whenever the group or graphic
        /// list is rebuilt or locked.
        /// </summary>
        private bool oneLineGraphic2IsEnabled { get; set; } = true;
        public bool OneLineGraphic2IsEnabled
        {
            get { return oneLineGraphic2IsEnabled; }
            set
            {
                oneLineGraphic2IsEnabled = value;
                RaisePropertyChanged("OneLineGraphic2IsEnabled");
            }
        }
        /// <summary>
        /// Defaults to hidden until a state setter makes it visible.
        /// </summary>
        private bool oneLineGraphic2IsVisible { get; set; } = false;
        public bool OneLineGraphic2IsVisible
        {
            get
            {
                // For a branch circuit device the graphic drop-down stays hidden whatever the
                // stored flag says. The setter still stores and announces the flag.
                if (isBrachCircuitDevice)
                {
                    return false;
                }
                return oneLineGraphic2IsVisible;
            }
            set
            {
                oneLineGraphic2IsVisible = value;
                RaisePropertyChanged("OneLineGraphic2IsVisible");
            }
        }
        /// <summary>
        /// The branch-circuit check runs before the transformer check, so a type that is both gets
        /// the plain label.
        /// </summary>
        public string OneLineGraphic2Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Graphic:";
                }
                if(isTransformer)
                {
                    return "One-Line Graphic (0 or 1 subpanels):";
                }
                return "One-Line Graphic (0 subpanels):";
            }
        }
        /// <summary>
        /// Null means not built yet, and the state setters put null back to force a rebuild.
        /// </summary>
        private List<string> oneLineGraphic2ItemSource { get; set; } = null;
        public List<string> OneLineGraphic2ItemSource
        {
            get
            {
                // A null result, as when no family types are selected, is stored as null again, so
                // the next read tries once more.
                if (oneLineGraphic2ItemSource == null)
                {
                    oneLineGraphic2ItemSource = GetOneLineGraphic2ItemSource();
                }
                return oneLineGraphic2ItemSource;
            }
        }
        //one line graphic 2 setter and getter should not depend on each other
        //but one of them must call the other, or the SelectedItem may become null
        private List<string> GetOneLineGraphic2ItemSource()
        {
            // Building the group list first sets oneLineGroup2SelectedItem, which every branch
            // below depends on. The change is raised so the group drop-down picks up the list.
            if (oneLineGroup2ItemSource == null)
            {
                oneLineGroup2ItemSource = GetOneLineGroup2ItemSource();
                RaisePropertyChanged("OneLineGroup2ItemSource");
            }
            // With nothing selected there is no stored value to reflect. This path returns before
            // the flag is touched.
            if (SelectedFamilyTypes.Count == 0) return null;
            IgnoreSave_UpdatingField = true;
            // A Varies or use-project group means the graphic drop-down offers only that same
            // value and stays disabled. The returned list matches the one handed to the state
            // setter.
            if (oneLineGroup2SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetOneLineType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            if (oneLineGroup2SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetOneLineType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            string iFamilyAtt = OneLineDiagram.OneLineFieldName.iOneLineFamily2;
            string sFamilyAtt = OneLineDiagram.OneLineFieldName.sOneLineFamily2;
            // The graphic stored on the first selected type is the candidate selection.
            string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            List<string> result;
            // The custom group has no fixed graphic list, so it lists the graphic stored on each
            // selected type, one entry per type. Two types sharing a graphic show it twice.
            if(oneLineGroup2SelectedItem == sCustomGraphicGroup)
            {
                result = new List<string>();
                foreach(PanelListItem pli in SelectedFamilyTypes)
                {
                    result.Add(GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt));
                }
            }
            else
            {
                // For any other group the list holds the names of that group's graphics, and it is
                // empty if the group has none.
                result = GetOneLines(oneLineGroup2SelectedItem).Select(x => x.Name).ToList();
            }


            // If the types disagree on the graphic, Varies is put at index 0 and selected.
            if (SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem) == false)
            {
                selectedItem = EditMultiUtil.Varies;
                result.Insert(0, EditMultiUtil.Varies);
            }

            //insert the selected item if not already there
            if (selectedItem != EditMultiUtil.Varies && result.Count == 0 && result.Contains(selectedItem) == false)
            {
                // This adds only when the list is empty, so a group with no graphics still shows
                // the stored graphic as its one entry.
                result.Add(selectedItem);
            }
            //handle the selected item in item source for Custom Graphics,
            //could be a custom user graphic or from the project browser
            if (selectedItem != EditMultiUtil.Varies && result.Count > 0 && result.Contains(selectedItem) == false)
            {
                // A stored graphic that is missing from a non-empty list is shown as use-project.
                // For group graphics [g1, g2] and stored g3, the selection becomes use-project.
                selectedItem = sUseProjectOneLineGraphic;
            }

            // The graphic list is enabled with its chosen selection. The type list is nulled so it
            // is rebuilt from that graphic on the next read.
            SetOneLineGraphic2State(result, selectedItem, true, true);
            SetOneLineType2State(null, "", true, true);
            IgnoreSave_UpdatingField = false;
            return result;
        }
        /// <summary>
        /// The getter reads only the backing field, so it can return null or an empty string until
        /// an item source has been built.
        /// </summary>
        public string OneLineGraphic2SelectedItem
        {
            get { return oneLineGraphic2SelectedItem; }
            set { SetOneLineGraphic2SelectedItem(value); }
        }
        private void SetOneLineGraphic2SelectedItem(string value)
        {
            // The value is passed to SaveField before anything else, so Varies and use-project
            // picks reach it too before the type list is locked.
            oneLineGraphic2SelectedItem = value;
            SaveField(OneLineGraphic2Save, value);
            RaisePropertyChanged("OneLineGraphic2SelectedItem");
            // Varies or use-project copies the same value into a disabled, single-entry type list.
            if (IsVaries(value) || IsUseProjectOption(value))
            {
                SetOneLineType2State(new List<string> { value }, value, false, true);
            }
            else
            {
                // The type list is cleared first, so the OneLineType2SelectedItem assignment below
                // saves the default type and the list is rebuilt from the new graphic on its next
                // read.
                SetOneLineType2State(null, "", true, true);
                // A name that is not in the current group, such as a custom graphic, leaves the
                // type cleared and skips the family check.
                if(GetOneLines(oneLineGroup2SelectedItem).Any(x=>x.Name == value))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneline = GetOneLines(oneLineGroup2SelectedItem).First(x => x.Name == value);
                    // Assigning through the public setter saves the family's default type via
                    // OneLineType2Save.
                    OneLineType2SelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(oneline.File, model.doc);
                    
                    //check if custom one line family is in memory
                    //if not, load from disk
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, oneline.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }
        /// <summary>
        /// Registers this type's currently stored graphic, together with OneLineGraphic2Save,
        /// through InitFamilyTypeState_Add, keyed by pli.type.
        /// </summary>
        private void OneLineGraphic2InitValue(PanelListItem pli)
        {
            string iFamilyAtt = OneLineDiagram.OneLineFieldName.iOneLineFamily2;
            string sFamilyAtt = OneLineDiagram.OneLineFieldName.sOneLineFamily2;
            string value = GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt);
            InitFamilyTypeState_Add(pli.type, OneLineGraphic2Save, value);
        }
        /// <summary>
        /// Writes one family type's slot-2 graphic. Use-project stores iDefault with an empty file
        /// name; any other value stores iCustom with the file name GetOneLineFamily returns for the
        /// shown name. infoFamily is set to null after each save, so it has to be assigned again
        /// before this callback next runs.
        /// </summary>
        private void OneLineGraphic2Save(PanelListItem pli, string value)
        {
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily2, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2, "");
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string fileName = GetOneLineFamily(value);
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily2, OneLineDiagram.OneLineFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2, fileName);
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }
        /// <summary>
        /// Defaults to hidden. The getter below hides the type drop-down for a branch circuit
        /// device whatever the stored flag holds.
        /// </summary>
        private bool oneLineType2IsVisible { get; set; } = false;
        public bool OneLineType2IsVisible
        {
            get
            {
                if(isBrachCircuitDevice)
                {
                    return false;
                }
                return oneLineType2IsVisible;
            }
            set
            {
                oneLineType2IsVisible = value;
                RaisePropertyChanged("OneLineType2IsVisible");
            }
        }
        /// <summary>
        /// Label choice follows the same order as the graphic label: branch circuit device first,
        /// then transformer.
        /// </summary>
        public string OneLineType2Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "One-Line Type:";
                }
                if (isTransformer)
                {
                    return "One-Line Type (0 or 1 subpanels):";
                }
                return "One-Line Type (0 subpanels):";
            }
        }
        /// <summary>
        /// Null means not built. SetOneLineType2State(null, ...) from the graphic code forces the
        /// rebuild.
        /// </summary>
        private List<string> oneLineType2ItemSource { get; set; } = null;
        public List<string> OneLineType2ItemSource
        {
            get
            {
                if (oneLineType2ItemSource == null)
                {
                    oneLineType2ItemSource = GetOneLineType2ItemSource();
                }
                return oneLineType2ItemSource;
            }
        }
        //the getter and setter must call each other or the SelectedItem may become null
        private List<string> GetOneLineType2ItemSource()
        {
            // Unlike the graphic builder, this checks for an empty selection before building the
            // parent, so no graphic list is built when nothing is selected.
            if (SelectedFamilyTypes.Count == 0) return null;
            // Building the graphic list in turn builds the group list, so the whole chain is ready
            // before the graphic selection is read below.
            if(oneLineGraphic2ItemSource == null)
            {
                oneLineGraphic2ItemSource = GetOneLineGraphic2ItemSource();
                RaisePropertyChanged("OneLineGraphic2ItemSource");
            }
            IgnoreSave_UpdatingField = true;
            List<string> result = new List<string>();
            // Reads the graphic backing field that the graphic builder has just set.
            if (oneLineGraphic2SelectedItem == sUseProjectOneLineGraphic)
            {
                SetOneLineType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            if (oneLineGraphic2SelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                result.Add(EditMultiUtil.Varies);
                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            else
            {
                // In the custom group each selected type's stored type is listed once, because
                // duplicates are skipped here, unlike in the custom graphic list.
                if (oneLineGroup2SelectedItem == sCustomGraphicGroup)
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        string value = GetOneLineTypeFromInfo(pli, OneLineDiagram.OneLineFieldName.sOneLineType2);
                        if (result.Contains(value) == false)
                        {
                            result.Add(value);
                        }
                    }
                }
                else if (GetOneLines(oneLineGroup2SelectedItem).Any(x => x.Name == oneLineGraphic2SelectedItem))
                {
                    // Otherwise the types come from the chosen graphic's family file. A graphic
                    // name that is not in the group leaves the list empty.
                    OneLineDiagram.EquipmentGraphics.OneLine oneline =
                        GetOneLines(oneLineGroup2SelectedItem).First(x => x.Name == oneLineGraphic2SelectedItem);
                    result.AddRange(OneLineDiagram.EquipmentGraphics.TypeList(oneline.File, model.doc).ToArray());
                }
            }
            // The type stored on the first selected type is the candidate. If the selected types
            // disagree, Varies is inserted at index 0.
            string selectedItem = GetOneLineTypeFromInfo(FirstSelectedPanelListItem, OneLineDiagram.OneLineFieldName.sOneLineType2);
            if (SelectedFamilyTypes.All(x =>
                GetOneLineTypeFromInfo(x, OneLineDiagram.OneLineFieldName.sOneLineType2) == selectedItem) == false)
            {
                selectedItem = EditMultiUtil.Varies;
                result.Insert(0, EditMultiUtil.Varies);
            }
            // An empty list still shows the stored value as its only entry.
            if(result.Count == 0)
            {
                result.Add(selectedItem);
            }
            // A stored type missing from the list falls back to the first entry: with types [T1,
            // T2] and stored T9, T1 is shown. This changes only the displayed state, because the
            // backing field is written directly and nothing is saved.
            if(result.Contains(selectedItem) == false)
            {
                selectedItem = result.First();
            }
            SetOneLineType2State(result, selectedItem, true, true);
            IgnoreSave_UpdatingField = false;
            return result;
        }
        /// <summary>
        /// The setter hands off to SetOneLineType2SelectedItem, which saves through
        /// OneLineType2Save before raising the change.
        /// </summary>
        public string OneLineType2SelectedItem
        {
            get { return oneLineType2SelectedItem; }
            set {
                SetOneLineType2SelectedItem(value);
            }
        }
        private void SetOneLineType2SelectedItem(string value)
        {
            oneLineType2SelectedItem = value;
            SaveField(OneLineType2Save, value);
            RaisePropertyChanged("OneLineType2SelectedItem");
        }
        /// <summary>
        /// Defaults to enabled. The type state setter overwrites it on every rebuild or lock.
        /// </summary>
        private bool oneLineType2IsEnabled { get; set; } = true;
        public bool OneLineType2IsEnabled
        {
            get { return oneLineType2IsEnabled; }
            set
            {
                oneLineType2IsEnabled = value;
                RaisePropertyChanged("OneLineType2IsEnabled");
            }
        }
        /// <summary>
        /// Registers this type's stored slot-2 type value, together with OneLineType2Save, through
        /// InitFamilyTypeState_Add.
        /// </summary>
        private void OneLineType2InitValue(PanelListItem pli)
        {
            string value = GetOneLineTypeFromInfo(pli, OneLineDiagram.OneLineFieldName.sOneLineType2);
            InitFamilyTypeState_Add(pli.type, OneLineType2Save, value);
        }
        /// <summary>
        /// Only the string field is written here; unlike the graphic save, no int flag is set.
        /// infoFamily is cleared afterwards, as in OneLineGraphic2Save.
        /// </summary>
        private void OneLineType2Save(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType2, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion
        #region RiserGraphic0
        /// <summary>
        /// Riser slot 0 repeats the slot-2 pattern using the riser 0 fields and riser state. Labels
        /// check branch circuit device before transformer.
        /// </summary>
        public string RiserGroup0Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "Riser Group:";
                }
                if (isTransformer)
                {
                    return "Riser Group (0 or 1 subpanels):";
                }
                return "Riser Group (0 subpanels):";
            }
        }
        /// <summary>
        /// Null until first read. The riser graphic builder also fills it if it is still null.
        /// </summary>
        private List<string> riserGroup0ItemSource { get; set; } = null;
        public List<string> RiserGroup0ItemSource
        {
            get
            {
                if (riserGroup0ItemSource == null)
                {
                    riserGroup0ItemSource = GetRiserGroup0ItemSource();
                }
                return riserGroup0ItemSource;
            }
        }
        //this function does not set the item source, it only gets the item source
        //and then sets the local state for the selected item to what it should be
        private List<string> GetRiserGroup0ItemSource()
        {
            // Same flag handling and backing-field writes as GetOneLineGroup2ItemSource, but
            // reading the riser 0 fields.
            IgnoreSave_UpdatingField = true;
            List<OneLineDiagram.EquipmentGraphics.Group> group_list = GetSingleLineGroupList();
            List<string> result = group_list.Select(x => x.Name).ToList();
            result.Insert(0, sUseProjectOneLineGraphic);

            string iFamilyAtt = OneLineDiagram.OneLineFieldName.iRiserFamily0;
            string sFamilyAtt = OneLineDiagram.OneLineFieldName.sRiserFamily0;

            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            // A mismatch across the selected types returns [Varies, use-project, groups...] and
            // locks both the riser graphic and riser type lists.
            if (SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, iFamilyAtt, sFamilyAtt) == selectedItem) == false)
            {
                riserGroup0SelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroup0SelectedItem");
                SetRiserGraphic0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetRiserType0State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                result.Insert(0, EditMultiUtil.Varies);
                return result;
            }
            else if (selectedItem == sUseProjectOneLineGraphic)
            {
                riserGroup0SelectedItem = sUseProjectOneLineGraphic;
                RaisePropertyChanged("RiserGroup0SelectedItem");
                SetRiserGraphic0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetRiserType0State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                IgnoreSave_UpdatingField = false;
                return result;
            }
            else
            {
                //add the selectedItem to result so that SelectedItem is guaranteed
                //to be in result and so an exception will not be triggered for
                //selecting an item that is not in the item source
                //-could happen if the ItemsSource is from another family or file
                if (result.Contains(selectedItem) == false)
                {
                    // Index 1 keeps use-project first, so a group from another family or file
                    // still appears as a valid selection.
                    result.Insert(1, selectedItem);
                }
                riserGroup0SelectedItem = selectedItem;
                RaisePropertyChanged("RiserGroup0SelectedItem");
                IgnoreSave_UpdatingField = false;
                return result;
            }
        }
        /// <summary>
        /// Same as SetOneLineGraphic2State, for the riser graphic. A null item source forces
        /// GetRiserGraphic0ItemSource on the next read.
        /// </summary>
        private void SetRiserGraphic0State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserGraphic0IsEnabled = isEnabled;
            RiserGraphic0IsVisible = isVisible;
            riserGraphic0ItemSource = itemSource;
            riserGraphic0SelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphic0SelectedItem");
            RaisePropertyChanged("RiserGraphic0ItemSource");
        }
        /// <summary>
        /// Type counterpart of SetRiserGraphic0State. It writes riserType0ItemSource and
        /// riserType0SelectedItem directly, without saving.
        /// </summary>
        private void SetRiserType0State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserType0IsEnabled = isEnabled;
            RiserType0IsVisible = isVisible;
            riserType0ItemSource = itemSource;
            riserType0SelectedItem = selectedItem;
            RaisePropertyChanged("RiserType0SelectedItem");
            RaisePropertyChanged("RiserType0ItemSource");
        }
        /// <summary>
        /// Null until the group list is built or a value is set.
        /// </summary>
        private string riserGroup0SelectedItem { get; set; } = null;
        public string RiserGroup0SelectedItem
        {
            get { return riserGroup0SelectedItem; }
            set { SetRiserGroup0SelectedItem(value); }
        }
        /// <summary>
        /// The backing field is set first because GetOneLines and the graphic rebuild below read
        /// it.
        /// </summary>
        private void SetRiserGroup0SelectedItem(string value)
        {
            riserGroup0SelectedItem = value;
            RaisePropertyChanged("RiserGroup0SelectedItem");
            // IsVaries and IsUseProjectOption take the place of the one-line version's equality
            // checks. The value itself fills both locked child lists.
            if (IsVaries(value) || IsUseProjectOption(value))
            {
                SaveField(RiserGraphic0Save, value);
                SetRiserGraphic0State(new List<string> { value }, value, false, true);
                SetRiserType0State(new List<string> { value }, value, false, true);
            }
            else
            {
                //select the first graphic based on the selected group
                OneLineDiagram.EquipmentGraphics.OneLine oneline = GetOneLines(riserGroup0SelectedItem).FirstOrDefault();
                // A group without graphics saves nothing but still resets the children.
                if (oneline != null)
                {
                    SaveField(RiserGraphic0Save, oneline.Name);
                    // TypeList is called here with the graphic's File.
                    List<string> type_list = OneLineDiagram.EquipmentGraphics.TypeList(oneline.File, model.doc);
                    // A riser type is saved only when the type list is non-empty.
                    if (type_list.Count > 0)
                    {
                        SaveField(RiserType0Save, type_list.First());
                    }
                }
                // Both children are marked stale so the read below rebuilds the graphic list from
                // the new group.
                SetRiserGraphic0State(null, "", true, true);
                SetRiserType0State(null, "", true, true);
                // This reads the public property, which rebuilds the list from the new group.
                RiserGraphic0SelectedItem = RiserGraphic0ItemSource == null ? "" : RiserGraphic0ItemSource.FirstOrDefault();
            }
        }
        /// <summary>
        /// Defaults to enabled. The riser state setters overwrite it.
        /// </summary>
        private bool riserGraphic0IsEnabled { get; set; } = true;
        public bool RiserGraphic0IsEnabled
        {
            get { return riserGraphic0IsEnabled; }
            set
            {
                riserGraphic0IsEnabled = value;
                RaisePropertyChanged("RiserGraphic0IsEnabled");
            }
        }
        /// <summary>
        /// Unlike OneLineGraphic2IsVisible, this getter has no branch-circuit override, so it
        /// always returns the stored flag.
        /// </summary>
        private bool riserGraphic0IsVisible { get; set; } = false;
        public bool RiserGraphic0IsVisible
        {
            get { return riserGraphic0IsVisible; }
            set
            {
                riserGraphic0IsVisible = value;
                RaisePropertyChanged("RiserGraphic0IsVisible");
            }
        }
        /// <summary>
        /// As with the other labels, the branch-circuit check comes first, so a type that is both
        /// gets the plain label.
        /// </summary>
        public string RiserGraphic0Label
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "Riser Graphic:";
                }
                if (isTransformer)
                {
                    return "Riser Graphic (0 or 1 subpanels):";
                }
                return "Riser Graphic (0 subpanels):";
            }
        }
        /// <summary>
        /// Null marks the list as stale.
        /// </summary>
        private List<string> riserGraphic0ItemSource { get; set; } = null;
        public List<string> RiserGraphic0ItemSource
        {
            get
            {
                if (riserGraphic0ItemSource == null)
                {
                    riserGraphic0ItemSource = GetRiserGraphic0ItemSource();
                }
                return riserGraphic0ItemSource;
            }
        }
        //riser graphic 0 setter and getter should not depend on each other
        //but one of them must call the other, or the SelectedItem may become null
        private List<string> GetRiserGraphic0ItemSource()
        {
            // The group list is built first, so riserGroup0SelectedItem is known before the
            // branches below.
            if (riserGroup0ItemSource == null)
            {
                riserGroup0ItemSource = GetRiserGroup0ItemSource();
                RaisePropertyChanged("RiserGroup0ItemSource");
            }
            // Returns null when no types are selected. The flag is left alone on this path.
            if (SelectedFamilyTypes.Count == 0) return null;
            IgnoreSave_UpdatingField = true;
            // A Varies or use-project group gives a disabled, single-entry graphic list holding
            // that same value.
            if (IsVaries(riserGroup0SelectedItem) ||IsUseProjectOption(riserGroup0SelectedItem))
            {
                SetRiserGraphic0State(new List<string> { riserGroup0SelectedItem }, riserGroup0SelectedItem, false, true);
                SetRiserType0State(new List<string> { riserGroup0SelectedItem }, riserGroup0SelectedItem, false, true);
                IgnoreSave_UpdatingField = false;
                return new List<string> { riserGroup0SelectedItem };
            }
            string iFamilyAtt = OneLineDiagram.OneLineFieldName.iRiserFamily0;
            string sFamilyAtt = OneLineDiagram.OneLineFieldName.sRiserFamily0;
            string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);
            List<string> result;
            // Custom group: one entry per selected type, taken from its stored riser graphic, with
            // duplicates kept.
            if (riserGroup0SelectedItem == sCustomGraphicGroup)
            {
                result = new List<string>();
                foreach (PanelListItem pli in SelectedFamilyTypes)
                {
                    result.Add(GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt));
                }
            }
            else
            {
                result = GetOneLines(riserGroup0SelectedItem).Select(x => x.Name).ToList();
            }


            // If the types disagree, Varies is put first and selected.
            if (SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem) == false)
            {
                selectedItem = EditMultiUtil.Varies;
                result.Insert(0, EditMultiUtil.Varies);
            }

            //insert the selected item if not already there
            if (selectedItem != EditMultiUtil.Varies && result.Count == 0 && result.Contains(selectedItem) == false)
            {
                // Adds the stored graphic only when the group gave no names at all.
                result.Add(selectedItem);
            }
            //handle the selected item in item source for Custom Graphics,
            //could be a custom user graphic or from the project browser
            if (selectedItem != EditMultiUtil.Varies && result.Count > 0 && result.Contains(selectedItem) == false)
            {
                // A stored graphic outside a non-empty list is shown as use-project instead.
                selectedItem = sUseProjectOneLineGraphic;
            }

            // The graphic list is enabled with its choice. The riser type list is nulled so it is
            // rebuilt.
            SetRiserGraphic0State(result, selectedItem, true, true);
            SetRiserType0State(null, "", true, true);
            IgnoreSave_UpdatingField = false;
            return result;
        }
        /// <summary>
        /// The getter returns the backing field without building the list. The setter hands off to
        /// SetRiserGraphic0SelectedItem.
        /// </summary>
        public string RiserGraphic0SelectedItem
        {
            get { return riserGraphic0SelectedItem; }
            set { SetRiserGraphic0SelectedItem(value); }
        }
        #endregion
    }
}
