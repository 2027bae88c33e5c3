/*
 * Edits the show-on-one-line setting and the one-line, riser, OCP and feeder ID graphics for the
 * selected electrical family instances in Revit. Each setter writes its choice by passing a save
 * method and a value to SaveField, and refreshes the one-line diagram. The graphics pickers form a
 * chain of group, then graphic, then type. Building or changing an upper level resets or rebuilds
 * the lists below it through shared backing fields and property-changed events. When the selected
 * instances disagree, a list collapses to a "Varies" entry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{ 
    public partial class EditInstanceViewModel : ViewModelBase

{
        #region ShowOnOneLine

        /// <summary>
        /// Combo box value for show-on-one-line. Choosing the use-parameter option shows the shared
        /// parameter button, and any other choice hides it. The value is saved before the
        /// visibility changes.
        /// </summary>
        public string ShowOnOneLineSelectedItem
        {
            get
            {
                return showOnOneLineSelectedItem;
            }
            set
            {
                showOnOneLineSelectedItem = value;
                SaveField(ShowOnOneLineSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ShowOnOneLineSharedParameterIsVisible = true;
                }
                else
                {
                    ShowOnOneLineSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("ShowOnOneLineSelectedItem");
            }
        }
        /// <summary>
        /// Reads the stored integer and maps it back to its display string. For example, 1 gives
        /// "Yes", 2 gives "No", and the shared parameter code gives the use-parameter option. Any
        /// other number, such as 0, leaves the family-default label built from "Does not matter".
        /// The result is registered with this instance's save method as its initial state.
        /// </summary>
        private void ShowOnOneLineInitValue(PanelListItem pli)
        {
            string value = DMFamily.FamilyDefault("Does not matter");
            int i = pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iShowOnOneLine);
            if (i == FamilyOptions.iShowOnOneLine_SharedParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (i == 1)
            {
                value = "Yes";
            }
            else if (i == 2)
            {
                value = "No";
            }
            InitPanelState_Add(pli.fi, ShowOnOneLineSave, value);
        }
        /// <summary>
        /// Inverse of ShowOnOneLineInitValue: "Yes" becomes 1, "No" becomes 2, and the
        /// use-parameter option becomes the shared parameter code. Any other string, including the
        /// family-default label, is written as 0. A null value writes nothing.
        /// </summary>
        private void ShowOnOneLineSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            //Transaction5=+ ShowOnOneLineSave Assume in transaction
            DMElementInfo ElementInfo = pli.InfoFamilyInstanceClassObject.Info;
            int i = 0;
            if (value == "Yes")
            {
                i = 1;
            }
            else if (value == "No")
            {
                i = 2;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                i = FamilyOptions.iShowOnOneLine_SharedParameter;
            }
            pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iShowOnOneLine, i);
            // Persists the changed integer on the element info, relying on the transaction assumed
            // above.
            ElementInfo.SaveDuringTransaction();
        }


        /// <summary>
        /// Backing value for the shared parameter button's visibility, which the
        /// ShowOnOneLineSelectedItem setter changes.
        /// </summary>
        private bool showOnOneLineSharedParameterIsVisible { get; set; }
        /// <summary>
        /// dynamically show/hide Shared Parameter button
        /// </summary>
        public bool ShowOnOneLineSharedParameterIsVisible
        {
            get
            {
                return showOnOneLineSharedParameterIsVisible;
            }
            set
            {
                showOnOneLineSharedParameterIsVisible = value;
                RaisePropertyChanged("ShowOnOneLineSharedParameterIsVisible");
            }
        }
        /// <summary>
        /// Shared parameter last picked in the dialog. Its SaveString is what
        /// ShowOnOneLineSharedParameterSave writes to every instance.
        /// </summary>
        private DMSharedParameterClass showOnOneLineSharedParameterClassObject { get; set; }
        /// <summary>
        /// Button caption. Shows an empty string until a parameter has been chosen.
        /// </summary>
        public string ShowOnOneLineSharedParameterText
        {
            get
            {
                if (showOnOneLineSharedParameterClassObject == null) return "";
                return showOnOneLineSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Mirrors the shared SharedParameterButtonIsEnabled flag, so this button is enabled under
        /// the same condition as the other shared parameter buttons.
        /// </summary>
        public bool ShowOnOneLineSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }
        public System.Windows.Input.ICommand ShowOnOneLineSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the modal shared parameter picker. The picker is seeded with the current
        /// selection's SaveString and uses only the first selected instance. Nothing changes unless
        /// the dialog returns true.
        /// </summary>
        public void ShowOnOneLineSharedParameter(object obj)
        {
            //follows similar to openipanelclasssharedparamater create viewmodel and view and then call showdialog
            string ShowOnOneLineSaveString = showOnOneLineSharedParameterClassObject.SaveString;
            SelectSharedParamModel model = new SelectSharedParamModel
                (
                Doc,
                FirstSelectedFamilyInstance, //only selected  one allow to choose a shared parameter
                ShowOnOneLineSaveString
                );
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            bool? dialogResult = view.ShowDialog();
            if (dialogResult == true)
            {
                // The choice is stored before SaveField runs, because the save method reads this
                // field rather than its value argument.
                showOnOneLineSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("ShowOnOneLineSharedParameterText");
                // The parameter name passed here serves only as the SaveField value.
                // ShowOnOneLineSharedParameterSave ignores it and writes the stored object's
                // SaveString.
                SaveField(ShowOnOneLineSharedParameterSave, showOnOneLineSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Writes the chosen parameter's SaveString into the instance's show-on-one-line shared
        /// parameter field, then saves the element info. The value argument is not used.
        /// </summary>
        private void ShowOnOneLineSharedParameterSave(PanelListItem pli, string value)
        {
            //Transaction5=+ ShowOnOneLineSharedParameterSave Assume in transaction
            DMElementInfo ElementInfo = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sShowOnOneLine_SharedParameter, showOnOneLineSharedParameterClassObject.SaveString);
            ElementInfo.SaveDuringTransaction();
        }
        #endregion //ShowOnOneLine
        #region ShowOnOneLine
        #region One-Line Graphics, Riser Graphics, OCP Graphics, FeederID Graphics
        /// <summary>
        /// True only while OnelineGraphics has its one-line dialog open.
        /// </summary>
        private bool IsOneLineDialog { get; set; } // is showing dialog as one-line
        public System.Windows.Input.ICommand OnelineGraphics_Click { get; set; }

        /// <summary>
        /// Preloads the family symbol lists each selected device may need before the one-line
        /// dialog opens. These cover the device's custom one-line family, the default list (empty
        /// name), a custom OCP family, and the feeder ID family. The dialog then runs modally, and
        /// the initial-state dictionary is rebuilt afterwards.
        /// </summary>
        public void OnelineGraphics(object obj)
        {
            //Transaction16+ OnelineGraphics

            // Transaction17+ StateSetting
            foreach (var pli in selectedDevices)
            {
                if (pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    OneLineDiagram.LoadFamilySymbolList(pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily0), Doc);
                }

                // Called with an empty name for every device, whatever the custom check above
                // found.
                OneLineDiagram.LoadFamilySymbolList("", Doc);

                if (pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OCPFieldName.iFamily) == OneLineDiagram.OCPFieldValue.iCustom)
                {
                    OneLineDiagram.LoadFamilySymbolList(pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sFamily), Doc);
                }

                // The default feeder ID graphic comes from a fresh FeederTagGroupModel. It is used
                // only when neither the instance nor its family type names a custom one.
                FeederTagGroupModel feederTagGroupModel = new FeederTagGroupModel();
                feederTagGroupModel.SetDefaultFamily(Doc);

                string FeederIdGraphic = feederTagGroupModel.FeederIdGraphic;

                DMElementInfo elementInfo = ElementInfo.GetPanelInfo(pli.fi);
                int FeederId_iFamily = elementInfo.GetInt("iFeederIdFamily");
                string FeederId_sFamily = elementInfo.GetString("sFeederIdFamily");

                // The feeder ID family is chosen in this order: the instance's custom family, then
                // the family type's custom family, then the default from the model.
                if (FeederId_iFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
                {
                    OneLineDiagram.LoadFamilySymbolList(FeederId_sFamily, Doc);
                }
                else
                {
                    DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(pli.fi);

                    // The family type index is looked up by symbol name here, as in
                    // GetOneLineGraphicsDefault.
                    int FamilyType = familyInfo.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    // Reads the feeder ID family setting stored under the type index found above.
                    int iFamily = familyInfo.GetInt(FamilyType, OneLineDiagram.FeederIdFieldName.iFamily);

                    if (iFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
                    {
                        FeederIdGraphic = familyInfo.GetString(FamilyType, OneLineDiagram.FeederIdFieldName.sFamily);
                    }

                    OneLineDiagram.LoadFamilySymbolList(FeederIdGraphic, Doc);
                }
            }


            // The flag is set and the initial-state dictionary emptied before the view is built.
            // SelectionChanged then recomputes the selection-dependent state while the dialog mode
            // is active.
            IsOneLineDialog = true;
            InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            EditInstance_OneLine view = new EditInstance_OneLine(this);
            SelectionChanged();
            view.ShowDialog();
            //this is needed because EditInstance_OneLine will save all the instances
            InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            // Reloads the initial values from the instances now saved by the dialog, so later
            // edits compare against them.
            InitState_Load();
            IsOneLineDialog = false;
        }
        /// <summary>
        /// Pushes each selected device's equipment data onto its one-line representation. Every
        /// graphics or type change ends by calling this.
        /// </summary>
        private void UpdateOneLine()
        {
            foreach (var panelListItem in SelectedDevices)
            {
                OneLineDiagram.TransferDataFromEquipment(panelListItem.fi);
            }
        }

        /// <summary>
        /// Collects the family file names behind the current one-line, riser, OCP and feeder ID
        /// choices. It then asks CheckFamilyExists to verify them all in one call. Default choices
        /// add nothing.
        /// </summary>
        public void CheckIfSingleLineGraphicExists()
        {
            List<string> symbolIdsMatchingFiles = new List<string>();
            // One-line and riser choices are skipped when they are a family default, start with
            // the 17-character prefix "Project default (", or equal the project options text. A
            // name not found in its group is also skipped.
            if (
                !DMFamily.IsFamilyDefault(oneLineGraphicsSelectedItem) &&
                !(oneLineGraphicsSelectedItem.Length >= 17 && oneLineGraphicsSelectedItem.Substring(0, 17) == "Project default (") &&
                oneLineGraphicsSelectedItem != sUseProjectOptions)
            {
                OneLineDiagram.EquipmentGraphics.OneLine oneLine = GetOneLineFromName(oneLineGroupSelectedItem, oneLineGraphicsSelectedItem);
                if (oneLine != null)
                {
                    symbolIdsMatchingFiles.Add(oneLine.File);
                }
            }
            if (
                !DMFamily.IsFamilyDefault(riserGraphicsSelectedItem) &&
                !(riserGraphicsSelectedItem.Length >= 17 && riserGraphicsSelectedItem.Substring(0, 17) == "Project default (") &&
                riserGraphicsSelectedItem != sUseProjectOptions)
            {
                OneLineDiagram.EquipmentGraphics.OneLine riser = GetOneLineFromName(riserGroupSelectedItem, riserGraphicsSelectedItem);
                if (riser != null)
                {
                    symbolIdsMatchingFiles.Add(riser.File);
                }
            }
            // OCP and feeder ID labels not yet in the model's label-to-family map are added first.
            // Because of this, the dictionary lookup that follows finds the key.
            if (!DMFamily.IsFamilyDefault(ocpGraphicsSelectedItem))
            {
                if (!model.ocpFamilyLabelToFamily.ContainsKey(ocpGraphicsSelectedItem))
                {
                    model.AddToOcpGraphics(ocpGraphicsSelectedItem);
                }
                symbolIdsMatchingFiles.Add(model.ocpFamilyLabelToFamily[ocpGraphicsSelectedItem]);
            }
            if (!DMFamily.IsFamilyDefault(feederIdGraphicsSelectedItem))
            {
                if (!model.feederIdFamilyLabelToFamily.ContainsKey(feederIdGraphicsSelectedItem))
                {
                    model.AddToFeederIdGraphics(feederIdGraphicsSelectedItem);
                }
                symbolIdsMatchingFiles.Add(model.feederIdFamilyLabelToFamily[feederIdGraphicsSelectedItem]);
            }

            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, symbolIdsMatchingFiles, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }
        /// <summary>
        /// Matches only the exact EditMultiUtil.Varies string, not the "Varies (Already inserted)"
        /// label.
        /// </summary>
        private bool IsVaries(string value)
        {
            return value == EditMultiUtil.Varies;
        }
        /// <summary>
        /// Covers all three default forms: a family-default label, the bare project options text,
        /// and "Project default (Use project options setting)".
        /// </summary>
        private bool IsDefault(string value)
        {
            return DMFamily.IsFamilyDefault(value) ||
                value == sUseProjectOptions ||
                value == "Project default (" + sUseProjectOptions + ")";
        }
        /// <summary>
        /// Turns a stored family file name into its one-line display name. If no one-line in the
        /// model has that file, the raw file name is returned.
        /// </summary>
        private string GetOneLineGraphicFromInfo(PanelListItem pli, string fieldName)
        {
            string sFamily = pli.InfoFamilyInstanceClassObject.GetString(fieldName);
            OneLineDiagram.EquipmentGraphics.OneLine oneLineObj = model.oneLineOneLines.FirstOrDefault(x => x.File == sFamily);
            if (oneLineObj != null)
            {
                return oneLineObj.Name;
            }
            else
            {
                return sFamily;
            }
        }

        /// <summary>
        /// With no groups this returns null. A null group name selects the first group. Otherwise
        /// the group is matched by name, giving null if none matches.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup(string groupSelectedItem)
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groups = model.oneLineGroups;
            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            else
            {
                if (groupSelectedItem == null)
                {
                    return groups.FirstOrDefault();
                }
                else
                {
                    return groups.FirstOrDefault(x => x.Name == groupSelectedItem);
                }
            }
        }
        /// <summary>
        /// Lists the one-line graphics whose GroupId matches the resolved group. When no group
        /// resolves, it returns an empty list rather than null.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.OneLine> GetOneLines(string groupSelectedItem)
        {
            OneLineDiagram.EquipmentGraphics.Group selectedGroup = GetSelectedRiserGroup(groupSelectedItem);
            if (selectedGroup == null)
            {
                return new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            }
            else
            {
                return model.oneLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
            }
        }
        
        /// <summary>
        /// Display text for deferring to the project options. IsDefault and
        /// GetOneLineGraphicsDefault build their default labels from it.
        /// </summary>
        private string sUseProjectOptions
        {
            get
            {
                return "Use project options setting";
            }
        }

        /// <summary>
        /// Returns the group name to show for one instance. A default setting gives familyDefault.
        /// A custom file with a known group gives that group's name. A file missing from the model,
        /// or whose group is gone, gives the custom group label.
        /// </summary>
        private string GetOneLineGroupFromInstance(PanelListItem pli, string familyDefault, string iFieldName, string sFieldName)
        {
            int i = pli.InfoFamilyInstanceClassObject.GetInt(iFieldName);
            if (i == OneLineDiagram.OneLineFieldValue.iDefault)
            {
                return familyDefault;
            }
            else
            {
                string sFamily = pli.InfoFamilyInstanceClassObject.GetString(sFieldName);
                if (model.oneLineOneLines.Any(x => x.File == sFamily))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLineObj = model.oneLineOneLines.First(x => x.File == sFamily);
                    if (model.oneLineGroups.Any(x => x.Id == oneLineObj.GroupId))
                    {
                        return model.oneLineGroups.First(x => x.Id == oneLineObj.GroupId).Name;
                    }
                }
                return sCustomGraphicGroup;
            }
        }

        private bool oneLineGroupIsEnabled { get; set; }
        public bool OneLineGroupIsEnabled
        {
            get { return oneLineGroupIsEnabled; }
            set
            {
                oneLineGroupIsEnabled = value;
                RaisePropertyChanged("OneLineGroupIsEnabled");
            }
        }

        private OneLineDiagram.EquipmentGraphics.OneLine GetOneLineFromName(string groupName, string name)
        {
            return GetOneLines(groupName).FirstOrDefault(x => x.Name == name);
        }
        private OneLineDiagram.EquipmentGraphics.OneLine GetOneLineFromFile(string groupName, string file)
        {
            return GetOneLines(groupName).FirstOrDefault(x => x.File == file);
        }

        /// <summary>
        /// Returns the cached list when present. Otherwise it rebuilds through
        /// GetOneLineGroupItemSource, which also resets the graphic and type pickers.
        /// </summary>
        public List<string> OneLineGroupItemSource
        {
            get
            {
                if (oneLineGroupItemSource == null)
                {
                    return GetOneLineGroupItemSource();
                }
                else
                {
                    return oneLineGroupItemSource;
                }
            }
        }
        /// <summary>
        /// Builds the group list in three cases. Devices partly on the one-line diagram give a
        /// locked "Varies" list. Devices all on it give a locked "already inserted" list. Devices
        /// on none of it give an editable list. The editable list has the family default first, for
        /// example [default, A, B] for groups A and B.
        /// </summary>
        private List<string> GetOneLineGroupItemSource()
        {
            List<string> result = model.oneLineGroups.Select(x => x.Name).ToList();
            string familyDefault = GetOneLineGraphicsDefault(FirstSelectedPanelListItem);
            if (!SelectedDevices.All(x => GetOneLineGraphicsDefault(x) == familyDefault))
            {
                familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
            }
            result.Insert(0, familyDefault);

            // Part of the selection is already on the diagram and part is not, so group and
            // graphics are locked to Varies. The list is not cached here, so each getter call
            // rebuilds it.
            if (AnyOnOneLineDiagram && !AllOnOneLineDiagram)
            {
                oneLineGroupSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("OneLineGroupSelectedItem");
                OneLineGroupIsEnabled = false;
                SetOneLineGraphicAndTypeState(new List<string>() { EditMultiUtil.Varies });
                return new List<string>() { EditMultiUtil.Varies };
            }
            else if (AllOnOneLineDiagram)
            {
                string alreadyInsertedString = GetOneLineGraphicsAlreadyInserted(FirstSelectedPanelListItem);
                // If devices report different inserted graphics, the single locked entry becomes
                // "Varies (Already inserted)".
                if (!SelectedDevices.All(x => GetOneLineGraphicsAlreadyInserted(x) == alreadyInsertedString))
                {
                    alreadyInsertedString = EditMultiUtil.Varies + " (Already inserted)";
                }
                oneLineGroupSelectedItem = alreadyInsertedString;
                RaisePropertyChanged("OneLineGroupSelectedItem");
                OneLineGroupIsEnabled = false;
                oneLineGroupItemSource = new List<string>() { alreadyInsertedString };
                SetOneLineGraphicAndTypeState(new List<string>() { alreadyInsertedString });
                return new List<string>() { alreadyInsertedString };
            }
            else
            {
                OneLineGroupIsEnabled = true;
                string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, familyDefault, OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                // When the devices resolve to different groups, Varies is selected. The cached
                // group source becomes only Varies, while the returned list gets Varies prepended
                // to the full default-first list.
                if (!SelectedDevices.All(x => GetOneLineGroupFromInstance(x, familyDefault, OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldName.sOneLineFamily0) == selectedItem))
                {
                    oneLineGroupSelectedItem = EditMultiUtil.Varies;
                    RaisePropertyChanged("OneLineGroupSelectedItem");
                    OneLineGroupIsEnabled = true;
                    oneLineGroupItemSource = new List<string>() { EditMultiUtil.Varies };
                    SetOneLineGraphicAndTypeState(new List<string>() { EditMultiUtil.Varies});
                    result.Insert(0, EditMultiUtil.Varies);
                    return result;
                }
                else
                {
                    if (!result.Contains(selectedItem))
                    {
                        // Inserted after the default entry, so a custom group label gives
                        // [default, custom, A, B].
                        result.Insert(1, selectedItem);
                    }
                    // A default group locks graphic and type to that same label. Any real group
                    // leaves them unlocked, and passing null lets their getters rebuild from the
                    // group.
                    if (selectedItem == familyDefault)
                    {
                        oneLineGroupItemSource = result;
                        oneLineGroupSelectedItem = selectedItem;
                        RaisePropertyChanged("OneLineGroupSelectedItem");
                        SetOneLineGraphicAndTypeState(new List<string>() { selectedItem });
                        return result;
                    }
                    else
                    {
                        oneLineGroupItemSource = result;
                        RaisePropertyChanged("OneLineGroupItemSource");
                        oneLineGroupSelectedItem = selectedItem;
                        RaisePropertyChanged("OneLineGroupSelectedItem");
                        SetOneLineGraphicAndTypeState(null);
                        return result;
                    }
                }
            }
        }
        /// <summary>
        /// A null list unlocks both the graphic and type pickers and clears them, so their getters
        /// rebuild. A list locks both to its first entry.
        /// </summary>
        private void SetOneLineGraphicAndTypeState(List<string> itemSource)
        {
            SetOneLineGraphicState(itemSource);
            SetOneLineTypeState(itemSource);
        }
        private void SetOneLineGraphicState(List<string> itemSource)
        {
            // With a null list the selection becomes the empty string and the combo is enabled.
            // With a list the first item is selected and the combo is disabled.
            string selectedItem = itemSource == null ? "" : itemSource.First();
            oneLineGraphicsSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGraphicsSelectedItem");
            oneLineGraphicsItemSource = itemSource;
            RaisePropertyChanged("OneLineGraphicsItemSource");
            bool isEnabled = itemSource == null ? true : false;
            OneLineGraphicsIsEnabled = isEnabled;
        }
        private void SetOneLineTypeState(List<string> itemSource)
        {
            string selectedItem = itemSource == null ? "" : itemSource.First();
            oneLineTypeSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineTypeSelectedItem");
            oneLineTypeItemSource = itemSource;
            RaisePropertyChanged("OneLineTypeItemSource");
            bool isEnabled = itemSource == null ? true : false;
            OneLineTypeIsEnabled = isEnabled;
        }
        /// <summary>
        /// Sets an explicit list, selection and enabled state. Unlike the one-argument form, the
        /// list is assigned before the selection.
        /// </summary>
        private void SetOneLineGraphicState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            oneLineGraphicsItemSource = itemSource;
            RaisePropertyChanged("OneLineGraphicsItemSource");
            oneLineGraphicsSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGraphicsSelectedItem");
            OneLineGraphicsIsEnabled = isEnabled;
        }
        private void SetOneLineTypeState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            oneLineTypeItemSource = itemSource;
            RaisePropertyChanged("OneLineTypeItemSource");
            oneLineTypeSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineTypeSelectedItem");
            OneLineTypeIsEnabled = isEnabled;
        }

        private string oneLineGroupSelectedItem { get; set; }
        public string OneLineGroupSelectedItem
        {
            get
            {
                return oneLineGroupSelectedItem;
            }
            set
            {
                SetOneLineGroupSelectedItem(value);
            }
        }
        /// <summary>
        /// A Varies or default group is saved as the graphic value and locks graphic and type to
        /// it. The diagram is updated unless the value is exactly Varies. A real group saves its
        /// first graphic and that family's first type.
        /// </summary>
        private void SetOneLineGroupSelectedItem(string value)
        {
            oneLineGroupSelectedItem = value;
            RaisePropertyChanged("OneLineGroupSelectedItem");
            if (IsVaries(value) || IsDefault(value))
            {
                SaveField(OneLineGraphicsSave, value);
                SetOneLineGraphicAndTypeState(new List<string>() { value });
                if (value != EditMultiUtil.Varies)
                {
                    UpdateOneLine();
                }
            }
            else
            {
                OneLineDiagram.EquipmentGraphics.OneLine oneLine = GetOneLines(oneLineGroupSelectedItem).FirstOrDefault();
                if (oneLine != null)
                {
                    // Saves the first graphic of the new group. The first type of its family is
                    // saved only when the family has any types.
                    SaveField(OneLineGraphicsSave, oneLine.Name);
                    List<string> typeList = OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, model.Doc);
                    if (typeList.Count > 0)
                    {
                        SaveField(OneLineTypeSave, typeList.First());
                    }
                }

                SetOneLineGraphicAndTypeState(null);
                // SetOneLineGraphicAndTypeState(null) left oneLineGraphicsItemSource null, so the
                // public getter rebuilds it here.
                OneLineGraphicsSelectedItem = OneLineGraphicsItemSource.FirstOrDefault();
                UpdateOneLine();
            }
        }


        /// <summary>
        /// Gives the group-list default label for one instance from its family data. A family with
        /// version 0 or less gives the bare project options text. A custom type graphic listed in
        /// OneLineListOther gives a family-default label of that graphic's name. Anything else
        /// gives "Project default (Use project options setting)".
        /// </summary>
        private string GetOneLineGraphicsDefault(PanelListItem pli)
        {
            DMElementInfo infoFamily = ElementInfo.GetElementInfoReadOnly(pli.fi.Symbol.Family); // family
            bool bVersionGreaterThanZero = infoFamily.GetInt("iVersion") > 0;
            if (bVersionGreaterThanZero)
            {
                // The type index is found by the instance's symbol name, then used to read that
                // type's one-line fields.
                int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                int iFamilyType = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0);
                if (iFamilyType == OneLineDiagram.OneLineFieldValue.iCustom && OneLineDiagram.EquipmentGraphics.OneLineListOther.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0)))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine = OneLineDiagram.EquipmentGraphics.OneLineListOther.First(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0));
                    return DMFamily.FamilyDefault(oneLine.Name);
                }
                else
                {
                    return "Project default (" + sUseProjectOptions + ")";
                }
            }
            else
            {
                return sUseProjectOptions;
            }
        }

        /// <summary>
        /// Labels a device already placed on the one-line diagram. The first OL_Device id that
        /// resolves to a family instance gives its family name, or a matching OneLineListOther name
        /// where the last match wins, plus " (Already inserted)". With no resolvable id the label
        /// stays "Inserted on one-line".
        /// </summary>
        private string GetOneLineGraphicsAlreadyInserted(PanelListItem pli)
        {
            string name = "Inserted on one-line";
            foreach (ElementId elementId in pli.InfoFamilyInstanceClassObject.Info.GetIdList("OL_Device"))
            {
                FamilyInstance fi = Doc.GetElement(elementId) as FamilyInstance;
                if (fi != null)
                {
                    name = fi.Symbol.FamilyName;
                    foreach (OneLineDiagram.EquipmentGraphics.OneLine oneLine in OneLineDiagram.EquipmentGraphics.OneLineListOther)
                    {
                        if (oneLine.File == fi.Symbol.FamilyName)
                        {
                            name = oneLine.Name;
                        }
                    }
                    name += " (Already inserted)";
                    return name;
                }
            }
            return name;
        }
        #endregion Graphics
        #region oneLineRiserGraphics
        private bool oneLineGraphicsIsEnabled { get; set; }
        public bool OneLineGraphicsIsEnabled
        {
            get { return oneLineGraphicsIsEnabled; }
            set
            {
                oneLineGraphicsIsEnabled = value;
                RaisePropertyChanged("OneLineGraphicsIsEnabled");
            }
        }
        /// <summary>
        /// Null means the graphics list must be rebuilt on the next read of
        /// OneLineGraphicsItemSource.
        /// </summary>
        private List<string> oneLineGraphicsItemSource { get; set; }
        public List<string> OneLineGraphicsItemSource
        {
            get
            {
                if (oneLineGraphicsItemSource == null)
                {
                    return GetOneLineGraphicsItemSource();
                }
                else
                {
                    return oneLineGraphicsItemSource;
                }
            }
        }
        /// <summary>
        /// Builds the graphic list for the selected group and sets the graphic selection and
        /// enabled state. The group list is built first, because it sets oneLineGroupSelectedItem,
        /// which this method reads.
        /// </summary>
        private List<string> GetOneLineGraphicsItemSource()
        {
            if (oneLineGroupItemSource == null)
            {
                oneLineGroupItemSource = GetOneLineGroupItemSource();
                RaisePropertyChanged("OneLineGroupItemSource");
            }
            if (SelectedDevices.Count == 0) return new List<string>();

            // return varies if Varies is groupSlectedItem
            if (IsVaries(oneLineGroupSelectedItem) || IsDefault(oneLineGroupSelectedItem))
            {
                SetOneLineGraphicAndTypeState(new List<string>() { oneLineGroupSelectedItem });
                return new List<string>() { oneLineGroupSelectedItem };
            }

            // Holds an empty non-null list during the build, so a read of the public getter
            // returns it instead of rebuilding again.
            oneLineGraphicsItemSource = new List<string>();
            List<string> result;
            // For the custom group, the list holds one entry per selected device, taken from each
            // device's stored file name. Duplicates are kept.
            if (oneLineGroupSelectedItem == sCustomGraphicGroup)
            {
                result = new List<string>();
                foreach (var pli in selectedDevices)
                {


                    result.Add(GetOneLineGraphicFromInfo(pli, OneLineDiagram.OneLineFieldName.sOneLineFamily0));
                }
            }
            else
            {
                result = GetOneLines(oneLineGroupSelectedItem).Select(x => x.Name).ToList();
            }



            string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, OneLineDiagram.OneLineFieldName.sOneLineFamily0);
            // If any device's graphic differs from the first device's, Varies is prepended and
            // selected while the combo stays enabled. The type picker is then locked to Varies.
            if (!SelectedDevices.All(x => GetOneLineGraphicFromInfo(x, OneLineDiagram.OneLineFieldName.sOneLineFamily0) == selectedItem))
            {
                oneLineGraphicsSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("OneLineGraphicsSelectedItem");
                result.Insert(0, EditMultiUtil.Varies);
                SetOneLineGraphicState(result, EditMultiUtil.Varies, true);

                SetOneLineTypeState(new List<string>() { EditMultiUtil.Varies });
                return result;
            }

            // All devices agree, so the list is cached and the shared graphic is selected with the
            // combo enabled.
            oneLineGraphicsItemSource = result;
            oneLineGraphicsSelectedItem = selectedItem;
            OneLineGraphicsIsEnabled = true;
            RaisePropertyChanged("OneLineGraphicsSelectedItem");
            return result;
        }

        public string OneLineGraphicsSelectedItem
        {
            get
            {
                return oneLineGraphicsSelectedItem;
            }
            set
            {
                SetOneLineGraphicsSelectedItem(value);
            }
        }
        /// <summary>
        /// Saves the graphic for the selection before anything else. A real graphic then resets the
        /// type list, selects the first type and updates the diagram.
        /// </summary>
        private void SetOneLineGraphicsSelectedItem(string value)
        {
            oneLineGraphicsSelectedItem = value;
            SaveField(OneLineGraphicsSave, value);
            RaisePropertyChanged("OneLineGraphicsSelectedItem");

            if (IsVaries(value))
            {
                SetOneLineTypeState(new List<string>() { value });
                return;
            }

            SetOneLineTypeState(null);
            // The type source was just set to null, so the public getter rebuilds it before
            // FirstOrDefault runs. Varies returns early above, so a mixed graphic never overwrites
            // the types.
            OneLineTypeSelectedItem = OneLineTypeItemSource.FirstOrDefault();
            UpdateOneLine();
            // The existence check runs only when the name matches a graphic in the selected group.
            OneLineDiagram.EquipmentGraphics.OneLine oneLineGraphic = GetOneLineFromName(oneLineGroupSelectedItem, value);
            if (oneLineGraphic != null)
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, oneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }


        #endregion
        #endregion
    }
}
