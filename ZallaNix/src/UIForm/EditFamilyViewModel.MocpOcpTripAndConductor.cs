/*
 * Backs three electrical settings in the family-type editor: MOCP, OCP trip (breaker size) and
 * conductor (wire size). Each setting has a pulldown, a free-text box and a shared-parameter
 * button. Each ItemSource getter reads the stored state of every selected family type and builds
 * the pulldown list, adding Varies when the types disagree. It then sets the selected item, the
 * visibility flags and either the text or the shared-parameter object. Setters and the dialog
 * handlers pass a save delegate and a value to SaveField. Each save delegate writes fields into
 * infoFamily, calls SaveDuringTransaction and then sets infoFamily to null.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds the MOCP pulldown list and, as a side effect, refreshes the selected item, the
        /// text box and the shared-parameter object to match the current selection of family types.
        /// </summary>
        public List<string> MocpItemSource
        {
            get
            {
                // With nothing selected, an empty list is returned before IgnoreSave_UpdatingField
                // is raised, so the flag is not touched.
                if (SelectedFamilyTypes.Count == 0)
                    return new List<string>();
                // The flag stays raised until just before the return. In this file it makes the
                // focus setters return early, so the refresh does not move keyboard focus.
                IgnoreSave_UpdatingField = true;
                List<string> newItemSource = new List<string>()
                {
                    FamilyOptions.sSharedParameter_StandardInput,
                    FamilyOptions.sSharedParameter_UseParameter
                };

                // Each selected type is compared with the first. For example, if two types store
                // Standard Input and one stores Use Parameter, All fails, so the label becomes
                // Varies and Varies is placed at index 0 of the list.
                string firstItem = GetMocpPulldownItemFromInfo(FirstSelectedPanelListItem);
                if (SelectedFamilyTypes.All(x => GetMocpPulldownItemFromInfo(x) == firstItem) == false)
                {
                    firstItem = EditMultiUtil.Varies;
                    newItemSource.Insert(0, EditMultiUtil.Varies);
                }
                // The setter runs its own save and visibility logic. The branches below then
                // override visibility for the three known cases.
                MocpSelectedItem = firstItem;

                if (firstItem == EditMultiUtil.Varies)
                {
                    MocpSelectedItem = firstItem;
                    MocpTextIsVisible = false;
                    MocpSharedParameterIsVisible = false;
                }

                if (firstItem == FamilyOptions.sSharedParameter_StandardInput)
                {
                    MocpTextIsVisible = true;
                    MocpSharedParameterIsVisible = false;
                    // Only in the Standard Input case is the numeric text shown. It collapses to
                    // Varies when any selected type's MOCP text differs from the first.
                    string text = GetMocpFromInfo(FirstSelectedPanelListItem);
                    if (SelectedFamilyTypes.All(x => GetMocpFromInfo(x) == text) == false)
                    {
                        text = EditMultiUtil.Varies;
                    }
                    MocpText = text;
                }

                if (firstItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MocpTextIsVisible = false;
                    MocpSharedParameterIsVisible = true;
                    // The shared-parameter string is read through each item's own
                    // InfoFamilyClassObject, not through infoFamily.
                    string savedSharedParameterString = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sMOCP_SharedParameter);
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(
                                                x.ixFamilyType, ElementInfo.FamilyFields.sMOCP_SharedParameter) == savedSharedParameterString))
                    {
                        // When every selected type names the same shared parameter, a full
                        // DMSharedParameterClass is built from the document, the saved string and
                        // the selected FamilyType list, so the display reflects those types.
                        DMSharedParameterClass.ParameterClass sendFields = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> listSelected = SelectedFamilyTypes.Select(x => x.type).ToList();
                        sendFields.doc = model.doc;
                        sendFields.savedSharedParameterString = savedSharedParameterString;
                        sendFields.typeList = listSelected;
                        mocpSharedParameterClassObject = new DMSharedParameterClass(sendFields);
                        RaisePropertyChanged("MocpSharedParameterText");
                    }
                    else
                    {
                        // Disagreeing types get a placeholder object named Varies. Its Name is
                        // also what the selection dialog later receives as the current choice.
                        DMSharedParameterClass sendFields = new DMSharedParameterClass();
                        sendFields.Name = EditMultiUtil.Varies;
                        sendFields.SetValueToVaries();
                        mocpSharedParameterClassObject = sendFields;
                        RaisePropertyChanged("MocpSharedParameterText");
                    }
                }
                IgnoreSave_UpdatingField = false;
                return newItemSource;
            }
        }

        private string mocpText { get; set; }

        public string MocpText
        {
            get { return mocpText; }
            set
            {
                // The input is passed through DMUtil.StripToPositiveNumber before it is stored, so
                // the field, the saved value and the raised notification all carry the stripped
                // text.
                value = DMUtil.StripToPositiveNumber(value);
                mocpText = value;
                SaveField(MocpTextSave, value);
                RaisePropertyChanged("MocpText");
            }
        }

        private string mocpSelectedItem { get; set; }

        /// <summary>
        /// Stores the pulldown choice, passes it to MocpSave through SaveField, and toggles which
        /// editor is visible.
        /// </summary>
        public string MocpSelectedItem
        {
            get { return mocpSelectedItem; }
            set
            {
                mocpSelectedItem = value;
                SaveField(MocpSave, value);
                // Use Parameter shows the shared-parameter button. Standard Input shows, enables
                // and focuses the text box. Any other value, including Varies, hides both.
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MocpTextIsVisible = false;
                    MocpSharedParameterIsVisible = true;
                }
                else if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    MocpTextIsVisible = true;
                    MocpSharedParameterIsVisible = false;
                    // MocpTextIsEnabled is raised by hand here, right after it is set.
                    MocpTextIsEnabled = true;
                    RaisePropertyChanged("MocpTextIsEnabled");
                    MocpTextIsFocused = true;
                }
                else
                {
                    MocpTextIsVisible = false;
                    MocpSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("MocpSelectedItem");
            }
        }

        /// <summary>
        /// Registers the pulldown label currently stored for this family type, paired with
        /// MocpSave, through InitFamilyTypeState_Add.
        /// </summary>
        private void MocpInitValue(PanelListItem pli)
        {
            string savedValueString = GetMocpPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, MocpSave, savedValueString);
        }

        private void MocpTextInitValue(PanelListItem pli)
        {
            // The stored double is formatted with at most two decimals and no trailing zeros. For
            // example, 20.0 gives "20", 12.5 gives "12.5" and 3.14159 gives "3.14".
            string savedValueString = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMOCP).ToString("0.##");
            InitFamilyTypeState_Add(pli.type, MocpTextSave, savedValueString);
        }

        /// <summary>
        /// A null value writes nothing and saves nothing, and infoFamily is left as it was.
        /// </summary>
        private void MocpSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            // Choosing Use Parameter also zeroes dMOCP. Every other non-null value marks the field
            // as standard input and leaves dMOCP unchanged.
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMOCP, 0.0);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            // After the save, infoFamily is set to null, so it has to be assigned again before the
            // next save delegate or info read uses it.
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private void MocpTextSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            // The text is converted with DMUtil.atof and stored in dMOCP as a double.
            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dMOCP, DMUtil.atof(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private bool mocpSharedParameterIsVisible { get; set; }

        /// <summary>
        /// The setter raises a change notification on every assignment, even when the value is
        /// unchanged. The ItemSource getter and the selected-item setter both assign it.
        /// </summary>
        public bool MocpSharedParameterIsVisible
        {
            get { return mocpSharedParameterIsVisible; }
            set
            {
                mocpSharedParameterIsVisible = value;
                RaisePropertyChanged("MocpSharedParameterIsVisible");
            }
        }

        private bool mocpextIsVisible { get; set; }
        public bool MocpTextIsVisible
        {
            get { return mocpextIsVisible; }
            set
            {
                mocpextIsVisible = value;
                RaisePropertyChanged("MocpTextIsVisible");
            }
        }

        /// <summary>
        /// Stays null until the ItemSource getter reaches the Use Parameter case or the selection
        /// dialog returns a parameter. MocpSharedParameterText shows an empty string while it is
        /// null.
        /// </summary>
        private DMSharedParameterClass mocpSharedParameterClassObject { get; set; }

        public string MocpSharedParameterText
        {
            get
            {
                if (mocpSharedParameterClassObject == null)
                    return "";
                return mocpSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Follows SharedParameterButtonIsEnabled but raises no notification of its own.
        /// </summary>
        public bool MocpSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand MocpSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker, seeded with the current object's Name. That Name is
        /// dereferenced, so the object must already be set, which the ItemSource getter does for
        /// Use Parameter.
        /// </summary>
        public void MocpSharedParameter(object obj)
        {
            // The local model shadows the field of the same name, so the document is taken
            // explicitly from this.model.
            SelectSharedParamModel model = new SelectSharedParamModel(this.model.doc, mocpSharedParameterClassObject.Name);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            // Only an accepted dialog changes anything. On cancel, the object, the text and the
            // stored data stay as they were.
            if (view.ShowDialog() == true)
            {
                // The object is replaced before SaveField runs because MocpSharedParameterSave
                // reads the object rather than the value it is passed.
                mocpSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("MocpSharedParameterText");
                SaveField(MocpSharedParameterSave, mocpSharedParameterClassObject.Name);
            }
        }

        private void MocpSharedParameterSave(PanelListItem pli, string value)
        {
            // The value argument is ignored. The object's SaveString is stored, not its Name.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sMOCP_SharedParameter,
                mocpSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Visible only for branch-circuit equipment. It raises no notification here, so it is only
        /// read when the binding evaluates it.
        /// </summary>
        public bool OcpTripIsVisible
        {
            get { return isBrachCircuitEquipment; }
        }

        /// <summary>
        /// A plain auto-property with no notification, so OcpTripSelectedItem raises
        /// OcpTripTextIsEnabled by hand after setting it.
        /// </summary>
        public bool OcpTripTextIsEnabled { get; set; }

        private bool ocpTripTextIsFocused { get; set; }

        /// <summary>
        /// Focus is re-triggered even when the value repeats. Setting true while already true first
        /// raises false and then true, so the view sees a change both times.
        /// </summary>
        public bool OcpTripTextIsFocused
        {
            get { return ocpTripTextIsFocused; }
            set
            {
                // While an ItemSource getter is refreshing, focus requests are dropped and the
                // stored value does not change.
                if (IgnoreSave_UpdatingField)
                    return;
                if (ocpTripTextIsFocused == value)
                {
                    ocpTripTextIsFocused = !value;
                    RaisePropertyChanged("OcpTripTextIsFocused");
                }
                ocpTripTextIsFocused = value;
                RaisePropertyChanged("OcpTripTextIsFocused");
            }
        }

        public bool OcpTripComboBoxIsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A new dictionary is built on each access. It maps the stored breaker-size int to its
        /// pulldown label, and it must stay the exact inverse of iEqu_breakerSizeToInt.
        /// </summary>
        private Dictionary<int, string> iEqu_breakerSizeToString
        {
            get
            {
                Dictionary<int, string> ret = new Dictionary<int, string>();
                // The runs of spaces inside the labels are part of the keys, because every lookup
                // is an exact string match.
                ret[6] = "Size automatically (based upon load)";
                ret[15] = "Custom";
                ret[8] = "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
                ret[11] = "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
                ret[12] = "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
                ret[13] = "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
                ret[9] = "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
                ret[10] = "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
                return ret;
            }
        }

        private Dictionary<string, int> iEqu_breakerSizeToInt
        {
            get
            {
                Dictionary<string, int> ret = new Dictionary<string, int>();
                ret["Size automatically (based upon load)"] = 6;
                ret["Custom"] = 15;
                ret["Motor-compressor, <= MOCP                                                   NEC 440.22(C)"] = 8;
                ret["Motor, dual element fuse, <= 175% of FLA                               NEC 430.52"] = 11;
                ret["Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)"] = 12;
                ret["Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52"] = 13;
                ret["Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)"] = 9;
                ret["Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)"] = 10;
                return ret;
            }
        }

        /// <summary>
        /// The shared-parameter flag is checked first. Otherwise the stored int is mapped to its
        /// label, and an int that is not a key falls back to the automatic label. For example, 7 is
        /// not among 6, 8 to 13 or 15, so it returns "Size automatically (based upon load)".
        /// </summary>
        private string GetOcpTripPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                int val = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize);
                if (iEqu_breakerSizeToString.ContainsKey(val))
                {
                    return iEqu_breakerSizeToString[val];
                }
            }
            return "Size automatically (based upon load)";
        }

        /// <summary>
        /// Returns the raw custom breaker-size string, which the ItemSource getter compares across
        /// types.
        /// </summary>
        private string GetOcpTripFromInfo(PanelListItem pli)
        {
            return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customBreakerSize);
        }

        /// <summary>
        /// Mirrors MocpItemSource for breaker size, with Custom in place of Standard Input and a
        /// list taken from FamilyOptions.sEqu_breakerSize_withSharedParameter.
        /// </summary>
        public List<string> OcpTripItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0)
                    return new List<string>();
                IgnoreSave_UpdatingField = true;
                // The list is copied, so inserting Varies at index 0 does not change the list held
                // by FamilyOptions.
                List<string> newItemSource = new List<string>(FamilyOptions.sEqu_breakerSize_withSharedParameter);

                string firstItem = GetOcpTripPulldownItemFromInfo(FirstSelectedPanelListItem);
                if (SelectedFamilyTypes.All(x => GetOcpTripPulldownItemFromInfo(x) == firstItem) == false)
                {
                    firstItem = EditMultiUtil.Varies;
                    newItemSource.Insert(0, EditMultiUtil.Varies);
                }
                OcpTripSelectedItem = firstItem;

                // Both editors are hidden before the branches run, so a label that matches none of
                // the three branches ends with both hidden.
                OcpTripTextIsVisible = false;
                OcpTripSharedParameterIsVisible = false;

                if (firstItem == EditMultiUtil.Varies)
                {
                    OcpTripSelectedItem = firstItem;
                    OcpTripTextIsVisible = false;
                    OcpTripSharedParameterIsVisible = false;
                }

                // Custom is compared as a literal string and must match the label that
                // iEqu_breakerSizeToString returns for 15.
                if (firstItem == "Custom")
                {
                    OcpTripTextIsVisible = true;
                    OcpTripSharedParameterIsVisible = false;
                    string text = GetOcpTripFromInfo(FirstSelectedPanelListItem);
                    if (SelectedFamilyTypes.All(x => GetOcpTripFromInfo(x) == text) == false)
                    {
                        text = EditMultiUtil.Varies;
                    }
                    OcpTripText = text;
                }

                if (firstItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OcpTripTextIsVisible = false;
                    OcpTripSharedParameterIsVisible = true;
                    // Reads the breaker-size shared-parameter string the same way the MOCP getter
                    // reads its own field.
                    string savedSharedParameterString = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter);
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(
                                                x.ixFamilyType, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter) == savedSharedParameterString))
                    {
                        DMSharedParameterClass.ParameterClass sendFields = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> listSelected = SelectedFamilyTypes.Select(x => x.type).ToList();
                        sendFields.doc = model.doc;
                        sendFields.savedSharedParameterString = savedSharedParameterString;
                        sendFields.typeList = listSelected;
                        ocpTripSharedParameterClassObject = new DMSharedParameterClass(sendFields);
                        RaisePropertyChanged("OcpTripSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass sendFields = new DMSharedParameterClass();
                        sendFields.Name = EditMultiUtil.Varies;
                        sendFields.SetValueToVaries();
                        ocpTripSharedParameterClassObject = sendFields;
                        RaisePropertyChanged("OcpTripSharedParameterText");
                    }
                }
                IgnoreSave_UpdatingField = false;
                return newItemSource;
            }
        }

        private string ocpTripText { get; set; }

        public string OcpTripText
        {
            get { return ocpTripText; }
            set
            {
                // The input is passed through DMUtil.StripToPositiveNumber before it is stored and
                // before OcpTripTextSave receives it.
                value = DMUtil.StripToPositiveNumber(value);
                ocpTripText = value;
                SaveField(OcpTripTextSave, value);
                RaisePropertyChanged("OcpTripText");
            }
        }

        private string ocpTripSelectedItem { get; set; }

        /// <summary>
        /// Stores the choice, passes it to OcpTripSave, and toggles visibility: Use Parameter shows
        /// the button, Custom shows, enables and focuses the text box, and anything else hides
        /// both.
        /// </summary>
        public string OcpTripSelectedItem
        {
            get { return ocpTripSelectedItem; }
            set
            {
                ocpTripSelectedItem = value;
                SaveField(OcpTripSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OcpTripTextIsVisible = false;
                    OcpTripSharedParameterIsVisible = true;
                }

                else if (value == "Custom")
                {
                    OcpTripTextIsVisible = true;
                    OcpTripSharedParameterIsVisible = false;
                    OcpTripTextIsEnabled = true;
                    RaisePropertyChanged("OcpTripTextIsEnabled");
                    OcpTripTextIsFocused = true;
                }
                else
                {
                    OcpTripTextIsVisible = false;
                    OcpTripSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("OcpTripSelectedItem");
            }
        }

        /// <summary>
        /// Registers the stored pulldown label for this type with OcpTripSave as its save delegate.
        /// </summary>
        private void OcpTripInitValue(PanelListItem pli)
        {
            string savedValueString = GetOcpTripPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, OcpTripSave, savedValueString);
        }

        /// <summary>
        /// Unlike the MOCP text, the custom breaker size is kept and registered as the stored
        /// string, with no numeric formatting.
        /// </summary>
        private void OcpTripTextInitValue(PanelListItem pli)
        {
            string savedValueString = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customBreakerSize);
            InitFamilyTypeState_Add(pli.type, OcpTripTextSave, savedValueString);
        }

        /// <summary>
        /// Null is ignored. Use Parameter sets the shared flag and writes 14 into iEqu_breakerSize.
        /// </summary>
        private void OcpTripSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize, 14);
            }
            else
            {
                // Every other value marks standard input. The size int is written only when the
                // label is a key. For example, "Custom" writes 15, while a label that is not a
                // key, such as Varies, leaves the stored size unchanged.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);

                if (iEqu_breakerSizeToInt.ContainsKey(value))
                {
                    infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize, iEqu_breakerSizeToInt[value]);
                }
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private void OcpTripTextSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            // The text is stored as a string with no numeric conversion, unlike MocpTextSave.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customBreakerSize, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private bool ocpTripSharedParameterIsVisible { get; set; }

        /// <summary>
        /// Raises a notification on every assignment, like the MOCP visibility flags.
        /// </summary>
        public bool OcpTripSharedParameterIsVisible
        {
            get { return ocpTripSharedParameterIsVisible; }
            set
            {
                ocpTripSharedParameterIsVisible = value;
                RaisePropertyChanged("OcpTripSharedParameterIsVisible");
            }
        }

        private bool ocpTripextIsVisible { get; set; }
        public bool OcpTripTextIsVisible
        {
            get { return ocpTripextIsVisible; }
            set
            {
                ocpTripextIsVisible = value;
                RaisePropertyChanged("OcpTripTextIsVisible");
            }
        }

        /// <summary>
        /// Stays null until OcpTripItemSource reaches Use Parameter or the picker returns a
        /// parameter. An empty string is shown while it is null.
        /// </summary>
        private DMSharedParameterClass ocpTripSharedParameterClassObject { get; set; }

        public string OcpTripSharedParameterText
        {
            get
            {
                if (ocpTripSharedParameterClassObject == null)
                    return "";
                return ocpTripSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool OcpTripSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand OcpTripSharedParameter_Click { get; set; }

        /// <summary>
        /// Same flow as MocpSharedParameter. The current object's Name is dereferenced, and only an
        /// accepted dialog replaces the object and saves it.
        /// </summary>
        public void OcpTripSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(this.model.doc, ocpTripSharedParameterClassObject.Name);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog() == true)
            {
                ocpTripSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("OcpTripSharedParameterText");
                SaveField(OcpTripSharedParameterSave, ocpTripSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Ignores its value argument and stores the current object's SaveString in the
        /// breaker-size shared-parameter field.
        /// </summary>
        private void OcpTripSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter,
                ocpTripSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Tied to the same branch-circuit flag as the OCP trip row.
        /// </summary>
        public bool ConductorIsVisible
        {
            get { return isBrachCircuitEquipment; }
        }

        public bool ConductorTextIsEnabled { get; set; }

        private bool conductorTextIsFocused { get; set; }

        /// <summary>
        /// Uses the same flip-then-set pattern as OcpTripTextIsFocused, so repeated focus requests
        /// still reach the view, and it is ignored during an ItemSource refresh.
        /// </summary>
        public bool ConductorTextIsFocused
        {
            get { return conductorTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField)
                    return;
                if (conductorTextIsFocused == value)
                {
                    conductorTextIsFocused = !value;
                    RaisePropertyChanged("ConductorTextIsFocused");
                }
                conductorTextIsFocused = value;
                RaisePropertyChanged("ConductorTextIsFocused");
            }
        }

        public bool ConductorComboBoxIsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Maps the stored wire-size int to its label. It must stay the exact inverse of
        /// iEqu_wireSizeToInt, and the padded spaces are part of each key.
        /// </summary>
        private Dictionary<int, string> iEqu_wireSizeToString
        {
            get
            {
                Dictionary<int, string> ret = new Dictionary<int, string>();
                ret[5] = "Size automatically (based upon breaker, or loads if breaker based upon motor)";
                ret[10] = "Custom";
                ret[6] = "Multimotor, >= MCA                                     NEC 440.35";
                ret[7] = "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
                ret[8] = "Size based upon loads";
                ret[9] = "Size based upon breaker";
                return ret;
            }
        }

        private Dictionary<string, int> iEqu_wireSizeToInt
        {
            get
            {
                Dictionary<string, int> ret = new Dictionary<string, int>();
                ret["Size automatically (based upon breaker, or loads if breaker based upon motor)"] = 5;
                ret["Custom"] = 10;
                ret["Multimotor, >= MCA                                     NEC 440.35"] = 6;
                ret["Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33"] = 7;
                ret["Size based upon loads"] = 8;
                ret["Size based upon breaker"] = 9;
                return ret;
            }
        }

        /// <summary>
        /// Checks the shared flag first, then maps the int. An unknown int falls back to the
        /// automatic label; for example, 3 is not among 5 to 10.
        /// </summary>
        private string GetConductorPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                int val = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize);
                if (iEqu_wireSizeToString.ContainsKey(val))
                {
                    return iEqu_wireSizeToString[val];
                }
            }
            return "Size automatically (based upon breaker, or loads if breaker based upon motor)";
        }

        /// <summary>
        /// Returns the raw custom wire-size string used for the Varies comparison and the text box.
        /// </summary>
        private string GetConductorFromInfo(PanelListItem pli)
        {
            return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customWireSize);
        }

        /// <summary>
        /// Mirrors OcpTripItemSource for wire size, using
        /// FamilyOptions.sEqu_wireSize_withSharedParameter and the literal "Custom".
        /// </summary>
        public List<string> ConductorItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0)
                    return new List<string>();
                IgnoreSave_UpdatingField = true;
                List<string> newItemSource = new List<string>(FamilyOptions.sEqu_wireSize_withSharedParameter);

                string firstItem = GetConductorPulldownItemFromInfo(FirstSelectedPanelListItem);
                if (SelectedFamilyTypes.All(x => GetConductorPulldownItemFromInfo(x) == firstItem) == false)
                {
                    firstItem = EditMultiUtil.Varies;
                    newItemSource.Insert(0, EditMultiUtil.Varies);
                }
                ConductorSelectedItem = firstItem;

                ConductorTextIsVisible = false;
                ConductorSharedParameterIsVisible = false;

                if (firstItem == EditMultiUtil.Varies)
                {
                    ConductorSelectedItem = firstItem;
                    ConductorTextIsVisible = false;
                    ConductorSharedParameterIsVisible = false;
                }

                if (firstItem == "Custom")
                {
                    ConductorTextIsVisible = true;
                    ConductorSharedParameterIsVisible = false;
                    string text = GetConductorFromInfo(FirstSelectedPanelListItem);
                    if (SelectedFamilyTypes.All(x => GetConductorFromInfo(x) == text) == false)
                    {
                        text = EditMultiUtil.Varies;
                    }
                    // The shared text is assigned while the flag is raised, so the focus request
                    // from a Custom selection is ignored but the text still goes through its
                    // setter.
                    ConductorText = text;
                }

                if (firstItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ConductorTextIsVisible = false;
                    ConductorSharedParameterIsVisible = true;
                    // Reads the wire-size shared-parameter string through each item's
                    // InfoFamilyClassObject.
                    string savedSharedParameterString = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter);
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(
                                                x.ixFamilyType, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter) == savedSharedParameterString))
                    {
                        DMSharedParameterClass.ParameterClass sendFields = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> listSelected = SelectedFamilyTypes.Select(x => x.type).ToList();
                        sendFields.doc = model.doc;
                        sendFields.savedSharedParameterString = savedSharedParameterString;
                        sendFields.typeList = listSelected;
                        conductorSharedParameterClassObject = new DMSharedParameterClass(sendFields);
                        RaisePropertyChanged("ConductorSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass sendFields = new DMSharedParameterClass();
                        sendFields.Name = EditMultiUtil.Varies;
                        sendFields.SetValueToVaries();
                        conductorSharedParameterClassObject = sendFields;
                        RaisePropertyChanged("ConductorSharedParameterText");
                    }
                }
                IgnoreSave_UpdatingField = false;
                return newItemSource;
            }
        }

        private string conductorText { get; set; }

        public string ConductorText
        {
            get { return conductorText; }
            set
            {
                // The conductor text goes through DMUtil.StripNegativeSign instead of
                // StripToPositiveNumber, so it is filtered differently from the MOCP and breaker
                // texts.
                value = DMUtil.StripNegativeSign(value);
                conductorText = value;
                SaveField(ConductorTextSave, value);
                RaisePropertyChanged("ConductorText");
            }
        }

        private string conductorSelectedItem { get; set; }

        /// <summary>
        /// Stores the choice, passes it to ConductorSave, and sets visibility the same way the OCP
        /// trip setter does.
        /// </summary>
        public string ConductorSelectedItem
        {
            get { return conductorSelectedItem; }
            set
            {
                conductorSelectedItem = value;
                SaveField(ConductorSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ConductorTextIsVisible = false;
                    ConductorSharedParameterIsVisible = true;
                }

                else if (value == "Custom")
                {
                    ConductorTextIsVisible = true;
                    ConductorSharedParameterIsVisible = false;
                    // ConductorTextIsEnabled has no notifying setter, so it is raised by hand
                    // right after it is set.
                    ConductorTextIsEnabled = true;
                    RaisePropertyChanged("ConductorTextIsEnabled");
                    ConductorTextIsFocused = true;
                }
                else
                {
                    ConductorTextIsVisible = false;
                    ConductorSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("ConductorSelectedItem");
            }
        }

        /// <summary>
        /// Registers the stored wire-size pulldown label for this type with ConductorSave.
        /// </summary>
        private void ConductorInitValue(PanelListItem pli)
        {
            string savedValueString = GetConductorPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, ConductorSave, savedValueString);
        }

        /// <summary>
        /// Registers the stored custom wire-size string unchanged, with ConductorTextSave as its
        /// save delegate.
        /// </summary>
        private void ConductorTextInitValue(PanelListItem pli)
        {
            string savedValueString = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customWireSize);
            InitFamilyTypeState_Add(pli.type, ConductorTextSave, savedValueString);
        }

        /// <summary>
        /// Null is ignored. Use Parameter sets the shared flag and writes 11 into iEqu_wireSize.
        /// </summary>
        private void ConductorSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize, 11);
            }
            else
            {
                // Other values mark standard input and write the int only for a known label. For
                // example, "Size based upon breaker" writes 9, while an unknown label leaves the
                // size as it was.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);

                if (iEqu_wireSizeToInt.ContainsKey(value))
                {
                    infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_wireSize, iEqu_wireSizeToInt[value]);
                }
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private void ConductorTextSave(PanelListItem pli, string value)
        {
            if (value is null)
                return;
            // Stores the text as a string, then saves and sets infoFamily to null like the other
            // save delegates.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sxEqu_customWireSize, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        private bool conductorSharedParameterIsVisible { get; set; }

        /// <summary>
        /// Raises a notification on every assignment. ConductorItemSource and ConductorSelectedItem
        /// both assign it.
        /// </summary>
        public bool ConductorSharedParameterIsVisible
        {
            get { return conductorSharedParameterIsVisible; }
            set
            {
                conductorSharedParameterIsVisible = value;
                RaisePropertyChanged("ConductorSharedParameterIsVisible");
            }
        }

        private bool conductorextIsVisible { get; set; }
        /// <summary>
        /// The text-box visibility flag toggled by ConductorItemSource and ConductorSelectedItem,
        /// raised on every assignment.
        /// </summary>
        public bool ConductorTextIsVisible
        {
            get { return conductorextIsVisible; }
            set
            {
                conductorextIsVisible = value;
                RaisePropertyChanged("ConductorTextIsVisible");
            }
        }
    }
}
