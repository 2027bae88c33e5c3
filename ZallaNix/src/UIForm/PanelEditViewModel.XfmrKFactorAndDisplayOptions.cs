/*
 * Handles several panel-edit fields on the shared view model: upstream transformer kVA,
 * transformer k-factor, the voltage-drop and fault display options, and the OCP trip breaker-curve
 * dialog. Most fields follow one pattern. An item-source getter builds the combo list and picks
 * the shown item while the ignore-save flag is on. A selected-item setter hands each value to
 * SaveField together with a per-panel Save method. An InitValue method records each panel's
 * starting value through InitPanelState_Add. The Save method writes the panel's stored info fields
 * and the matching current and old Revit parameters. The shared-parameter options also keep a
 * view-model-wide DMSharedParameterClass object, which the picker dialog replaces and the Save
 * methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Electrical;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Upstream XFMR kVA

        /// <summary>
        /// Chooses the kVA source from the value. The shared-parameter marker reads the kVA from
        /// the parameter name already stored on the panel. Custom only marks standard input and
        /// saves the info, then returns before any parameter is written, because the textbox has
        /// already set it. Any other string is parsed as a number. A null value returns before
        /// anything changes.
        /// </summary>
        private void XFMRkVASave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            //XFMR kVA
            double dXFMRkVA = 0;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRkVA_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                dXFMRkVA = DMUtil.GetParamReturnDouble(pli.fi, pli.InfoPanelClassObject.GetString(PanelFields.sXFMRkVA_SharedParameter), true, false);
            }
            else if (value == Display_Strings.Custom)
            {
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRkVA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                info.SaveDuringTransaction(); //Parameter is already set in UI - XFMR kVA textbox
                return;
            }
            else
            {
                //Parameter is not set by text typed in => Parameter is set by value => set the sharedParam bool value
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRkVA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                dXFMRkVA = DMUtil.atof(value);
            }
            // A negative reading or typed value is stored as positive, so "-75" is saved and
            // written as 75.
            dXFMRkVA = Math.Abs(dXFMRkVA);

            pli.InfoPanelClassObject.SetDouble("dXFMRkVA", dXFMRkVA);
            info.SaveDuringTransaction();
            FamilyInstance panel = pli.fi;
            // The same kVA goes out in two precisions: two decimals to the current kVA parameter
            // and four decimals to the old ones. For example, 45.12345 becomes "45.12" and
            // "45.1235", and 112.5 stays "112.5". The second old kVA parameter is written without
            // Options.filter, and both VA parameters get the value after RevitSetKVAConversion.
            DMUtil.SetParam(panel, DMP.DMET_Transformer_kVA, Options.filter(panel, dXFMRkVA.ToString("0.##")), true);
            DMUtil.SetOldParam(panel, DMP.old_DMET_Fault_Transformer_kVA, Options.filter(panel, dXFMRkVA.ToString("0.####")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_Fault_Transformer_kVA2, dXFMRkVA.ToString("0.####"));
            DMUtil.SetParam(panel, DMP.DMEN_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));
            DMUtil.SetOldParam(panel, DMP.old_DMEN_Fault_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));
        }

        /// <summary>
        /// Assigning this flag always sets XFMRkVATextIsVisible to the opposite value, so one
        /// assignment switches between the kVA textbox and the shared-parameter button.
        /// </summary>
        private bool xfmrkVASharedParameterIsVisible { get; set; }
        public bool XFMRkVASharedParameterIsVisible
        {
            get => xfmrkVASharedParameterIsVisible;
            set
            {
                xfmrkVASharedParameterIsVisible = value;
                XFMRkVATextIsVisible = !value;
                RaisePropertyChanged(nameof(XFMRkVASharedParameterIsVisible));
            }
        }

        private bool xfmrkVATextIsVisible { get; set; }
        public bool XFMRkVATextIsVisible
        {
            get => xfmrkVATextIsVisible;
            set { xfmrkVATextIsVisible = value; RaisePropertyChanged(nameof(XFMRkVATextIsVisible)); }
        }

        /// <summary>
        /// The kVA shared parameter currently chosen for the selection; the button text is empty
        /// while it is null.
        /// </summary>
        private DMSharedParameterClass xfmrkVASharedParameterClassObject { get; set; }
        public string XFMRkVASharedParameterText => xfmrkVASharedParameterClassObject == null ? "" : xfmrkVASharedParameterClassObject.DialogDisplay;

        /// <summary>
        /// Each selected panel's Symbol Id is compared with the first selected instance's. An empty
        /// selection returns true, because All over no items is true and the lambda never runs.
        /// </summary>
        public bool XFMRkVASharedParameterIsEnabled
        {
            get
            {
                //disable button when multiple families selected
                if (SelectedPanels.Count == 1) return true;
                //if true, enable button, else, disable button
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                return false;
            }
        }

        public ICommand XFMRkVASharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the picker seeded with the current parameter's SaveString. Only when the dialog
        /// returns true is the object replaced, the button text refreshed, the choice saved to the
        /// panels and the feeder size recalculated; cancelling leaves everything unchanged.
        /// </summary>
        public void XFMRkVASharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, xfmrkVASharedParameterClassObject.SaveString);
            SelectSharedParamViewModel vm = new SelectSharedParamViewModel(model);
            SelectSharedParamView form = new SelectSharedParamView(vm);
            if (form.ShowDialog() == true)
            {
                xfmrkVASharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(XFMRkVASharedParameterText));
                // The parameter Name is passed as the value, but XFMRkVASharedParameterSave
                // ignores its value argument and reads xfmrkVASharedParameterClassObject instead.
                SaveField(XFMRkVASharedParameterSave, xfmrkVASharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }

        private void XFMRkVASharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            double dXFMRkVA = 0;
            // The size is read from the newly chosen parameter, which is then stored in the
            // field below.
            dXFMRkVA = DMUtil.GetParamReturnDouble(pli.fi, xfmrkVASharedParameterClassObject.SaveString, true, false);

            dXFMRkVA = Math.Abs(dXFMRkVA);
            pli.InfoPanelClassObject.SetDouble("dXFMRkVA", dXFMRkVA);

            // Storing the SaveString in sXFMRkVA_SharedParameter lets the shared-parameter branch
            // of XFMRkVASave later read the kVA from this same parameter.
            pli.InfoPanelClassObject.SetString(PanelFields.sXFMRkVA_SharedParameter, xfmrkVASharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            FamilyInstance panel = pli.fi;
            DMUtil.SetParam(panel, DMP.DMET_Transformer_kVA, Options.filter(panel, dXFMRkVA.ToString("0.##")), true);
            DMUtil.SetOldParam(panel, DMP.old_DMET_Fault_Transformer_kVA, Options.filter(panel, dXFMRkVA.ToString("0.####")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_Fault_Transformer_kVA2, dXFMRkVA.ToString("0.####"));
            DMUtil.SetParam(panel, DMP.DMEN_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));
            DMUtil.SetOldParam(panel, DMP.old_DMEN_Fault_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));

            // Unlike XFMRkVASave, this path also recalculates the panel's parameters, passing the
            // shared bDisplayError flag by reference.
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);
        }

        #endregion
        #region XFMR kFactor

        /// <summary>
        /// The setter drops assignments while the ignore-save flag is on, so XFMRkFactorItemSource
        /// writes the backing field directly and raises the change itself.
        /// </summary>
        private bool xfmrkFactorTextIsEnabled { get; set; }
        public bool XFMRkFactorTextIsEnabled
        {
            get => xfmrkFactorTextIsEnabled;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                xfmrkFactorTextIsEnabled = value;
                RaisePropertyChanged(nameof(XFMRkFactorTextIsEnabled));
            }
        }

        /// <summary>
        /// Assigning the value it already holds first flips the field and raises a change, then
        /// sets it back and raises again. For example, setting true while already true raises false
        /// and then true, so listeners see a change on every assignment.
        /// </summary>
        private bool _xFMRkFactorTextIsFocused { get; set; }
        public bool XFMRkFactorTextIsFocused
        {
            get => _xFMRkFactorTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_xFMRkFactorTextIsFocused == value)
                {
                    _xFMRkFactorTextIsFocused = !value;
                    RaisePropertyChanged(nameof(XFMRkFactorTextIsFocused));
                }
                _xFMRkFactorTextIsFocused = value;
                RaisePropertyChanged(nameof(XFMRkFactorTextIsFocused));
            }
        }

        public bool XFMRkFactorComboBoxIsEnabled { get; set; }
        /// <summary>
        /// The k-factor row shows only when every selected panel is a transformer.
        /// </summary>
        public bool XFMRkFactorVisible => !SelectedPanelsContainsNonXFMR;

        public bool xFMRkFactorIsEnabled { get; set; }
        public bool XFMRkFactorIsEnabled
        {
            get => xFMRkFactorIsEnabled;
            set
            {
                xFMRkFactorIsEnabled = value;
                RaisePropertyChanged(nameof(XFMRkFactorIsEnabled));
            }
        }

        /// <summary>
        /// Reads the device type, the type id for the symbol name and that type's k-factor option
        /// from family info. A transformer whose type does not defer the k-factor to the instance
        /// is fixed ("Yes"). Its text is the type's custom string, the shared parameter's display
        /// text, or the converted option, checked in that order. Every other case is "No" and
        /// converts the panel instance's own iXFMR_kFactor option.
        /// </summary>
        private string GetXFMRkFactor(PanelListItem pli, out string isFixedString)
        {
            DMElementInfo info = pli.InfoFamilyClassObject.Info;
            int deviceType = info.GetInt("iDeviceType");
            int typeID = info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iKFactor = info.GetInt(typeID, ElementInfo.FamilyFields.iXFMR_kFactor);
            if (deviceType == FamilyOptions.iDevice_xfmr && iKFactor != FamilyOptions.iXfmr_kfactor_setInInstance) //transformers
            {
                isFixedString = "Yes";
                if (iKFactor == FamilyOptions.iXfmr_kfactor_custom)
                {
                    return info.GetString(typeID, ElementInfo.FamilyFields.sXFMR_kFactor);
                }
                else if (info.GetInt(typeID, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    DMSharedParameterClass Class = new DMSharedParameterClass(pli.fi, info.GetString(typeID, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter));
                    return Class.DialogDisplay;
                }
                return FamilyOptions.ConvertXFMRKFactor(iKFactor);
            }
            //Panels and some transformers
            isFixedString = "No";
            return FamilyOptions.ConvertXFMRKFactor(pli.InfoPanelClassObject.GetInt(PanelFields.iXFMR_kFactor));
        }

        /// <summary>
        /// Unlike GetXFMRkFactor, the branch here depends only on the device type. Any transformer
        /// reads the family type's custom text, even when its k-factor is set per instance.
        /// </summary>
        private string GetXFMRkFactorCustomText(PanelListItem pli)
        {
            DMElementInfo info = pli.InfoFamilyClassObject.Info;
            int deviceType = info.GetInt("iDeviceType");
            if (deviceType == FamilyOptions.iDevice_xfmr) //transformers
            {
                int typeID = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                return info.GetString(typeID, ElementInfo.FamilyFields.sXFMR_kFactor);
            }
            //Panels and some transformers
            return pli.InfoPanelClassObject.GetString("sXFMR_kFactor");
        }

        /// <summary>
        /// Follows the same device-type rule as GetXFMRkFactorCustomText, but returns the
        /// shared-parameter name.
        /// </summary>
        private string GetXFMRkFactorSharedParam(PanelListItem pli)
        {
            DMElementInfo info = pli.InfoFamilyClassObject.Info;
            int deviceType = info.GetInt("iDeviceType");
            if (deviceType == FamilyOptions.iDevice_xfmr) //transformers
            {
                int typeID = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                return info.GetString(typeID, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter);
            }
            //Panels and some transformers
            return pli.InfoPanelClassObject.GetString(PanelFields.sXFMRkFactor_SharedParameter);
        }

        /// <summary>
        /// Returns null when nothing is selected or the selection holds a non-transformer.
        /// Otherwise each panel's k-factor text and fixed flag are compared with the first panel's,
        /// and any difference becomes Varies. For example, if every panel is fixed to the same
        /// option X, the list gains "Set in family (X)" at the top and that item is selected. The
        /// result then sets which inputs are enabled and visible, and fills the custom text or
        /// shared-parameter text.
        /// </summary>
        public List<string> XFMRkFactorItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) return null;
                if (SelectedPanelsContainsNonXFMR) return null;
                // The value from TurnOn is handed back to TurnOff on each of the three return
                // paths; any new return path must do the same.
                bool auto = TurnOn_IgnoreSave_UpdatingField();

                List<string> ls = new List<string>(FamilyOptions.sXFMR_kfactor_withSharedParameters);
                string sKFactor = GetXFMRkFactor(FirstSelectedPanelListItem, out string sIsFixed);
                bool addedVaries = false;
                // The loop includes the first panel, whose comparison with itself never changes
                // anything.
                foreach (PanelListItem pli in SelectedPanels)
                {
                    string sPanelKFactor = GetXFMRkFactor(pli, out string sPanelIsFixed);
                    if (sKFactor != sPanelKFactor)
                    {
                        sKFactor = EditMultiUtil.Varies;
                        addedVaries = true;
                    }
                    if (sIsFixed != sPanelIsFixed)
                    {
                        sIsFixed = EditMultiUtil.Varies;
                        addedVaries = true;
                    }
                }
                // A mix of family-fixed and instance-set panels cannot show one k-factor, so the
                // text is forced to Varies.
                if (sIsFixed == EditMultiUtil.Varies)
                {
                    sKFactor = EditMultiUtil.Varies;
                    addedVaries = true;
                }

                if (sIsFixed == "Yes")
                {
                    sKFactor = "Set in family (" + sKFactor + ")";
                    addedVaries = true;
                }

                // Inserting at the front makes the combo contain an item matching the selected
                // text, which is not among the standard options.
                if (addedVaries)
                {
                    ls.Insert(0, sKFactor);
                }

                // This assignment runs while the ignore-save flag is on. The selected-item setter
                // does not save it, so the panels keep their stored values.
                XFMRkFactorSelectedItem = sKFactor;

                // Both "Yes" and Varies disable the combo and hide both inputs; only an all-"No"
                // selection enables it.
                if (sIsFixed != "No")
                {
                    XFMRkFactorSharedParameterIsVisible = false;
                    XFMRkFactorTextIsVisible = false;
                    XFMRkFactorIsEnabled = false;

                }
                else
                {
                    XFMRkFactorIsEnabled = true;
                }

                // A fixed or mixed selection never reaches this branch or the Custom one, because
                // the wrapped "Set in family" label and Varies match neither option string. Both
                // branches therefore run only when every panel sets the k-factor per instance and
                // all agree.
                if (sKFactor == FamilyOptions.sSharedParameter_UseParameter)
                {
                    //The item is SharedParameter
                    XFMRkFactorTextIsVisible = false;
                    XFMRkFactorSharedParameterIsVisible = true;
                    string sXFMRkFactor_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sXFMRkFactor_SharedParameter);
                    // Compares the panel instance's stored parameter name. If the names differ, a
                    // placeholder object named Varies, with its value set to varies, is used so
                    // the button shows the mixed state.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sXFMRkFactor_SharedParameter) == sXFMRkFactor_SharedParameter))
                    {
                        xfmrkFactorSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sXFMRkFactor_SharedParameter);
                        RaisePropertyChanged(nameof(XFMRkFactorSharedParameterText));
                    }
                    else
                    {
                        DMSharedParameterClass temp = new DMSharedParameterClass();
                        temp.Name = EditMultiUtil.Varies;
                        temp.SetValueToVaries();
                        xfmrkFactorSharedParameterClassObject = temp;
                        RaisePropertyChanged(nameof(XFMRkFactorSharedParameterText));
                    }
                    TurnOff_IgnoreSave_UpdatingField(auto);
                    return ls;
                }

                else if (sKFactor == "Custom")
                {
                    //The item is Custom
                    XFMRkFactorTextIsVisible = true;
                    // The backing field is written directly, because the public setter ignores
                    // assignments while the flag is on.
                    xfmrkFactorTextIsEnabled = true;
                    RaisePropertyChanged(nameof(XFMRkFactorTextIsEnabled));
                    string customText = GetXFMRkFactorCustomText(FirstSelectedPanelListItem);

                    // The custom text is compared across all panels; any difference shows Varies.
                    if (!SelectedPanels.All(x => GetXFMRkFactorCustomText(x) == customText))
                    {
                        customText = EditMultiUtil.Varies;
                    }

                    // Goes through the setter, so the text is stripped to a positive number and
                    // UpdateOneLine runs.
                    XFMRkFactorCustomText = customText;
                    XFMRkFactorSharedParameterIsVisible = false;
                    TurnOff_IgnoreSave_UpdatingField(auto);
                    return ls;
                }

                //The item is that not moving to the textBox or SharedParameter.
                TurnOff_IgnoreSave_UpdatingField(auto);
                return ls;
            }
        }

        /// <summary>
        /// After storing and saving, the setter switches the inputs: the shared-parameter option
        /// shows the button, Custom shows, enables and focuses the textbox, and anything else hides
        /// both.
        /// </summary>
        public string XFMRkFactorSelectedItem
        {
            get
            {
                return _XFMRkFactorSelectedItem;
            }
            set
            {
                _XFMRkFactorSelectedItem = value;
                // While the item source is rebuilding, nothing is saved. The list refresh only
                // shows the stored selection.
                SaveField(XFMRkFactorSave, value);

                RaisePropertyChanged(nameof(XFMRkFactorSelectedItem));

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    //The item is SharedParameter
                    XFMRkFactorTextIsVisible = false;
                    XFMRkFactorSharedParameterIsVisible = true;
                }

                else if (value == "Custom")
                {
                    //The item is Custom
                    XFMRkFactorTextIsVisible = true;
                    XFMRkFactorSharedParameterIsVisible = false;

                    XFMRkFactorTextIsEnabled = true;
                    // Because the focus setter raises a change even when the value repeats,
                    // choosing Custom again still notifies the view.
                    XFMRkFactorTextIsFocused = true;
                }

                else
                {
                    XFMRkFactorTextIsVisible = false;
                    XFMRkFactorSharedParameterIsVisible = false;
                }
            }
        }

        private void XFMRkFactorInitValue(PanelListItem pli)
        {
            // Records the panel's starting k-factor as option text, read from the instance info
            // through DistributionEquipment.GetXFMRkFactor.
            InitPanelState_Add(pli.fi, XFMRkFactorSave, FamilyOptions.ConvertXFMRKFactor(DistributionEquipment.GetXFMRkFactor(pli.InfoPanelClassObject.Info, pli.fi)));
        }

        /// <summary>
        /// The option code is stored from the original value first, so Custom and the
        /// shared-parameter marker keep their own codes. The value is then replaced by the text to
        /// write: the current custom text for Custom, or the chosen parameter's string for the
        /// marker. The shared-parameter flag is set to match before the k-factor parameter is
        /// written.
        /// </summary>
        private void XFMRkFactorSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetInt(PanelFields.iXFMR_kFactor, FamilyOptions.ConvertXFMRKFactor(value));

            //Set value
            if (value == "Custom")
            {
                // Once the value is reassigned, the shared-parameter check below tests the custom
                // text rather than the word Custom.
                value = XFMRkFactorCustomText;
            }
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                value = DMUtil.GetParamReturnString(pli.fi, xfmrkFactorSharedParameterClassObject.SaveString, false);
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRkFactor_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
            }
            else
            {
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRkFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }

            DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_KFactor, Options.filter(pli.fi, value), true);
            info.SaveDuringTransaction();
        }

        private bool xfmrkFactorSharedParameterIsVisible { get; set; }
        public bool XFMRkFactorSharedParameterIsVisible
        {
            get => xfmrkFactorSharedParameterIsVisible;
            set
            {
                xfmrkFactorSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(XFMRkFactorSharedParameterIsVisible));
            }
        }

        private string xFMRkFactorCustomText { get; set; }
        public string XFMRkFactorCustomText
        {
            get => xFMRkFactorCustomText;
            set
            {
                // The text is normalised before it is stored, saved and shown, so the field never
                // holds the raw typed string.
                value = DMUtil.StripToPositiveNumber(value);
                xFMRkFactorCustomText = value;
                RaisePropertyChanged(nameof(XFMRkFactorCustomText));
                // This follows the selected item. A value set during a list refresh is only
                // shown and is not written to the panels.
                SaveField(XFMRkFactorCustomTextSave, value);
                UpdateOneLine();
            }
        }

        private void XFMRkFactorCustomTextInitValue(PanelListItem pli)
        {
            // Records the panel instance's stored custom text; this is the same field the save
            // below writes.
            InitPanelState_Add(pli.fi, XFMRkFactorCustomTextSave, pli.InfoPanelClassObject.GetString(PanelFields.sXFMR_kFactor));
        }

        private void XFMRkFactorCustomTextSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            value = DMUtil.StripNegativeSign(value); // make sure XFMR kfactor is not negative
            // This field is what GetXFMRkFactorCustomText returns for non-transformer devices.
            info.SetString(PanelFields.sXFMR_kFactor, value);
            info.SaveDuringTransaction();
            DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_KFactor, Options.filter(pli.fi, value), true);
        }

        private bool xfmrkFactorTextIsVisible { get; set; }
        public bool XFMRkFactorTextIsVisible
        {
            get => xfmrkFactorTextIsVisible;
            set
            {
                xfmrkFactorTextIsVisible = value;
                RaisePropertyChanged(nameof(XFMRkFactorTextIsVisible));
            }
        }

        /// <summary>
        /// The k-factor shared parameter for the selection; it is set by the picker dialog or by
        /// XFMRkFactorItemSource, and the button text is empty while it is null.
        /// </summary>
        private DMSharedParameterClass xfmrkFactorSharedParameterClassObject { get; set; }
        public string XFMRkFactorSharedParameterText => xfmrkFactorSharedParameterClassObject == null ? "" : xfmrkFactorSharedParameterClassObject.DialogDisplay;

        public bool XFMRkFactorSharedParameterIsEnabled
        {
            get
            {
                // Applies the same single-type rule as the kVA button, but also returns false
                // whenever the k-factor combo is disabled, such as for a family-fixed selection.
                if (!XFMRkFactorIsEnabled) return false;
                //disable button when multiple families selected
                if (SelectedPanels.Count == 1) return true;
                //if true, enable button, else, disable button
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;

                return false;
            }
        }

        public ICommand XFMRkFactorSharedParameter_Click { get; set; }
        public void XFMRkFactorSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, xfmrkFactorSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel vm = new SelectSharedParamViewModel(model);
            SelectSharedParamView form = new SelectSharedParamView(vm);
            if (form.ShowDialog() == true)
            {
                xfmrkFactorSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(XFMRkFactorSharedParameterText));
                // Passes the parameter's Value rather than its Name, because the save writes this
                // value directly into the k-factor parameter.
                SaveField(XFMRkFactorSharedParameterSave, xfmrkFactorSharedParameterClassObject.Value);
                ClearCacheAndUpdateFeederSize();
            }
        }

        /// <summary>
        /// Stores the chosen parameter's SaveString on the panel and writes the value handed over
        /// from the dialog. It does not change iXFMRkFactor_SharedParameter.
        /// </summary>
        private void XFMRkFactorSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetString(PanelFields.sXFMRkFactor_SharedParameter, xfmrkFactorSharedParameterClassObject.SaveString);

            DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_KFactor, Options.filter(pli.fi, value), true);
            info.SaveDuringTransaction();
        }

        #endregion
        #region Display Voltage Drop

        /// <summary>
        /// Yes and No are always offered. The first panel's flag picks the shown item. When more
        /// than one panel is selected and any panel differs, Varies is put at the top and selected.
        /// With no first panel the list is returned and the selection is left as it was.
        /// </summary>
        public List<string> DisplayVDItemSource
        {
            get
            {
                bool auto = TurnOn_IgnoreSave_UpdatingField();

                List<string> ls = new List<string>() { Display_Strings.Yes, Display_Strings.No };
                if (FirstSelectedPanelListItem != null)
                {
                    bool bDisplayVD = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bDisplayVD");
                    DisplayVDSelectedItem = bDisplayVD ? Display_Strings.Yes : Display_Strings.No;
                    // Single selections skip the comparison; the fault list below always compares,
                    // which gives the same result for one panel.
                    if (!SinglePanel)
                    {
                        if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bDisplayVD") == bDisplayVD))
                        {
                            ls.Insert(0, EditMultiUtil.Varies);
                            DisplayVDSelectedItem = EditMultiUtil.Varies;
                        }
                    }
                }
                TurnOff_IgnoreSave_UpdatingField(auto);
                return ls;
            }
        }

        /// <summary>
        /// Every assignment is passed to SaveField, including the ones XFMRkFactorItemSource's
        /// sibling getters make while the ignore-save flag is on.
        /// </summary>
        public string DisplayVDSelectedItem
        {
            get
            {
                return _DisplayVDSelectedItem;
            }
            set
            {
                _DisplayVDSelectedItem = value;
                SaveField(DisplayVDSave, value);
                RaisePropertyChanged(nameof(DisplayVDSelectedItem));
            }
        }

        private void DisplayVDInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, DisplayVDSave, pli.InfoPanelClassObject.GetBool("bDisplayVD") ? Display_Strings.Yes : Display_Strings.No);
        }

        private void DisplayVDSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // Only the exact Yes string maps to true; any other string, including the Varies
            // label, maps to false.
            bool bDisplayVD = value == Display_Strings.Yes;
            pli.InfoPanelClassObject.SetBool("bDisplayVD", bDisplayVD);
            if (bDisplayVD)
            {
                // The literal strings "Yes" and "No" go to both the current and the old parameter,
                // whatever text Display_Strings uses.
                DMUtil.SetParam(pli.fi, DMP.DMET_VoltageDrop_Display, "Yes", true);
                DMUtil.SetOldParam(pli.fi, DMP.old_DMET_VoltageDrop_Display, "Yes");
            }
            else
            {
                DMUtil.SetParam(pli.fi, DMP.DMET_VoltageDrop_Display, "No", true);
                DMUtil.SetOldParam(pli.fi, DMP.old_DMET_VoltageDrop_Display, "No");
            }
            info.SaveDuringTransaction();
        }

        #endregion
        #region Display Fault

        public List<string> DisplayFaultItemSource
        {
            get
            {
                bool auto = TurnOn_IgnoreSave_UpdatingField();

                List<string> ls = new List<string>() { Display_Strings.Yes, Display_Strings.No };
                if (FirstSelectedPanelListItem != null)
                {
                    bool bDisplayFault = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bDisplayFault");
                    DisplayFaultSelectedItem = bDisplayFault ? Display_Strings.Yes : Display_Strings.No;
                    if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bDisplayFault") == bDisplayFault))
                    {
                        ls.Insert(0, EditMultiUtil.Varies);
                        DisplayFaultSelectedItem = EditMultiUtil.Varies;
                    }
                }
                TurnOff_IgnoreSave_UpdatingField(auto);
                return ls;
            }
        }
        public string DisplayFaultSelectedItem
        {
            get
            {
                return _DisplayFaultSelectedItem;
            }
            set
            {
                _DisplayFaultSelectedItem = value;
                SaveField(DisplayFaultSave, value);
                RaisePropertyChanged(nameof(DisplayFaultSelectedItem));
            }
        }

        private void DisplayFaultInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, DisplayFaultSave, pli.InfoPanelClassObject.GetBool("bDisplayFault") ? Display_Strings.Yes : Display_Strings.No);
        }

        private void DisplayFaultSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // Uses the same string-to-bool rule as DisplayVDSave, but the bool is stored after the
            // parameters are written.
            bool DisplayFault = value == Display_Strings.Yes;
            if (DisplayFault)
            {
                DMUtil.SetParam(pli.fi, DMP.DMET_Fault_Display, "Yes", true);
                DMUtil.SetOldParam(pli.fi, DMP.old_DMET_Fault_Display, "Yes");
            }
            else
            {
                DMUtil.SetParam(pli.fi, DMP.DMET_Fault_Display, "No", true);
                DMUtil.SetOldParam(pli.fi, DMP.old_DMET_Fault_Display, "No");
            }
            pli.InfoPanelClassObject.SetBool("bDisplayFault", DisplayFault);
            info.SaveDuringTransaction();
        }

        #endregion
        #region OCP Trip

        /// <summary>
        /// A plain property with no change notification; the view picks up a new value only when it
        /// rereads the property.
        /// </summary>
        public bool OCPTripBreakerCurveEnabled { get => _OCPTripBreakerCurveEnabled; set => _OCPTripBreakerCurveEnabled = value; }
        bool _OCPTripBreakerCurveEnabled { get; set; }

        public ICommand OCPTripBreakerCurve_Click { get; set; }
        /// <summary>
        /// Two checks run first, each with its own message: every panel must have an upstream
        /// panel, and none may be fed by a transformer without an upstream OCP. All panels must
        /// then share amps and voltage. The dialog opens only when the curve model is ready. Any
        /// early return inside the using block skips UpdateTCCGraphs, so the graphs refresh only
        /// after the dialog has been shown.
        /// </summary>
        public void OCPTripBreakerCurve(object obj)
        {
            if (!OCPTripBreakerCurve_DoesUpstreamExist()) return;
            if (!OCPTripBreakerCurve_AnyUpstreamXfrm()) return;
            using (TimeCurrentCurve tcc = new TimeCurrentCurve())
            {
                List<FamilyInstance> panels = new List<FamilyInstance>(SelectedPanels.Select(x => x.fi));
                // Each panel's feeder-1 amps are truncated to int, so 225.0 becomes 225, before
                // the equality check.
                List<int> kVs = new List<int>(SelectedPanels.Select(x => (int)getiAmpsfromOCP(1, x.fi)));
                if (!SelectBreakerCurveViewModel.AreAmpsAndVoltageTheSame(panels, kVs)) return;
                SelectBreakerCurveViewModel vm = new SelectBreakerCurveViewModel(doc, panels, tcc, (int)getiAmpsfromOCP(1, FirstSelectedFamilyInstance), true, 1);
                if (!vm.CurveModel.IsReady) return;
                SelectBreakerCurve form = new SelectBreakerCurve(vm);
                form.ShowDialog();
            }
            UpdateTCCGraphs();
        }

        /// <summary>
        /// Looks only at the first upstream panel of each selection. If it is a transformer and the
        /// upstream OCP type for the panel is 0 or 3, the panel's name is collected. Any collected
        /// name produces one message listing them all and a false result.
        /// </summary>
        private bool OCPTripBreakerCurve_AnyUpstreamXfrm()
        {
            string names = "";
            bool AnyMultipleFeeders = false;
            foreach (var v in SelectedPanels)
            {
                List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(v.fi);
                if (upstreamPanels.Count > 0)
                {
                    FamilyInstance upstreamPanel = upstreamPanels[0];
                    if (DistributionEquipment.IsXFMR(upstreamPanel))
                    {
                        GetUpstreamOCP(v.fi, out int temp1, out int temp2);
                        if (temp1 == 0 || temp1 == 3)
                        {
                            AnyMultipleFeeders = true;
                            names += "\n" + v.fi.Name;
                        }
                    }
                }
            }
            if (AnyMultipleFeeders)
            {
                DMUtil.MessageBox(@"Cannot set breakers for the selected devices. The following devices are connected to a transformer:" + '\n' + names + @"

They do not have an upstream OCP.

To select a breaker, set the ""OCP Trip"" setting to ""Same as main disconnect or bus size / breaker if transformer"" or to a specific size.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the name of every selected panel with no upstream panel and reports them in one
        /// message. This check runs before the transformer check in OCPTripBreakerCurve.
        /// </summary>
        bool OCPTripBreakerCurve_DoesUpstreamExist()
        {
            string names = "";
            bool AnyMultipleFeeders = false;
            foreach (var v in SelectedPanels)
            {
                List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(v.fi);
                if (upstreamPanels.Count == 0)
                {
                    AnyMultipleFeeders = true;
                    names += "\n" + v.fi.Name;
                }
            }
            if (AnyMultipleFeeders)
            {
                DMUtil.MessageBox(@"Cannot set breakers for the selected devices. The following devices do not have an upstream feeder or OCP:" + '\n' + names);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the upstream OCP type and amps for the given feeder. For OCP types 0, 3 and
        /// 4 the amps are replaced by a computed main breaker. Transformers use the view model's
        /// XFMRkVA text, parsed with atof and shared across all panels, together with the conductor
        /// sizing option. Other panels use the main breaker trip settings, the specified true main
        /// disconnect type and the bus amps.
        /// </summary>
        private double getiAmpsfromOCP(int iFeederNumber, FamilyInstance panel)
        {
            GetUpstreamOCP(panel, out int typeOCP, out int amp, iFeederNumber);
            if (typeOCP == 0 || typeOCP == 4 || typeOCP == 3)
            {
                if (DistributionEquipment.IsXFMR(panel))
                {
                    amp = DistributionEquipment.GetXFMRMainBreaker(panel, DMUtil.atof(XFMRkVA), GetConductorSizingOption(iFeederNumber, panel));
                }
                else
                {
                    GetMainBreakerTrip(out int mainDisconnectType, out int trueMainDisconnectType);
                    DistributionEquipment.GetTrueMainDisconnectType(ElementInfo.GetPanelInfo(panel), panel, out int specifiedTrueMainDisconnectType);
                    int bussAmps = DistributionEquipment.GetBusAmps(panel);
                    amp = DistributionEquipment.GetDefaultMainBreaker(panel, 0, specifiedTrueMainDisconnectType, bussAmps, mainDisconnectType, trueMainDisconnectType, GetConductorSizingOption(1, panel), ref bDisplayError);
                }
            }
            return amp;
        }

        #endregion
    }
}
