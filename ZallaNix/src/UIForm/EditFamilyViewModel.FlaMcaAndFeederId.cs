/*
 * Drives the editing of the FLA, MCA and feeder ID settings for one or more selected family types,
 * reading and writing the values kept in infoFamily. For FLA and MCA, a pull-down picks between
 * standard input and a shared parameter, and that choice shows either a text box or a parameter
 * button. Each ItemSource getter reads the stored value of every selected type, falls back to
 * EditMultiUtil.Varies when they disagree, and sets the matching selection and visibility. Each
 * setter hands a per-type save callback to SaveField, and that callback writes infoFamily and
 * calls SaveDuringTransaction. The feeder ID graphic list sets up the feeder group and then clears
 * the type list, which rebuilds itself lazily on its next read. MOCP so far has only its
 * visibility, focus and info readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using System.Windows;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {

        #region Utilities and Constructor

        #region carry forward and default value options for changes to the type's feeder graphic (symbol) and feeder number (electrical system)

        /// <summary>
        /// The FLA column is shown when isBrachCircuitEquipment is true and hidden otherwise.
        /// </summary>
        public bool FlaIsVisible { get { return isBrachCircuitEquipment; } }
        /// <summary>
        /// Stays false until FlaSelectedItem is set to standard input, which turns it on and raises
        /// its change notice itself, since this auto-property raises nothing.
        /// </summary>
        public bool FlaTextIsEnabled { get; set; } = false;

        /// <summary>
        /// Backing value for FlaTextIsFocused, which is toggled rather than just assigned so that a
        /// repeated focus request still reaches the view.
        /// </summary>
        private bool flaTextIsFocused { get; set; } = false;

        /// <summary>
        /// Focus request for the FLA text box, ignored while IgnoreSave_UpdatingField is true so a
        /// rebuild of the pull-down cannot move focus. If the new value equals the current one, the
        /// setter first flips it and raises, then restores it and raises again, e.g. true while
        /// already true goes true, false, true.
        /// </summary>
        public bool FlaTextIsFocused
        {
            get { return flaTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (flaTextIsFocused == value)
                {
                    flaTextIsFocused = !value; //you have to set it to a value that's different for it to trigger properly,
                    RaisePropertyChanged("FlaTextIsFocused"); //then you need to reset the value back to what it was
                }
                flaTextIsFocused = value;
                RaisePropertyChanged("FlaTextIsFocused");
            }
        }

        public bool FlaComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// Maps the stored iFLA_SharedParameter number to a pull-down label: only the UseParameter
        /// flag gives the parameter option, and any other number, including an unset field, reads
        /// as standard input.
        /// </summary>
        private string GetFlaPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Formats the stored dFLA with "0.##", so 12.345 shows as "12.35" and 10 as "10"; because
        /// types are compared by this text, 12.341 and 12.344 both give "12.34" and count as equal.
        /// </summary>
        private string GetFlaFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dFLA).ToString("0.##");
        }
            
        /// <summary>
        /// Each read rebuilds the whole FLA state (mode, visibility, text and shared parameter
        /// object) from the stored info of every selected type. With no selection it returns an
        /// empty list and changes nothing. IgnoreSave_UpdatingField is held true until the end, so
        /// the focus request made through FlaSelectedItem is dropped.
        /// </summary>
        public List<string> FlaItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;

                List<string> list = new List<string>()
                {
                    FamilyOptions.sSharedParameter_StandardInput,
                    FamilyOptions.sSharedParameter_UseParameter
                };

                // The first selected type is the reference: if any other type has a different
                // mode, the value becomes Varies and that marker goes first in the list, e.g. one
                // standard and one parameter type give Varies, standard, parameter.
                string value = GetFlaPulldownItemFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetFlaPulldownItemFromInfo(x) == value))
                {
                    value = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }
                // Going through the public setter also passes the mode to SaveField with FlaSave
                // and sets visibility; the branches below then set visibility again for the chosen
                // case.
                FlaSelectedItem = value;
                if (value == EditMultiUtil.Varies)
                {
                    FlaSelectedItem = value;
                    FlaTextIsVisible = false;
                    FlaSharedParameterIsVisible = false;
                }
                if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    FlaTextIsVisible = true;
                    FlaSharedParameterIsVisible = false;

                    // The text is the common formatted FLA, or Varies when any selected type
                    // formats differently, and it is assigned through FlaText, which strips it and
                    // passes it to SaveField.
                    string FLA = GetFlaFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetFlaFromInfo(x) == FLA))
                    {
                        FLA = EditMultiUtil.Varies;
                    }
                    FlaText = FLA;
                }
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    FlaTextIsVisible = false;
                    FlaSharedParameterIsVisible = true;

                    // The shared parameter strings are read through each item's own
                    // InfoFamilyClassObject, not through infoFamily.
                    string FLA_SharedParameter =
                        FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sFLA_SharedParameter);
                    // If every selected type stores the same string, a DMSharedParameterClass is
                    // built from the document, that string and all the selected FamilyType
                    // objects. Otherwise a placeholder named Varies, with SetValueToVaries
                    // applied, stands in so that FlaSharedParameterText shows the mixed state.
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sFLA_SharedParameter) == FLA_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass pcparameters = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> flist = SelectedFamilyTypes.Select(x => x.type).ToList();

                        pcparameters.doc = model.doc;
                        pcparameters.savedSharedParameterString = FLA_SharedParameter;
                        pcparameters.typeList = flist;

                        flaSharedParameterClassObject = new DMSharedParameterClass(pcparameters);

                        RaisePropertyChanged("FlaSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass tempParameterClass = new DMSharedParameterClass();
                        tempParameterClass.Name = EditMultiUtil.Varies;
                        tempParameterClass.SetValueToVaries();
                        flaSharedParameterClassObject = tempParameterClass;

                        RaisePropertyChanged("FlaSharedParameterText");
                    }

                }

                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        /// <summary>
        /// Holds the FLA text after StripToPositiveNumber has been applied.
        /// </summary>
        private string flaText { get; set; } = string.Empty;

        /// <summary>
        /// Every assignment, whether from the view or from FlaItemSource, is stripped to a positive
        /// number, stored, passed to SaveField with FlaTextSave, and then announced.
        /// </summary>
        public string FlaText
        {
            get
            {
                return flaText;
            }
            set
            {

                value = DMUtil.StripToPositiveNumber(value);
                flaText = value;

                SaveField(FlaTextSave, value);

                RaisePropertyChanged("FlaText");
            }
        }


        private string flaSelectedItem { get; set; }

        /// <summary>
        /// Setting a mode first passes it to SaveField with FlaSave and then picks the control to
        /// show. The parameter option shows the button, standard input shows and enables the text
        /// box and asks for focus, and any other value, such as Varies, hides both.
        /// </summary>
        public string FlaSelectedItem
        {
            get
            {
                return flaSelectedItem;
            }
            set
            {
                flaSelectedItem = value;
                SaveField(FlaSave, value);
                
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    FlaTextIsVisible = false;
                    FlaSharedParameterIsVisible = true;
                }
                else if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    FlaTextIsVisible = true;
                    FlaSharedParameterIsVisible = false;

                    FlaTextIsEnabled = true;
                    RaisePropertyChanged("FlaTextIsEnabled");
                    FlaTextIsFocused = true; //move focus to text
                }
                else
                {
                    FlaTextIsVisible = false;
                    FlaSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("FlaSelectedItem");
            }
        }
       
        /// <summary>
        /// Records each type's current FLA mode as its starting state, paired with FlaSave.
        /// </summary>
        private void FlaInitValue(PanelListItem pli)
        {
            string value = GetFlaPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, FlaSave, value);
        }
        /// <summary>
        /// Records the starting FLA number using the same "0.##" format as GetFlaFromInfo, so the
        /// recorded text matches the text shown for that type.
        /// </summary>
        private void FlaTextInitValue(PanelListItem pli)
        {
            double num = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dFLA);
            InitFamilyTypeState_Add(pli.type, FlaTextSave, num.ToString("0.##"));
        }
        /// <summary>
        /// Per-type save for the FLA mode. A null value writes nothing. The parameter option sets
        /// the flag and zeroes dFLA, so the typed number is dropped once a parameter takes over.
        /// Any other value sets the standard-input flag and leaves dFLA as it is. The infoFamily
        /// reference is cleared after SaveDuringTransaction.
        /// </summary>
        private void FlaSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dFLA, 0);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Parses the stripped text with DMUtil.atof into dFLA for one type, skips null, then saves
        /// and clears infoFamily the same way FlaSave does.
        /// </summary>
        private void FlaTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dFLA, DMUtil.atof(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Backing value for FlaSharedParameterIsVisible, raised on every assignment even when the
        /// value is unchanged.
        /// </summary>
        private bool flaSharedParameterIsVisible { get; set; } = false;
        public bool FlaSharedParameterIsVisible
        {
            get { return flaSharedParameterIsVisible; }
            set
            {
                flaSharedParameterIsVisible = value;
                RaisePropertyChanged("FlaSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Backing value for FlaTextIsVisible.
        /// </summary>
        private bool flaextIsVisible { get; set; } = false;
        public bool FlaTextIsVisible
        {
            get { return flaextIsVisible; }
            set
            {
                flaextIsVisible = value;
                RaisePropertyChanged("FlaTextIsVisible");
            }
        }

        /// <summary>
        /// The FLA shared parameter in use; it stays null until FlaItemSource reaches the parameter
        /// branch.
        /// </summary>
        private DMSharedParameterClass flaSharedParameterClassObject { get; set; }

        /// <summary>
        /// Returns an empty string before any parameter object exists, and otherwise the object's
        /// DialogDisplay.
        /// </summary>
        public string FlaSharedParameterText
        {
            get
            {
                if (flaSharedParameterClassObject == null) return ""; //first time init

                return flaSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Shares SharedParameterButtonIsEnabled with the MCA button, so both are enabled or
        /// disabled together.
        /// </summary>
        public bool FlaSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand FlaSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared parameter picker seeded with the current parameter's Name. ShowDialog
        /// returns a nullable bool and null counts as cancel. Only a true result replaces the
        /// current object, refreshes the shown text and saves it through SaveField with its Name.
        /// </summary>
        public void FlaSharedParameter(object obj)
        {

            SelectSharedParamModel ssModel = new SelectSharedParamModel(model.doc, flaSharedParameterClassObject.Name);
            SelectSharedParamViewModel ssViewModel = new SelectSharedParamViewModel(ssModel);
            SelectSharedParamView ssView = new UIForm.SelectSharedParamView(ssViewModel);

            if (ssView.ShowDialog() ?? false)
            {
                flaSharedParameterClassObject = ssModel.SelectedParameter;
                RaisePropertyChanged("FlaSharedParameterText");

                SaveField(FlaSharedParameterSave, flaSharedParameterClassObject.Name);

            }
        }

        /// <summary>
        /// Ignores its value argument and writes the SaveString of the current object, so that
        /// object must already be replaced before SaveField runs this, as FlaSharedParameter does.
        /// </summary>
        private void FlaSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sFLA_SharedParameter, flaSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion

        #region MCA columns and button

        /// <summary>
        /// The MCA section repeats the FLA pattern line for line on the iMCA_SharedParameter, dMCA
        /// and sMCA_SharedParameter fields, and is also shown only for branch-circuit equipment.
        /// </summary>
        public bool McaIsVisible { get { return isBrachCircuitEquipment; } }
        public bool McaTextIsEnabled { get; set; } = false;

        private bool mcaTextIsFocused { get; set; } = false;

        /// <summary>
        /// Same toggle as FlaTextIsFocused: a repeat request flips and restores the value so the
        /// view gets a change, and the request is dropped while IgnoreSave_UpdatingField is set.
        /// </summary>
        public bool McaTextIsFocused
        {
            get { return mcaTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (mcaTextIsFocused == value)
                {
                    mcaTextIsFocused = !value; //you have to set it to a value that's different for it to trigger properly,
                    RaisePropertyChanged("McaTextIsFocused"); //then you need to reset the value back to what it was
                }
                mcaTextIsFocused = value;
                RaisePropertyChanged("McaTextIsFocused");
            }
        }

        public bool McaComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// Only the UseParameter flag in iMCA_SharedParameter maps to the parameter option; every
        /// other stored number reads as standard input.
        /// </summary>
        private string GetMcaPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMCA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Uses the same "0.##" format, so MCA values that differ only past two decimals compare
        /// equal across types.
        /// </summary>
        private string GetMcaFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMCA).ToString("0.##");
        }

        /// <summary>
        /// Rebuilds the MCA mode, visibility, text and shared parameter from all selected types on
        /// every read, inserting Varies first when the modes differ, and returns an empty list with
        /// no selection.
        /// </summary>
        public List<string> McaItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;

                List<string> list = new List<string>()
                {
                    FamilyOptions.sSharedParameter_StandardInput,
                    FamilyOptions.sSharedParameter_UseParameter
                };

                string value = GetMcaPulldownItemFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetMcaPulldownItemFromInfo(x) == value))
                {
                    value = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }
                // Assigning through McaSelectedItem saves the mode and sets visibility before the
                // branches below set it again.
                McaSelectedItem = value;
                if (value == EditMultiUtil.Varies)
                {
                    McaSelectedItem = value;
                    McaTextIsVisible = false;
                    McaSharedParameterIsVisible = false;
                }
                if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    McaTextIsVisible = true;
                    McaSharedParameterIsVisible = false;

                    string MCA = GetMcaFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetMcaFromInfo(x) == MCA))
                    {
                        MCA = EditMultiUtil.Varies;
                    }
                    McaText = MCA;
                }
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    McaTextIsVisible = false;
                    McaSharedParameterIsVisible = true;

                    // The parameter strings are compared across types through each item's
                    // InfoFamilyClassObject. A match builds a real DMSharedParameterClass for all
                    // the selected types, and a mismatch gives a Varies placeholder.
                    string MCA_SharedParameter =
                        FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sMCA_SharedParameter);
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sMCA_SharedParameter) == MCA_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass pcparameters = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> flist = SelectedFamilyTypes.Select(x => x.type).ToList();

                        pcparameters.doc = model.doc;
                        pcparameters.savedSharedParameterString = MCA_SharedParameter;
                        pcparameters.typeList = flist;

                        mcaSharedParameterClassObject = new DMSharedParameterClass(pcparameters);

                        RaisePropertyChanged("McaSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass tempParameterClass = new DMSharedParameterClass();
                        tempParameterClass.Name = EditMultiUtil.Varies;
                        tempParameterClass.SetValueToVaries();
                        mcaSharedParameterClassObject = tempParameterClass;

                        RaisePropertyChanged("McaSharedParameterText");
                    }

                }

                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        private string mcaText { get; set; } = string.Empty;

        /// <summary>
        /// Strips the value to a positive number, stores it and passes it to SaveField with
        /// McaTextSave before notifying the view.
        /// </summary>
        public string McaText
        {
            get
            {
                return mcaText;
            }
            set
            {

                value = DMUtil.StripToPositiveNumber(value);
                mcaText = value;

                SaveField(McaTextSave, value);

                RaisePropertyChanged("McaText");
            }
        }


        private string mcaSelectedItem { get; set; }

        /// <summary>
        /// Saves the mode, then shows the button for the parameter option, or the enabled and
        /// focused text box for standard input, or neither for anything else such as Varies.
        /// </summary>
        public string McaSelectedItem
        {
            get
            {
                return mcaSelectedItem;
            }
            set
            {
                mcaSelectedItem = value;
                SaveField(McaSave, value);


                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    McaTextIsVisible = false;
                    McaSharedParameterIsVisible = true;
                }
                else if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    McaTextIsVisible = true;
                    McaSharedParameterIsVisible = false;

                    McaTextIsEnabled = true;
                    RaisePropertyChanged("McaTextIsEnabled");
                    McaTextIsFocused = true; //move focus to text
                }
                else
                {
                    McaTextIsVisible = false;
                    McaSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("McaSelectedItem");
            }
        }

        private void McaInitValue(PanelListItem pli)
        {
            string value = GetMcaPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, McaSave, value);
        }
        private void McaTextInitValue(PanelListItem pli)
        {
            double num = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMCA);
            InitFamilyTypeState_Add(pli.type, McaTextSave, num.ToString("0.##"));
        }
        /// <summary>
        /// Setting the parameter option zeroes dMCA along with the flag, while standard input keeps
        /// the stored number; a null value writes nothing.
        /// </summary>
        private void McaSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMCA, 0);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Writes the parsed MCA number for one type and skips null.
        /// </summary>
        private void McaTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMCA, DMUtil.atof(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private bool mcaSharedParameterIsVisible { get; set; } = false;
        public bool McaSharedParameterIsVisible
        {
            get { return mcaSharedParameterIsVisible; }
            set
            {
                mcaSharedParameterIsVisible = value;
                RaisePropertyChanged("McaSharedParameterIsVisible");
            }
        }

        private bool mcaextIsVisible { get; set; } = false;
        public bool McaTextIsVisible
        {
            get { return mcaextIsVisible; }
            set
            {
                mcaextIsVisible = value;
                RaisePropertyChanged("McaTextIsVisible");
            }
        }

        private DMSharedParameterClass mcaSharedParameterClassObject { get; set; }

        public string McaSharedParameterText
        {
            get
            {
                if (mcaSharedParameterClassObject == null) return ""; //first time init

                return mcaSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool McaSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand McaSharedParameter_Click { get; set; }
        /// <summary>
        /// Same dialog flow as FlaSharedParameter: only a true dialog result replaces, displays and
        /// saves the MCA parameter.
        /// </summary>
        public void McaSharedParameter(object obj)
        {

            SelectSharedParamModel ssModel = new SelectSharedParamModel(model.doc, mcaSharedParameterClassObject.Name);
            SelectSharedParamViewModel ssViewModel = new SelectSharedParamViewModel(ssModel);
            SelectSharedParamView ssView = new UIForm.SelectSharedParamView(ssViewModel);

            if (ssView.ShowDialog() ?? false)
            {
                mcaSharedParameterClassObject = ssModel.SelectedParameter;
                RaisePropertyChanged("McaSharedParameterText");

                SaveField(McaSharedParameterSave, mcaSharedParameterClassObject.Name);

            }
        }

        /// <summary>
        /// Writes the SaveString of the current MCA parameter object; the value argument is not
        /// used.
        /// </summary>
        private void McaSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sMCA_SharedParameter, mcaSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion

        #region MOCP columns and button

        /// <summary>
        /// MOCP follows the same visibility rule as FLA and MCA.
        /// </summary>
        public bool MocpIsVisible { get { return isBrachCircuitEquipment; } }
        public bool MocpTextIsEnabled { get; set; } = false;

        private bool mocpTextIsFocused { get; set; } = false;

        /// <summary>
        /// Same flip-and-restore focus toggle, skipped while IgnoreSave_UpdatingField is true.
        /// </summary>
        public bool MocpTextIsFocused
        {
            get { return mocpTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (mocpTextIsFocused == value)
                {
                    mocpTextIsFocused = !value; //you have to set it to a value that's different for it to trigger properly,
                    RaisePropertyChanged("MocpTextIsFocused"); //then you need to reset the value back to what it was
                }
                mocpTextIsFocused = value;
                RaisePropertyChanged("MocpTextIsFocused");
            }
        }

        public bool MocpComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// Reads iMOCP_SharedParameter and maps only the UseParameter flag to the parameter option.
        /// </summary>
        private string GetMocpPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Formats the stored dMOCP with "0.##" for display and for comparison.
        /// </summary>
        private string GetMocpFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMOCP).ToString("0.##");
        }
        #endregion


        #endregion
     

        #region Carry Forward Logic, & Updated Properties (code behind should only touch properties when value gets written to this model (No AddRange, replace list object only

        /// <summary>
        /// The label shown when a type uses the feeder group default; it is also the value checked
        /// to save the default flag.
        /// </summary>
        private string sUseDefaultFeederGroup
        {
            get { return "Feeder group default"; }
        }

        private bool IsUseDefaultFeederGroup(string value) { return value == sUseDefaultFeederGroup; }
        /// <summary>
        /// Compares against the FeederGraphics none name, which like the default label disables the
        /// type list.
        /// </summary>
        private bool IsNoneFeederGroup(string value) { return value == OneLineDiagram.FeederGraphics.NoneName; }

        #region FeederIdGraphic
        /// <summary>
        /// Turns a type's stored feeder ID family into the label shown in the graphic list. The
        /// default flag gives the default label. A known family gives its mapped label. The literal
        /// "**DEFAULT**" is treated as the default. Any other name is registered as a custom entry
        /// that maps to itself.
        /// </summary>
        private string GetFeederIdGraphicFromInfo(PanelListItem pli)
        {
            int FAMILY = infoFamily.GetInt(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily);
            if (FAMILY == OneLineDiagram.FeederIdFieldValue.iDefault)
            {
                return sUseDefaultFeederGroup;
            }
            else
            {
                string label=String.Empty;
                // The lookup uses feederIdFamilyToLabel, which maps a family name to its display
                // label; the reverse map is used when saving.
                if (model.feederIdFamilyToLabel.TryGetValue(infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily), out label))
                {
                    return label;
                }
                else if (infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily) == "**DEFAULT**")
                {
                    return sUseDefaultFeederGroup;
                }
                else
                {
                    //WE ALLOW A CUSTOM SELECTION, THEN WHEN THE USER SELECTS AGAIN
                    //(open up multi select again)
                    //WE CAN SELECT THE NEWLY ADDED CUSTOM GRAPHIC, AN UNKNOWN FAMILY,
                    //ON THE FIRST SELECTION, THEN YOU CAN SELECT THE SECOND TYPE AND IT STILL
                    //WORKS, ADDING THE NEW FAMILY TO LISTS
                    string FAMILY_CUSTOM = infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily);
                    // Both maps get the same key and value, so later reads and saves resolve the
                    // custom name to itself. Inside the All check over the selection, a second
                    // type with the same custom family then takes the known-family branch instead
                    // of adding it again.
                    model.feederIdFamilyToLabel.Add(FAMILY_CUSTOM, FAMILY_CUSTOM);
                    model.feederIdFamilyLabelToFamily.Add(FAMILY_CUSTOM, FAMILY_CUSTOM);

                    return FAMILY_CUSTOM;
                }
            }
        }

        /// <summary>
        /// Cached graphic list; the public getter builds it only while this is null.
        /// </summary>
        private List<string> feederIdGraphicItemSource
        {
            get;
            set;
        }
        /// <summary>
        /// Lazy read: the list and every side effect of building it (group lists, selections,
        /// clearing the type list) happen on the first read after the cache is empty.
        /// </summary>
        public List<string> FeederIdGraphicItemSource
        {
            get
            {

                if (feederIdGraphicItemSource == null)
                {
                    feederIdGraphicItemSource = GetFeederIdGraphicItemSource();
                }


                return feederIdGraphicItemSource;
            }

        }
        /// <summary>
        /// Returns null with no selection. Otherwise it works out the common graphic label, or
        /// Varies, then the feeder group that label belongs to. It rebuilds the group list and
        /// selection and fills the graphic list for that group. It also sets the graphic selection
        /// without saving and clears the type list so that list rebuilds from the new graphic.
        /// </summary>
        private List<string> GetFeederIdGraphicItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;

            IgnoreSave_UpdatingField = true;

            string value = GetFeederIdGraphicFromInfo(FirstSelectedPanelListItem);

            bool VaryValue = !SelectedFamilyTypes.All(x => GetFeederIdGraphicFromInfo(x) == value);
            if (VaryValue)
            {
                value = EditMultiUtil.Varies;
            }


            // GroupSelection is derived from FeederIdGroupSet and the label, with VaryValue passed
            // so a mixed selection can get a matching group entry.
            string GroupSelection = GetFeederGroupForLabel(FeederIdGroupSet,
                value, sUseDefaultFeederGroup, VaryValue);

            // The custom group entry is only passed in when the selection itself is the custom
            // group, so it does not appear for ordinary groups.
            feederIdGroupItemSource = BuildFeederGroupItemSource(FeederIdGroupSet,
                sUseDefaultFeederGroup, VaryValue, 
                (GroupSelection == sCustomFeederGroup) ? sCustomFeederGroup : null
            );
            RaisePropertyChanged("FeederIdGroupItemSource");
            // The backing field is set directly, so the group selection is shown without going
            // through its setter.
            feederIdGroupSelectedItem = GroupSelection;
            RaisePropertyChanged("FeederIdGroupSelectedItem");
            FeederIdGroupIsEnabled = true;


            List<string> list;
            // For a fixed group the list holds just the current label and the graphic combo box is
            // disabled.
            if (IsFixedFeederGroup(FeederIdGroupSet, GroupSelection))
            {
                list = new List<string>() { value }; //simply show the symbol in the combobox without the feeder id
                FeederIdGraphicIsEnabled = false;
            }
            else
            {

                // For other groups the list is the group's graphic labels. An empty result falls
                // back to the current label, and a label not in the list is replaced by the first
                // entry, e.g. labels A and B with stored C select A.
                list = FeederGroupGraphicLabels(FeederIdGroupSet,
                    GroupSelection, value);
                if (list.Count == 0)
                {
                    list.Add(value);
                }

                if (!list.Contains(value))
                {
                    value = list.First();
                }


                FeederIdGraphicIsEnabled = true;
            }

            feederIdGraphicItemSource = list;

            // Set through the backing field rather than SetFeederIdGraphicSelectedItem, so a
            // rebuild does not call SaveField or rework the type list.
            feederIdGraphicSelectedItem = value;
            RaisePropertyChanged("FeederIdGraphicSelectedItem");

            // Clearing the type cache makes the next read of FeederIdTypeItemSource run
            // GetFeederIdTypeItemSource against this new graphic selection.
            feederIdTypeItemSource = null; //let each one force the next one to update
            RaisePropertyChanged("FeederIdTypeItemSource");


            IgnoreSave_UpdatingField = false;


            return list;
        }

        public string FeederIdGraphicSelectedItem
        {
            get
            {
                return feederIdGraphicSelectedItem;
            }
            set
            {
                SetFeederIdGraphicSelectedItem(value);
            }
        }
        /// <summary>
        /// Handles a graphic picked in the view: it saves through FeederIdGraphicSave, then updates
        /// the type list.
        /// </summary>
        private void SetFeederIdGraphicSelectedItem(string value)
        {
            feederIdGraphicSelectedItem = value;
            SaveField(FeederIdGraphicSave, value);

            RaisePropertyChanged("FeederIdGraphicSelectedItem");

            // Default, Varies and none have no family types, so the type list becomes that single
            // value, is selected through the backing field without saving, and is disabled.
            if (IsUseDefaultFeederGroup(value) ||IsVaries(value) ||  IsNoneFeederGroup(value))
            {
                feederIdTypeItemSource = new List<string> { value };
                RaisePropertyChanged("FeederIdTypeItemSource");

                feederIdTypeSelectedItem = value;
                RaisePropertyChanged("FeederIdTypeSelectedItem");

                FeederIdTypeIsEnabled = false;
            }
            else
            {
                // Otherwise the type list is cleared so it rebuilds on its next read.
                feederIdTypeItemSource = null; //let each one force the next one to update
                RaisePropertyChanged("FeederIdTypeItemSource");

                string FamilySelectedItem = String.Empty;
                if (model.feederIdFamilyLabelToFamily.TryGetValue(value, out FamilySelectedItem))
                {
                    // This goes through the public FeederIdTypeSelectedItem setter, so the
                    // family's default type is also saved at once. CheckFamilyExists is then
                    // called for that family with the GENERAL caller value.
                    FeederIdTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(FamilySelectedItem, model.doc);

                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, FamilySelectedItem, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }


        }

        /// <summary>
        /// Important: Sets info
        ///
        /// Set info here for true prompts (needed for Carry Forward to work)
        ///
        /// </summary>

        private void FeederIdGraphicInitValue(PanelListItem pli)
        {
            // Records the starting graphic label, paired with FeederIdGraphicSave; reading it may
            // register a custom family in the model's maps.
            string value = GetFeederIdGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, FeederIdGraphicSave, value);
        }
        /// <summary>
        /// The default label stores the default flag and an empty family name. Any other label
        /// stores the custom flag with the family it maps to. A label with no mapping is stored as
        /// the family name itself, which is how custom families read back.
        /// </summary>
        private void FeederIdGraphicSave(PanelListItem pli, string value)
        {
            if (IsUseDefaultFeederGroup(value))
            {
                //set the values
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily, "");

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string FAMILY;
                if (!model.feederIdFamilyLabelToFamily.TryGetValue(value, out FAMILY))
                {

                    FAMILY = value; //a custom family
                }

                //set the values
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily, FAMILY);

                infoFamily.SaveDuringTransaction();
                infoFamily = null;

            }
        }

        #endregion

        #region FeederIdType
        /// <summary>
        /// Returns the stored feeder ID type name exactly as saved, with no formatting.
        /// </summary>
        private string GetFeederIdTypeFromInfo(PanelListItem pli) {
            return infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sType);
        }


        ///Perform the calculation late, lazily
        private List<string> feederIdTypeItemSource
        {
            get;
            set;
        }
        /// <summary>
        /// Lazy read: GetFeederIdTypeItemSource runs only when the cache was cleared by a graphic
        /// change or a rebuild.
        /// </summary>
        public List<string> FeederIdTypeItemSource
        {
            get
            {
                if (feederIdTypeItemSource == null)
                {
                    feederIdTypeItemSource = GetFeederIdTypeItemSource();
                }
                return feederIdTypeItemSource; 
            }
        }
        /// <summary>
        /// Builds the type list for the current graphic selection and sets the type selection
        /// through its backing field, without saving. It returns null with no selection.
        /// </summary>
        private List<string> GetFeederIdTypeItemSource()
        {
            // When the graphic list has not been built yet, a change notice for
            // FeederIdGraphicItemSource lets its bindings read it and so build it.
            if (feederIdGraphicItemSource == null) //initialization case, or use case where users do not select the graphic at all
            {
                RaisePropertyChanged("FeederIdGraphicItemSource");
            }

            if (SelectedFamilyTypes.Count == 0) return null;
            RaisePropertyChanged("FeederIdGraphicItemSource");
            IgnoreSave_UpdatingField = true;

            List<string> feederIdTypeList = new List<string>();

            // Varies, default and none give a single-item list holding that value, with the type
            // combo box disabled.
            if (IsVaries(feederIdGraphicSelectedItem) ||
                IsUseDefaultFeederGroup(feederIdGraphicSelectedItem) ||
                IsNoneFeederGroup(feederIdGraphicSelectedItem)
                )
            {
                feederIdTypeList.Add(feederIdGraphicSelectedItem);

                feederIdTypeSelectedItem = feederIdGraphicSelectedItem;
                RaisePropertyChanged("FeederIdTypeSelectedItem");

                FeederIdTypeIsEnabled = false;
                IgnoreSave_UpdatingField = false;

                return feederIdTypeList;
            }
            else
            {

                FeederIdTypeIsEnabled = true;
                string family;
                // The type names come from the family that the graphic label maps to; a label with
                // no mapping leaves the list empty here.
                if (feederIdGraphicSelectedItem != null &&
                    model.feederIdFamilyLabelToFamily.TryGetValue(feederIdGraphicSelectedItem, out family))
                {
                    feederIdTypeList.AddRange(OneLineDiagram.FeederGraphics.TypeList(family, model.doc).ToArray());
                }

                bool VaryValue;
                string value = GetFeederIdTypeFromInfo(FirstSelectedPanelListItem);
                // The first selected type's stored type name is the reference, and any difference
                // across the selection makes the value Varies, which is inserted first in the
                // list.
                VaryValue = !SelectedFamilyTypes.All(x => GetFeederIdTypeFromInfo(x) == value);
                if (VaryValue)
                {
                    value = EditMultiUtil.Varies;

                    feederIdTypeList.Insert(0, EditMultiUtil.Varies); //it IS needed, otherwise the combo-box gets all confused on multi-select through SyncItemSourceAndSelectedItem
                }
                // An empty list falls back to the value itself, and a value not in the list is
                // replaced by its first entry, e.g. types X and Y with stored Z select X.
                if (feederIdTypeList.Count == 0)
                {
                    feederIdTypeList.Add(value);
                }
                if (!feederIdTypeList.Contains(value))
                {
                    value = feederIdTypeList.First();
                }

                feederIdTypeSelectedItem = value;
                RaisePropertyChanged("FeederIdTypeSelectedItem");

                IgnoreSave_UpdatingField = false;

                return feederIdTypeList;
            }



        }

        /// <summary>
        /// Unlike the rebuild paths, this setter saves every assignment through SaveField with
        /// FeederIdTypeSave.
        /// </summary>
        public string FeederIdTypeSelectedItem
        {
            get
            {
                return feederIdTypeSelectedItem;
            }
            set
            {
                feederIdTypeSelectedItem = value;
                SaveField(FeederIdTypeSave, value);
                RaisePropertyChanged("FeederIdTypeSelectedItem");
            }
        }


        private bool feederIdTypeIsEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Raises FeederIdTypeIsEnabled on every assignment, including the assignments made while
        /// lists are rebuilt.
        /// </summary>
        public bool FeederIdTypeIsEnabled
        {
            get { return feederIdTypeIsEnabled; }
            set
            {
                feederIdTypeIsEnabled = value;
                RaisePropertyChanged("FeederIdTypeIsEnabled");
            }
        }


        /// <summary>
        /// Records each type's stored feeder ID type name as its starting state, paired with
        /// FeederIdTypeSave.
        /// </summary>
        private void FeederIdTypeInitValue(PanelListItem pli)
        {
            string value = GetFeederIdTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, FeederIdTypeSave, value);
        }
        /// <summary>
        /// Writes the type name for one type as given; unlike the FLA and MCA saves there is no
        /// null check here.
        /// </summary>
        private void FeederIdTypeSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.FeederIdFieldName.sType, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        #endregion


        #endregion

    }
}
