/*
 * Backs the transformer kVA, K-factor and impedance controls of the multi-type family editor, each
 * built the same way from a pulldown, a typed-number box and a shared-parameter picker. Reading an
 * ItemSource property rebuilds that list and picks the entry shared by all SelectedFamilyTypes, or
 * inserts Varies when they differ. It also resets visibility, text and shared-parameter state
 * while IgnoreSave_UpdatingField is raised. Setters hand the new value to SaveField with a
 * matching callback; the callback writes integer, double or string fields for one family type
 * through infoFamily, saves during the transaction and then sets infoFamily to null. The InitValue
 * methods register each type's starting value with the same callbacks through
 * InitFamilyTypeState_Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZallaNix;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region EDIT FAMILY MODEL/VIEWMODEL SUPPORT
        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------
        //                                                  TRANSFORMER KVA FIELDS
        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------

        // Pulldown item source 
        public List<string> KvaItemSource
        {
            // Reading this list has side effects: it recomputes KvaSelectedItem, both visibility
            // flags, KvaText for Custom and the shared-parameter object, so each read resyncs the
            // controls to the stored family data. With no selected types it returns an empty list
            // before anything else, so FirstSelectedPanelListItem is never read in that case.
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();

                // Raised while the getter pushes values through its own setters; the focus setters
                // return early while it is set, and it is lowered again just before the list is
                // returned.
                IgnoreSave_UpdatingField = true;

                // Twenty-four fixed ratings plus three mode entries, 27 in all; once Varies is
                // inserted below, the list holds 28.
                List<string> itemSource = new List<string> { "3", "5", "7.5", "10", "15", "25", "30", "37.5", "45", "50", "75", "100", "112.5", "150", "225", "300", "500", "750", "1000",  "1500", "2000", "2500", "3000", "5000", FamilyOptions.sSharedParameter_UseParameter, FamilyOptions.sSetInInstance, "Custom" };

                // see if they all are the same
                string tentativeSelectedItem = GetKvaPulldownItemFromInfo(FirstSelectedPanelListItem);
                // If any selected type maps to a different pulldown entry, e.g. one type at 75 and
                // another at 150, the choice becomes Varies and Varies is put at index 0 so the
                // combo box has an item to show.
                if (!SelectedFamilyTypes.All(x => GetKvaPulldownItemFromInfo(x) == tentativeSelectedItem))
                {
                    tentativeSelectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }
                // Goes through the setter, so the choice is also passed to SaveField with KvaSave,
                // and the setter sets visibility before the defaults below overwrite it.
                KvaSelectedItem = tentativeSelectedItem;

                // Defaults, might be changed below
                KvaTextIsVisible = false;
                KvaSharedParameterIsVisible = false;


                //------------------------------------------------

                if (tentativeSelectedItem == "Custom")
                {
                    KvaTextIsVisible = true;
                    KvaSharedParameterIsVisible = false;

                    // The typed value of the first type is shown only when every selected type
                    // returns the same string, otherwise Varies; the assignment runs through
                    // KvaText, which strips the text with DMUtil.StripToPositiveNumber.
                    string tKva = GetKvaFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetKvaFromInfo(x) == tKva)) { tKva = EditMultiUtil.Varies; }

                    KvaText = tKva;

                }

                //------------------------------------------------

                if (tentativeSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    KvaTextIsVisible = false;
                    KvaSharedParameterIsVisible = true;
                    // The first type's saved shared-parameter string is read through its own
                    // InfoFamilyClassObject, while every selected type is then compared through
                    // infoFamily, so infoFamily must be set when this getter runs.
                    string kva_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter);

                    // When all types name the same saved string, a DMSharedParameterClass is built
                    // from that string, the document and every selected FamilyType; otherwise a
                    // placeholder named Varies is used. Either way KvaSharedParameterText is
                    // raised so the label refreshes.
                    if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter) == kva_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> ft = SelectedFamilyTypes.Select(x => x.type).ToList();
                        pc.doc = model.doc;
                        pc.savedSharedParameterString = kva_SharedParameter;
                        pc.typeList = ft;
                        kvaSharedParameterClassObject = new DMSharedParameterClass(pc);
                        RaisePropertyChanged("KvaSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dp = new DMSharedParameterClass();
                        dp.Name = EditMultiUtil.Varies;
                        dp.SetValueToVaries();
                        kvaSharedParameterClassObject = dp;
                        RaisePropertyChanged("KvaSharedParameterText");
                    }

                }

                //------------------------------------------------
                IgnoreSave_UpdatingField = false;
  
                return itemSource;
            }
        }

        // kVA Text text ---------------------------------
        private string kvaText { get; set; }
        /// <summary>
        /// Text is stripped with DMUtil.StripToPositiveNumber first, so the field, the value handed
        /// to SaveField and the change notification all carry the stripped form. KvaTextSave parses
        /// it into the same double field that KvaSave writes for a preset rating.
        /// </summary>
        public string KvaText
        {
            get
            {
                return kvaText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);

                kvaText = value;

                SaveField(KvaTextSave, value);

                RaisePropertyChanged("KvaText");
            }
        }

        // kVA Pulldown ---------------------------------
        private string kvaSelectedItem { get; set; }
        /// <summary>
        /// Stores the choice and hands it to SaveField with KvaSave, then picks which editor shows:
        /// the shared-parameter picker, the text box (enabled and asked for focus) for Custom, or
        /// neither for a preset rating, the set-in-instance entry or Varies.
        /// </summary>
        public string KvaSelectedItem
        {
            get
            {
                return kvaSelectedItem;
            }
            set
            {
                kvaSelectedItem = value;

                SaveField(KvaSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    KvaTextIsVisible = false;
                    KvaSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    KvaTextIsVisible = true;
                    KvaSharedParameterIsVisible = false;

                    KvaTextIsEnabled = true;
                    KvaTextIsFocused = true;
                }
                else
                {
                    KvaTextIsVisible = false;
                    KvaSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("KvaSelectedItem");
            }
        }

        /// <summary>
        /// Records the type's starting pulldown entry paired with KvaSave, so the initial state
        /// uses the same strings and callback as later edits.
        /// </summary>
        private void KvaInitValue(PanelListItem pli)
        {
            string value = GetKvaPulldownItemFromInfo(pli);

            InitFamilyTypeState_Add(pli.type, KvaSave, value);

            //--------------

        }

        /// <summary>
        /// Records the stored kVA double, formatted with ToString, paired with KvaTextSave.
        /// </summary>
        private void KvaTextInitValue(PanelListItem pli)
        {
            string value = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue).ToString();

            InitFamilyTypeState_Add(pli.type, KvaTextSave, value);
        }

        /// <summary>
        /// Writes three fields for one type: the shared-parameter flag, the kVA number and the
        /// set-in-instance flag. infoFamily must be set on entry; after SaveDuringTransaction it is
        /// set to null, so it has to be assigned again before the next callback runs. A null value
        /// returns before infoFamily is touched.
        /// </summary>
        private void KvaSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;


            // Using a shared parameter zeroes the kVA number and turns set-in-instance off.
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue, 0);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting, FamilyOptions.iFamilySetInInstance_No);
            }
            else if (value == FamilyOptions.sSetInInstance)
            {
                // Set-in-instance also zeroes the kVA number, and the shared-parameter flag goes
                // back to standard input.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue, 0);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting, FamilyOptions.iFamilySetInInstance_Yes);

            }
            else
            {
                // Every entry not matched above, each preset rating and Custom included, lands
                // here and stores whatever DMUtil.atof parses from the text; KvaTextSave writes
                // the typed number into this same field when KvaText changes.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue, DMUtil.atof(value));
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting, FamilyOptions.iFamilySetInInstance_No);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Writes only the kVA number and leaves both flags as KvaSave set them; like the other
        /// callbacks it needs infoFamily set on entry and clears it after saving.
        /// </summary>
        private void KvaTextSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;

            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue, DMUtil.atof(value));

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        //-------------------------------------------------------

        private bool kvaSharedParameterIsVisible { get; set; }
        public bool KvaSharedParameterIsVisible
        {
            get
            {
                return kvaSharedParameterIsVisible;
            }
            set
            {
                kvaSharedParameterIsVisible = value;
                RaisePropertyChanged("KvaSharedParameterIsVisible");
            }
        }

        private bool kvaextIsVisible { get; set; }
        public bool KvaTextIsVisible
        {
            get
            {
                return kvaextIsVisible;
            }
            set
            {
                kvaextIsVisible = value;
                RaisePropertyChanged("KvaTextIsVisible");
            }
        }

        //-------------------------------------------------------
        //-------------------------------------------------------

        private DMSharedParameterClass kvaSharedParameterClassObject { get; set; }
        /// <summary>
        /// Empty until a shared-parameter object has been built, then that object's DialogDisplay.
        /// </summary>
        public string KvaSharedParameterText
        {
            get
            {
                if (kvaSharedParameterClassObject == null) return "";
                return kvaSharedParameterClassObject.DialogDisplay;

            }
        }

        /// <summary>
        /// Shares SharedParameterButtonIsEnabled with the K-factor and impedance buttons in this
        /// file, so all three enable together.
        /// </summary>
        public bool KvaSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand KvaSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker seeded with the current object's Name, so
        /// kvaSharedParameterClassObject must already be non-null; it is assigned only in
        /// KvaItemSource's shared-parameter branch and here. The local model hides the field of the
        /// same name, hence this.model.doc.
        /// </summary>
        public void KvaSharedParameter(Object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(this.model.doc, kvaSharedParameterClassObject.Name);
            SelectSharedParamViewModel sharedParameterView = new SelectSharedParamViewModel(model);
            SelectSharedParamView v = new SelectSharedParamView(sharedParameterView);
            // GetValueOrDefault treats a null dialog result like false, so cancelling keeps the
            // current parameter and saves nothing.
            if (v.ShowDialog().GetValueOrDefault())
            {
                kvaSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("KvaSharedParameterText");
                // The Name passed to SaveField is not what is stored: KvaSharedParameterSave
                // ignores its value argument and writes the object's SaveString.
                SaveField(KvaSharedParameterSave, kvaSharedParameterClassObject.Name);
            }
        }

        private void KvaSharedParameterSave(PanelListItem pli, string value)
        {
            // Reads the field rather than the value argument, so it must run after
            // kvaSharedParameterClassObject has been replaced.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter, kvaSharedParameterClassObject.SaveString);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------
        //                                                  TRANSFORMER KFACTOR FIELDS
        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------

        // It is a Transformer
        public bool KfactorIsVisible { get { return isTransformer; } }

        bool kfactorTextIsEnabled { get; set; }
        public bool KfactorTextIsEnabled { get { return kfactorTextIsEnabled; } set { kfactorTextIsEnabled = value; RaisePropertyChanged("KfactorTextIsEnabled"); } }

        bool kfactorTextIsFocused { get; set; }
        /// <summary>
        /// Ignored while IgnoreSave_UpdatingField is set, so rebuilding the pulldown list never
        /// moves focus to the text box.
        /// </summary>
        public bool KfactorTextIsFocused
        {
            get { return kfactorTextIsFocused; }
            set { if (IgnoreSave_UpdatingField) return;
                // Assigning the current value again first flips it and raises, then restores it
                // and raises: setting true while already true sends false then true, so listeners
                // see a real transition each time focus is requested.
                if (kfactorTextIsFocused == value) { kfactorTextIsFocused = !value; RaisePropertyChanged("KfactorTextIsFocused"); }
                kfactorTextIsFocused = value; RaisePropertyChanged("KfactorTextIsFocused"); }
        }

        //----------------------------------------------------------------------

        public bool KfactorComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// The shared-parameter flag wins over everything; after that, integer code 60 reads as
        /// Custom and 70 as set in instance, the codes KfactorSave writes for those entries, and
        /// any other code becomes its label through FamilyOptions.ConvertXFMRKFactor.
        /// </summary>
        private string GetKfactorPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) { return FamilyOptions.sSharedParameter_UseParameter; }

            int iValue = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor);

            if (iValue == 60) { return "Custom"; }
            else if (iValue == 70) { return FamilyOptions.sSetInInstance; }

            return FamilyOptions.ConvertXFMRKFactor(iValue);
        }

        /// <summary>
        /// The typed K-factor is kept as text in sXFMR_kFactor, unlike kVA and impedance, whose
        /// typed values are saved as doubles.
        /// </summary>
        private string GetKfactorFromInfo(PanelListItem pli)
        {
            return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor);
        }

        // Pulldown item source 
        public List<string> KfactorItemSource
        {
            // Same rebuild as KvaItemSource: empty list when nothing is selected,
            // IgnoreSave_UpdatingField raised meanwhile, Varies at index 0 when the types
            // disagree, and side effects on KfactorSelectedItem, visibility, KfactorText and the
            // shared-parameter object.
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();

                IgnoreSave_UpdatingField = true;

                // Nine ratings from None to K-40 plus the three mode entries, 12 in all, or 13
                // with Varies.
                List<string> itemSource = new List<string> { "None", "K-1", "K-4", "K-7", "K-9", "K-13", "K-20", "K-30", "K-40", FamilyOptions.sSharedParameter_UseParameter, FamilyOptions.sSetInInstance, "Custom" };

                // see if they all are the same
                string tentativeSelectedItem = GetKfactorPulldownItemFromInfo(FirstSelectedPanelListItem);

                // For example, one type at K-4 and another at K-13 gives Varies.
                if (!SelectedFamilyTypes.All(x => GetKfactorPulldownItemFromInfo(x) == tentativeSelectedItem))
                {
                    tentativeSelectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }
                KfactorSelectedItem = tentativeSelectedItem;

                // Defaults, might be changed below
                KfactorTextIsVisible = false;
                KfactorSharedParameterIsVisible = false;

                //------------------------------------------------

                if (tentativeSelectedItem == "Custom")
                {
                    KfactorTextIsVisible = true;
                    KfactorSharedParameterIsVisible = false;

                    // Stored strings are compared as text, so "4" on one type and "4.0" on another
                    // count as different and show Varies.
                    string tKfactor = GetKfactorFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetKfactorFromInfo(x) == tKfactor)) { tKfactor = EditMultiUtil.Varies; }

                    KfactorText = tKfactor;

                }

                //------------------------------------------------

                if (tentativeSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    KfactorTextIsVisible = false;
                    KfactorSharedParameterIsVisible = true;
                    // As for kVA, the first type is read through its own InfoFamilyClassObject and
                    // every selected type is compared through infoFamily.
                    string kfactor_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter);

                    if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter) == kfactor_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> ft = SelectedFamilyTypes.Select(x => x.type).ToList();
                        pc.doc = model.doc;
                        pc.savedSharedParameterString = kfactor_SharedParameter;
                        pc.typeList = ft;
                        kfactorSharedParameterClassObject = new DMSharedParameterClass(pc);
                        RaisePropertyChanged("KfactorSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dp = new DMSharedParameterClass();
                        dp.Name = EditMultiUtil.Varies;
                        dp.SetValueToVaries();
                        kfactorSharedParameterClassObject = dp;
                        RaisePropertyChanged("KfactorSharedParameterText");
                    }

                }

                //------------------------------------------------

                IgnoreSave_UpdatingField = false;

                return itemSource;
            }
        }

        // Kfactor Text text ---------------------------------
        private string kfactorText { get; set; }
        /// <summary>
        /// Stripped with DMUtil.StripToPositiveNumber before it is stored; KfactorTextSave keeps
        /// the result as a string rather than parsing it.
        /// </summary>
        public string KfactorText
        {
            get
            {
                return kfactorText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                kfactorText = value;

                SaveField(KfactorTextSave, value);
                RaisePropertyChanged("KfactorText");
            }
        }

        // Kfactor Pulldown ---------------------------------
        private string kfactorSelectedItem { get; set; }
        /// <summary>
        /// Same flow as KvaSelectedItem; for Custom the text box is enabled and
        /// KfactorTextIsFocused is set, which has no effect during a list rebuild because of the
        /// guard in that setter.
        /// </summary>
        public string KfactorSelectedItem
        {
            get
            {
                return kfactorSelectedItem;
            }
            set
            {
                kfactorSelectedItem = value;

                SaveField(KfactorSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    KfactorTextIsVisible = false;
                    KfactorSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    KfactorTextIsVisible = true;
                    KfactorSharedParameterIsVisible = false;

                    KfactorTextIsEnabled = true;
                    KfactorTextIsFocused = true;
                }
                else
                {
                    KfactorTextIsVisible = false;
                    KfactorSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("KfactorSelectedItem");
            }


        }

        /// <summary>
        /// Registers the starting entry decoded by GetKfactorPulldownItemFromInfo, paired with
        /// KfactorSave.
        /// </summary>
        private void KfactorInitValue(PanelListItem pli)
        {
            string value = GetKfactorPulldownItemFromInfo(pli);

            InitFamilyTypeState_Add(pli.type, KfactorSave, value);

            //--------------

        }

        /// <summary>
        /// Registers the stored K-factor text as it is, paired with KfactorTextSave.
        /// </summary>
        private void KfactorTextInitValue(PanelListItem pli)
        {
            string value = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor);

            InitFamilyTypeState_Add(pli.type, KfactorTextSave, value);
        }

        /// <summary>
        /// Writes the shared-parameter flag and the integer K-factor code for one type, then saves
        /// and clears infoFamily like the kVA callback. Custom writes 60 and set in instance writes
        /// 70, which GetKfactorPulldownItemFromInfo reads back as the same entries.
        /// </summary>
        private void KfactorSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                // With a shared parameter the code is set to 1, but the reader checks the
                // shared-parameter flag first, so this code does not decide the displayed entry.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor, 1);
            }
            else if (value == "Custom")
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor, 60);
            }
            else if (value == FamilyOptions.sSetInInstance)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor, 70);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                // Preset labels such as K-4 are turned into an integer code by the string overload
                // of FamilyOptions.ConvertXFMRKFactor.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor, FamilyOptions.ConvertXFMRKFactor(value));
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Writes the typed text unparsed and leaves the integer code alone, so the 60 that
        /// KfactorSave stored for Custom stays in place.
        /// </summary>
        private void KfactorTextSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;

            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor, value);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        //-------------------------------------------------------

        private bool kfactorSharedParameterIsVisible { get; set; }
        public bool KfactorSharedParameterIsVisible
        {
            get
            {
                return kfactorSharedParameterIsVisible;
            }
            set
            {
                kfactorSharedParameterIsVisible = value;
                RaisePropertyChanged("KfactorSharedParameterIsVisible");
            }
        }

        private bool kfactorextIsVisible { get; set; }
        public bool KfactorTextIsVisible
        {
            get
            {
                return kfactorextIsVisible;
            }
            set
            {
                kfactorextIsVisible = value;
                RaisePropertyChanged("KfactorTextIsVisible");
            }
        }

        //-------------------------------------------------------
        //-------------------------------------------------------

        private DMSharedParameterClass kfactorSharedParameterClassObject { get; set; }
        public string KfactorSharedParameterText
        {
            get
            {
                if (kfactorSharedParameterClassObject == null) return "";
                return kfactorSharedParameterClassObject.DialogDisplay;

            }
        }

        public bool KfactorSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand KfactorSharedParameter_Click { get; set; }

        /// <summary>
        /// Same picker flow as the kVA button; kfactorSharedParameterClassObject must be non-null
        /// because its Name seeds the dialog, and a cancelled dialog changes nothing.
        /// </summary>
        public void KfactorSharedParameter(Object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(this.model.doc, kfactorSharedParameterClassObject.Name);
            SelectSharedParamViewModel sharedParameterView = new SelectSharedParamViewModel(model);
            SelectSharedParamView v = new SelectSharedParamView(sharedParameterView);
            if (v.ShowDialog().GetValueOrDefault())
            {
                kfactorSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("KfactorSharedParameterText");
                SaveField(KfactorSharedParameterSave, kfactorSharedParameterClassObject.Name);
            }
        }

        private void KfactorSharedParameterSave(PanelListItem pli, string value)
        {
            // Stores the chosen object's SaveString, not the Name handed in by SaveField.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter, kfactorSharedParameterClassObject.SaveString);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------
        //                                                  TRANSFORMER IMPEDANCE FIELDS
        //--------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------

        // It is a Transformer
        public bool ImpedanceIsVisible { get { return isTransformer; } }

        bool impedanceTextIsEnabled { get; set; }
        public bool ImpedanceTextIsEnabled { get { return impedanceTextIsEnabled; } set { impedanceTextIsEnabled = value; RaisePropertyChanged("ImpedanceTextIsEnabled"); } }

        bool impedanceTextIsFocused { get; set; }
        /// <summary>
        /// Same guard and forced-change behaviour as KfactorTextIsFocused.
        /// </summary>
        public bool ImpedanceTextIsFocused
        {
            get { return impedanceTextIsFocused; }
            set { if (IgnoreSave_UpdatingField) return;
                if (impedanceTextIsFocused == value) { impedanceTextIsFocused = !value; RaisePropertyChanged("ImpedanceTextIsFocused"); }
                impedanceTextIsFocused = value; RaisePropertyChanged("ImpedanceTextIsFocused"); }
        }

        //----------------------------------------------------------------------

        public bool ImpedanceComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// The shared-parameter flag wins first; then code 1 reads as Custom and the
        /// set-in-instance code as set in instance, and every other code, including the 0 that
        /// ImpedanceSave writes for Default, reads as Default.
        /// </summary>
        private string GetImpedancePulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) { return FamilyOptions.sSharedParameter_UseParameter; }

            int iValue = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance);

            if (iValue == 1) { return "Custom"; }
            else if (iValue == FamilyOptions.iFamilySetInInstance_Yes) { return FamilyOptions.sSetInInstance; }

            return "Default";
        }

        /// <summary>
        /// Formats the stored custom impedance double with ToString so the values of several types
        /// can be compared as strings in ImpedanceItemSource.
        /// </summary>
        private string GetImpedanceFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance).ToString();
        }

        // Pulldown item source 
        public List<string> ImpedanceItemSource
        {
            // Unlike kVA and K-factor, the text box is visible but disabled by default and filled
            // with 1.75 before the branches run; Default and Varies keep that state, so a mixed
            // selection shows 1.75 read-only.
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();

                IgnoreSave_UpdatingField = true;

                // Four entries only; with Varies inserted at index 0 there are five.
                List<string> itemSource = new List<string> { "Default", "Custom", FamilyOptions.sSetInInstance, FamilyOptions.sSharedParameter_UseParameter };

                // see if they all are the same
                string tentativeSelectedItem = GetImpedancePulldownItemFromInfo(FirstSelectedPanelListItem);

                if (!SelectedFamilyTypes.All(x => GetImpedancePulldownItemFromInfo(x) == tentativeSelectedItem))
                {
                    tentativeSelectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }
                ImpedanceSelectedItem = tentativeSelectedItem;

                // Defaults, might be changed below
                ImpedanceTextIsVisible = true;
                ImpedanceTextIsEnabled = false;
                ImpedanceSharedParameterIsVisible = false;
                // Goes through ImpedanceText, so 1.75 is also handed to SaveField with
                // ImpedanceTextSave during the rebuild.
                ImpedanceText = "1.75";   // this will be Default value ... 1.75

                //------------------------------------------------

                if (tentativeSelectedItem == FamilyOptions.sSetInInstance)
                {
                    // Set in instance hides the text box entirely.
                    ImpedanceTextIsVisible = false;
                }

                //------------------------------------------------

                if (tentativeSelectedItem == "Custom")
                {
                    ImpedanceTextIsVisible = true;
                    ImpedanceTextIsEnabled = true;
                    ImpedanceSharedParameterIsVisible = false;

                    // Custom enables editing and shows the first type's stored impedance when all
                    // types agree, otherwise Varies.
                    string tImpedance = GetImpedanceFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedFamilyTypes.All(x => GetImpedanceFromInfo(x) == tImpedance)) { tImpedance = EditMultiUtil.Varies; }

                    ImpedanceText = tImpedance;

                }

                //------------------------------------------------

                if (tentativeSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ImpedanceTextIsVisible = false;
                    ImpedanceSharedParameterIsVisible = true;

                    string impedance_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter);

                    if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter) == impedance_SharedParameter))
                    {
                        DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> ft = SelectedFamilyTypes.Select(x => x.type).ToList();
                        pc.doc = model.doc;
                        pc.savedSharedParameterString = impedance_SharedParameter;
                        pc.typeList = ft;
                        impedanceSharedParameterClassObject = new DMSharedParameterClass(pc);
                        RaisePropertyChanged("ImpedanceSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dp = new DMSharedParameterClass();
                        dp.Name = EditMultiUtil.Varies;
                        dp.SetValueToVaries();
                        impedanceSharedParameterClassObject = dp;
                        RaisePropertyChanged("ImpedanceSharedParameterText");
                    }

                }

                //------------------------------------------------

                IgnoreSave_UpdatingField = false;

                return itemSource;
            }
        }

        // Impedance Text text ---------------------------------
        private string impedanceText { get; set; }
        /// <summary>
        /// Stripped with DMUtil.StripToPositiveNumber, then handed to SaveField with
        /// ImpedanceTextSave, which writes dXFMR_customImpedance.
        /// </summary>
        public string ImpedanceText
        {
            get
            {
                return impedanceText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                impedanceText = value;

                SaveField(ImpedanceTextSave, value);
                RaisePropertyChanged("ImpedanceText");
            }
        }

        // Impedance Pulldown ---------------------------------
        private string impedanceSelectedItem { get; set; }
        /// <summary>
        /// Unlike the other two pulldowns, set in instance and Default are told apart here: set in
        /// instance hides both editors, while Default and any unmatched value such as Varies show
        /// the text box read-only.
        /// </summary>
        public string ImpedanceSelectedItem
        {
            get
            {
                return impedanceSelectedItem;
            }
            set
            {
                impedanceSelectedItem = value;

                SaveField(ImpedanceSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ImpedanceTextIsVisible = false;
                    ImpedanceSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    ImpedanceTextIsVisible = true;
                    ImpedanceSharedParameterIsVisible = false;

                    ImpedanceTextIsEnabled = true;
                    ImpedanceTextIsFocused = true;
                }
                else if (value == FamilyOptions.sSetInInstance)
                {
                    ImpedanceTextIsVisible = false;
                    ImpedanceSharedParameterIsVisible = false;
                }
                else        //  If Default
                {
                    ImpedanceTextIsVisible = true;
                    ImpedanceTextIsEnabled = false;
                    ImpedanceSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("ImpedanceSelectedItem");
            }
        }

        /// <summary>
        /// Registers the starting entry decoded by GetImpedancePulldownItemFromInfo, paired with
        /// ImpedanceSave.
        /// </summary>
        private void ImpedanceInitValue(PanelListItem pli)
        {
            string value = GetImpedancePulldownItemFromInfo(pli);

            InitFamilyTypeState_Add(pli.type, ImpedanceSave, value);
        }

        /// <summary>
        /// Registers the stored custom impedance as text, paired with ImpedanceTextSave.
        /// </summary>
        private void ImpedanceTextInitValue(PanelListItem pli)
        {
            string value = infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance).ToString();

            InitFamilyTypeState_Add(pli.type, ImpedanceTextSave, value);
        }

        /// <summary>
        /// Writes the shared-parameter flag and the integer impedance code, then saves and clears
        /// infoFamily. The custom impedance double is reset to 1.75 only in the shared-parameter
        /// and Default branches, so switching to Custom keeps whatever number was stored before.
        /// </summary>
        private void ImpedanceSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance, 0);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance, 1.75);
            }
            else if (value == "Custom")
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                // Code 1 is what GetImpedancePulldownItemFromInfo reads back as Custom; the custom
                // number itself is written only by ImpedanceTextSave.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance, 1);
            }
            else if (value == FamilyOptions.sSetInInstance)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance, FamilyOptions.iFamilySetInInstance_Yes);
            }
            else      //  If Default
            {
                // Any entry not matched above is treated as Default: code 0 and the custom
                // impedance back to 1.75.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance, 0);
                infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance, 1.75);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Parses the typed text with DMUtil.atof into the custom impedance double and leaves the
        /// integer code as ImpedanceSave set it.
        /// </summary>
        private void ImpedanceTextSave(PanelListItem pli, string value)
        {
            // Sometimes, value is null
            if (value == null) return;

            infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance, DMUtil.atof(value));

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        //-------------------------------------------------------

        private bool impedanceSharedParameterIsVisible { get; set; }
        public bool ImpedanceSharedParameterIsVisible
        {
            get
            {
                return impedanceSharedParameterIsVisible;
            }
            set
            {
                impedanceSharedParameterIsVisible = value;
                RaisePropertyChanged("ImpedanceSharedParameterIsVisible");
            }
        }

        private bool impedanceextIsVisible { get; set; }
        public bool ImpedanceTextIsVisible
        {
            get
            {
                return impedanceextIsVisible;
            }
            set
            {
                impedanceextIsVisible = value;
                RaisePropertyChanged("ImpedanceTextIsVisible");
            }
        }

        #endregion
    }
}
