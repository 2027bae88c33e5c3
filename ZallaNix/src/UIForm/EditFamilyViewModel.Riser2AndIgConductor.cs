/*
 * Binds the edit-family dialog's dropdowns for the second riser one-line setting (a group, then a
 * graphic, then a type), the IG conductor choice with its optional shared parameter, and the
 * downstream OCP group and graphic, for one or more selected family types at once. Item lists are
 * built lazily: a null backing list makes its getter call a Get…ItemSource method, which first
 * builds any upstream list and then sets the selection and the enabled state of the dropdowns
 * below it. When the selected types disagree, EditMultiUtil.Varies is put at the top of the list
 * and the dependent dropdowns are locked to that single entry. User choices go through SaveField
 * with a per-field save delegate that writes each PanelListItem's family info, saves it during the
 * transaction and clears infoFamily.
 */
namespace ZallaNix.UIForm
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;

    using static ZallaNix.OneLineDiagram;
    using static ZallaNix.OneLineDiagram.EquipmentGraphics;
    using _FamilyOptions = ZallaNix.FamilyOptions;

    using static ZallaNix.OneLineDiagram.FeederGraphics;


    using System.Windows.Controls;
    using System.Windows.Input;

    #region  EditFamilyViewModel

    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region << EditFamilyView handlers >>

        #region < Riser Graphic 2 >

        /// <summary>
        /// Builds the group names from GetSingleLineGroupList, puts the use-project option first,
        /// and sets the group selection from the stored riser-2 fields. Example: project groups [A,
        /// B] and every type stores C gives [UseProject, C, A, B] with C selected; types that
        /// disagree give [Varies, UseProject, A, B] with Varies selected.
        /// </summary>
        private List<string> GetRiserGroup2ItemSource()
        {
            // Raised while the lists are being filled, and lowered again on each of the three
            // return paths below.
            IgnoreSave_UpdatingField = true;
            List<OneLineDiagram.EquipmentGraphics.Group> list = GetSingleLineGroupList();
            List<string> result = list.Select(x => x.Name).ToList();

            // Insert one-line use project control
            result.Insert(0, sUseProjectOneLineGraphic);

            // The same int/string field pair is read in GetRiserGraphic2ItemSource and
            // RiserGraphic2InitValue, so all three agree on which setting is stored.
            string iFamilyAtt = OneLineFieldName.iRiserFamily2;
            string sFamilyAtt = OneLineFieldName.sRiserFamily2;
            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);

            // If the FamilyTypes are different for this attribute, display "-- Varies --"
            if (!SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, iFamilyAtt, sFamilyAtt) == selectedItem))
            {
                // Assigns the backing field rather than the property, so
                // SetRiserGroup2SelectedItem and its SaveField calls do not run while the list is
                // only being read.
                riserGroup2SelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroup2SelectedItem");

                // Locks the graphic and type dropdowns to one disabled Varies entry, because no
                // single group applies to every selected type.
                SetRiserGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetRiserType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);

                IgnoreSave_UpdatingField = false;
                // Insert "Varies" to the group listing
                result.Insert(0, EditMultiUtil.Varies);

                // The Varies entry is inserted last at index 0, so it ends up above the
                // use-project entry.
                return result;
            }
            else if (selectedItem == sUseProjectOneLineGraphic)
            {
                // Same state as -- Varies --
                riserGroup2SelectedItem = sUseProjectOneLineGraphic;
                // Only notifies; no save happens, because the stored value already means
                // use-project.
                RaisePropertyChanged("RiserGroup2SelectedItem");
                // Locks the graphic and type dropdowns to the use-project text, just as in the
                // Varies case.
                SetRiserGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetRiserType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);

                IgnoreSave_UpdatingField = false;

                return result;
            }
            else
            {
                // Insert this item, but to ensure it appears after "Varies" and/or
                // -- One-Line Use Project Riser Control --,
                // place it at index 1
                if (!result.Contains(selectedItem))
                {
                    // Adds a group that the types store but the project list does not contain.
                    // Index 1 keeps the use-project entry at index 0 above it.
                    result.Insert(1, selectedItem);
                }

                riserGroup2SelectedItem = selectedItem;
                RaisePropertyChanged("RiserGroup2SelectedItem");

                IgnoreSave_UpdatingField = false;

                return result;
            }
        }

        /// <summary>
        /// Writes the list and selection to the backing fields, so the getters return them without
        /// rebuilding. Passing a null list makes the next ItemSource read rebuild it. Enabled and
        /// visible go through the public setters, which raise their own notifications.
        /// </summary>
        private void SetRiserGraphic2State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserGraphic2IsEnabled = isEnabled;
            RiserGraphic2IsVisible = isVisible;
            riserGraphic2ItemSource = itemSource;
            riserGraphic2SelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphic2SelectedItem");
            RaisePropertyChanged("RiserGraphic2ItemSource");
        }

        /// <summary>
        /// The type-dropdown counterpart of SetRiserGraphic2State, with the same null-list rule.
        /// </summary>
        private void SetRiserType2State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserType2IsEnabled = isEnabled;
            RiserType2IsVisible = isVisible;
            riserType2ItemSource = itemSource;
            riserType2SelectedItem = selectedItem;
            RaisePropertyChanged("RiserType2SelectedItem");
            RaisePropertyChanged("RiserType2ItemSource");
        }

        private string riserGroup2SelectedItem { get; set; }
        /// <summary>
        /// The binding setter routes through SetRiserGroup2SelectedItem, so a user pick saves and
        /// resets the graphic and type dropdowns. Internal code assigns riserGroup2SelectedItem
        /// directly to avoid this.
        /// </summary>
        public string RiserGroup2SelectedItem
        {
            get { return riserGroup2SelectedItem; }
            set { SetRiserGroup2SelectedItem(value); }
        }

        /// <summary>
        /// Handles a user pick of group. Varies and use-project pass the text to RiserGraphic2Save
        /// and lock both lower dropdowns. Any other group saves its first graphic and that
        /// graphic's first type, then reopens both dropdowns.
        /// </summary>
        private void SetRiserGroup2SelectedItem(string value)
        {
            riserGroup2SelectedItem = value;
            RaisePropertyChanged("RiserGroup2SelectedItem");

            // If -- Varies -- was selected
            if (value == EditMultiUtil.Varies)
            {
                SaveField(RiserGraphic2Save, value);
                SetRiserGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetRiserType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
            }
            else if (value == sUseProjectOneLineGraphic)
            {
                SaveField(RiserGraphic2Save, value);
                SetRiserGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetRiserType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
            }
            else
            {
                // GetOneLines is read from the backing field just set, so the first graphic comes
                // from the newly chosen group. An empty group saves nothing here.
                OneLineDiagram.EquipmentGraphics.OneLine oneLineGraphic = GetOneLines(riserGroup2SelectedItem).FirstOrDefault();
                if (oneLineGraphic != null)
                {
                    SaveField(RiserGraphic2Save, oneLineGraphic.Name);

                    // Select the first item
                    List<string> oneLineTypeList = OneLineDiagram.EquipmentGraphics.TypeList(oneLineGraphic.File, model.doc);
                    // A graphic family with no types leaves the stored riser type unchanged.
                    if (oneLineTypeList.Count > 0)
                    {
                        SaveField(RiserType2Save, oneLineTypeList.First());
                    }
                }
                // Null lists here make the RiserGraphic2ItemSource read below rebuild from the new
                // group.
                SetRiserGraphic2State(null, "", true, true);
                SetRiserType2State(null, "", true, true);
                // This assigns through the property so the save and default-type logic runs. The
                // source was just cleared, so the list getter rebuilds it before the first entry
                // is read.
                RiserGraphic2SelectedItem = RiserGraphic2ItemSource == null ? "" : RiserGraphic2ItemSource.FirstOrDefault();
            }
        }

        private bool riserGraphic2IsEnabled { get; set; }
        public bool RiserGraphic2IsEnabled
        {
            get
            {
                return riserGraphic2IsEnabled;
            }
            set
            {
                riserGraphic2IsEnabled = value;
                RaisePropertyChanged("RiserGraphic2IsEnabled");
            }
        }

        /// <summary>
        /// A branch circuit device hides the control whatever was stored. The setter still records
        /// the value, so it takes effect once the flag is false.
        /// </summary>
        private bool riserGraphic2IsVisible { get; set; }
        public bool RiserGraphic2IsVisible
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return false;
                }
                return riserGraphic2IsVisible;
            }
            set
            {
                riserGraphic2IsVisible = value;
                RaisePropertyChanged("RiserGraphic2IsVisible");
            }
        }

        /// <summary>
        /// The label text depends on the device kind: branch circuit device first, then
        /// transformer, then all other equipment.
        /// </summary>
        public string RiserGraphic2Label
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

        private List<string> riserGraphic2ItemSource { get; set; }
        /// <summary>
        /// Read-only for binding. The list is replaced only by nulling riserGraphic2ItemSource and
        /// reading again, or by SetRiserGraphic2State.
        /// </summary>
        public List<string> RiserGraphic2ItemSource
        {
            get
            {
                if (riserGraphic2ItemSource == null)
                {
                    riserGraphic2ItemSource = GetRiserGraphic2ItemSource();
                }
                return riserGraphic2ItemSource;
            }
        }

        /// <summary>
        /// Builds the graphic list from the current group selection. It first ensures the group
        /// list exists, because building that list is what sets riserGroup2SelectedItem, which
        /// picks the branch below. With no selected types it returns null, but only after the group
        /// list has been built.
        /// </summary>
        private List<string> GetRiserGraphic2ItemSource()
        {
            // If the RiserGroup2ItemSource is null,
            // calculate it first.
            if (riserGroup2ItemSource == null)
            {
                riserGroup2ItemSource = GetRiserGroup2ItemSource();
                RaisePropertyChanged("RiserGroup2ItemSource");
            }

            if (SelectedFamilyTypes.Count == 0) return null;

            IgnoreSave_UpdatingField = true;

            if (riserGroup2SelectedItem == EditMultiUtil.Varies)
            {
                SetRiserGraphic2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetRiserType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);

                IgnoreSave_UpdatingField = false;
                // Returns a new list equal to the one just stored by SetRiserGraphic2State, so the
                // getter's cache holds the same single Varies entry.
                return new List<string> { EditMultiUtil.Varies };
            }
            else if (riserGroup2SelectedItem == sUseProjectOneLineGraphic)
            {
                SetRiserGraphic2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                SetRiserType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);

                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            else
            {
                List<string> result;

                string iFamilyAtt = OneLineFieldName.iRiserFamily2;
                string sFamilyAtt = OneLineFieldName.sRiserFamily2;
                // The first selected type's stored graphic is the candidate selection; the All
                // check below compares every other type to it.
                string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);

                // For the custom group, the list holds each selected type's own stored graphic,
                // one entry per type, instead of a project group's contents.
                if (riserGroup2SelectedItem == sCustomGraphicGroup)
                {
                    result = new List<string>();
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        result.Add(GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt));
                    }
                }
                else
                {
                    // Otherwise the list is the graphics of the chosen group, by name.
                    result = GetOneLines(riserGroup2SelectedItem).Select(x => x.Name).ToList();
                }

                // If the FamilyTypes are different for this attribute, display "-- Varies --"
                if (!SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem))
                {
                    // Example: two types storing X and Y give selectedItem Varies, with Varies at
                    // index 0 of the list.
                    selectedItem = EditMultiUtil.Varies;
                    result.Insert(0, EditMultiUtil.Varies);
                }

                // If the selected group was a Label, is the selected item a valid Label?
                if (selectedItem != EditMultiUtil.Varies && result.Count == 0 && !result.Contains(selectedItem))
                {
                    // It is not a valid label
                    result.Add(selectedItem);
                }

                // If the selected group was s Graphic Control, is the selected item a valid Label?
                if (selectedItem != EditMultiUtil.Varies && result.Count > 0 && !result.Contains(selectedItem))
                {
                    // It is not a valid graphic
                    selectedItem = sUseProjectOneLineGraphic;
                }

                // Here selectedItem is Varies, an entry of result, the stored value appended to an
                // empty result, or the use-project text. Example: group [X, Y] with all types
                // storing Z selects the use-project text.
                SetRiserGraphic2State(result, selectedItem, true, true);
                // The type list is nulled so that its getter rebuilds from the graphic just
                // selected.
                SetRiserType2State(null, "", true, true);

                IgnoreSave_UpdatingField = false;
                return result;
            }
        }

        public string RiserGraphic2SelectedItem
        {
            get { return riserGraphic2SelectedItem; }
            // The binding setter saves on every assignment, including the internal one in
            // SetRiserGroup2SelectedItem.
            set { SetRiserGraphic2SelectedItem(value); }
        }

        /// <summary>
        /// Saves the graphic, then sets the type dropdown. Varies or use-project lock the type
        /// dropdown to that same text. Otherwise it is reopened and, when the graphic is in the
        /// current group, the family's default type is assigned through RiserType2SelectedItem,
        /// which saves it.
        /// </summary>
        private void SetRiserGraphic2SelectedItem(string value)
        {
            riserGraphic2SelectedItem = value;
            SaveField(RiserGraphic2Save, value);
            RaisePropertyChanged("RiserGraphic2SelectedItem");

            if (IsVaries(value) || IsUseProjectOption(value))
            {
                SetRiserType2State(new List<string> { value }, value, false, true);
            }
            else
            {
                SetRiserType2State(null, "", true, true);

                // A value not found in the current group, such as a custom graphic, leaves the
                // type list null and its selection empty.
                if (GetOneLines(riserGroup2SelectedItem).Any(x => x.Name == value))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLineGraphic = GetOneLines(riserGroup2SelectedItem).First(x => x.Name == value);
                    RiserType2SelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(oneLineGraphic.File, model.doc);
                    // Runs after the type is set, checking the graphic's family file against
                    // model.doc with the GENERAL caller option.
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, oneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Registers this type's current riser-2 graphic with its save delegate, keyed by the
        /// FamilyType, so SaveField can later write the graphic for each selected type.
        /// </summary>
        private void RiserGraphic2InitValue(PanelListItem pli)
        {
            string iFamilyAtt = OneLineFieldName.iRiserFamily2;
            string sFamilyAtt = OneLineFieldName.sRiserFamily2;
            string value = GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt);

            InitFamilyTypeState_Add(pli.type, RiserGraphic2Save, value);
        }

        /// <summary>
        /// The use-project text stores the default flag and an empty family. Any other text stores
        /// the custom flag and the family that GetOneLineFamily resolves from the label. Both
        /// branches save during the transaction and then clear infoFamily.
        /// </summary>
        private void RiserGraphic2Save(PanelListItem pli, string value)
        {
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily2, OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily2, "");
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string oneLineFamily = GetOneLineFamily(value);

                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily2, OneLineFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily2, oneLineFamily);
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }


        #endregion


        #region < Riser Type 2 >

        /// <summary>
        /// Same override rule as RiserGraphic2IsVisible: branch circuit devices never show the type
        /// control.
        /// </summary>
        private bool riserType2IsVisible { get; set; }
        public bool RiserType2IsVisible
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return false;
                }
                return riserType2IsVisible;
            }
            set
            {
                riserType2IsVisible = value;
                RaisePropertyChanged("RiserType2IsVisible");
            }
        }

        public string RiserType2Label
        {
            get
            {
                if (isBrachCircuitDevice) return "One-Line Type:";
                else if (isTransformer) return "One-Line Type (0 or 1 subpanels):";
                return "One-Line Type (0 subpanels):";
            }
        }

        private List<string> riserType2ItemSource { get; set; }
        /// <summary>
        /// Lazy like RiserGraphic2ItemSource; SetRiserType2State(null, ...) forces a rebuild on the
        /// next read.
        /// </summary>
        public List<string> RiserType2ItemSource
        {
            get
            {
                if (riserType2ItemSource == null)
                {
                    riserType2ItemSource = GetRiserType2ItemSource();
                }
                return riserType2ItemSource;
            }
        }

        /// <summary>
        /// Builds the type list from the graphic selection. It ensures the graphic list exists
        /// first, which also builds the group list, so the group, graphic and type selections are
        /// in place before branching. It returns null before that when no types are selected.
        /// </summary>
        private List<string> GetRiserType2ItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;
            
            if (riserGraphic2ItemSource == null)
            {
                riserGraphic2ItemSource = GetRiserGraphic2ItemSource();
                RaisePropertyChanged("RiserGraphic2ItemSource");
            }

            IgnoreSave_UpdatingField = true;
            List<string> result = new List<string>();

            // The use-project check comes before Varies, and both lock the dropdown to a single
            // disabled entry.
            if (riserGraphic2SelectedItem == sUseProjectOneLineGraphic)
            {
                SetRiserType2State(new List<string> { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);

                IgnoreSave_UpdatingField = false;
                return new List<string> { sUseProjectOneLineGraphic };
            }
            else if (riserGraphic2SelectedItem == EditMultiUtil.Varies)
            {
                SetRiserType2State(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);

                result.Add(EditMultiUtil.Varies);

                IgnoreSave_UpdatingField = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            else
            {
                // For the custom group, the list holds the distinct stored types across the
                // selection. Example: stored T1, T1, T2 gives [T1, T2].
                if (riserGroup2SelectedItem == sCustomGraphicGroup)
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        string riserType = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType2);

                        if (!result.Contains(riserType))
                        {
                            result.Add(riserType);
                        }
                    }
                }
                else
                {
                    // Otherwise the list holds every type of the selected graphic's family file in
                    // model.doc. A graphic not in the group leaves the list empty.
                    if (GetOneLines(riserGroup2SelectedItem).Any(x => x.Name == riserGraphic2SelectedItem))
                    {
                        OneLineDiagram.EquipmentGraphics.OneLine oneLineGraphic = GetOneLines(riserGroup2SelectedItem).First(x => x.Name == riserGraphic2SelectedItem);

                        result.AddRange(OneLineDiagram.EquipmentGraphics.TypeList(oneLineGraphic.File, model.doc).ToArray());
                    }
                }

                // The first type's stored riser type is the candidate; any disagreement turns it
                // into Varies at index 0.
                string selectedItem = GetOneLineTypeFromInfo(FirstSelectedPanelListItem, OneLineFieldName.sRiserType2);
                if (!SelectedFamilyTypes.All(x => GetOneLineTypeFromInfo(x, OneLineFieldName.sRiserType2) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    result.Insert(0, EditMultiUtil.Varies);
                }

                // An empty list gets the stored value, so the dropdown can still show what the
                // types hold.
                if (result.Count == 0)
                {
                    result.Add(selectedItem);
                }

                // A stored type missing from the list falls back to the first entry. Example: list
                // [A, B] and stored C selects A. This is set through SetRiserType2State, so
                // nothing is saved.
                if (!result.Contains(selectedItem))
                {
                    selectedItem = result.First();
                }

                SetRiserType2State(result, selectedItem, true, true);

                IgnoreSave_UpdatingField = false;

                return result;
            }
        }

        public string RiserType2SelectedItem
        {
            get { return riserType2SelectedItem; }
            set { SetRiserType2SelectedItem(value); }
        }

        /// <summary>
        /// Stores, saves through RiserType2Save for each selected type, then notifies.
        /// </summary>
        private void SetRiserType2SelectedItem(string value)
        {
            riserType2SelectedItem = value;
            SaveField(RiserType2Save, value);
            RaisePropertyChanged("RiserType2SelectedItem");
        }

        private bool riserType2IsEnabled { get; set; }
        public bool RiserType2IsEnabled
        {
            get
            {
                return riserType2IsEnabled;
            }
            set
            {
                riserType2IsEnabled = value;
                RaisePropertyChanged("RiserType2IsEnabled");
            }
        }

        // NOTE: NO RISERTYPE2 GROUP

        private void RiserType2InitValue(PanelListItem pli)
        {
            // Registers each type's stored riser type with RiserType2Save, as
            // RiserGraphic2InitValue does for the graphic.
            string value = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType2);

            InitFamilyTypeState_Add(pli.type, RiserType2Save, value);
        }

        /// <summary>
        /// Writes only the string field; unlike RiserGraphic2Save there is no int flag to set.
        /// </summary>
        private void RiserType2Save(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserType2, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }


        #endregion


        #region < IG Conductor >

        /// <summary>
        /// (READ-ONLY)
        /// </summary>
        public bool IgConductorIsVisible
        {
            // Shown only for distribution equipment.
            get { return this.isDistributionEquipment; }
        }

        /// <summary>
        /// Maps the stored int to dropdown text: the shared-parameter constant gives the
        /// use-parameter text, 1 gives Yes, and any other value, such as 0, gives No.
        /// </summary>
        private string GetIgConductorFromInfo(PanelListItem pli)
        {
            int iResult = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.device_iIG);
            if (iResult == _FamilyOptions.iIG_SharedParameter)
            {
                return _FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iResult == 1)
            {
                return "Yes";
            }
            return "No";
        }

        public List<string> IgConductorItemSource
        {
            get
            {
                // Not cached: every read rebuilds the list and reassigns the selection.
                if (SelectedFamilyTypes.Count == 0) return null;

                IgnoreSave_UpdatingField = true;

                // The three fixed options. Their texts must match GetIgConductorFromInfo and
                // IgConductorSave.
                List<string> result = new List<string>()
                {
                    "Yes",
                    "No",
                    _FamilyOptions.sSharedParameter_UseParameter,
                };

                string selectedItem = GetIgConductorFromInfo(FirstSelectedPanelListItem);
                if (SelectedFamilyTypes.Any(x => GetIgConductorFromInfo(x) != selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    result.Insert(0, EditMultiUtil.Varies);
                }

                // Assigns through the property, so IgConductorSave runs through SaveField while
                // the flag is raised, and shared-parameter visibility is updated.
                IgConductorSelectedItem = selectedItem;

                if (selectedItem == _FamilyOptions.sSharedParameter_UseParameter)
                {
                    IgConductorSharedParameterIsVisible = true;
                    string ig_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                    // When all selected types hold the same saved shared-parameter string, a
                    // parameter object is built from the document, that string and every selected
                    // FamilyType. Otherwise a Varies placeholder is displayed.
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter) == ig_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass initData = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
                        initData.doc = model.doc;
                        initData.savedSharedParameterString = ig_SharedParameter;
                        initData.typeList = typeList;
                        igConductorSharedParameterClassObject = new DMSharedParameterClass(initData);
                        RaisePropertyChanged("IgConductorSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dmsp = new DMSharedParameterClass();
                        dmsp.Name = EditMultiUtil.Varies;
                        // The placeholder's Name is also Varies, which is the name the picker
                        // dialog receives if it is opened.
                        dmsp.SetValueToVaries();
                        igConductorSharedParameterClassObject = dmsp;
                        RaisePropertyChanged("IgConductorSharedParameterText");
                    }
                }
                else
                {
                    IgConductorSharedParameterIsVisible = false;
                }

                IgnoreSave_UpdatingField = false;

                return result;
            }
        }


        /// <summary>
        /// Each assignment saves through IgConductorSave, and shows the shared-parameter row only
        /// for the use-parameter option.
        /// </summary>
        public string IgConductorSelectedItem
        {
            get { return igConductorSelectedItem; }
            set
            {
                igConductorSelectedItem = value;
                SaveField(IgConductorSave, value);

                if (value == _FamilyOptions.sSharedParameter_UseParameter)
                {
                    IgConductorSharedParameterIsVisible = true;
                }
                else
                {
                    IgConductorSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("IgConductorSelectedItem");
            }
        }


        /// <summary>
        /// Registers each type's IG text with IgConductorSave for later per-type writes.
        /// </summary>
        private void IgConductorInitValue(PanelListItem pli)
        {
            string value = GetIgConductorFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, IgConductorSave, value);
        }

        /// <summary>
        /// Null is ignored. No maps to 0, the use-parameter text maps to the shared-parameter
        /// constant, and any other text, such as Yes, maps to 1.
        /// </summary>
        private void IgConductorSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            // Writes through the family info of model.doc's owner family rather than infoFamily,
            // though infoFamily is still cleared at the end.
            DMElementInfo ig_SP = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);

            int iIGSetting = 1;
            if (value == "No")
            {
                iIGSetting = 0;
            }
            else if (value == _FamilyOptions.sSharedParameter_UseParameter)
            {
                iIGSetting = _FamilyOptions.iIG_SharedParameter;
            }

            ig_SP.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.device_iIG, iIGSetting);
            ig_SP.SaveDuringTransaction();
            infoFamily = null;
        }


        private bool igConductorSharedParameterIsVisible { get; set; }
        public bool IgConductorSharedParameterIsVisible
        {
            get { return igConductorSharedParameterIsVisible; }
            set
            {
                igConductorSharedParameterIsVisible = value;
                RaisePropertyChanged("IgConductorSharedParameterIsVisible");
            }
        }

        private DMSharedParameterClass igConductorSharedParameterClassObject { get; set; }

        /// <summary>
        /// Empty when no parameter object has been built yet; otherwise the object's DialogDisplay
        /// text.
        /// </summary>
        public string IgConductorSharedParameterText
        {
            get
            {
                if (igConductorSharedParameterClassObject == null) return "";

                return igConductorSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool IgConductorSharedParameterIsEnabled
        {
            get
            {
                // Follows the shared SharedParameterButtonIsEnabled flag rather than any IG state.
                return this.SharedParameterButtonIsEnabled;
            }
        }

        public ICommand IgConductorSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current object's Name. On OK it
        /// replaces the object, refreshes the text and saves for each selected type. It needs
        /// igConductorSharedParameterClassObject to be set first.
        /// </summary>
        public void IgConductorSharedParameter(System.Object obj)
        {
            // obj not used...

            SelectSharedParamModel model = new SelectSharedParamModel(this.model.doc, igConductorSharedParameterClassObject.Name);
            // The local model shadows this.model; the dialog's chosen parameter is read back from
            // it after ShowDialog returns.
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);

            if (view.ShowDialog() == true)
            {
                igConductorSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("IgConductorSharedParameterText");
                SaveField(IgConductorSharedParameterSave, igConductorSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Ignores value and writes the current object's SaveString, so it relies on the picker
        /// having just replaced igConductorSharedParameterClassObject.
        /// </summary>
        private void IgConductorSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter, igConductorSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }


        #endregion


        #region < Downstream OCP Group / Graphic >

        /// <summary>
        /// (READ-ONLY)
        /// </summary>
        public bool DownstreamOcpGroupIsVisible
        {
            // Shown only for distribution equipment, like the IG conductor row.
            get { return this.isDistributionEquipment; }
        }


        private bool downstreamOcpGroupIsEnabled { get; set; }
        public bool DownstreamOcpGroupIsEnabled
        {
            get
            {
                return downstreamOcpGroupIsEnabled;
            }
            set
            {
                downstreamOcpGroupIsEnabled = value;
                RaisePropertyChanged("DownstreamOcpGroupIsEnabled");
            }
        }

        private bool downstreamOcpGraphicIsEnabled { get; set; }
        public bool DownstreamOcpGraphicIsEnabled
        {
            get
            {
                return downstreamOcpGraphicIsEnabled;
            }
            set
            {
                downstreamOcpGraphicIsEnabled = value;
                RaisePropertyChanged("DownstreamOcpGraphicIsEnabled");
            }
        }


        private List<string> downstreamOcpGroupItemSource { get; set; }
        /// <summary>
        /// The group list has no builder of its own. Reading the graphic list fills
        /// downstreamOcpGroupItemSource as a side effect, so this getter triggers that read when
        /// the field is null.
        /// </summary>
        public List<string> DownstreamOcpGroupItemSource
        {
            get
            {
                // If the DownstreamOCPGraphics is null,
                // calculate it first.
                if (downstreamOcpGroupItemSource == null)
                {
                    List<string> temp = DownstreamOcpGraphicItemSource;
                    RaisePropertyChanged("DownstreamOcpGraphicItemSource");
                }

                // result initialized in GetDownstreamOcpGraphicItemSource()
                return downstreamOcpGroupItemSource;
            }
        }


        public string DownstreamOcpGroupSelectedItem
        {
            get { return downstreamOcpGroupSelectedItem; }
            set { SetDownstreamOcpGroupSelectedItem(value); }
        }

        /// <summary>
        /// Ignores empty values and repeats of the current group. A fixed group becomes the graphic
        /// selection itself; any other non-Varies group selects its first graphic. Both the graphic
        /// and type lists are then nulled so that their getters rebuild.
        /// </summary>
        private void SetDownstreamOcpGroupSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (downstreamOcpGroupSelectedItem == value) return;

            downstreamOcpGroupSelectedItem = value;
            RaisePropertyChanged("DownstreamOcpGroupSelectedItem");

            // If a fixed option was selected, will be fixed option
            if (!IsVaries(value))
            {
                if (IsFixedFeederGroup(OcpGroupSet, value))
                {
                    // Assigns through the property, so the graphic's own set logic runs with the
                    // group's text as the value.
                    DownstreamOcpGraphicSelectedItem = value;
                }
                else
                {
                    // If a non-fixed group label was selected, pick first available option
                    OneLineDiagram.FeederGraphics.OneLine oneLineGraphic = model.OcpGraphicsInGroup(value).FirstOrDefault();
                    // A group with no graphics leaves the graphic selection as it was.
                    if (oneLineGraphic != null) DownstreamOcpGraphicSelectedItem = oneLineGraphic.Name;
                }
            }

            // Blank the downstreamOcpGraphicItemSource, then
            // recalculate it manually
            downstreamOcpGraphicItemSource = null;

            // The notification makes the bound getter run while the field is null, so the list is
            // rebuilt for the new group.
            RaisePropertyChanged("DownstreamOcpGraphicItemSource"); // Forces getter to recalculate
            RaisePropertyChanged("DownstreamOcpGraphicSelectedItem");

            // Blank the downstreamOcpTypeItemSource, then
            // recalculate it manually
            downstreamOcpTypeItemSource = null;

            RaisePropertyChanged("DownstreamOcpTypeItemSource"); // Forces getter to recalculate
            RaisePropertyChanged("DownstreamOcpTypeSelectedItem");
        }


        /// <summary>
        /// (READ-ONLY)
        /// </summary>
        public bool DownstreamOcpGraphicIsVisible
        {
            get { return this.isDistributionEquipment; }
        }

        /// <summary>
        /// Turns a type's stored downstream OCP family into its display label. The default flag
        /// gives the use-project text; a known family gives its mapped label.
        /// </summary>
        private string GetDownstreamOcpGraphicFromInfo(PanelListItem pli)
        {
            int iResult = infoFamily.GetInt(pli.ixFamilyType, DownstreamOCPFieldName.iFamily);
            if (iResult == DownstreamOCPFieldValue.iDefault)
            {
                return sUseProjectOneLineGraphic;
            }
            
            // Using the Label, check if that instance value is in this Group.
            // Get first return result.
            string returnValue;
            if(model.ocpFamilyToLabel.TryGetValue(infoFamily.GetString(pli.ixFamilyType, DownstreamOCPFieldName.sFamily), out returnValue))
            {
                return returnValue;
            }

            // Apparently not a match. Use the sFamily string for the label
            string ocp = infoFamily.GetString(pli.ixFamilyType, DownstreamOCPFieldName.sFamily);
            // An unknown family is added to both maps as its own label. Example: a stored family F
            // gives F→F in each map, returns F, and is found by TryGetValue on later reads.
            model.ocpFamilyToLabel.Add(ocp, ocp);
            model.ocpFamilyLabelToFamily.Add(ocp, ocp);

            return ocp;
        }


        private List<string> downstreamOcpGraphicItemSource { get; set; }
        /// <summary>
        /// Lazy; SetDownstreamOcpGroupSelectedItem nulls the field so the next read rebuilds it for
        /// the new group.
        /// </summary>
        public List<string> DownstreamOcpGraphicItemSource
        {
            get
            {
                // If the ocpGraphics is null,
                // calculate it first.
                if (downstreamOcpGraphicItemSource == null)
                {
                    downstreamOcpGraphicItemSource = GetDownstreamOcpGraphicItemSource();
                }
                return downstreamOcpGraphicItemSource;
            }
        }

        #endregion

        #endregion
    }

    #endregion
}
