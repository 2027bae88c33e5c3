/*
 * Backs the bus-amps and main-disconnect-type controls of a panel editor that can edit several
 * selected panels at once. Each ItemSource getter rebuilds its option list from the selection and,
 * between TurnOn_IgnoreSave_UpdatingField and TurnOff_IgnoreSave_UpdatingField, sets the selected
 * item, text and visibility properties to a common value or to Varies. Setters hand the chosen
 * string to SaveField with a per-panel save method such as BusAmpsSave or MainDisconnectTypeSave,
 * and the InitValue methods record each panel's starting value through InitPanelState_Add with
 * that same save method. Either field can instead follow a shared parameter chosen in a dialog and
 * kept in a DMSharedParameterClass field. After a change, feeder sizes are refreshed and, for the
 * disconnect type, the cached MLO flags, one-line and TCC graphs too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZallaNix.Electrical;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Revit built-in parameter that BusAmpsSave and BusAmpsSharedParameterSave write the
        /// bus-amps value into through SaveParameterValue, whether that value is the typed number
        /// or the chosen shared parameter's value.
        /// </summary>
        private const Autodesk.Revit.DB.BuiltInParameter BusAmpsBuiltInParameter = (Autodesk.Revit.DB.BuiltInParameter)(-1140082);

        /// <summary>
        /// Builds the combo-box entries for bus amps and, as a side effect, sets the selected item,
        /// custom text, enabled flags and shared-parameter display to match the selection. Three
        /// exclusive modes are checked in order: family-fixed bus amps, shared-parameter mode, and
        /// plain numbers.
        /// </summary>
        public List<string> BusAmpsItemSource
        {
            get
            {
                // With no selection nothing else runs; this return comes before the TurnOn call,
                // so it needs no matching TurnOff.
                if (SelectedPanels.Count == 0) return new List<string>();

                // Every later return passes b back to TurnOff_IgnoreSave_UpdatingField after the
                // setters below have run; any new return path must do the same.
                bool b = TurnOn_IgnoreSave_UpdatingField();
                {
                    TransferDataforBusAmps();

                    // Bus amps of the first selected panel, the reference every other panel is
                    // compared against.
                    var iBusAmps = DistributionEquipment.GetBusAmps(FirstSelectedFamilyInstance);

                    // If any selected panel has its bus amps fixed by its family, the control
                    // becomes a disabled single-entry list showing the family value.
                    if (SelectedPanels.Any(x => DistributionEquipment.IsBusAmpsFixed(x.fi)))
                    {
                        if (SelectedPanels.Any(x => !DistributionEquipment.IsBusAmpsFixed(x.fi)))
                        {
                            BusAmpsSelectedItem = EditMultiUtil.Varies;
                        }                        

                        // A single panel, or panels all reporting the same bus amps, show that
                        // number marked as set in family; otherwise the marked Varies text is
                        // shown.
                        if (SinglePanel || SelectedPanels.All(x => DistributionEquipment.GetBusAmps(x.fi) == iBusAmps))
                        {
                            BusAmpsSelectedItem = Display_Strings.SetInFamily(iBusAmps.ToString());
                        }
                        else
                        {
                            BusAmpsSelectedItem = Display_Strings.SetInFamily(EditMultiUtil.Varies);
                        }

                        // The custom text mirrors the one entry and the combo is disabled, so the
                        // value cannot be edited from here.
                        var r = new List<string>() { BusAmpsSelectedItem };
                        BusAmpsCustomText = BusAmpsSelectedItem;
                        BusAmpsComboBoxIsEnabled = false;
                        RaisePropertyChanged("BusAmpsComboBoxIsEnabled");
                        TurnOff_IgnoreSave_UpdatingField(b);
                        return r;
                    }
                    else
                    {
                        BusAmpsComboBoxIsEnabled = true;
                        RaisePropertyChanged("BusAmpsComboBoxIsEnabled");
                        // Editable case: the offered list includes the shared-parameter option
                        // alongside the standard values.
                        var r = Display_Strings.sBusAmpsList_withSharedParameters;

                        var AllSelectedPanels_UseSharedParameter =
                            SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iBusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                        var AnySelectedPanels_UseSharedParameter =
                            SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iBusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);

                        // Mixed selection, where some panels take bus amps from a parameter and
                        // others do not: Varies is offered first and both the parameter box and
                        // the text box are hidden.
                        if (AnySelectedPanels_UseSharedParameter && !AllSelectedPanels_UseSharedParameter)
                        {
                            r.Insert(0, EditMultiUtil.Varies);
                            BusAmpsSelectedItem = EditMultiUtil.Varies;
                            BusAmpsCustomText = EditMultiUtil.Varies;
                            BusAmpsSharedParameterIsVisible = false;
                            BusAmpsTextIsVisible = false;
                            // An object named Varies, with its value set to varies, is what
                            // BusAmpsSharedParameterText displays while the panels disagree.
                            busAmpsSharedParameterClassObject = new DMSharedParameterClass()
                            {
                                Name = EditMultiUtil.Varies,                                
                            };
                            busAmpsSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("BusAmpsSharedParameterText");

                            TurnOff_IgnoreSave_UpdatingField(b);
                            return r;
                        }
                        else if (AllSelectedPanels_UseSharedParameter)
                        {
                            // Every panel uses a parameter: the parameter box is shown, and it
                            // names the real parameter from the first instance only when all
                            // panels store the same parameter string.
                            BusAmpsSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                            BusAmpsSharedParameterIsVisible = true;
                            BusAmpsTextIsVisible = false;
                            string sBusAmps_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sBusAmps_SharedParameter);
                            if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sBusAmps_SharedParameter) == sBusAmps_SharedParameter))
                            {
                                busAmpsSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sBusAmps_SharedParameter);
                                RaisePropertyChanged("BusAmpsSharedParameterText");
                            }
                            else
                            {
                                busAmpsSharedParameterClassObject = new DMSharedParameterClass()
                                {
                                    Name = EditMultiUtil.Varies,                                    
                                };
                                busAmpsSharedParameterClassObject.SetValueToVaries();
                                RaisePropertyChanged("BusAmpsSharedParameterText");
                            }

                            TurnOff_IgnoreSave_UpdatingField(b);
                            return r;
                        }
                        else
                        {
                            // Plain-number mode. With several panels whose bus amps differ from
                            // the first, Varies is inserted and selected.
                            if (!SinglePanel && !SelectedPanels.All(x => DistributionEquipment.GetBusAmps(x.fi) == iBusAmps))
                            {
                                r.Insert(0, EditMultiUtil.Varies);
                                BusAmpsSelectedItem = EditMultiUtil.Varies;
                                BusAmpsCustomText = EditMultiUtil.Varies;
                            }
                            else
                            {
                                // The custom text gets the number first; for a listed value the
                                // BusAmpsSelectedItem setter then copies the same value into it
                                // again.
                                BusAmpsCustomText = iBusAmps.ToString();

                                // A number found in sBusAmpsList is selected directly with the
                                // text box locked; any other number selects Custom and leaves the
                                // text box editable with that number in it.
                                if (Display_Strings.sBusAmpsList.Contains(iBusAmps.ToString()))
                                {
                                    BusAmpsSelectedItem = iBusAmps.ToString();
                                    BusAmpsCustomTextIsEnabled = false;
                                }
                                else
                                {
                                    BusAmpsSelectedItem = Display_Strings.Custom;
                                    BusAmpsCustomTextIsEnabled = true;
                                }

                            }

                            RaisePropertyChanged("BusAmpsCustomTextIsEnabled");

                            TurnOff_IgnoreSave_UpdatingField(b);
                            return r;

                        }

                    }
                }
            }
        }

        private string _busAmpsCustomText { get; set; }
        /// <summary>
        /// Typed bus amps. Each assignment strips the input to a positive number, hands it to
        /// SaveField with BusAmpsSave, upsizes the panels and refreshes both feeder-size caches;
        /// this also runs when the item-source getter above assigns the property.
        /// </summary>
        public string BusAmpsCustomText
        {
            get
            {
                return _busAmpsCustomText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);

                _busAmpsCustomText = value;
                RaisePropertyChanged("BusAmpsCustomText");
                SaveField(BusAmpsSave, value);

                UpsizePanels(true, true);

                ClearCacheAndUpdateFeederSize();
                ClearCacheAndUpdateFeederSize2();
            }
        }

        private string _busAmpsSelectedItem { get; set; }
        /// <summary>
        /// Selecting a combo entry switches which input is visible: the use-parameter entry shows
        /// the parameter box, Custom shows an enabled text box, and any other entry is copied into
        /// the locked text box.
        /// </summary>
        public string BusAmpsSelectedItem
        {
            get
            {
                return _busAmpsSelectedItem;
            }
            set
            {
                _busAmpsSelectedItem = value;

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    BusAmpsSharedParameterIsVisible = true;
                    BusAmpsTextIsVisible = false;
                }
                else if(value == Display_Strings.Custom)
                {
                    BusAmpsSharedParameterIsVisible = false;
                    BusAmpsTextIsVisible = true;
                    BusAmpsCustomTextIsEnabled = true;
                    RaisePropertyChanged("BusAmpsCustomTextIsEnabled");
                }
                else
                {
                    BusAmpsSharedParameterIsVisible = false;
                    BusAmpsTextIsVisible = true;
                    // Assigning BusAmpsCustomText runs its own setter, so a listed value is saved
                    // and the panels upsized before the SaveField call below saves the same value
                    // again.
                    BusAmpsCustomText = value;
                    RaisePropertyChanged("BusAmpsCustomText");
                    BusAmpsCustomTextIsEnabled = false;
                    RaisePropertyChanged("BusAmpsCustomTextIsEnabled");
                }

                SaveField(BusAmpsSave, value);

                RaisePropertyChanged("BusAmpsSelectedItem");
                ClearCacheAndUpdateFeederSize();
                ClearCacheAndUpdateFeederSize2();

                // Focus moves to the text box only for Custom, after it has been made visible and
                // enabled above.
                if(value == Display_Strings.Custom)
                {
                    BusAmpsCustomTextIsFocused = true;
                }
            }
        }

        /// <summary>
        /// Records a panel's starting bus-amps value, registered with BusAmpsSave as its save
        /// method: the number as text, or the use-parameter entry when the panel is in
        /// shared-parameter mode.
        /// </summary>
        private void BusAmpsInitValue(PanelListItem pli)
        {
            var iBusAmps = DistributionEquipment.GetBusAmps(pli.fi);
            var value = iBusAmps.ToString();

            if (pli.InfoPanelClassObject.GetInt(PanelFields.iBusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }

            InitPanelState_Add(pli.fi, BusAmpsSave, value);
        }

        /// <summary>
        /// Writes one panel's bus amps; transformers and panels with family-fixed bus amps are left
        /// untouched. In parameter mode it copies the chosen parameter's current value, read
        /// through its SaveString, into the built-in parameter and flags the panel as using a
        /// parameter; otherwise it stores the number with any minus sign removed and flags standard
        /// input. Both paths commit the panel info with SaveDuringTransaction.
        /// </summary>
        private void BusAmpsSave(PanelListItem pli, string value)
        {
            if (!DistributionEquipment.IsXFMR(pli.fi) && !DistributionEquipment.IsBusAmpsFixed(pli.fi))
            {
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    // Relies on busAmpsSharedParameterClassObject having been set by the
                    // item-source getter or the dialog before this runs.
                    SaveParameterValue(pli.fi, DMUtil.GetParamReturnString(pli.fi, busAmpsSharedParameterClassObject.SaveString), BusAmpsBuiltInParameter, false);

                    var dminfo = pli.InfoPanelClassObject.Info;
                    pli.InfoPanelClassObject.SetInt(PanelFields.iBusAmps_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                    dminfo.SaveDuringTransaction();
                }
                else
                {
                    SaveParameterValue(pli.fi, DMUtil.StripNegativeSign(value.ToString()), BusAmpsBuiltInParameter, false);
                    var dminfo = pli.InfoPanelClassObject.Info;
                    pli.InfoPanelClassObject.SetInt(PanelFields.iBusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    dminfo.SaveDuringTransaction();
                }
            }
        }

        private bool busAmpsTextIsVisible { get; set; }
        public bool BusAmpsTextIsVisible
        {
            get
            {
                return busAmpsTextIsVisible;
            }
            set
            {
                busAmpsTextIsVisible = value;
                RaisePropertyChanged("BusAmpsTextIsVisible");
            }
        }

        /// <summary>
        /// Shared parameter chosen for bus amps, or the Varies object; while it is null the display
        /// text below is empty.
        /// </summary>
        private DMSharedParameterClass busAmpsSharedParameterClassObject { get; set; }
        public string BusAmpsSharedParameterText
        {
            get
            {
                if (busAmpsSharedParameterClassObject == null) return "";

                return busAmpsSharedParameterClassObject.DialogDisplay;
            }
        }


        private bool busAmpsSharedParameterIsVisible { get; set; }
        public bool BusAmpsSharedParameterIsVisible
        {
            get
            {
                return busAmpsSharedParameterIsVisible;
            }
            set
            {
                busAmpsSharedParameterIsVisible = value;
                RaisePropertyChanged("BusAmpsSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// The parameter picker is offered for one panel or for panels that all share the first
        /// panel's family type (same Symbol Id); with no selection, All over the empty list returns
        /// true.
        /// </summary>
        public bool BusAmpsSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;

                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;

                return false;
            }
        }

        public ICommand BusAmpsSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current parameter. Only a confirmed
        /// dialog changes anything: the picked parameter replaces the stored one, SaveField applies
        /// it through BusAmpsSharedParameterSave, and both feeder-size caches are refreshed.
        /// </summary>
        public void BusAmpsSharedParameter(object obj)
        {
            // This dereferences busAmpsSharedParameterClassObject. It is only assigned while a
            // selected panel has its bus amps in parameter mode.
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, busAmpsSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewmodel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewmodel);
            bool? res = view.ShowDialog();

            if (res == true)
            {
                busAmpsSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("BusAmpsSharedParameterText");

                SaveField(BusAmpsSharedParameterSave, busAmpsSharedParameterClassObject.Name);

                ClearCacheAndUpdateFeederSize();
                ClearCacheAndUpdateFeederSize2();
            }
        }

        /// <summary>
        /// Stores the chosen parameter's SaveString in the panel info and commits it, then copies
        /// that parameter's current value on the panel into the built-in bus-amps parameter.
        /// </summary>
        private void BusAmpsSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo dminfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sBusAmps_SharedParameter, busAmpsSharedParameterClassObject.SaveString);
            dminfo.SaveDuringTransaction();

            SaveParameterValue(pli.fi, DMUtil.GetParamReturnString(pli.fi, busAmpsSharedParameterClassObject.SaveString), BusAmpsBuiltInParameter, false);
        }



        /// <summary>
        /// The disconnect-type controls are hidden whenever the selection contains a transformer.
        /// </summary>
        public bool MainDisconnectTypeVisible
        {
            get
            {
                return !SelectedPanelsContainsXFMR;
            }
        }

        /// <summary>
        /// Resolves a panel's family default disconnect type as display text. The family type id is
        /// looked up by the panel's type name and that type's stored integer is converted to text.
        /// When the family type takes the value from a shared parameter, the parameter is read on
        /// the instance and labelled by its value: "1" gives breaker, "2" gives fuse, anything else
        /// MLO; its ToString becomes the result.
        /// </summary>
        private string GetMainDisconnectFamilyValueAsString(PanelListItem pli)
        {
            int family_type_id = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int family_default_value = pli.InfoFamilyClassObject.Info.GetInt(family_type_id, "iPanel_DisconnectType");
            var family_shared_param = pli.InfoFamilyClassObject.Info.GetInt(family_type_id, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter);
            var family_shard_param_name = pli.InfoFamilyClassObject.Info.GetString(family_type_id, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter);
            var MainDisconnectTypeSelectedItem = DistributionEquipment.ConvertiMainDisconnectType(family_default_value);
            if (family_shared_param == FamilyOptions.iSharedParameter_UseParameter)
            {
                var sp = new DMSharedParameterClass(pli.fi, family_shard_param_name);
                sp.ExtraDisplayText = DistributionEquipment.sMainMLO;
                if (sp.Value == "1") sp.ExtraDisplayText = DistributionEquipment.sMainBreaker;
                if (sp.Value == "2") sp.ExtraDisplayText = DistributionEquipment.sMainFuse;

                MainDisconnectTypeSelectedItem = sp.ToString();
            }
            return MainDisconnectTypeSelectedItem;
        }


        /// <summary>
        /// Builds the disconnect-type entries and sets the selected item to match the selection.
        /// Returns null, not an empty list, when nothing is selected or a transformer is included.
        /// The base list is MLO, breaker, fuse and use-parameter; a family-default entry and a
        /// Varies entry may be inserted at the front.
        /// </summary>
        public List<string> MainDisconnectTypeItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) return null;

                if (SelectedPanelsContainsXFMR) return null;


                bool b = TurnOn_IgnoreSave_UpdatingField();
                {
                    List<string> r = new List<string>() {
                        DistributionEquipment.sMainMLO,
                        DistributionEquipment.sMainBreaker,
                        DistributionEquipment.sMainFuse,
                        FamilyOptions.sSharedParameter_UseParameter,
                    };

                    var IsFamilyPanel = false;
                    // Only when every selected panel's family has the panel device type is a
                    // family-default entry added at index 0, labelled with the first panel's
                    // family value, or Varies if any panel's family value differs.
                    if (SelectedPanels.All(x => x.InfoFamilyClassObject.GetInt("iDeviceType") == FamilyOptions.iDevice_panel))
                    {
                        IsFamilyPanel = true;
                        var sFamilyDefaultMainDisconnect = GetMainDisconnectFamilyValueAsString(FirstSelectedPanelListItem);
                        if(SelectedPanels.Any(x => GetMainDisconnectFamilyValueAsString(x) != sFamilyDefaultMainDisconnect))
                        {
                            sFamilyDefaultMainDisconnect = EditMultiUtil.Varies;
                        }
                        r.Insert(0, DMFamily.FamilyDefault(sFamilyDefaultMainDisconnect));
                    }

                    // Reference value from the first panel for the comparisons below; the
                    // parameter box starts hidden and only the all-parameter branch shows it.
                    int iMainDisconnectType = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iMainDisconnectType");
                    MainDisconnectTypeSharedParameterIsVisible = false;

                    // Cases in order: every panel in parameter mode, some in parameter mode, all
                    // storing the same integer, and everything else.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iMainDisconnectType_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        MainDisconnectTypeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        MainDisconnectTypeSharedParameterIsVisible = true;
                        string s = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sMainDisconnectType_SharedParameter);
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sMainDisconnectType_SharedParameter) == s))
                        {
                            mainDisconnectTypeSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, s);
                            RaisePropertyChanged("MainDisconnectTypeSharedParameterText");
                        }
                        else
                        {
                            mainDisconnectTypeSharedParameterClassObject = new DMSharedParameterClass()
                            {
                                Name = EditMultiUtil.Varies,
                            };
                            mainDisconnectTypeSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("MainDisconnectTypeSharedParameterText");
                        }
                    }
                    else if (SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iMainDisconnectType_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        r.Insert(0, EditMultiUtil.Varies);
                        MainDisconnectTypeSelectedItem = EditMultiUtil.Varies;
                    }
                    else if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iMainDisconnectType") == iMainDisconnectType))
                    {
                        MainDisconnectTypeSelectedItem = DistributionEquipment.ConvertiMainDisconnectType(iMainDisconnectType);

                        // For family panels, stored values 1, 2 and 3 show as the family-default
                        // entry, which sits at index 0 of r; for example a family panel storing 2
                        // selects that entry rather than its converted name.
                        if (IsFamilyPanel && (iMainDisconnectType == 2 ||
                            iMainDisconnectType == 3 ||
                            iMainDisconnectType == 1))
                        {
                            MainDisconnectTypeSelectedItem = r.First();
                        }

                        // Any value outside 1 to 6, such as 0, falls back to the first entry: the
                        // family-default entry for family panels, MLO otherwise.
                        if(!IsiMainDisconnectTypeValid(iMainDisconnectType))
                        {
                            MainDisconnectTypeSelectedItem = r.First();
                        }
                    }
                    else
                    {
                        // Differing values still collapse to the family-default entry when this is
                        // a family panel and each panel stores 1, 2 or 3; for non-family panels
                        // the lambda is always false, so Varies is chosen.
                        if (SelectedPanels.All(x => 
                            IsFamilyPanel && (x.InfoPanelClassObject.GetInt("iMainDisconnectType") == 2 ||
                            x.InfoPanelClassObject.GetInt("iMainDisconnectType") == 3 ||
                            x.InfoPanelClassObject.GetInt("iMainDisconnectType") == 1)))
                        {
                            MainDisconnectTypeSelectedItem = r.First();
                        }
                        else
                        {
                            r.Insert(0, EditMultiUtil.Varies);
                            MainDisconnectTypeSelectedItem = EditMultiUtil.Varies;
                        }
                    }
                        

                    TurnOff_IgnoreSave_UpdatingField(b);
                    return r;
                }
            }
        }

        /// <summary>
        /// Accepts the stored disconnect-type integers 1 to 6, checked in the pairs 4/1, 5/2 and
        /// 6/3; every other value returns false.
        /// </summary>
        private bool IsiMainDisconnectTypeValid(int iMainDisconnectType)
        {
            if (iMainDisconnectType == 4 ||
                iMainDisconnectType == 1)
            {
                return true;
            }
            else if (
                iMainDisconnectType == 5 ||
                iMainDisconnectType == 2)
            {
                return true;
            }
            else if (
                iMainDisconnectType == 6 ||
                iMainDisconnectType == 3)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Saves the chosen entry through MainDisconnectTypeSave, toggles the parameter box, and
        /// refreshes everything that depends on the disconnect type.
        /// </summary>
        public string MainDisconnectTypeSelectedItem
        {
            get
            {
                return _mainDisconnectTypeSelectedItem;
            }
            set
            {
                _mainDisconnectTypeSelectedItem = value;
                SaveField(MainDisconnectTypeSave, value);
                

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MainDisconnectTypeSharedParameterIsVisible = true;
                }
                else
                {
                    MainDisconnectTypeSharedParameterIsVisible = false;
                }


                // The MLO flags are recomputed before the notifications below, because
                // MainDisconnectAmpsTripBreakerCurveEnabled reads the cached
                // SelectedPanelsContainsMLO value.
                SetSelectedPanelsOnlyMLO();
                SetSelectedPanelsContainsMLO();

                RaisePropertyChanged("MainDisconnectTypeSelectedItem");

                RaisePropertyChanged("MainDisconnectAmpsTripVisible");
                RaisePropertyChanged("MainDisconnectAmpsTripItemSource");
                RaisePropertyChanged("MainDisconnectAmpsTripSelectedItem");
                RaisePropertyChanged("MainDisconnectAmpsTripBreakerCurveEnabled");


                RaisePropertyChanged("MainDisconnectAmpsFrameVisible");
                RaisePropertyChanged("MainDisconnectAmpsFrameItemSource");
                RaisePropertyChanged("MainDisconnectAmpsFrameSelectedItem");

                UpdateOneLine();

                UpdateTCCGraphs();
            }
        }

        /// <summary>
        /// Records a panel's starting disconnect type with the same rules the item-source getter
        /// uses: the use-parameter entry in parameter mode, otherwise the converted name, wrapped
        /// as family default for family panels storing 1, 2 or 3.
        /// </summary>
        private void MainDisconnectTypeInitValue(PanelListItem pli)
        {
            bool IsFamilyPanel = pli.InfoFamilyClassObject.GetInt("iDeviceType") == FamilyOptions.iDevice_panel;
            int iMainDisconnectType = pli.InfoPanelClassObject.GetInt("iMainDisconnectType");
            int iMainDisconnectType_SharedParameter = pli.InfoPanelClassObject.GetInt(PanelFields.iMainDisconnectType_SharedParameter);
            var value = DistributionEquipment.ConvertiMainDisconnectType(iMainDisconnectType);
            if (iMainDisconnectType_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                if (IsFamilyPanel && (iMainDisconnectType == 2 || 
                    iMainDisconnectType == 3 ||
                    iMainDisconnectType == 1))
                {
                    value = DMFamily.FamilyDefault(value);
                }
            }

            InitPanelState_Add(pli.fi, MainDisconnectTypeSave, value);
        }

        /// <summary>
        /// Writes one panel's disconnect type into its panel info and commits it with
        /// SaveDuringTransaction.
        /// </summary>
        private void MainDisconnectTypeSave(PanelListItem pli, string value)
        {
            int i = DistributionEquipment.ConvertsMainDisconnectType(value);

            // A family-default entry is replaced by the integer stored on the panel's family type,
            // looked up by type name as in GetMainDisconnectFamilyValueAsString.
            if (DMFamily.IsFamilyDefault(value))
            {
                int family_type_id = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                i = pli.InfoFamilyClassObject.Info.GetInt(family_type_id, "iPanel_DisconnectType");
            }

            var dminfo = pli.InfoPanelClassObject.Info;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                // Parameter mode stores the flag together with 4 as the panel's own
                // disconnect-type integer.
                pli.InfoPanelClassObject.SetInt(PanelFields.iMainDisconnectType_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoPanelClassObject.SetInt("iMainDisconnectType", 4);
            }
            else
            {
                pli.InfoPanelClassObject.SetInt(PanelFields.iMainDisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetInt("iMainDisconnectType", i);

                // When the stored type is 4 or 1, the main breaker trip and frame size selections
                // are reset to 1 and 2 and their ampacity text is cleared.
                if(i == 4 || 
                    i == 1)
                {
                    pli.InfoPanelClassObject.SetInt("iSizeMainBreakerTrip", 1);
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerTrip", "");

                    pli.InfoPanelClassObject.SetInt("iSizeMainBreakerFrame", 2);
                    pli.InfoPanelClassObject.SetString("sxWireAmpacityMainBreakerFrame", "");
                }
            }
            dminfo.SaveDuringTransaction();

        }

        /// <summary>
        /// Caches whether every selected panel resolves to MLO; an empty selection gives false,
        /// where All alone would return true.
        /// </summary>
        private void SetSelectedPanelsOnlyMLO()
        {
            if(SelectedPanels.Count < 1)
            {
                _selectedPanelsOnlyMLO = false;
            }
            else
            {
                _selectedPanelsOnlyMLO = SelectedPanels.All(x => DistributionEquipment.ConvertiMainDisconnectType(DistributionEquipment.GetMainDisconnectType(x.InfoPanelClassObject.Info, x.fi)) == DistributionEquipment.sMainMLO);
            }
        }

        private bool _selectedPanelsOnlyMLO { get; set; }

        /// <summary>
        /// SelectedPanelsOnlyMLO and SelectedPanelsContainsMLO return cached values that the Set
        /// methods refresh after a disconnect-type change or a confirmed parameter dialog.
        /// </summary>
        private bool SelectedPanelsOnlyMLO => _selectedPanelsOnlyMLO;

        private bool _selectedPanelsContainsMLO { get; set; }
        /// <summary>
        /// Caches whether any selected panel resolves to MLO; false when nothing is selected.
        /// </summary>
        private void SetSelectedPanelsContainsMLO()
        {
            if (SelectedPanels.Count < 1)
            {
                _selectedPanelsContainsMLO = false;
            }
            else
            {
                _selectedPanelsContainsMLO = SelectedPanels.Any(x => DistributionEquipment.ConvertiMainDisconnectType(DistributionEquipment.GetMainDisconnectType(x.InfoPanelClassObject.Info, x.fi)) == DistributionEquipment.sMainMLO);

            }
        }
        private bool SelectedPanelsContainsMLO => _selectedPanelsContainsMLO;

        private bool mainDisconnectTypeSharedParameterIsVisible { get; set; }
        /// <summary>
        /// The stored flag is combined with MainDisconnectTypeVisible, so the parameter box stays
        /// hidden when a transformer is selected even if the flag is true.
        /// </summary>
        public bool MainDisconnectTypeSharedParameterIsVisible
        {
            get
            {
                return mainDisconnectTypeSharedParameterIsVisible && MainDisconnectTypeVisible;
            }
            set
            {
                mainDisconnectTypeSharedParameterIsVisible = value;
                RaisePropertyChanged("MainDisconnectTypeSharedParameterIsVisible");

            }
        }

        private DMSharedParameterClass mainDisconnectTypeSharedParameterClassObject { get; set; }
        /// <summary>
        /// Display text for the chosen disconnect parameter, or empty when none is set. Before
        /// reading DialogDisplay the getter labels the parameter by its value: any non-empty value
        /// starts as MLO, "1" becomes breaker and "2" fuse; an empty value keeps the existing
        /// label.
        /// </summary>
        public string MainDisconnectTypeSharedParameterText
        {
            get
            {
                if (mainDisconnectTypeSharedParameterClassObject == null) return "";

                if (mainDisconnectTypeSharedParameterClassObject.Value != "") mainDisconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainMLO;
                if (mainDisconnectTypeSharedParameterClassObject.Value == "1") mainDisconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainBreaker;
                if (mainDisconnectTypeSharedParameterClassObject.Value == "2") mainDisconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainFuse;
                return mainDisconnectTypeSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Same rule as the bus-amps picker: one panel, or all panels of the first panel's family
        /// type.
        /// </summary>
        public bool MainDisconnectTypeSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;

                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;

                return false;
            }
        }
        public ICommand MainDisconnectTypeSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the parameter picker with the MLO note shown. On a confirmed choice the parameter
        /// is stored and applied through MainDisconnectTypeSharedParameterSave, the MLO flags are
        /// recomputed, the label is set from the first panel's resolved type, and the trip and
        /// frame properties, one-line, TCC graphs and feeder-size cache are refreshed; a cancelled
        /// dialog changes nothing.
        /// </summary>
        public void MainDisconnectTypeSharedParameter(object obj)
        {
            // Dereferences mainDisconnectTypeSharedParameterClassObject, which the item-source
            // getter assigns when every selected panel uses a parameter, as does an earlier
            // confirmed dialog.
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, mainDisconnectTypeSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewmodel = new SelectSharedParamViewModel(model);
            viewmodel.NoteIsVisible = true;
            viewmodel.NoteText = SelectSharedParamViewModel.SpecialNotes.MLO;
            SelectSharedParamView view = new SelectSharedParamView(viewmodel);
            bool? res = view.ShowDialog();

            if (res == true)
            {
                mainDisconnectTypeSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("MainDisconnectTypeSharedParameterText");

                SaveField(MainDisconnectTypeSharedParameterSave, mainDisconnectTypeSharedParameterClassObject.Name);

                // Recomputed after the save and before the notifications, since the trip-curve
                // property reads the cached MLO flag.
                SetSelectedPanelsOnlyMLO();
                SetSelectedPanelsContainsMLO();

                mainDisconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.ConvertiMainDisconnectType(DistributionEquipment.GetMainDisconnectType(FirstSelectedPanelInfo, FirstSelectedFamilyInstance));
                RaisePropertyChanged("MainDisconnectTypeSelectedItem");

                RaisePropertyChanged("MainDisconnectAmpsTripVisible");
                RaisePropertyChanged("MainDisconnectAmpsTripItemSource");
                RaisePropertyChanged("MainDisconnectAmpsTripSelectedItem");
                RaisePropertyChanged("MainDisconnectAmpsTripBreakerCurveEnabled");

                RaisePropertyChanged("MainDisconnectAmpsFrameVisible");
                RaisePropertyChanged("MainDisconnectAmpsFrameItemSource");
                RaisePropertyChanged("MainDisconnectAmpsFrameSelectedItem"); 

                UpdateOneLine();

                UpdateTCCGraphs();

                ClearCacheAndUpdateFeederSize();
            }
        }

        /// <summary>
        /// Stores the chosen parameter's SaveString on the panel and commits it, then calls
        /// UpdatePanelParameters for the element; bDisplayError is passed by reference, so that
        /// call can change it.
        /// </summary>
        private void MainDisconnectTypeSharedParameterSave(PanelListItem pli, string value)
        {
            var dminfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sMainDisconnectType_SharedParameter, mainDisconnectTypeSharedParameterClassObject.SaveString);
            dminfo.SaveDuringTransaction();

            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        /// <summary>
        /// Breaker-curve controls are disabled when any selected panel is MLO, judged from the
        /// cached flag.
        /// </summary>
        public bool MainDisconnectAmpsTripBreakerCurveEnabled => !SelectedPanelsContainsMLO;

        public ICommand MainDisconnectAmpsTripBreakerCurve_Click { get; set; }
        
    }
}
