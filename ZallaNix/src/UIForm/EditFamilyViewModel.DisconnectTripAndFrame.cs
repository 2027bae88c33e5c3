/*
 * Drives the disconnect type, disconnect trip, disconnect frame and transformer kVA controls of a
 * family-type editor, where several family types can be selected and edited at once. Each
 * pulldown's item-source getter reads the stored settings of every selected type through
 * infoFamily, shows EditMultiUtil.Varies when the types disagree, and sets the visibility of the
 * matching text box or shared-parameter button. User changes go through property setters into
 * SaveField, paired with a save callback that writes fields through infoFamily, calls
 * SaveDuringTransaction and then clears infoFamily. The InitValue methods record each type's
 * starting pulldown and text value through InitFamilyTypeState_Add. Trip and frame lock to the MLO
 * item whenever the disconnect type resolves to MLO.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region DisconnectType

        /// <summary>
        /// Opens the shared-parameter picker for the disconnect type, preselecting the current
        /// parameter's name. When the dialog is accepted, the chosen parameter replaces the stored
        /// object and is saved, and the trip and frame lists are told to rebuild.
        /// </summary>
        public void DisconnectTypeSharedParameter(object obj)
        {
            SelectSharedParamModel ssModel = new SelectSharedParamModel(model.doc, disconnectTypeSharedParameterClassObject.Name);
            SelectSharedParamViewModel sp = new SelectSharedParamViewModel(ssModel);
            SelectSharedParamView ssView = new SelectSharedParamView(sp);

            // Shows the MLO note in the dialog, which no other picker in this code does.
            sp.NoteIsVisible = true;
            sp.NoteText = SelectSharedParamViewModel.SpecialNotes.MLO;

            // ShowDialog returns a nullable bool; only an explicit true counts as accepted, so a
            // cancelled or closed dialog leaves the stored parameter and saved fields unchanged.
            if (ssView.ShowDialog() == true)
            {
                disconnectTypeSharedParameterClassObject = ssModel.SelectedParameter;
                // The display label starts as MLO and is replaced only for the values "1" and "2",
                // the same value test IsDisconnectTypeMLO uses, so the label and the trip/frame
                // lock agree.
                disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainMLO;
                if (disconnectTypeSharedParameterClassObject.Value == "1") disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainBreaker;
                if (disconnectTypeSharedParameterClassObject.Value == "2") disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainFuse;
                RaisePropertyChanged("DisconnectTypeSharedParameterText");
                SaveField(DisconnectTypeSharedParameterSave, disconnectTypeSharedParameterClassObject.Name);
                // Rebuilding these two item sources re-runs their MLO check, which locks or
                // unlocks the trip and frame pulldowns to match the newly chosen parameter.
                RaisePropertyChanged("DisconnectTripItemSource");
                RaisePropertyChanged("DisconnectFrameItemSource");
            }
        }

        /// <summary>
        /// Save callback for the disconnect type parameter; it ignores the passed value and writes
        /// the SaveString of the stored parameter object into the type's shared-parameter field.
        /// </summary>
        private void DisconnectTypeSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter, disconnectTypeSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            // Every save callback in this code ends by clearing infoFamily, so a callback needs
            // infoFamily to be set again before it runs.
            infoFamily = null;
        }

        /// <summary>
        /// True when the disconnect type counts as MLO: either MLO is picked directly, or the
        /// shared-parameter option is picked and its value is not "1" or "2". For example, a
        /// parameter value of "1" gives false, while no parameter object or a value of "0" gives
        /// true. Any other pulldown choice gives false.
        /// </summary>
        bool IsDisconnectTypeMLO
        {
            get
            {
                if (DisconnectTypeSelectedItem == DistributionEquipment.sMainMLO)
                    return true;
                else if (DisconnectTypeSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    if (disconnectTypeSharedParameterClassObject == null)
                        return true;
                    else if (disconnectTypeSharedParameterClassObject.Value == "1")
                        return false;
                    else if (disconnectTypeSharedParameterClassObject.Value == "2")
                        return false;
                    else return true;
                }
                else return false;
            }
        }

        #endregion

        #region DisconnectTrip (Amp)

        /// <summary>
        /// The trip controls are shown only when the edited family is a panel.
        /// </summary>
        public bool DisconnectTripIsVisible { get => isPanel; }

        bool disconnectTripTextIsEnabled {get; set;}
        public bool DisconnectTripTextIsEnabled 
        {
            get => disconnectTripTextIsEnabled;
            set { disconnectTripTextIsEnabled = value; RaisePropertyChanged("DisconnectTripTextIsEnabled"); }
        }

        bool disconnectTripTextIsFocused { get; set; }
        /// <summary>
        /// Focus request flag for the trip text box; the view reacts to the change notification.
        /// </summary>
        public bool DisconnectTripTextIsFocused
        {
            get => disconnectTripTextIsFocused;
            set 
            {
                // While the item source is being rebuilt in code, focus requests are dropped, so a
                // programmatic switch to Custom does not pull focus into the text box.
                if (IgnoreSave_UpdatingField) return;

                //if setting value to true, but value is already true, set to false first
                if (disconnectTripTextIsFocused == value)
                {
                    disconnectTripTextIsFocused = !value;
                    RaisePropertyChanged("DisconnectTripTextIsFocused");
                }
                disconnectTripTextIsFocused = value;
                RaisePropertyChanged("DisconnectTripTextIsFocused");
            }
        }

        public bool disconnectTripComboBoxIsEnabled { get; set; }
        public bool DisconnectTripComboBoxIsEnabled
        {
            get => disconnectTripComboBoxIsEnabled;
            set { disconnectTripComboBoxIsEnabled = value; RaisePropertyChanged("DisconnectTripComboBoxIsEnabled"); }
        }

        /// <summary>
        /// Reads the stored state of one family type as a pulldown entry. The shared-parameter flag
        /// takes priority; otherwise a setting code of 2 means Custom, and every other code maps to
        /// "Same as bus size".
        /// </summary>
        string GetDisconnectTripPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                int iDisconnectTrip= infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting);

                    if (iDisconnectTrip == 2)
                    {
                        return "Custom";
                    }
                
                return "Same as bus size";
            }
        }

        /// <summary>
        /// Stored trip ampacity of one type as a string, so it can be compared across types and
        /// shown in the text box.
        /// </summary>
        string GetDisconnectTripFromInfo(PanelListItem pli)
        {
            int amp = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity);
            return amp.ToString();
        }

        /// <summary>
        /// Rebuilds the trip pulldown every time the binding reads it, and sets the selected item,
        /// text, visibility and shared-parameter object as it goes. IgnoreSave_UpdatingField is
        /// raised around these programmatic assignments and lowered before each return.
        /// </summary>
        public List<string> DisconnectTripItemSource
        {
            get
            {
                // The disconnect type list is built first, if it has not been built yet, before
                // IsDisconnectTypeMLO reads the disconnect type selection.
                if (disconnectTypeItemSource == null)
                { 
                    GetDisconnectTypeItemSource(); 
                }
                //readonly
                if (IsDisconnectTypeMLO)
                {
                    IgnoreSave_UpdatingField = true; 
                    DisconnectTripComboBoxIsEnabled = false;
                    DisconnectTripSelectedItem = DistributionEquipment.sMainMLO;
                    IgnoreSave_UpdatingField = false;
                    return new List<string> { DistributionEquipment.sMainMLO };
                }


                // With no family types selected, an empty list comes back and every flag keeps its
                // previous value.
                if (SelectedFamilyTypes.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;

                DisconnectTripComboBoxIsEnabled = true;

                List<string> items = new List<string> { "Same as bus size", "Custom", FamilyOptions.sSharedParameter_UseParameter };

                //Set DisconnectTrip Selected Item
                string selectedItem = GetDisconnectTripPulldownItemFromInfo(FirstSelectedPanelListItem);
                // Any disagreement across the selected types turns the selection into Varies and
                // puts Varies first in the list. For example, if one type is Custom and another is
                // "Same as bus size", the items become Varies, "Same as bus size", Custom, and the
                // shared-parameter entry.
                if (!SelectedFamilyTypes.All(x => GetDisconnectTripPulldownItemFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, EditMultiUtil.Varies);
                }
                DisconnectTripSelectedItem = selectedItem;

                //set Visibility of other Controls                
                DisconnectTripTextIsVisible = false;
                DisconnectTripSharedParameterIsVisible = false;

                //Set DisconnectTripText
                if (selectedItem == "Custom")
                {
                    DisconnectTripTextIsVisible = true;
                    DisconnectTripSharedParameterIsVisible = false;

                    // Ampacities are compared as strings. For example, 100 on one type and 225 on
                    // another gives Varies, while 100 on both shows "100".
                    string disconnectTrip = GetDisconnectTripFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetDisconnectTripFromInfo(x) == disconnectTrip))
                    {
                        disconnectTrip = EditMultiUtil.Varies;
                    }
                    // The text setter also saves and normalises the value, which is one reason the
                    // updating flag is raised here.
                    DisconnectTripText = disconnectTrip;
                }


                //Set DisconnectTrip Object. This is a data class for displaying on the shared parameter button
                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisconnectTripTextIsVisible = false;
                    DisconnectTripSharedParameterIsVisible = true;

                    // The first type's saved string is read from that item's own
                    // InfoFamilyClassObject, but the other types are compared through infoFamily.
                    string disconnectTrip_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter);
                    if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter) == disconnectTrip_SharedParameter))
                    {
                        // All selected types share the same saved parameter, so a full parameter
                        // object is built from the document, the saved string and the list of
                        // selected types.
                        DMSharedParameterClass.ParameterClass parameterClass = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
                        parameterClass.doc = model.doc;
                        parameterClass.savedSharedParameterString = disconnectTrip_SharedParameter;
                        parameterClass.typeList = typeList;
                        disconnectTripSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
                        RaisePropertyChanged("DisconnectTripSharedParameterText");
                    }
                    else
                    {
                        // The types disagree, so a placeholder object named Varies with a Varies
                        // value drives the button text instead.
                        DMSharedParameterClass parameterClass = new DMSharedParameterClass();
                        parameterClass.Name = EditMultiUtil.Varies;
                        parameterClass.SetValueToVaries();
                        disconnectTripSharedParameterClassObject = parameterClass;
                        RaisePropertyChanged("DisconnectTripSharedParameterText");
                    }
                }

                IgnoreSave_UpdatingField = false;
                return items;
            }
        }

        string disconnectTripText { get; set; }
        /// <summary>
        /// Ampacity typed by the user; the value is passed through StripToPositiveNumber before it
        /// is stored, saved and announced.
        /// </summary>
        public string DisconnectTripText
        {
            get
            {
                return disconnectTripText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                disconnectTripText = value;
                SaveField(DisconnectTripTextSave, value);
                RaisePropertyChanged("DisconnectTripText");
            }
        }

        string disconnectTripSelectedItem { get; set;}
        /// <summary>
        /// Stores the pulldown choice, saves it for the selected types, and then switches which
        /// extra control is shown.
        /// </summary>
        public string DisconnectTripSelectedItem
        {
            get
            {
                return disconnectTripSelectedItem;
            }
            set
            {
                disconnectTripSelectedItem = value;
                SaveField(DisconnectTripSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisconnectTripTextIsVisible = false;
                    DisconnectTripSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    DisconnectTripTextIsVisible = true;
                    DisconnectTripSharedParameterIsVisible = false;
                    DisconnectTripTextIsEnabled = true;
                    DisconnectTripTextIsFocused = true;
                }
                else
                {
                    DisconnectTripTextIsVisible = false;
                    DisconnectTripSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("DisconnectTripSelectedItem");
            }
        }

        /// <summary>
        /// Records the starting pulldown state of one type, using the same mapping the pulldown
        /// itself uses.
        /// </summary>
        void DisconnectTripInitValue(PanelListItem pli)
        {
            string value = GetDisconnectTripPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, DisconnectTripSave, value);
        }

        /// <summary>
        /// Records the starting ampacity of one type, formatted the same way as
        /// GetDisconnectTripFromInfo.
        /// </summary>
        void DisconnectTripTextInitValue(PanelListItem pli)
        {
            string value = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity).ToString();
            InitFamilyTypeState_Add(pli.type, DisconnectTripTextSave, value);
        }

        /// <summary>
        /// Turns a pulldown choice into stored fields. The shared-parameter choice sets the flag,
        /// setting code 1 and ampacity 20. Custom sets code 2 with standard input and leaves the
        /// ampacity as it is. Any other string, including Varies, is treated as "Same as bus size":
        /// standard input, code 1 and ampacity 20.
        /// </summary>
        private void DisconnectTripSave(PanelListItem pli, string value)
        {
            if (value == null)
                return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting, 1);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity, 20);
            }
            else if (value == "Custom")
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting, 2);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting, 1);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity, 20);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Saves the typed ampacity after parsing it with DMUtil.atoi; a null value writes nothing.
        /// </summary>
        void DisconnectTripTextSave(PanelListItem pli, string value)
        {
            if (value == null)
                return;

            infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity, DMUtil.atoi(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        bool disconnectTripSharedParameterIsVisible { get; set; }
        public bool DisconnectTripSharedParameterIsVisible
        {
            get
            {
                return disconnectTripSharedParameterIsVisible;
            }
            set
            {
                disconnectTripSharedParameterIsVisible = value;
                RaisePropertyChanged("DisconnectTripSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Visibility of the trip text box; the pulldown setter and the item-source getter both
        /// switch it.
        /// </summary>
        bool disconnectTripextIsVisible { get; set; }
        public bool DisconnectTripTextIsVisible
        {
            get
            {
                return disconnectTripextIsVisible;
            }
            set
            {
                disconnectTripextIsVisible = value;
                RaisePropertyChanged("DisconnectTripTextIsVisible");
            }
        }


        /// <summary>
        /// Parameter object behind the trip shared-parameter button; while it is null the button
        /// text is empty.
        /// </summary>
        DMSharedParameterClass disconnectTripSharedParameterClassObject { get; set; }
        public string DisconnectTripSharedParameterText
        {
            get
            {
                if (disconnectTripSharedParameterClassObject == null)
                    return "";
                else
                    return disconnectTripSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Enabled together with every other shared-parameter button through
        /// SharedParameterButtonIsEnabled.
        /// </summary>
        public bool DisconnectTripSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }

        public ICommand DisconnectTripSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the picker for the trip shared parameter. This reads the current object's Name, so
        /// the object is expected to exist, which the item source guarantees once the
        /// shared-parameter option has been shown.
        /// </summary>
        public void DisconnectTripSharedParameter(object obj)
        {
            SelectSharedParamModel ssModel = new SelectSharedParamModel(model.doc, disconnectTripSharedParameterClassObject.Name);
            SelectSharedParamViewModel sp = new SelectSharedParamViewModel(ssModel);
            SelectSharedParamView ssView = new SelectSharedParamView(sp);

            if (ssView.ShowDialog() == true)
            {
                disconnectTripSharedParameterClassObject = ssModel.SelectedParameter;
                RaisePropertyChanged("DisconnectTripSharedParameterText");
                // The parameter name is passed as the value, but the save callback stores the
                // object's SaveString instead.
                SaveField(DisconnectTripSharedParameterSave, disconnectTripSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Writes the chosen trip parameter's SaveString into each saved type's field.
        /// </summary>
        private void DisconnectTripSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter, disconnectTripSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }


        #endregion





        #region DisconnectFrame (Amp)

        /// <summary>
        /// The frame controls are shown only when the edited family is a panel, and they mirror the
        /// trip controls field for field.
        /// </summary>
        public bool DisconnectFrameIsVisible { get => isPanel; }

        bool disconnectFrameTextIsEnabled { get; set; }
        public bool DisconnectFrameTextIsEnabled
        {
            get => disconnectFrameTextIsEnabled;
            set { disconnectFrameTextIsEnabled = value; RaisePropertyChanged("DisconnectFrameTextIsEnabled"); }
        }

        bool disconnectFrameTextIsFocused { get; set; }
        /// <summary>
        /// Uses the same toggle as the trip focus flag: a repeated value is flipped first, and
        /// requests are dropped during a rebuild.
        /// </summary>
        public bool DisconnectFrameTextIsFocused
        {
            get => disconnectFrameTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //if setting value to true, but value is already true, set to false first
                if (disconnectFrameTextIsFocused == value)
                {
                    disconnectFrameTextIsFocused = !value;
                    RaisePropertyChanged("DisconnectFrameTextIsFocused");
                }
                disconnectFrameTextIsFocused = value;
                RaisePropertyChanged("DisconnectFrameTextIsFocused");
            }
        }

        public bool disconnectFrameComboBoxIsEnabled { get; set; }
        public bool DisconnectFrameComboBoxIsEnabled
        {
            get => disconnectFrameComboBoxIsEnabled;
            set { disconnectFrameComboBoxIsEnabled = value; RaisePropertyChanged("DisconnectFrameComboBoxIsEnabled"); }
        }

        /// <summary>
        /// For frame, Custom is setting code 3, not the 2 that trip uses; every other code maps to
        /// "Same as bus size".
        /// </summary>
        string GetDisconnectFramePulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                int iDisconnectFrame = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting);

                    if (iDisconnectFrame == 3)
                    {
                        return "Custom";
                    }
                
                return "Same as bus size";
            }
        }

        string GetDisconnectFrameFromInfo(PanelListItem pli)
        {
            int amp = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity);
            return amp.ToString();
        }

        /// <summary>
        /// Uses the same rebuild as the trip item source, including the MLO lock, the Varies merge
        /// and the shared-parameter object, applied to the frame fields.
        /// </summary>
        public List<string> DisconnectFrameItemSource
        {
            get
            {
                if (disconnectTypeItemSource == null)
                {
                    GetDisconnectTypeItemSource();
                }
                //readonly
                if (IsDisconnectTypeMLO)
                {
                    IgnoreSave_UpdatingField = true;
                    DisconnectFrameComboBoxIsEnabled = false;
                    DisconnectFrameSelectedItem = DistributionEquipment.sMainMLO;
                    IgnoreSave_UpdatingField = false;
                    return new List<string> { DistributionEquipment.sMainMLO };
                }

                if (SelectedFamilyTypes.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;

                DisconnectFrameComboBoxIsEnabled = true;

                List<string> items = new List<string> { "Same as bus size", "Custom", FamilyOptions.sSharedParameter_UseParameter };

                //Set DisconnectFrame Selected Item
                string selectedItem = GetDisconnectFramePulldownItemFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetDisconnectFramePulldownItemFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, EditMultiUtil.Varies);
                }
                DisconnectFrameSelectedItem = selectedItem;

                //set Visibility of other Controls                
                DisconnectFrameTextIsVisible = false;
                DisconnectFrameSharedParameterIsVisible = false;

                //Set DisconnectFrameText
                if (selectedItem == "Custom")
                {
                    DisconnectFrameTextIsVisible = true;
                    DisconnectFrameSharedParameterIsVisible = false;

                    string disconnectFrame = GetDisconnectFrameFromInfo(FirstSelectedPanelListItem);
                    // Frame ampacities are compared as strings across the selected types, so any
                    // difference shows Varies.
                    if (!SelectedFamilyTypes.All(x => GetDisconnectFrameFromInfo(x) == disconnectFrame))
                    {
                        disconnectFrame = EditMultiUtil.Varies;
                    }
                    DisconnectFrameText = disconnectFrame;
                }


                //Set DisconnectFrame Object. This is a data class for displaying on the shared parameter button
                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisconnectFrameTextIsVisible = false;
                    DisconnectFrameSharedParameterIsVisible = true;

                    // As with trip, the first value comes from the first item's own
                    // InfoFamilyClassObject, and the rest are compared through infoFamily.
                    string disconnectFrame_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter);
                    if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter) == disconnectFrame_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass parameterClass = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
                        parameterClass.doc = model.doc;
                        parameterClass.savedSharedParameterString = disconnectFrame_SharedParameter;
                        parameterClass.typeList = typeList;
                        disconnectFrameSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
                        RaisePropertyChanged("DisconnectFrameSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass parameterClass = new DMSharedParameterClass();
                        parameterClass.Name = EditMultiUtil.Varies;
                        parameterClass.SetValueToVaries();
                        disconnectFrameSharedParameterClassObject = parameterClass;
                        RaisePropertyChanged("DisconnectFrameSharedParameterText");
                    }
                }

                IgnoreSave_UpdatingField = false;
                return items;
            }
        }

        string disconnectFrameText { get; set; }
        /// <summary>
        /// Frame ampacity text is normalised with StripToPositiveNumber before it is stored and
        /// saved.
        /// </summary>
        public string DisconnectFrameText
        {
            get
            {
                return disconnectFrameText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                disconnectFrameText = value;
                SaveField(DisconnectFrameTextSave, value);
                RaisePropertyChanged("DisconnectFrameText");
            }
        }

        string disconnectFrameSelectedItem { get; set; }
        /// <summary>
        /// Saves the frame choice, then shows the text box for Custom (enabled and focused) or the
        /// button for the shared-parameter option.
        /// </summary>
        public string DisconnectFrameSelectedItem
        {
            get
            {
                return disconnectFrameSelectedItem;
            }
            set
            {
                disconnectFrameSelectedItem = value;
                SaveField(DisconnectFrameSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisconnectFrameTextIsVisible = false;
                    DisconnectFrameSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    DisconnectFrameTextIsVisible = true;
                    DisconnectFrameSharedParameterIsVisible = false;
                    DisconnectFrameTextIsEnabled = true;
                    DisconnectFrameTextIsFocused = true;
                }
                else
                {
                    DisconnectFrameTextIsVisible = false;
                    DisconnectFrameSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("DisconnectFrameSelectedItem");
            }
        }

        void DisconnectFrameInitValue(PanelListItem pli)
        {
            string value = GetDisconnectFramePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, DisconnectFrameSave, value);
        }

        void DisconnectFrameTextInitValue(PanelListItem pli)
        {
            string value = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity).ToString();
            InitFamilyTypeState_Add(pli.type, DisconnectFrameTextSave, value);
        }

        /// <summary>
        /// The frame codes differ from trip: the shared-parameter choice and the fallback both
        /// write code 2 with ampacity 20, while Custom writes code 3 and keeps the existing
        /// ampacity.
        /// </summary>
        private void DisconnectFrameSave(PanelListItem pli, string value)
        {
            if (value == null)
                return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting, 2);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity, 20);
            }
            else if (value == "Custom")
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting, 3);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting, 2);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity, 20);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Stores the parsed frame ampacity for one type; a null value writes nothing.
        /// </summary>
        void DisconnectFrameTextSave(PanelListItem pli, string value)
        {
            if (value == null)
                return;

            infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity, DMUtil.atoi(value));
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        bool disconnectFrameSharedParameterIsVisible { get; set; }
        public bool DisconnectFrameSharedParameterIsVisible
        {
            get
            {
                return disconnectFrameSharedParameterIsVisible;
            }
            set
            {
                disconnectFrameSharedParameterIsVisible = value;
                RaisePropertyChanged("DisconnectFrameSharedParameterIsVisible");
            }
        }

        bool disconnectFrameextIsVisible { get; set; }
        public bool DisconnectFrameTextIsVisible
        {
            get
            {
                return disconnectFrameextIsVisible;
            }
            set
            {
                disconnectFrameextIsVisible = value;
                RaisePropertyChanged("DisconnectFrameTextIsVisible");
            }
        }


        /// <summary>
        /// Parameter object behind the frame shared-parameter button; null shows an empty label.
        /// </summary>
        DMSharedParameterClass disconnectFrameSharedParameterClassObject { get; set; }
        public string DisconnectFrameSharedParameterText
        {
            get
            {
                if (disconnectFrameSharedParameterClassObject == null)
                    return "";
                else
                    return disconnectFrameSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool DisconnectFrameSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }

        public ICommand DisconnectFrameSharedParameter_Click { get; set; }
        /// <summary>
        /// Frame version of the shared-parameter picker; only an accepted dialog replaces the
        /// object and saves.
        /// </summary>
        public void DisconnectFrameSharedParameter(object obj)
        {
            SelectSharedParamModel ssModel = new SelectSharedParamModel(model.doc, disconnectFrameSharedParameterClassObject.Name);
            SelectSharedParamViewModel sp = new SelectSharedParamViewModel(ssModel);
            SelectSharedParamView ssView = new SelectSharedParamView(sp);

            if (ssView.ShowDialog() == true)
            {
                disconnectFrameSharedParameterClassObject = ssModel.SelectedParameter;
                RaisePropertyChanged("DisconnectFrameSharedParameterText");
                SaveField(DisconnectFrameSharedParameterSave, disconnectFrameSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Writes the chosen frame parameter's SaveString for each saved type.
        /// </summary>
        private void DisconnectFrameSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter, disconnectFrameSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion




        #region Kva

        /// <summary>
        /// The kVA controls are shown only for transformer families.
        /// </summary>
        public bool KvaIsVisible { get => isTransformer; }

        bool kvaTextIsEnabled { get; set; }
        public bool KvaTextIsEnabled
        {
            get => kvaTextIsEnabled;
            set { kvaTextIsEnabled = value; RaisePropertyChanged("KvaTextIsEnabled"); }
        }

        bool kvaTextIsFocused { get; set; }
        /// <summary>
        /// Uses the same toggle and rebuild guard as the trip and frame focus flags.
        /// </summary>
        public bool KvaTextIsFocused
        {
            get => kvaTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //if setting value to true, but value is already true, set to false first
                if (kvaTextIsFocused == value)
                {
                    kvaTextIsFocused = !value;
                    RaisePropertyChanged("KvaTextIsFocused");
                }
                kvaTextIsFocused = value;
                RaisePropertyChanged("KvaTextIsFocused");
            }
        }

        /// <summary>
        /// The kVA pulldown is never disabled; there is no MLO-style lock for it.
        /// </summary>
        public bool KvaComboBoxIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Picks the kVA pulldown entry in priority order: shared-parameter flag, then
        /// set-in-instance, then a listed standard kVA, then Custom.
        /// </summary>
        string GetKvaPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting) == FamilyOptions.iFamilySetInInstance_Yes)
            {
                return FamilyOptions.sSetInInstance;
            }
            else
            {
                double kVA = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue);

                // The stored double is matched against FamilyOptions.sXFMR_kva by its ToString
                // form, which uses the current culture. For example, 45.0 formats as "45", so it
                // matches an entry "45"; if nothing matches, the result is Custom.
                if (FamilyOptions.sXFMR_kva.Contains(kVA.ToString()))
                {
                    return kVA.ToString();
                }

                return "Custom";
            }
        }

        /// <summary>
        /// Stored kVA of one type as a culture-formatted string, for comparison and display.
        /// </summary>
        string GetKvaFromInfo(PanelListItem pli)
        {

            return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue).ToString();
        }


        #endregion





    }
}
