/*
 * Handles the second feeder's isolated-ground conductor, conduit size, ambient temperature and
 * feeder length fields in the panel edit form, for one or more selected panels. Each field has a
 * bound getter that builds the dropdown list and picks the selection from the first selected
 * panel, showing Varies when the selected panels disagree. Setters hand the chosen string to
 * SaveField together with a per-panel Save method. Each Save method writes integer, string or
 * double codes into the panel's info object and then calls SaveDuringTransaction. The InitValue
 * methods record each panel's starting value through InitPanelState_Add. List getters wrap the
 * selection assignments they make in TurnOn/TurnOff_IgnoreSave_UpdatingField and restore the
 * earlier flag before each return. Setters then refresh dependent bindings and feeder calculations
 * such as UpdateFeederSize_and_More2 and UpdateElectricalSystemFeeder.
 */
using Autodesk.Revit.DB;
using ZallaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region IG2

        /// <summary>
        /// Picks a branch from the chosen display string. The choices are the shared-parameter
        /// option, a family-default string (resolved through the family type's own setting), or a
        /// custom Yes/No. Every branch that settles on a yes/no writes an iIG2 code and the bIG2
        /// flag, saves, and then mirrors that flag to the Feeder2 IG conductor parameter. The order
        /// matters: the info object is saved before the parameter is written.
        /// </summary>
        private void IG2Save(PanelListItem pli, string value)
        {
            // A null value means nothing was chosen, so no field or parameter is touched.
            if (value == null) return;

            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // Of these outputs, only iGroundingConductorIG2 is read below, by the family-default
            // Varies branch.
            DistributionEquipment.GetIG2(info, pli.fi, out int iIG2, out int iGroundingConductorIG2, out bool bGroundingConductorIG2);
            //Either the param is specified (SELECT PARAM or SHARED PARAM) in the Panel's  Schedule Panel dropdown or the Family Default (or DEFAULT in Schedule Panel)
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                //You can either use Shared Param or Uses Grounding Conductor
                //Set to Uses Grounding Conductor and get the current value of the shared parameter we are using to drive this
                pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGround_SharedParameter);
                //We don't set sIG2_SharedParameter at all because that value is established in Get/Set
                bool bDriveIG2 = Circuit.ResolveYesNoSharedParameter(pli.fi, pli.InfoPanelClassObject.GetString(PanelFields.sIG2_SharedParameter));
                // bIG2 caches the shared parameter's current yes/no as read from this instance, so
                // later reads don't need to resolve the parameter again.
                pli.InfoPanelClassObject.SetBool("bIG2", bDriveIG2);
                info.SaveDuringTransaction();

                SetIG2FeederParam(pli, bDriveIG2);
            }
            else
            {
                //DEFAULT STUFF (FROM FAMILY)
                if (DMFamily.IsFamilyDefault(value))
                {
                    // The family info is keyed by type name to get the type index iType.
                    // device_iIG for that index is the family's default grounding choice for this
                    // symbol.
                    DMElementInfo famInfo = ElementInfo.GetFamilyInfo(pli.fi);
                    int iType = famInfo.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    int iDefaultIG = famInfo.GetInt(iType, ElementInfo.FamilyFields.device_iIG);
                    // When the family default is itself driven by a shared parameter, the family's
                    // parameter name is copied onto the panel. It is then resolved against this
                    // panel's own instance.
                    if (iDefaultIG == FamilyOptions.iIG_SharedParameter)
                    {
                        string sParam = famInfo.GetString(iType, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                        //You can either use Shared Param or Uses Grounding Conductor
                        //Set to Uses Grounding Conductor and get the current value of the shared parameter we are using to drive this
                        pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGround_SharedParameter);
                        pli.InfoPanelClassObject.SetString(PanelFields.sIG2_SharedParameter, sParam);
                        bool bDriveIG = Circuit.ResolveYesNoSharedParameter(pli.fi, sParam);
                        pli.InfoPanelClassObject.SetBool("bIG2", bDriveIG);
                        info.SaveDuringTransaction();

                        SetIG2FeederParam(pli, bDriveIG);
                    }
                    else
                    {
                        // Strips the family-default marker to leave the plain Yes, No or Varies
                        // string. The codes written below are the _familyDefault variants, which
                        // keeps them apart from a custom Yes/No.
                        value = DMFamily.RemoveFamilyDefault(value);
                        // For Varies, only the iIG2 code is written. bIG2 and the feeder parameter
                        // keep their current values.
                        if (value == EditMultiUtil.Varies)
                        {
                            //Something could have went wrong.  The GroundingConductor cbox should be enabled if it is Varies
                            pli.InfoPanelClassObject.SetInt("iIG2", iGroundingConductorIG2);
                            info.SaveDuringTransaction();
                        }
                        else if (value == Display_Strings.Yes)
                        {
                            pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGroundYes_familyDefault);
                            pli.InfoPanelClassObject.SetBool("bIG2", true);
                            info.SaveDuringTransaction();

                            SetIG2FeederParam(pli, true);
                        }
                        else if (value == Display_Strings.No)
                        {
                            pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGroundNo_familyDefault);
                            pli.InfoPanelClassObject.SetBool("bIG2", false);
                            info.SaveDuringTransaction();

                            SetIG2FeederParam(pli, false);
                        }
                    }
                }
                // END DEFAULT STUFF (FROM FAMILY)

                //Custom
                else if (value == Display_Strings.Yes)
                {
                    // An explicit Yes uses iIsoGroundYes rather than the family-default code. This
                    // records that the panel no longer follows its family.
                    pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGroundYes);
                    pli.InfoPanelClassObject.SetBool("bIG2", true);
                    info.SaveDuringTransaction();

                    SetIG2FeederParam(pli, true);
                }
                else if (value == Display_Strings.No)
                {
                    pli.InfoPanelClassObject.SetInt("iIG2", Circuit.iIsoGroundNo);
                    pli.InfoPanelClassObject.SetBool("bIG2", false);
                    info.SaveDuringTransaction();

                    SetIG2FeederParam(pli, false);
                }
            }
        }

        /// <summary>
        /// Maps the flag to "Yes" or "No", passes it through Options.filter for this instance, and
        /// writes the result to the Feeder2 IG conductor parameter.
        /// </summary>
        private static void SetIG2FeederParam(PanelListItem pli, bool bIG2)
        {
            var sValue = bIG2 ? "Yes" : "No";
            DMUtil.SetParam(pli.fi, DMP.DMET_Feeder2_IGConductor, Options.filter(pli.fi, sValue), true);
        }

        #region Shared Param IG2

        /// <summary>
        /// Backing value for the visibility binding. The public setter raises change notification
        /// on every assignment, even when the value is unchanged.
        /// </summary>
        private bool _ig2SharedParameterIsVisible { get; set; }
        public bool IG2SharedParameterIsVisible
        {
            get
            {
                return _ig2SharedParameterIsVisible;
            }
            set
            {
                _ig2SharedParameterIsVisible = value;
                RaisePropertyChanged("IG2SharedParameterIsVisible");
            }
        }
        /// <summary>
        /// Holds the shared parameter chosen in the selection dialog. IG2SharedParameterText shows
        /// an empty string while this is null.
        /// </summary>
        private DMSharedParameterClass ig2SharedParameterClassObject { get; set; }
        public string IG2SharedParameterText
        {
            get
            {
                if (ig2SharedParameterClassObject == null) return "";
                return ig2SharedParameterClassObject.DialogDisplay;
            }
        }
        public bool IG2SharedParameterIsEnabled
        {
            get
            {
                // The button is enabled for a single panel, or when every selected instance has
                // the same symbol Id as the first. The dialog below is opened against
                // FirstSelectedFamilyInstance alone.
                if (SelectedPanels.Count == 1) return true;
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                return false;
            }
        }
        public System.Windows.Input.ICommand IG2SharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current SaveString. Cancelling changes
        /// nothing. On OK, the stored parameter is replaced, the label is refreshed, the choice is
        /// applied to each selected panel through SaveField, and feeder sizes are recalculated.
        /// </summary>
        public void IG2SharedParameter(object obj)
        {
            //EDIT ON THE [SELECT FEEDER PARAMETERS] WINDOW STARTS OUT EMPTY (WITH [SELECT GROUNDING CONDUCTOR SHARED PARAMETER] the IG2 parameter IS CORRECT)
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, ig2SharedParameterClassObject.SaveString);
            SelectSharedParamViewModel mvvm = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(mvvm);
            if (view.ShowDialog() == true)
            {
                // This must be assigned before SaveField. IG2SharedParameterSave reads this field
                // rather than the name passed to it.
                ig2SharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("IG2SharedParameterText");

                SaveField(IG2SharedParameterSave, ig2SharedParameterClassObject.Name);

                UpdateFeederSize_and_More2();
            }
        }
        /// <summary>
        /// Ignores its value argument and uses ig2SharedParameterClassObject.SaveString for both
        /// the stored name and the yes/no lookup. The iIG2 code is left as it is. Only the
        /// parameter name, bIG2 and the feeder parameter change, and then the panel's parameters
        /// are refreshed.
        /// </summary>
        private void IG2SharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            //No need to change iIG2 from current value
            //We don't care what the value is, so long as it isn't a built in value because that would be a coding error.  Do not test for it.
            pli.InfoPanelClassObject.SetString(PanelFields.sIG2_SharedParameter, ig2SharedParameterClassObject.SaveString);
            bool bDriveIG2 = Circuit.ResolveYesNoSharedParameter(pli.fi, ig2SharedParameterClassObject.SaveString);
            pli.InfoPanelClassObject.SetBool("bIG2", bDriveIG2);
            info.SaveDuringTransaction();

            SetIG2FeederParam(pli, bDriveIG2);

            // bDisplayError is passed by reference, so UpdatePanelParameters can change the view
            // model's error flag.
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref this.bDisplayError);
        }

        #endregion

        #endregion

        #region sizeConduit

        private bool _sizeConduit2IsEnabled { get; set; }
        public bool SizeConduit2IsEnabled
        {
            get => _sizeConduit2IsEnabled;
            set
            {
                _sizeConduit2IsEnabled = value;
                RaisePropertyChanged("SizeConduit2IsEnabled");
            }
        }

        /// <summary>
        /// Codes 0 (Automatic) and 1 (None) match on the integer alone. Any other code also needs
        /// an equal size string. For example, code 2 with size A against code 2 with size B returns
        /// false, while code 0 with two different leftover strings returns true.
        /// </summary>
        private bool SizeConduit2ItemSource_Compare(int iSizeConduit2, string sxConduitSize2, PanelListItem pli)
        {
            var info = pli.InfoPanelClassObject;
            if (iSizeConduit2 == 0 && info.GetInt("iSizeConduit2") == iSizeConduit2) return true;
            else if (iSizeConduit2 == 1 && info.GetInt("iSizeConduit2") == iSizeConduit2) return true;
            else if (iSizeConduit2 == info.GetInt("iSizeConduit2") && info.GetString("sxConduitSize2") == sxConduitSize2) return true;
            return false;
        }

        /// <summary>
        /// With mixed custom-feeder selections, this returns only Varies and disables the box.
        /// Otherwise the list is Automatic, None, then every conduit size name, and the selection
        /// follows the first selected panel. A Varies entry is added at the front when the panels
        /// disagree.
        /// </summary>
        public List<string> SizeConduit2ItemSource
        {
            get
            {
                bool bIgnoreSave = this.TurnOn_IgnoreSave_UpdatingField();
                List<string> result;
                if (SelectedPanelsHaveMixedCustomFeeder2)
                {
                    result = new List<string>() { EditMultiUtil.Varies };
                    // Assigning the selection runs its setter, including SaveField and the feeder
                    // update, while the updating flag is on.
                    SizeConduit2SelectedItem = EditMultiUtil.Varies;
                    SizeConduit2IsEnabled = false;
                    this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return result;
                }

                SizeConduit2IsEnabled = true;
                result = Model.ConduitSizesAll.Select(x => x.Name).ToList();
                // Both inserts go to index 0, so None ends up second and Automatic first, ahead of
                // the size names.
                result.Insert(0, Display_Strings.sConduitNone);  //Auto, None or size
                result.Insert(0, Display_Strings.sConduitAutomatic);  //Auto, None or size

                if (FirstSelectedPanelListItem == null)
                {
                    this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return result;  //Fast return
                }

                var iSizeConduit2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConduit2");
                var sxConduitSize2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxConduitSize2");

                // Compares each selected panel with the first panel's code and size string. A
                // single panel skips the check.
                if (SinglePanel || SelectedPanels.All(x => SizeConduitItemSource_Compare(iSizeConduit2, sxConduitSize2, x)))
                {
                    if (iSizeConduit2 == 0)
                    {
                        SizeConduit2SelectedItem = Display_Strings.sConduitAutomatic;
                    }
                    else if (iSizeConduit2 == 1)
                    {
                        SizeConduit2SelectedItem = Display_Strings.sGroundNone;
                    }
                    else if (iSizeConduit2 == 2)
                    {
                        SizeConduit2SelectedItem = sxConduitSize2;
                    }
                    else
                    {
                        // Codes outside 0 to 2 show as Automatic.
                        SizeConduit2SelectedItem = Display_Strings.sConduitAutomatic;
                    }
                }
                else
                {
                    // Varies goes in front of Automatic so the selection has a matching list
                    // entry.
                    result.Insert(0, EditMultiUtil.Varies);
                    SizeConduit2SelectedItem = EditMultiUtil.Varies;
                }
                
                this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                return result;
            }
        }

        /// <summary>
        /// Each assignment is saved to the selected panels before the notification is raised and
        /// the feeder sizes are recomputed. There is no equality check, so assigning the same value
        /// saves again.
        /// </summary>
        public string SizeConduit2SelectedItem
        {
            get => _sizeConduit2SelectedItem;
            set
            {
                _sizeConduit2SelectedItem = value;
                SaveField(SizeConduit2Save, value);
                RaisePropertyChanged("SizeConduit2SelectedItem");

                UpdateFeederSize_and_More2();
            }
        }

        // FEEDER2
        public bool SizeConduit2IsVisible => SelectedPanelsHaveCustomFeeder2 == false;

        /// <summary>
        /// Converts the stored code into the display string that is recorded as the panel's
        /// starting state. Codes other than 0, 1 and 2 record an empty string.
        /// </summary>
        private void SizeConduit2InitValue(PanelListItem pli)
        {
            var sSizeConduit2 = "";
            var iSizeConduit2 = pli.InfoPanelClassObject.GetInt("iSizeConduit2");
            var sxConduitSize2 = pli.InfoPanelClassObject.GetString("sxConduitSize2");
            if (iSizeConduit2 == 0)  //Automatic
            {
                sSizeConduit2 = Display_Strings.sConduitAutomatic;
            }
            else if (iSizeConduit2 == 1)  //None
            {
                sSizeConduit2 = Display_Strings.sGroundNone;
            }
            else if (iSizeConduit2 == 2)  //Size - Actual value in sxConduitSize2
            {
                sSizeConduit2 = sxConduitSize2;
            }
            InitPanelState_Add(pli.fi, SizeConduit2Save, sSizeConduit2);
        }

        /// <summary>
        /// Automatic and None clear the stored size string. Any other string, including one not in
        /// the list, is stored verbatim as an actual size with iSizeConduitValue.
        /// </summary>
        private void SizeConduit2Save(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            if (value == Display_Strings.sConduitAutomatic)
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit2", Circuit.iSizeConduitAutomatic);
                pli.InfoPanelClassObject.SetString("sxConduitSize2", "");
                info.SaveDuringTransaction();
            }
            else if (value == Display_Strings.sConduitNone)
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit2", Circuit.iSizeConduitNone);
                pli.InfoPanelClassObject.SetString("sxConduitSize2", "");
                info.SaveDuringTransaction();
            }
            else
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit2", Circuit.iSizeConduitValue);
                pli.InfoPanelClassObject.SetString("sxConduitSize2", value);
                info.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Returns an empty string for custom feeders. Otherwise it returns the label plus the
        /// first panel's fill for feeder 2, or Varies when several panels give different fill
        /// strings. GetConduitFill runs once for each selected panel in that check.
        /// </summary>
        public string ConduitFill2Text
        {
            get
            {
                if (SelectedPanelsHaveCustomFeeder2) return "";

                var label = "Conduit Fill: ";

                var val = GetConduitFill(FirstSelectedPanelListItem, 2);

                val = !SinglePanel && !SelectedPanels.All(x => GetConduitFill(x, 2) == val) //If Panel is different than root, reset
                    ? EditMultiUtil.Varies
                    : val;
                return label + val;
            }
        }

        public bool ConduitFill2TextIsVisible => SelectedPanelsHaveCustomFeeder2 == false;

        #endregion

        #region AmbientTemp2

        private bool _ambientTemp2ComboBoxIsEnabled { get; set; }

        public bool AmbientTemp2ComboBoxIsEnabled
        {
            get => _ambientTemp2ComboBoxIsEnabled;
            set
            {
                _ambientTemp2ComboBoxIsEnabled = value;
                RaisePropertyChanged("AmbientTemp2ComboBoxIsEnabled");
            }
        }

        private bool _ambientTemp2TextIsEnabled { get; set; }
        public bool AmbientTemp2TextIsEnabled
        {
            get
            {
                return _ambientTemp2TextIsEnabled;
            }
            set
            {
                _ambientTemp2TextIsEnabled = value;
                RaisePropertyChanged("AmbientTemp2TextIsEnabled");
            }
        }

        private bool _ambientTemp2TextIsFocused { get; set; }

        /// <summary>
        /// When the incoming value equals the current one, the value is flipped and raised first
        /// and then set back. A binding therefore sees a change even when the box is already marked
        /// focused. Assignments made while IgnoreSave_UpdatingField is on are dropped.
        /// </summary>
        public bool AmbientTemp2TextIsFocused
        {
            get => _ambientTemp2TextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_ambientTemp2TextIsFocused == value)
                {
                    _ambientTemp2TextIsFocused = !value;
                    RaisePropertyChanged("AmbientTemp2TextIsFocused");
                }
                _ambientTemp2TextIsFocused = value;
                RaisePropertyChanged("AmbientTemp2TextIsFocused");
            }
        }

        // FEEDER2
        public bool AmbientTemp2IsVisible => SelectedPanelsHaveCustomFeeder2 == false;

        /// <summary>
        /// Returns an empty list before touching the updating flag when nothing is selected. Mixed
        /// custom-feeder selections get only Varies with both controls disabled. Otherwise the list
        /// is Default and Custom, and the selection and text are derived from every selected panel.
        /// </summary>
        public List<string> AmbientTemp2ItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0)
                {
                    return new List<string>();
                }
                bool bIgnoreSave = this.TurnOn_IgnoreSave_UpdatingField();
                List<string> result;
                if (SelectedPanelsHaveMixedCustomFeeder2)
                {
                    result = new List<string>() { EditMultiUtil.Varies };
                    AmbientTemp2SelectedItem = EditMultiUtil.Varies;
                    AmbientTemp2TextIsEnabled = false;
                    AmbientTemp2ComboBoxIsEnabled = false;

                    this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return result;
                }

                AmbientTemp2TextIsEnabled = true;
                AmbientTemp2ComboBoxIsEnabled = true;
                result = new List<string>() { "Default", "Custom" };

                if (FirstSelectedPanelListItem == null)
                {
                    this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return result;  //Fast return
                }

                var iAmbientTemp2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iAmbientTemp2");
                var dAmbientTemp2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dAmbientTemp2");

                // bAllSameCustom uses exact double equality, so 30 and 30.0000001 count as
                // different and lead to Varies.
                var bAllDefault = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iAmbientTemp2") == Circuit.iAmbientTempDefault);
                var bAllSameCustom = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iAmbientTemp2") == Circuit.iAmbientTempCustom && x.InfoPanelClassObject.GetDouble("dAmbientTemp2") == dAmbientTemp2);
                if (bAllDefault)
                {
                    AmbientTemp2SelectedItem = "Default";
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(this.doc);
                    // The Default state shows the project-level dAmbientTemperature in the text
                    // box. Setting the text runs its full setter, including SaveField and
                    // UpsizePanels.
                    AmbientTemp2CustomText = docInfo.GetDouble("dAmbientTemperature").ToString();
                }
                else if (bAllSameCustom)
                {
                    AmbientTemp2SelectedItem = "Custom";
                    AmbientTemp2CustomText = dAmbientTemp2.ToString();
                    AmbientTemp2TextIsEnabled = true;
                }
                else if (!SinglePanel)
                {
                    result.Insert(0, EditMultiUtil.Varies);
                    AmbientTemp2SelectedItem = EditMultiUtil.Varies;
                    AmbientTemp2CustomText = EditMultiUtil.Varies;
                    AmbientTemp2TextIsEnabled = false;
                }

                this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                return result;
            }
        }

        private string _ambientTemp2CustomText { get; set; }
        /// <summary>
        /// Returns early when the text is unchanged, so assigning the same value again neither
        /// saves nor resizes. Otherwise it saves through AmbientTemp2CustomSave, then refreshes
        /// conductor sizes and the cached feeder-2 size.
        /// </summary>
        public string AmbientTemp2CustomText
        {
            get
            {
                return _ambientTemp2CustomText;
            }
            set
            {
                if (_ambientTemp2CustomText == value) return;   //Good to keep so it doesn't fire after just entering the dialog
                _ambientTemp2CustomText = value;
                RaisePropertyChanged("AmbientTemp2CustomText");
                SaveField(AmbientTemp2CustomSave, value);

                // ConductorSizes depend on this.  We only have to update the items;  everything else (in code) will janky the rest out.
                UpsizePanels(false, true);
                ClearCacheAndUpdateFeederSize2();
            }
        }

        private string _ambientTemp2SelectedItem { get; set; }
        public string AmbientTemp2SelectedItem
        {
            get
            {
                return _ambientTemp2SelectedItem;
            }
            set
            {
                // Default shows the project temperature and locks the text. Varies shows Varies
                // and locks the text. Any other choice unlocks and focuses the text box. The
                // selection is then saved for each panel and the electrical system feeder is
                // updated.
                _ambientTemp2SelectedItem = value;

                if (value == "Default")
                {
                    // Jank in the case someone wants to check this to see the value, then deselect and clicks on project info, then deselects the other card
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                    AmbientTemp2CustomText = docInfo.GetDouble("dAmbientTemperature").ToString();
                    // This is raised again here because the text setter returns without notifying
                    // when the value is unchanged.
                    RaisePropertyChanged("AmbientTemp2CustomText");
                    AmbientTemp2TextIsEnabled = false;
                }
                else if (value == EditMultiUtil.Varies)
                {
                    AmbientTemp2CustomText = EditMultiUtil.Varies;
                    RaisePropertyChanged("AmbientTemp2CustomText");
                    AmbientTemp2TextIsEnabled = false;
                }
                else
                {
                    AmbientTemp2TextIsEnabled = true;
                    AmbientTemp2TextIsFocused = true;
                }

                // The text setter above passes the new text to AmbientTemp2CustomSave, which
                // writes the Custom code for a numeric value. The SaveField for AmbientTemp2Save
                // is requested after it.
                SaveField(AmbientTemp2Save, value);
                RaisePropertyChanged("AmbientTemp2SelectedItem");

                UpdateElectricalSystemFeeder();
            }
        }

        private void AmbientTemp2InitValue(PanelListItem pli)
        {
            int iAmbientTemp2 = pli.InfoPanelClassObject.GetInt("iAmbientTemp2");
            // Code 0 records Default. Any other code records Custom.
            InitPanelState_Add(pli.fi, AmbientTemp2Save, iAmbientTemp2 == 0 ? "Default" : "Custom");
        }

        private void AmbientTemp2Save(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // "Default" writes 0, and any other string writes 1.
            pli.InfoPanelClassObject.SetInt("iAmbientTemp2", value == "Default" ? 0 : 1);
            info.SaveDuringTransaction();
        }

        private void AmbientTemp2CustomInitValue(PanelListItem pli)
        {
            int iAmbientTemp2 = pli.InfoPanelClassObject.GetInt("iAmbientTemp2");
            double dAmbientTemp2 = pli.InfoPanelClassObject.GetDouble("dAmbientTemp2");
            // A default panel records an empty string. AmbientTemp2CustomSave ignores empty input,
            // so the stored temperature is left alone for it.
            string value = iAmbientTemp2 == 0 ? "" : dAmbientTemp2.ToString();
            InitPanelState_Add(pli.fi, AmbientTemp2CustomSave, value);
        }

        private void AmbientTemp2CustomSave(PanelListItem pli, string value)
        {
            // Empty or non-numeric input, such as Varies, returns without writing. A number such
            // as "30" sets the Custom code and stores 30. Parsing uses double.TryParse with the
            // current culture.
            if (value == "") return;
            if (!double.TryParse(value, out double dValue)) return;
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iAmbientTemp2", Circuit.iAmbientTempCustom);
            pli.InfoPanelClassObject.SetDouble("dAmbientTemp2", dValue);
            info.SaveDuringTransaction();
        }
        #endregion

        #region FeederLength2
        public string FeederLength2Label
        {
            get
            {
                // Builds the label from the abbreviation of the project's display unit for length.
                FormatOptions units = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                Utilities.Units.DMUnitType dmUnitType = Utilities.Units.DmUnitUtils.ForgeTypeIdToDmUnitType(units.GetUnitTypeId());
                return "Length (" + Utilities.Units.DmUnitUtils.GetAbbreviation(dmUnitType) + "):";
            }
        }

        /// <summary>
        /// When FindUpstreamPanels returns fewer than two entries, the check compares against the
        /// document default. Otherwise the entry at index 1 supplies iFeederDistanceMethod, and -1
        /// resolves to the default. For example, with a document default of 0 and an upstream -1,
        /// checking 0 gives true.
        /// </summary>
        private bool FeederLength2ItemSource_CheckUpstream(Autodesk.Revit.DB.FamilyInstance fi, int iValueToCheck, int iDefaultValue)
        {
            var upstreamPanels = DistributionEquipment.FindUpstreamPanels(fi);
            if (upstreamPanels.Count < 2)
            {
                return iValueToCheck == iDefaultValue;
            }
            var upstreamPanelValue = ElementInfo.GetPanelInfo(upstreamPanels[1]).GetInt("iFeederDistanceMethod");
            if (upstreamPanelValue == -1) upstreamPanelValue = iDefaultValue;  //Get Project DMES Info Resolved Value
            return upstreamPanelValue == iValueToCheck;
        }

        /// <summary>
        /// Builds the feeder-2 length list, picks its selection and length text, and caches the
        /// list in _feederLength2ItemSource. Both early exits leave the cache unset, so the next
        /// read of FeederLength2ItemSource builds it again.
        /// </summary>
        private void SetFeederLength2ItemSource()
        {
            if (SelectedPanels.Count == 0)
            {
                _feederLength2ItemSource = new List<string>();
            }
            else
            {
                bool bIgnoreSave = this.TurnOn_IgnoreSave_UpdatingField();

                var result = new List<string>() { "Straight line", "Right angles", "Revit calculated length", Display_Strings.FIXEDSTR };

                var docInfo = ElementInfo.GetDocumentInfo(FirstSelectedFamilyInstance);
                // The document's method is the fallback both when there is no upstream entry and
                // when the upstream value is -1.
                var iFeederDistanceMethodUpstream_Document = docInfo.GetInt("iFeederDistanceMethod");

                //We need to get defaults from the Upstream Distribution piece
                int iFeederDistanceMethodUpstream = iFeederDistanceMethodUpstream_Document;
                var upstreamPanels = DistributionEquipment.FindUpstreamPanels(FirstSelectedFamilyInstance);
                if (upstreamPanels.Count > 1)
                {
                    iFeederDistanceMethodUpstream = ElementInfo.GetPanelInfo(upstreamPanels[1]).GetInt("iFeederDistanceMethod");
                    if (iFeederDistanceMethodUpstream == -1) iFeederDistanceMethodUpstream = iFeederDistanceMethodUpstream_Document;  //Get Project DMES Info Resolved Value
                }

                // The Default entry names the resolved upstream method only when every selected
                // panel agrees on it. Code 1 gives Right angles, 0 gives Straight line and -3
                // gives Revit calculated length. Disagreement or any other code leaves Varies
                // inside the Default label.
                string sDefault = EditMultiUtil.Varies;

                if (SinglePanel || SelectedPanels.All(x => FeederLength2ItemSource_CheckUpstream(x.fi, iFeederDistanceMethodUpstream, iFeederDistanceMethodUpstream_Document)))
                {
                    if (iFeederDistanceMethodUpstream == 1) sDefault = "Right angles";
                    if (iFeederDistanceMethodUpstream == 0) sDefault = "Straight line";
                    if (iFeederDistanceMethodUpstream == -3) sDefault = "Revit calculated length";
                }

                result.Insert(0, Display_Strings.DefaultWithValue(sDefault));

                if (FirstSelectedPanelListItem == null)
                {
                    this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return;  //Fast return
                }

                int iFeederLengthBasis2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederLengthBasis2");

                // For a shared basis code, the selection is set directly. Any code outside the
                // four cases, such as the -1 that FeederLength2Save writes, selects
                // result.First(), which is the Default entry at this point.
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederLengthBasis2") == iFeederLengthBasis2))
                {
                    switch (iFeederLengthBasis2)
                    {
                        case -2:
                            FeederLength2SelectedItem = Display_Strings.FIXEDSTR;
                            break;

                        case 1:
                            FeederLength2SelectedItem = "Right angles";
                            break;

                        case 0:
                            FeederLength2SelectedItem = "Straight line";
                            break;

                        case -3:
                            FeederLength2SelectedItem = "Revit calculated length";
                            break;
                        default:
                            //Using Default
                            FeederLength2SelectedItem = result.First();
                            break;
                    }
                }
                else
                {

                    // Varies goes in front so the selection matches a list entry. The length text
                    // set here is replaced below by the per-panel length comparison.
                    result.Insert(0, EditMultiUtil.Varies);
                    FeederLength2SelectedItem = EditMultiUtil.Varies;
                    FeederLength2CustomText = EditMultiUtil.Varies;
                }

                string sLength = GetFeederLength(FirstSelectedPanelListItem, 2);
                // All selected panels must produce the same feeder-2 length string. Otherwise the
                // text shows Varies.
                if (!SinglePanel && !SelectedPanels.All(x => GetFeederLength(x, 2) == sLength))
                {   //If Panel is different than root, reset
                    sLength = EditMultiUtil.Varies;
                }
                FeederLength2CustomText = sLength;

                this.TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);

                // The list is stored only after the selection and text have been set.
                _feederLength2ItemSource = result;
            }
        }

        private List<string> _feederLength2ItemSource { get; set; }
        public List<string> FeederLength2ItemSource
        {
            get
            {
                // Built on the first read while the cache is null. Later reads return the cached
                // list.
                if (_feederLength2ItemSource == null)
                {
                    SetFeederLength2ItemSource();
                }
                return _feederLength2ItemSource;
            }
        }

        private string _feederLength2CustomText { get; set; }
        public string FeederLength2CustomText
        {
            get
            {
                return _feederLength2CustomText;
            }
            set
            {
                // A leading minus is stripped before storing, so "-12" is kept as "12". Every
                // assignment saves, resizes the panels and refreshes the one-line, with no check
                // that the value changed.
                value = DMUtil.StripNegativeSign(value);
                _feederLength2CustomText = value;
                SaveField(FeederLength2CustomSave, value);

                RaisePropertyChanged("FeederLength2CustomText");

                UpsizePanels(true, true);

                UpdateOneLine();
            }
        }

        /// <summary>
        /// A plain property with no notification of its own. The FeederLength2SelectedItem setter
        /// raises its change explicitly.
        /// </summary>
        public bool FeederLength2CustomEnabled { get; set; }

        private bool _feederLength2CustomIsFocused { get; set; }
        public bool FeederLength2CustomIsFocused
        {
            get
            {
                return _feederLength2CustomIsFocused;
            }
            set
            {
                // Uses the same flip-then-set pattern as the ambient focus flag, so a binding sees
                // a change even if the value is already set. It is ignored during field updates.
                if (IgnoreSave_UpdatingField) return;
                if (value == _feederLength2CustomIsFocused)
                {
                    _feederLength2CustomIsFocused = !_feederLength2CustomIsFocused;
                    RaisePropertyChanged("FeederLength2CustomIsFocused");
                }
                _feederLength2CustomIsFocused = value;
                RaisePropertyChanged("FeederLength2CustomIsFocused");
            }
        }

        private string _feederLength2SelectedItem { get; set; }
        public string FeederLength2SelectedItem
        {
            get
            {
                // A null selection triggers a build of the list, which assigns the selection. The
                // _resolvingFeederLength2 flag stops re-entry while that build runs. Exceptions
                // from the build are swallowed, so the getter can still return null.
                if (_feederLength2SelectedItem == null && !_resolvingFeederLength2)
                {
                    _resolvingFeederLength2 = true;
                    try
                    {
                        _ = this.FeederLength2ItemSource;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _resolvingFeederLength2 = false;
                    }
                }

                return _feederLength2SelectedItem;
            }
            set
            {
                _feederLength2SelectedItem = value;

                SaveField(FeederLength2Save, value);

                // Fixed unlocks and focuses the length text. Every other choice shows the computed
                // length, or Varies when panels differ, and locks the text. Assigning the text
                // runs its setter, which saves through FeederLength2CustomSave.
                if (value == Display_Strings.FIXEDSTR)
                {
                    FeederLength2CustomEnabled = true;
                    FeederLength2CustomIsFocused = true;
                }
                else
                {
                    string sLength = GetFeederLength(FirstSelectedPanelListItem, 2);
                    if (!SinglePanel && !SelectedPanels.All(x => GetFeederLength(x, 2) == sLength))
                    {   //If Panel is different than root, reset
                        sLength = EditMultiUtil.Varies;
                    }
                    FeederLength2CustomText = sLength;

                    FeederLength2CustomEnabled = false;
                }

                // The building-angle, makeup and custom-enabled bindings depend on this selection,
                // so all of them are raised together.
                RaisePropertyChanged("FeederMakeup2CustomIsVisible");
                RaisePropertyChanged("FeederLength2SelectedItem");
                RaisePropertyChanged("FeederLength2CustomEnabled");
                RaisePropertyChanged("BuildingAngle2IsEnabled");
                RaisePropertyChanged("FeederMakeup2ItemSource");
                RaisePropertyChanged("BuildingAngle2IsVisible");

                UpdateElectricalSystemFeeder();
            }
        }

        private void FeederLength2InitValue(PanelListItem pli)
        {
            int iFeederLengthBasis = pli.InfoPanelClassObject.GetInt("iFeederLengthBasis2");
            // Codes other than the four known ones, including -1, keep this placeholder as the
            // recorded starting state.
            string sz = "This will be Default";
            switch (iFeederLengthBasis)
            {
                case -2:
                    sz = Display_Strings.FIXEDSTR;
                    break;
                case 1:
                    sz = "Right angles";
                    break;
                case 0:
                    sz = "Straight line";
                    break;
                case -3:
                    sz = "Revit calculated length";
                    break;
            }
            InitPanelState_Add(pli.fi, FeederLength2Save, sz);
        }

        private void FeederLength2Save(PanelListItem pli, string value)
        {
            // Stays -1 for the Default entry, Varies or any unknown string. For example, "Right
            // angles" writes 1.
            int iFeederLengthBasis = -1;
            if (value == Display_Strings.FIXEDSTR)
            {
                // Fixed keeps the panel's current computed length. The text is first parsed with
                // the document's length format, and atof is the fallback when that fails.
                if (!ConduitSize.TryParseLength(doc, GetFeederLength(pli, 2), out double dLength))
                {
                    dLength = DMUtil.atof(GetFeederLength(pli, 2));
                }
                iFeederLengthBasis = -2;
                pli.InfoPanelClassObject.SetDouble("dFeederLength2", dLength);
            }
            else if (value == "Right angles")
            {
                iFeederLengthBasis = 1;
            }
            else if (value == "Straight line")
            {
                iFeederLengthBasis = 0;
            }
            else if (value == "Revit calculated length")
            {
                iFeederLengthBasis = -3;
            }
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iFeederLengthBasis2", iFeederLengthBasis);
            info.SaveDuringTransaction();
        }

        private void FeederLength2CustomInitValue(PanelListItem pli)
        {
            double dFeederLength = pli.InfoPanelClassObject.GetDouble("dFeederLength2");
            InitPanelState_Add(pli.fi, FeederLength2CustomSave, dFeederLength.ToString());
        }

        private void FeederLength2CustomSave(PanelListItem pli, string value)
        {
            FamilyInstance fi = pli.fi;
            // Checks the view model's current selection, not a per-panel value. Any non-Fixed
            // selection clears the feet and metre text parameters and sets the numeric length
            // parameter to 0.
            if (FeederLength2SelectedItem != Display_Strings.FIXEDSTR)
            {
                DMUtil.SetParam(fi, DMP.DMET_Feeder2_Length_ft, "", true);
                DMUtil.SetParam(fi, DMP.DMET_Feeder2_Length_m, "", true);
                DMUtil.SetParam(fi, DMP.DMEN_Feeder2_Length, 0);
            }
            else
            {
                // For Fixed, the parsed length goes into dFeederLength2. The text parameters get
                // the feet and metre strings built from the raw text, and the numeric parameter
                // gets atof of that same text.
                value = DMUtil.StripNegativeSign(value);
                if (!ConduitSize.TryParseLength(doc, value, out double dLength))
                {
                    dLength = DMUtil.atof(value);
                }
                DMElementInfo info = pli.InfoPanelClassObject.Info;
                pli.InfoPanelClassObject.SetDouble("dFeederLength2", dLength);
                info.SaveDuringTransaction();

                string sFeederLength_ft = DMUtil.feetToString(value);
                string sFeederLength_m = DMUtil.feetToMeterString(value);
                DMUtil.SetParam(fi, DMP.DMET_Feeder2_Length_ft, Options.filter(fi, sFeederLength_ft), true);
                DMUtil.SetParam(fi, DMP.DMET_Feeder2_Length_m, Options.filter(fi, sFeederLength_m), true);
                DMUtil.SetParam(fi, DMP.DMEN_Feeder2_Length, DMUtil.atof(value));
            }
        }
        /// <summary>
        /// Enabled only for Right angles.
        /// </summary>
        public bool BuildingAngle2IsEnabled => FeederLength2SelectedItem == "Right angles";

        /// <summary>
        /// Hidden only when Fixed is selected.
        /// </summary>
        public bool BuildingAngle2IsVisible => FeederLength2SelectedItem != Display_Strings.FIXEDSTR;
        #endregion
    }
}
