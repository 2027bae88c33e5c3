/*
 * Manages the transformer X/R and impedance shared-parameter settings, plus the rename-type and
 * copy-settings commands, for the family types selected in the family editor. The XrItemSource
 * getter does the main work: it reads each selected type's stored fields through infoFamily, picks
 * one pulldown label (or Varies when the types differ), and pushes that into XrSelectedItem,
 * XrText and the visibility flags. User edits pass a per-type callback (XrSave, XrTextSave, the
 * shared-parameter saves) to SaveField. Each callback writes the fields, calls
 * SaveDuringTransaction and leaves infoFamily null. The shared-parameter objects hold the current
 * picker selection between display and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm {
    public partial class EditFamilyViewModel : ViewModelBase {
        #region Variables
        #region Transformer
        /// <summary>
        /// Current impedance shared-parameter selection. The text property shows its DialogDisplay,
        /// and the save callback writes its SaveString.
        /// </summary>
        private DMSharedParameterClass impedanceSharedParameterClassObject { get; set; }
        /// <summary>
        /// Set by the XrItemSource getter from the stored string, or to a Varies placeholder when
        /// the selected types disagree. The picker dialog can also replace it.
        /// </summary>
        private DMSharedParameterClass xrSharedParameterClassObject { get; set; }
        #endregion //Transformer
        #endregion Variables

        #region Properties

        #region Transformer
        /// <summary>
        /// Shows an empty string until a selection object exists.
        /// </summary>
        public string ImpedanceSharedParameterText {
            get {
                if (impedanceSharedParameterClassObject == null)
                    return "";
                return impedanceSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Enabled together with every other shared-parameter button, through
        /// SharedParameterButtonIsEnabled.
        /// </summary>
        public bool ImpedanceSharedParameterIsEnabled {
            get => SharedParameterButtonIsEnabled;
        }
        public ICommand ImpedanceSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker seeded with the current name. GetValueOrDefault treats
        /// a null dialog result the same as cancel. On OK it swaps in the picked parameter,
        /// refreshes the text and saves it to every selected type.
        /// </summary>
        public void ImpedanceSharedParameter(object obj) {
            SelectSharedParamModel M = new SelectSharedParamModel(model.doc, impedanceSharedParameterClassObject.Name);
            SelectSharedParamViewModel VM = new SelectSharedParamViewModel(M);
            SelectSharedParamView V = new SelectSharedParamView(VM);
            if (V.ShowDialog().GetValueOrDefault()) {
                impedanceSharedParameterClassObject = M.SelectedParameter;
                RaisePropertyChanged("ImpedanceSharedParameterText");

                // The name is passed as the value, but the callback writes the field's SaveString
                // instead.
                SaveField(ImpedanceSharedParameterSave, impedanceSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Ignores its value argument and stores the selection's SaveString in this type's
        /// impedance shared-parameter field.
        /// </summary>
        private void ImpedanceSharedParameterSave(PanelListItem pli, string value) {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter, impedanceSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #region XR
        /// <summary>
        /// The whole X/R group is shown only for transformer families.
        /// </summary>
        public bool XrIsVisible {
            get => isTransformer;
        }
        private bool xrTextIsEnabled { get; set; }
        public bool XrTextIsEnabled {
            get => xrTextIsEnabled;
            set {
                xrTextIsEnabled = value;
                RaisePropertyChanged("XrTextIsEnabled");
            }
        }
        /// <summary>
        /// When the new value equals the current one, it first raises the opposite value and then
        /// the requested one, so the view still sees a change. Example: already true, set true, so
        /// it raises false and then true. While IgnoreSave_UpdatingField is set, every change is
        /// dropped.
        /// </summary>
        private bool xrTextIsFocused { get; set; }
        public bool XrTextIsFocused {
            get => xrTextIsFocused;
            set {
                if (IgnoreSave_UpdatingField)
                    return;
                if (xrTextIsFocused == value) {
                    xrTextIsFocused = !value;
                    RaisePropertyChanged("XrTextIsFocused");
                }
                xrTextIsFocused = value;
                RaisePropertyChanged("XrTextIsFocused");
            }
        }
        
        /// <summary>
        /// Always enabled.
        /// </summary>
        public bool XrComboBoxIsEnabled {
            get => true;
        }
        /// <summary>
        /// Maps stored fields to a pulldown label, and XrSave does the reverse mapping. The
        /// shared-parameter flag wins first. Otherwise iXFMR_xr 1 gives "Custom",
        /// iFamilySetInInstance_Yes gives the set-in-instance label, and any other number gives
        /// "Default".
        /// </summary>
        private string GetXrPulldownItemFromInfo(PanelListItem pli) {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                return FamilyOptions.sSharedParameter_UseParameter;
            } else {
                int setXR = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr);
                if (setXR == 1)
                    return "Custom";
                else if (setXR == FamilyOptions.iFamilySetInInstance_Yes)
                    return FamilyOptions.sSetInInstance;
                else
                    return "Default";
            }
        }
        /// <summary>
        /// The custom X/R double as text, so values from different types are compared by their
        /// ToString output.
        /// </summary>
        private string GetXrFromInfo(PanelListItem pli) {
            return (infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customXR)).ToString();
        }
        /// <summary>
        /// This getter has side effects: it recomputes and assigns the X/R display state each time
        /// the list is read. With no types selected it returns an empty list and changes nothing.
        /// </summary>
        public List<string> XrItemSource {
            get {
                if (SelectedFamilyTypes.Count == 0)
                    return new List<string>();

                // Raised while stored values are pushed into properties. XrTextIsFocused ignores
                // changes while it is set, so the Custom branch of XrSelectedItem does not grab
                // focus here.
                IgnoreSave_UpdatingField = true;
                List<string> list = new List<string> { "Default", "Custom", FamilyOptions.sSetInInstance, FamilyOptions.sSharedParameter_UseParameter };
                //Get the XR pulldown item that matches the first family type in the list.
                string selectedItem = GetXrPulldownItemFromInfo(FirstSelectedPanelListItem);
                //If the other selected family types don't match, then we have to add a "Varies" option into the list and select it
                if (!SelectedFamilyTypes.All(x => (GetXrPulldownItemFromInfo(x) == selectedItem))) {
                    // Varies is added as an extra first option only while the types differ.
                    selectedItem = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }
                // This runs the XrSelectedItem setter, which also calls SaveField and sets
                // visibility. The lines below then reset the visibility to match the chosen case.
                XrSelectedItem = selectedItem;
                XrTextIsVisible = true;
                XrTextIsEnabled = false;
                XrSharedParameterIsVisible = false;
                // The shown baseline "5" matches the 5.0 that XrSave writes for Default and
                // shared-parameter types.
                XrText = "5";
                // Set-in-instance hides the text box, because the value comes from each instance.
                if (selectedItem == FamilyOptions.sSetInInstance) {
                    XrTextIsVisible = false;
                }
                if (selectedItem == "Custom") {
                    XrTextIsVisible = true;
                    XrTextIsEnabled = true;
                    XrSharedParameterIsVisible = false;
                    string xr = GetXrFromInfo(FirstSelectedPanelListItem);
                    //If the other XR values don't match the first one, display "Varies"
                    if (!SelectedFamilyTypes.All(x => GetXrFromInfo(x) == xr)) {
                        xr = EditMultiUtil.Varies;
                    }
                    XrText = xr;
                }
                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter) {
                    XrTextIsVisible = false;
                    XrSharedParameterIsVisible = true;
                    // The reference string comes from the first type's own InfoFamilyClassObject.
                    // Each selected type is then compared through infoFamily.
                    string xr_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter);
                    if (SelectedFamilyTypes.All(x => (infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter) == xr_SharedParameter))) {
                        // All types share one saved string, so a full parameter object is built
                        // from the document, that string and the FamilyType of every selected
                        // item.
                        DMSharedParameterClass.ParameterClass parameterClassObject = new DMSharedParameterClass.ParameterClass();
                        //Get a List<FamilyType> for all selected family types
                        List<FamilyType> ftList = SelectedFamilyTypes.Select(x => x.type).ToList();
                        parameterClassObject.doc = model.doc;
                        parameterClassObject.savedSharedParameterString = xr_SharedParameter;
                        parameterClassObject.typeList = ftList;

                        xrSharedParameterClassObject = new DMSharedParameterClass(parameterClassObject);
                        RaisePropertyChanged("XrSharedParameterText");
                    } else {
                        // Otherwise a placeholder named Varies is used, with its value also marked
                        // as varies.
                        DMSharedParameterClass parameterClassObject = new DMSharedParameterClass();
                        parameterClassObject.Name = EditMultiUtil.Varies;
                        parameterClassObject.SetValueToVaries();
                        xrSharedParameterClassObject = parameterClassObject;
                        RaisePropertyChanged("XrSharedParameterText");
                    }
                }
                // Cleared only on normal return, after all the assignments above.
                IgnoreSave_UpdatingField = false;
                return list;
            }
        }
        private string xrText { get; set; }
        /// <summary>
        /// Input passes through StripToPositiveNumber first, so the backing field, the saved value
        /// and the displayed text all hold the stripped form.
        /// </summary>
        public string XrText {
            get {
                return xrText;
            }
            set {
                value = DMUtil.StripToPositiveNumber(value);
                xrText = value;
                SaveField(XrTextSave, value);
                RaisePropertyChanged("XrText");
            }
        }
        private string xrSelectedItem { get; set; }
        public string XrSelectedItem {
            get {
                return xrSelectedItem;
            }
            set {
                // Saves first, then adjusts the controls. Custom also enables the text box and
                // requests focus. Set-in-instance hides both the text box and the shared-parameter
                // control. Any other label shows a disabled text box.
                xrSelectedItem = value;
                SaveField(XrSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter) {
                    XrTextIsVisible = false;
                    XrSharedParameterIsVisible = true;
                } else if (value == "Custom") {
                    XrTextIsVisible = true;
                    XrSharedParameterIsVisible = false;
                    XrTextIsEnabled = true;
                    XrTextIsFocused = true;
                }
                else if (value == FamilyOptions.sSetInInstance) {
                    XrTextIsVisible = false;
                    XrSharedParameterIsVisible = false;
                } else {
                    XrTextIsVisible = true;
                    XrTextIsEnabled = false;
                    XrSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("XrSelectedItem");
            }
        }
        /// <summary>
        /// XrInitValue and XrTextInitValue record each type's starting value through
        /// InitFamilyTypeState_Add, keyed by the type and its save callback.
        /// </summary>
        private void XrInitValue(PanelListItem pli) {
            string value = GetXrPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, XrSave, value);
        }
        private void XrTextInitValue(PanelListItem pli) {
            string value = (infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customXR)).ToString();
            InitFamilyTypeState_Add(pli.type, XrTextSave, value);
        }
        /// <summary>
        /// A null value saves nothing. Shared parameter and the final branch both set iXFMR_xr to 0
        /// and reset the custom X/R to 5.0. Custom and set-in-instance keep whatever custom value
        /// is already stored. Every branch except the first switches the shared-parameter flag back
        /// to standard input.
        /// </summary>
        private void XrSave(PanelListItem pli, string value) {
            if (value == null)
                return;

            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr, 0);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customXR, 5.0);
            } else if (value == "Custom") {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr, 1);
            } else if (value == FamilyOptions.sSetInInstance) {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr, FamilyOptions.iFamilySetInInstance_Yes);
            } else {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr, 0);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customXR, 5.0);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Parses the text with DMUtil.atof into the custom X/R double. A null value saves nothing.
        /// </summary>
        private void XrTextSave(PanelListItem pli, string value) {
            if (value == null)
                return;

            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customXR, DMUtil.atof(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private bool xrSharedParameterIsVisible { get; set; }
        public bool XrSharedParameterIsVisible {
            get {
                return xrSharedParameterIsVisible;
            }
            set {
                xrSharedParameterIsVisible = value;
                RaisePropertyChanged("XrSharedParameterIsVisible");
            }
        }
        /// <summary>
        /// Backing field for XrTextIsVisible.
        /// </summary>
        private bool xrextIsVisible { get; set; }
        public bool XrTextIsVisible {
            get {
                return xrextIsVisible;
            }
            set {
                xrextIsVisible = value;
                RaisePropertyChanged("XrTextIsVisible");
            }
        }
        public string XrSharedParameterText {
            get {
                if (xrSharedParameterClassObject == null)
                    return "";
                return xrSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool XrSharedParameterIsEnabled {
            get => SharedParameterButtonIsEnabled;
        }
        public ICommand XrSharedParameter_Click { get; set; }
        /// <summary>
        /// Follows the impedance flow, with the same dialog, selection swap, text refresh and
        /// SaveField call, but for the X/R parameter.
        /// </summary>
        public void XrSharedParameter(object obj) {
            SelectSharedParamModel M = new SelectSharedParamModel(model.doc, xrSharedParameterClassObject.Name);
            SelectSharedParamViewModel VM = new SelectSharedParamViewModel(M);
            SelectSharedParamView V = new SelectSharedParamView(VM);
            if (V.ShowDialog().GetValueOrDefault()) {
                xrSharedParameterClassObject = M.SelectedParameter;
                RaisePropertyChanged("XrSharedParameterText");

                SaveField(XrSharedParameterSave, xrSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Like the impedance save, it ignores the value argument and writes the selection's
        /// SaveString.
        /// </summary>
        private void XrSharedParameterSave(PanelListItem pli, string value) {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter, xrSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion XR

        #endregion
        #endregion //Properties

        #region Commands

        /// <summary>
        /// The RelayCommand is created once on first access. It can execute only while
        /// RenameTypeIsEnabled holds, which means exactly one type is selected.
        /// </summary>
        public ICommand RenameTypeCommand {
            get {
                if (_renameTypeCommand == null) {
                    _renameTypeCommand = new RelayCommand(p => RenameType(), f => RenameTypeIsEnabled);
                }
                return _renameTypeCommand;
            }
        }
        public bool RenameTypeIsEnabled {
            get => (SelectedFamilyTypes.Count == 1);
        }
        /// <summary>
        /// Passes the names of all other types, plus the family name and a warning about a type
        /// named like the family, to RenameView. Surrounding spaces are trimmed, and an unchanged
        /// name returns without opening a transaction.
        /// </summary>
        public void RenameType() {
            if (SelectedFamilyTypes.Count != 1) return;
            PanelListItem pli = SelectedFamilyTypes.First<PanelListItem>();

            string oldTypeName = pli.Name;
            List<string> prevNames = new List<string>();
            foreach (var item in FamilyTypeListItemSource) {
                if (item == pli) continue;
                prevNames.Add(item.Name);
            }
            string famName = EditFamilyShared.ResolveFamilyName(model.doc);
            RenameView RV = new RenameView("Rename Type", oldTypeName, prevNames, "", "", famName, "The type name you entered is the same as the family name, which will cause Revit to discard the type the next time you edit the family. Choose a different name.");
            if (RV.ShowDialog() != true) {
                return;
            }
            RenameViewModel vm = RV.DataContext as RenameViewModel;
            string newName = vm.TextName.Trim();
            if (newName == oldTypeName)
                return;

            // FamilyManager renames only the current type, so the target type is made current
            // inside the same transaction first.
            using (Transaction t = new Transaction(model.doc, "Rename Family Type")) {
                t.Start();
                model.doc.FamilyManager.CurrentType = pli.type;
                model.doc.FamilyManager.RenameCurrentType(newName);
                t.Commit();
            }
            // Updates the list item's name, drops infoFamily and calls SelectionChanged so the
            // panel reloads for the renamed type.
            pli.Name = newName;
            infoFamily = null;
            SelectionChanged();
        }
        #endregion //Commands
        #region CommandsHandlers
        /// <summary>
        /// Public auto-property backing CopySettingsIsEnabled. Setting it directly raises no change
        /// notice.
        /// </summary>
        public bool copySettingsIsEnabled {
            get;
            set;
        }
        public bool CopySettingsIsEnabled {
            get => copySettingsIsEnabled;
            set {
                copySettingsIsEnabled = value;
                RaisePropertyChanged("CopySettingsIsEnabled");
            }
        }
        public ICommand CopySettings_Click { get; set; }
        /// <summary>
        /// Offers every family type that is not selected (matched by type), with the first one
        /// preselected. After OK, the chosen type's settings are copied by index into each selected
        /// type, and SelectionChanged refreshes the panel.
        /// </summary>
        public void CopySettings(object obj) {

            List<PanelListItem> listItemList = new List<PanelListItem>();
            //remove the selected types from the combobox
            foreach (PanelListItem pli in FamilyTypeListItemSource) {
                if (SelectedFamilyTypes.Any(x => x.type == pli.type)) {
                    continue;
                }
                listItemList.Add(pli);
            }
            SelectFromListModel M = new SelectFromListModel();
            SelectFromListViewModel VM = new SelectFromListViewModel(M);
            VM.TheList = new List<object>(listItemList);
            VM.ActiveItem = VM.TheList[0];
            SelectFromList V = new SelectFromList("Copy Settings", "Select Family Type to copy settings from:", "CopySettings", VM);
            if (!V.ShowDialog().GetValueOrDefault())
                return;

            // Returns if the dialog's chosen item is missing or is not a PanelListItem.
            PanelListItem pli2 = M.Item as PanelListItem;
            if (pli2 == null) return;
            foreach (PanelListItem pli3 in SelectedFamilyTypes) {
                CopyFamilyTypeSettings(pli2.ixFamilyType, pli3.ixFamilyType);
            }
            SelectionChanged();
        }
        #endregion //CommandsHandlers
    }
}
