/*
 * Part of the panel edit view model: it saves main-disconnect frame settings, picks and stores a
 * shared parameter for that frame, and shows and saves the mounting, enclosure, lug and
 * transformer kVA fields for the panels currently selected. Reads compare every selected panel
 * with the first one and show EditMultiUtil.Varies when they differ. Writes go through SaveField
 * with a per-panel save delegate, and the InitValue methods record each panel's starting value
 * through InitPanelState_Add. The XFMR kVA list getter also sets the selected item, custom text
 * and visibility flags, with IgnoreSave_UpdatingField turned on while it does so. Several getters
 * read or write Revit parameters directly, and LugsText opens a transaction for each panel on
 * every read.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ZallaNix.ElementInfo;
using System.Windows.Input;
using static ZallaNix.DistributionEquipment;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix;
using ZallaNix.Electrical;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region MainDisconnectFrameSize
        /// <summary>
        /// Writes the main-disconnect frame choice for one panel: iSizeMainBreakerFrame gets 2, 3,
        /// 4 or 5 and sxWireAmpacityMainBreakerFrame gets an ampacity string or is cleared. Branch
        /// order matters: the disconnect type check runs before the chosen value is looked at, and
        /// the panel-device test runs before the generic bus-amps and numeric cases.
        /// </summary>
        private void MainDisconnectAmpsFrameSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // The disconnect type comes from the panel info together with the family instance, so
            // it can override whatever value the user picked.
            var disconnectType = DistributionEquipment.GetMainDisconnectType(pli.InfoPanelClassObject.Info, pli.fi);

            // When GetMainDisconnectType returns 4 or 1, the value is ignored. The frame resets to
            // 2, the ampacity and shared-parameter name are cleared, and input returns to standard
            // mode.
            if (disconnectType == 4 || disconnectType == 1)
            {
                pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 2);
                pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                info.SaveDuringTransaction();
            }
            else if(value == FamilyOptions.sSharedParameter_UseParameter)
            {
                // Use-parameter mode sets the frame to 2 and clears the ampacity. Unlike the other
                // branches, it leaves sSizeMainBreakerFrame_SharedParameter unchanged and does not
                // call SaveDuringTransaction here.
                pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 2);
                pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
            }
            else if (pli.InfoFamilyClassObject.GetInt("iDeviceType") == FamilyOptions.iDevice_panel)
            {
                // For a panel device left at the family default, the frame ampacity comes from the
                // family's type row instead of from value.
                if (DMFamily.IsFamilyDefault(value))
                {
                    int disconnectAmps;
                    int pbDisconnectAmpacity;

                    // The family info stores an index per type name. That index selects the row
                    // that iPanel_DisconnectFrameSetting and iPanel_DisconnectFrameAmpacity are
                    // read from.
                    int nDX = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    disconnectAmps = pli.InfoFamilyClassObject.Info.GetInt(nDX, "iPanel_DisconnectFrameSetting");
                    pbDisconnectAmpacity = pli.InfoFamilyClassObject.Info.GetInt(nDX, "iPanel_DisconnectFrameAmpacity");

                    pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 2);
                    // The family's frame ampacity in amps is turned into the stored wire-ampacity
                    // string using an exact-match lookup with conductor sizing option 1. Any error
                    // display goes through the shared bDisplayError flag.
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(pbDisconnectAmpacity, pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                    info.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sMainFrameBusAmps)
                {
                    pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 4);
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                    info.SaveDuringTransaction();
                }
                else
                {
                    // Any other value for a panel device is read as an amp number with
                    // DMUtil.atoi. For example, "400" is looked up as 400 A and stored with frame
                    // code 5.
                    pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 5);
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                    info.SaveDuringTransaction();
                }
            }
            else if (value == Display_Strings.sMainFrameBusAmps)
            {
                pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 2);
                pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                info.SaveDuringTransaction();
            }
            else
            {
                // Non-panel devices with a numeric value store frame code 3. A null value skips
                // the ampacity lookup and stores an empty string instead.
                pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 3);
                if (value != null)
                {
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                }
                else
                {
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                }
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");
                info.SaveDuringTransaction();
            }
        }
        #endregion MainDisconnectFrameSize

        #region MainDisconnectFrameSharedParameter
        /// <summary>
        /// Backing store for the visibility flag. The public wrapper below raises PropertyChanged
        /// on every set, even when the value is unchanged.
        /// </summary>
        bool mainDisconnectFrameSharedParameterIsVisible { get; set; }
        public bool MainDisconnectFrameSharedParameterIsVisible
        {
            get { return mainDisconnectFrameSharedParameterIsVisible; }
            set
            {
                mainDisconnectFrameSharedParameterIsVisible = value;
                RaisePropertyChanged("MainDisconnectFrameSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Holds the shared parameter currently chosen for the frame. It starts as an empty
        /// DMSharedParameterClass, and its SaveString seeds the picker dialog.
        /// </summary>
        DMSharedParameterClass mainDisconnectFrameSharedParameterClassObject { get; set; } = new DMSharedParameterClass();

        /// <summary>
        /// Returns an empty string when no parameter object is held, and otherwise returns the
        /// object's DialogDisplay text.
        /// </summary>
        public string MainDisconnectFrameSharedParameterText => mainDisconnectFrameSharedParameterClassObject == null ? "" : mainDisconnectFrameSharedParameterClassObject.DialogDisplay;

        /// <summary>
        /// Picking a shared parameter is allowed for a single panel, or when every selected panel
        /// shares the first panel's family type (the same Symbol Id).
        /// </summary>
        public bool MainDisconnectFrameSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                return false;
            }
        }

        public ICommand MainDisconnectFrameSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker, seeded with the current SaveString. Only when the
        /// dialog returns true does it replace the held parameter, refresh the displayed text, save
        /// the choice to every selected panel and then clear the cache and update feeder sizes.
        /// </summary>
        public void MainDisconnectFrameSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, mainDisconnectFrameSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog() == true)
            {
                mainDisconnectFrameSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("MainDisconnectFrameSharedParameterText");
                SaveField(MainDisconnectFrameSharedParameterSave, mainDisconnectFrameSharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }
        /// <summary>
        /// Ignores its value argument for the stored text and writes the SaveString of the
        /// currently held parameter object. It then saves the info and calls UpdatePanelParameters
        /// so the panel's Revit parameters pick up the change.
        /// </summary>
        private void MainDisconnectFrameSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, mainDisconnectFrameSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);
        }
        #endregion MainDisconnectFrameSharedParameter

        #region Mounting Label
        /// <summary>
        /// The field is disabled when nothing is selected or when any selected panel's mounting
        /// parameter is read-only.
        /// </summary>
        public bool MountingLabelIsEnabled
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return false;
                if (SelectedPanels.Any(x => isMountingReadOnly(x.fi)))
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// A null panel counts as read-only, so it disables editing. A panel without a mounting
        /// parameter counts as editable.
        /// </summary>
        bool isMountingReadOnly(FamilyInstance panel)
        {
            if (panel == null) return true;
            var parameter = panel.get_Parameter(BuiltInParameter.RBS_ELEC_MOUNTING);
            if (parameter == null) return false;
            if (parameter.IsReadOnly) return true;
            return false;
        }
        public string MountingLabel
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var firstMountingLabel = LoadParameterValue(FirstSelectedFamilyInstance, BuiltInParameter.RBS_ELEC_MOUNTING, true);
                    // Each panel's mounting text is compared with the first panel's text. A single
                    // mismatch shows EditMultiUtil.Varies.
                    string mountingLabel = SelectedPanels.All(x => LoadParameterValue(x.fi, BuiltInParameter.RBS_ELEC_MOUNTING, true) == firstMountingLabel) ? firstMountingLabel : EditMultiUtil.Varies;
                    if (!MountingLabelIsEnabled)
                    {
                        // When the field is disabled, the suffix tells the user the value must be
                        // changed in Revit's properties. The setter is not blocked by this state.
                        mountingLabel += " (Set in Revit properties)";
                    }
                    return mountingLabel;
                }
                else return "";
            }
            set
            {
                // Sends the typed text to SaveField with MountingSave as the per-panel writer.
                SaveField(MountingSave, value);
            }
        }
        void MountingInitValue(FamilyInstance fi)
        {
            // Records the panel's starting mounting text under MountingSave, read the same way the
            // getter reads it.
            InitPanelState_Add(fi, MountingSave, LoadParameterValue(fi, BuiltInParameter.RBS_ELEC_MOUNTING, true));
        }
        void MountingSave(PanelListItem pli, string value)
        {
            // Writes the text straight into Revit's built-in mounting parameter. The final true
            // matches the flag used when loading it.
            SaveParameterValue(pli.fi, value, BuiltInParameter.RBS_ELEC_MOUNTING, true);
        }
        #endregion Mounting Label

        #region Enclosure Label
        /// <summary>
        /// Same rule as mounting: no selection, or any read-only enclosure parameter, disables the
        /// field.
        /// </summary>
        public bool EnclosureLabelIsEnabled
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return false;
                if (SelectedPanels.Any(x => isEnclosureReadOnly(x.fi)))
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// A null panel blocks editing, and a panel without an enclosure parameter allows it.
        /// </summary>
        bool isEnclosureReadOnly(FamilyInstance panel)
        {
            if (panel == null) return true;
            var parameter = panel.get_Parameter(BuiltInParameter.RBS_ELEC_ENCLOSURE);
            if (parameter == null) return false;
            if (parameter.IsReadOnly) return true;
            return false;
        }
        public string EnclosureLabel
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var firstEnclosureLabel = LoadParameterValue(FirstSelectedFamilyInstance, BuiltInParameter.RBS_ELEC_ENCLOSURE, true);
                    // Shows the shared enclosure text, or EditMultiUtil.Varies as soon as one
                    // panel differs from the first.
                    string enclosureLabel = SelectedPanels.All(x => LoadParameterValue(x.fi, BuiltInParameter.RBS_ELEC_ENCLOSURE, true) == firstEnclosureLabel) ? firstEnclosureLabel : EditMultiUtil.Varies;
                    if (!EnclosureLabelIsEnabled)
                    {
                        // This suffix is part of the returned string, so it is also what the bound
                        // control shows in its text.
                        enclosureLabel += " (Set in Revit properties)";
                    }
                    return enclosureLabel;
                }
                else return "";
            }
            set
            {
                SaveField(EnclosureSave, value);
            }
        }
        void EnclosureInitValue(FamilyInstance fi)
        {
            // Records the panel's initial enclosure value under EnclosureSave.
            InitPanelState_Add(fi, EnclosureSave, LoadParameterValue(fi, BuiltInParameter.RBS_ELEC_ENCLOSURE, true));
        }
        void EnclosureSave(PanelListItem pli, string value)
        {
            // Writes directly to Revit's built-in enclosure parameter.
            SaveParameterValue(pli.fi, value, BuiltInParameter.RBS_ELEC_ENCLOSURE, true);
        }
        #endregion Enclosure Label

        #region Lugs
        /// <summary>
        /// Lugs are shown only when no transformer is among the selected panels.
        /// </summary>
        public bool LugsTextVisible => !SelectedPanelsContainsXFMR;

        public string LugsText
        {
            get
            {
                // Every read of LugsText first pushes lug values into each editable panel's
                // parameters, which opens a Revit transaction per panel.
                UpdateLugSharedParam();
                if (SelectedPanels.Count > 0)
                {
                    var lugsSubParam = FirstSelectedFamilyInstance.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_SUBFEED_LUGS_PARAM);
                    string lugs;
                    // The subfeed lugs flag is checked before feed-through, so a panel with both
                    // set to 1 reads as "Double".
                    if (lugsSubParam != null && lugsSubParam.AsInteger() == 1)
                    {
                        lugs = "Double";
                    }
                    else
                    {
                        var parameter = FirstSelectedFamilyInstance.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_PARAM);
                        if (parameter != null && parameter.AsInteger() == 1)
                        {
                            lugs = "Feed Through";
                        }
                        else
                        {
                            lugs = "Standard";
                        }
                    }
                    // With several panels, each one is classified the same way. The first panel
                    // that differs from the first panel's classification returns "Lugs: " plus
                    // EditMultiUtil.Varies straight away.
                    if (SelectedPanels.Count > 1)
                    {
                        foreach (PanelListItem pli in SelectedPanels)
                        {
                            lugsSubParam = pli.fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_SUBFEED_LUGS_PARAM);
                            if (lugsSubParam != null && lugsSubParam.AsInteger() == 1)
                            {
                                if ("Double" != lugs)
                                    return "Lugs: " + EditMultiUtil.Varies;
                            }
                            else
                            {
                                var parameter = pli.fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_PARAM);
                                if (parameter != null && parameter.AsInteger() == 1)
                                {
                                    if (lugs != "Feed Through")
                                        return "Lugs: " + EditMultiUtil.Varies;
                                }
                                else
                                {
                                    if (lugs != "Standard")
                                        return "Lugs: " + EditMultiUtil.Varies;
                                }
                            }
                        }
                    }
                    return "Lugs: " + lugs;
                }
                else return "Lugs: ";
            }
        }
        /// <summary>
        /// Sets the lug parameters of the selected panels based on GetLugs().
        /// </summary>
        void UpdateLugSharedParam()
        {
            // Panels with no family instance, or that DmExtensions.IsEditable rejects, are
            // skipped. Each remaining panel gets its own transaction.
            foreach (PanelListItem pli in SelectedPanels)
            {
                if (pli.fi == null)
                {
                }
                else
                {
                    if (!DmExtensions.IsEditable(pli.fi))
                    {
                        continue;
                    }
                    FamilyInstance fi = pli.fi;
                    // GetLugs returns 1 for standard and 2 for double; any other value is treated
                    // as feed-through.
                    int tmpLugs = DistributionEquipment.GetLugs(fi);
                    using (Transaction t = new Transaction(doc, "Created arc-flash schedule"))
                    {
                        // You can't jam a Transaction into a panel's propertyChanged chain. 
                        // You need to start it at the top. Hence the using clause and the need to start the transaction: just in case that hasn't been done.
                        try
                        {
                            t.Start();
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            // If Start throws, the method returns immediately, so the remaining
                            // panels in the loop are not updated during this read.
                            return;
                        }
                        if (tmpLugs == 1) //is standard
                        {
                            // Two parameters are kept in step: a text parameter filtered through
                            // Options.filter for this instance, and an enum parameter set to 0 for
                            // standard, 1 for double or 2 for feed-through.
                            DMUtil.SetParam(fi, DMP.DMET_Panel_Lugs, Options.filter(fi, "Standard"), true);
                            DMUtil.SetParam(fi, DMP.DMEN_Panel_LugsType, 0);
                        }
                        else if (tmpLugs == 2)//is double
                        {
                            DMUtil.SetParam(fi, DMP.DMET_Panel_Lugs, Options.filter(fi, "Double"), true);
                            DMUtil.SetParam(fi, DMP.DMEN_Panel_LugsType, 1);
                        }
                        else //feed through
                        {
                            DMUtil.SetParam(fi, DMP.DMET_Panel_Lugs, Options.filter(fi, "Feed Through"), true);
                            DMUtil.SetParam(fi, DMP.DMEN_Panel_LugsType, 2);
                        }
                        t.Commit();
                    }
                }
            }
        }
        #endregion Lugs

        #region XFMRkVA Selection
        public bool XFMRkVATextIsEnabled { get; set; }

        bool _xFMRkVATextIsFocused { get; set; }
        /// <summary>
        /// While IgnoreSave_UpdatingField is on, focus requests are ignored. When the value matches
        /// the current one, the field is flipped and notified first, so a repeated request to focus
        /// still produces a change the bound view can react to.
        /// </summary>
        public bool XFMRkVATextIsFocused
        {
            get { return _xFMRkVATextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_xFMRkVATextIsFocused == value)
                {
                    _xFMRkVATextIsFocused = !value;
                    RaisePropertyChanged("XFMRkVATextIsFocused");
                }
                _xFMRkVATextIsFocused = value;
                RaisePropertyChanged("XFMRkVATextIsFocused");
            }
        }
        public bool XFMRkVAComboBoxIsEnabled { get; set; }

        /// <summary>
        /// Caches whether any selected panel has fixed transformer info.
        /// SelectedPanelsContainsFixedXFMR returns this cache, so it reflects the selection as of
        /// the last call here.
        /// </summary>
        private void SetSelectedPanelsContainsFixedXFMR()
        {
            _selectedPanelsContainsFixedXFMR = SelectedPanels.Any(x => DistributionEquipment.IsXFMRInfoFixed(x.fi));
        }
        bool _selectedPanelsContainsFixedXFMR { get; set; }
        private bool SelectedPanelsContainsFixedXFMR => _selectedPanelsContainsFixedXFMR;
        /// <summary>
        /// The kVA controls show only when every selected panel is a transformer.
        /// </summary>
        public bool IsXFMRkVAVisible => !SelectedPanelsContainsNonXFMR;

        /// <summary>
        /// Finds the family type row by the symbol's type name, then reads the instance's kVA
        /// shared-parameter mode from that row.
        /// </summary>
        int GetiXFMR_kVAValue_SharedParameterFromPanel(PanelListItem pli)
        {
            int nDX = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetInt(nDX, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter);
        }
        /// <summary>
        /// Same row lookup as above, but it returns the stored shared-parameter string for that
        /// type.
        /// </summary>
        string GetsXFMR_kVAValue_SharedParameterFromPanel(PanelListItem pli)
        {
            int nDX = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetString(nDX, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter);
        }
        /// <summary>
        /// Builds the "Set in family" label. If no panel uses a parameter, the label has no suffix.
        /// If all panels use one and share the same stored string, the parameter itself is shown in
        /// brackets. In every other case EditMultiUtil.Varies is shown in brackets.
        /// </summary>
        string GetXFMRkVAFamilyDisplayString()
        {
            if (SelectedPanels.Any(x => GetiXFMR_kVAValue_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
            {
                if (SelectedPanels.All(x => GetiXFMR_kVAValue_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
                {
                    string sXFMR_kVAValue_SharedParameter = GetsXFMR_kVAValue_SharedParameterFromPanel(FirstSelectedPanelListItem);
                    if (SelectedPanels.All(x => GetsXFMR_kVAValue_SharedParameterFromPanel(x) == sXFMR_kVAValue_SharedParameter))
                    {
                        DMSharedParameterClass sp = new DMSharedParameterClass(FirstSelectedFamilyInstance, sXFMR_kVAValue_SharedParameter);
                        return $"Set in family ({sp})";
                    }
                    else
                    {
                        return $"Set in family ({EditMultiUtil.Varies})";
                    }
                }
                else
                {
                    return $"Set in family ({EditMultiUtil.Varies})";
                }
            }
            else return "Set in family";
        }
        /// <summary>
        /// A panel's kVA is locked when its family device type is 16 and its type row's kVA setting
        /// equals iFamilySetInInstance_No. The device type comes from GetFamilyInfo, while the row
        /// index comes from InfoFamilyClassObject.
        /// </summary>
        bool IsXmfrkVALocked(PanelListItem pli)
        {
            var dmInfo = ElementInfo.GetFamilyInfo(pli.fi);
            int devType = dmInfo.GetInt(ElementInfo.FamilyFields.iDeviceType);
            int nNDX = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            if (devType == 16 && dmInfo.GetInt(nNDX, ElementInfo.FamilyFields.iXFMR_kVAValueSetting) == FamilyOptions.iFamilySetInInstance_No)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the kVA choices and, as a side effect, sets the selected item, custom text,
        /// enablement and visibility to match the selection. The value from
        /// TurnOn_IgnoreSave_UpdatingField is passed to TurnOff_IgnoreSave_UpdatingField on every
        /// return path after it. The two early empty-list returns happen before it is turned on.
        /// </summary>
        public List<string> XFMRkVAItemSource
        {
            get
            {
                double dKVA;
                string VoltageToCheck;
                int PhaseToCheck;
                List<string> return_list;
                if (SelectedPanelsContainsNonXFMR) return new List<string>();
                if (SelectedPanels.Count == 0) return new List<string>();
                bool TurnMeBackOn = TurnOn_IgnoreSave_UpdatingField();
                // The first panel's kVA is the reference used in every "all equal" comparison
                // below.
                dKVA = DistributionEquipment.GetXFMRkVA(FirstSelectedPanelListItem.InfoPanelClassObject.Info, FirstSelectedFamilyInstance);
                // If any panel is locked, the combo box offers one entry, the family label, and is
                // disabled. The custom text shows the shared kVA, or EditMultiUtil.Varies when the
                // panels disagree.
                if (SelectedPanels.Any(x => IsXmfrkVALocked(x)))
                {
                    if (!SinglePanel && SelectedPanels.Any(x => !IsXmfrkVALocked(x)))
                    {
                        XFMRkVASelectedItem = EditMultiUtil.Varies;
                        XFMRkVACustomText = XFMRkVASelectedItem;
                    }
                    if (SinglePanel || SelectedPanels.All(x => DistributionEquipment.GetXFMRkVA(x.InfoPanelClassObject.Info, x.fi) == dKVA))
                    {
                        XFMRkVASelectedItem = GetXFMRkVAFamilyDisplayString();
                        // The kVA is formatted with up to four decimals and no trailing zeros. For
                        // example, 112.5 gives "112.5" and 75.0 gives "75", which is how it
                        // matches entries in the size list.
                        XFMRkVACustomText = dKVA.ToString("0.####");
                    }
                    else
                    {
                        XFMRkVASelectedItem = Display_Strings.SetInFamily(EditMultiUtil.Varies);
                        XFMRkVACustomText = EditMultiUtil.Varies;
                    }
                    return_list = new List<string>() { XFMRkVASelectedItem };
                    XFMRkVAComboBoxIsEnabled = false; RaisePropertyChanged("XFMRkVAComboBoxIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(TurnMeBackOn);
                    return return_list;
                }
                XFMRkVAComboBoxIsEnabled = true; RaisePropertyChanged("XFMRkVAComboBoxIsEnabled");

                VoltageToCheck = DistributionEquipment.GetVoltageLineToLineInt(FirstSelectedFamilyInstance).ToString();
                PhaseToCheck = DistributionEquipment.GetVoltagePhases(FirstSelectedFamilyInstance);
                // Panels that differ in line-to-line voltage or phase count cannot share a
                // standard size list. Only Varies, the use-parameter entry and Custom are offered.
                if (SelectedPanels.Any(x => VoltageToCheck != DistributionEquipment.GetVoltageLineToLineInt(x.fi).ToString() || PhaseToCheck != DistributionEquipment.GetVoltagePhases(x.fi)))
                {//different voltage.
                    return_list = new List<string> { EditMultiUtil.Varies, FamilyOptions.sSharedParameter_UseParameter, Display_Strings.Custom };
                    XFMRkVASelectedItem = EditMultiUtil.Varies;

                    XFMRkVATextIsVisible = true;
                    XFMRkVASharedParameterIsVisible = false;

                    TurnOff_IgnoreSave_UpdatingField(TurnMeBackOn);
                    return return_list;
                }

                // The standard sizes are looked up by the first panel's voltage key and phase
                // count, then the use-parameter and Custom entries are appended at the end.
                return_list = Model.XfmrSizesList.GetStrkVAList(DistributionEquipment.GetXfmrSizeVoltageKey(FirstSelectedFamilyInstance), DistributionEquipment.GetVoltagePhases(FirstSelectedFamilyInstance)).ToList();
                return_list.Add(FamilyOptions.sSharedParameter_UseParameter);
                return_list.Add("Custom");

                // Use-parameter mode takes precedence over numeric matching. If all panels use a
                // parameter, the parameter view is shown, with the common parameter or a Varies
                // placeholder. If only some panels use one, Varies is put first in the list and
                // selected.
                if (SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iXFMRkVA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                {
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iXFMRkVA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        XFMRkVASharedParameterIsVisible = true;
                        XFMRkVASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        string sXFMRkVA_SharedParameter = FirstSelectedPanelInfo.GetString(PanelFields.sXFMRkVA_SharedParameter);
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sXFMRkVA_SharedParameter) == sXFMRkVA_SharedParameter))
                        {
                            xfmrkVASharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sXFMRkVA_SharedParameter);
                            RaisePropertyChanged("XFMRkVASharedParameterText");
                        }
                        else
                        {
                            DMSharedParameterClass svp = new DMSharedParameterClass();
                            svp.Name = EditMultiUtil.Varies;
                            svp.SetValueToVaries();
                            xfmrkVASharedParameterClassObject = svp;
                            RaisePropertyChanged("XFMRkVASharedParameterText");
                        }
                    }
                    else
                    {
                        return_list.Insert(0, EditMultiUtil.Varies);
                        XFMRkVASelectedItem = EditMultiUtil.Varies;
                        XFMRkVACustomText = EditMultiUtil.Varies;
                        XFMRkVASharedParameterIsVisible = false;
                    }
                    TurnOff_IgnoreSave_UpdatingField(TurnMeBackOn);
                    return return_list;
                }
                XFMRkVASharedParameterIsVisible = false;
                // When every panel has the same kVA, a listed size is selected directly. Otherwise
                // Custom is selected and the number goes into the custom text. For example, 80 kVA
                // with no "80" entry selects Custom with text "80".
                if (SinglePanel || SelectedPanels.All(x => DistributionEquipment.GetXFMRkVA(x.InfoPanelClassObject.Info, x.fi) == dKVA))
                {
                    if (return_list.Contains(dKVA.ToString("0.####")))
                    {
                        XFMRkVASelectedItem = dKVA.ToString("0.####");
                    }
                    else
                    {
                        XFMRkVASelectedItem = Display_Strings.Custom;
                        XFMRkVACustomText = dKVA.ToString("0.####");
                    }
                    TurnOff_IgnoreSave_UpdatingField(TurnMeBackOn);
                    return return_list;
                }
                // For mixed kVA values: if no panel's value is a standard size, Custom is shown
                // with Varies text. If at least one is a standard size, Varies is put first in the
                // list and selected.
                if (SelectedPanels.All(x => !return_list.Contains(DistributionEquipment.GetXFMRkVA(x.InfoPanelClassObject.Info, x.fi).ToString("0.####"))))
                {
                    XFMRkVASelectedItem = Display_Strings.Custom;
                    XFMRkVACustomText = EditMultiUtil.Varies;
                }
                else
                {
                    return_list.Insert(0, EditMultiUtil.Varies);
                    XFMRkVASelectedItem = EditMultiUtil.Varies;
                    XFMRkVACustomText = EditMultiUtil.Varies;
                }
                TurnOff_IgnoreSave_UpdatingField(TurnMeBackOn);
                return return_list;
            }
        }

        /// <summary>
        /// The kVA value used elsewhere is the custom text, which the selected-item setter also
        /// fills in for standard sizes.
        /// </summary>
        private string XFMRkVA => XFMRkVACustomText;

        string xFMRkVACustomText { get; set; }
        public string XFMRkVACustomText
        {
            get { return xFMRkVACustomText; }
            set
            {
                // The input is passed through StripToPositiveNumber before it is compared or
                // stored. When the result equals the current text, only a change notification is
                // raised, so the view shows the stripped text again.
                value = DMUtil.StripToPositiveNumber(value);
                if (xFMRkVACustomText != value)
                {
                    xFMRkVACustomText = value;
                    RaisePropertyChanged("XFMRkVACustomText");
                    // A changed value is saved to every selected panel, panels are upsized, and
                    // the one-line diagram is refreshed only while Custom is selected. For other
                    // selections the selected-item setter refreshes it.
                    SaveField(XFMRkVASave, value);
                    UpsizePanels(true, true);
                    if (_xFMRkVASelectedItem == Display_Strings.Custom)
                    {
                        UpdateOneLine();
                    }
                }
                else
                {
                    RaisePropertyChanged("XFMRkVACustomText");
                }
            }
        }

        string _xFMRkVASelectedItem { get; set; }
        /// <summary>
        /// Saves the raw selection first, then switches the view. Use-parameter shows the parameter
        /// picker. A listed size is copied into the read-only custom text, which saves and upsizes
        /// again if the text changed. Custom enables the text box and moves focus to it.
        /// </summary>
        public string XFMRkVASelectedItem
        {
            get { return _xFMRkVASelectedItem; }
            set
            {
                _xFMRkVASelectedItem = value;
                SaveField(XFMRkVASave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    XFMRkVATextIsVisible = false;
                    XFMRkVASharedParameterIsVisible = true;
                }
                else if (value != Display_Strings.Custom)
                {
                    XFMRkVACustomText = value;
                    XFMRkVATextIsVisible = true;
                    XFMRkVASharedParameterIsVisible = false;
                    XFMRkVATextIsEnabled = false;
                    RaisePropertyChanged("XFMRkVATextIsEnabled");
                }
                else
                {
                    XFMRkVATextIsEnabled = true;
                    XFMRkVATextIsVisible = true;
                    XFMRkVASharedParameterIsVisible = false;
                    RaisePropertyChanged("XFMRkVATextIsEnabled");
                    XFMRkVATextIsFocused = true;
                }
                // The one-line diagram is not refreshed when Custom is chosen, because no number
                // has been entered yet. Changing the custom text refreshes it later.
                if (value != Display_Strings.Custom)
                {
                    UpdateOneLine();
                }
                RaisePropertyChanged("XFMRkVASelectedItem");
            }
        }

        /// <summary>
        /// Records each panel's starting kVA as the same four-decimal text the list uses. Panels in
        /// use-parameter mode record the use-parameter entry instead, so a later save can tell when
        /// it changed.
        /// </summary>
        void XFMRkVAInitValue(PanelListItem pli)
        {
            string xfmrkVAText = DistributionEquipment.GetXFMRkVA(pli.InfoPanelClassObject.Info, pli.fi).ToString("0.####");
            if (pli.InfoPanelClassObject.GetInt(PanelFields.iXFMRkVA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                xfmrkVAText = FamilyOptions.sSharedParameter_UseParameter;
            }
            InitPanelState_Add(pli.fi, XFMRkVASave, xfmrkVAText);
        }
        #endregion XFMRkVA Selection
    }
}
