/*
 * Handles the main disconnect trip setting when several panels are edited together: the choice
 * list and selection, each panel's starting value, saving a chosen value into each panel's stored
 * fields, picking a shared parameter, and opening the breaker curve dialog. The item source getter
 * derives the selection from the panels' stored trip code, wire ampacity key and shared-parameter
 * flag. Assigning the selection saves through MainDisconnectAmpsTripSave, resizes the panels and
 * redraws the time-current graphs. MainDisconnectAmpsTripSave writes the code, key and flag fields
 * that the getter and MainDisconnectAmpsTripInitValue read back. The shared-parameter object set
 * by the getter is reused by the text property, the picker dialog and the shared-parameter save.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel
    {
        //Main TCC
        public void MainDisconnectAmpsTripBreakerCurve(object obj)
        {
            // Collects every selected panel's main disconnect trip amps, then stops when
            // SelectBreakerCurveViewModel.AreAmpsAndVoltageTheSame rejects the set or the curve
            // model is not ready. Those early returns also skip UpdateTCCGraphs. The curve object
            // is disposed at the end of this block, after the modal dialog closes.
            using (TimeCurrentCurve tcc = new TimeCurrentCurve())
            {
                bool bDisplay = false;
                var fiList = new List<FamilyInstance>(SelectedPanels.Select(x => x.fi));
                // bDisplay is passed by reference to every GetMainDisconnectTrip call, including
                // the call for the first panel below.
                var ampsList = new List<int>(SelectedPanels.Select(x => DistributionEquipment.GetMainDisconnectTrip(x.InfoPanelClassObject.Info, x.fi, ref bDisplay)));
                if (!SelectBreakerCurveViewModel.AreAmpsAndVoltageTheSame(fiList, ampsList))
                    return;
                // The dialog's view model gets the full instance list but only the first panel's
                // trip amps.
                var vm = new SelectBreakerCurveViewModel(doc, fiList, tcc, DistributionEquipment.GetMainDisconnectTrip(FirstSelectedPanelListItem.InfoPanelClassObject.Info, FirstSelectedFamilyInstance, ref bDisplay));
                if (!vm.CurveModel.IsReady)
                    return;

                var dialog = new SelectBreakerCurve(vm);
                dialog.ShowDialog();
            }

            // Runs only when the dialog was actually shown.
            UpdateTCCGraphs();
        }

        /// <summary>
        /// Set by the item source getter: false for any MLO in the selection, true otherwise.
        /// </summary>
        public bool MainDisconnectAmpsTripIsEnabled { get; set; }
        public bool MainDisconnectAmpsTripVisible => !SelectedPanelsContainsXFMR;

        /// <summary>
        /// Returns the family type's trip value as display text. A shared-parameter flag on the
        /// type row wins, trip setting 1 gives the bus amps label, and any other setting gives the
        /// family ampacity number as text.
        /// </summary>
        private string GetMainDisconnectTripFamilyValueAsString(PanelListItem pli)
        {
            int index = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iMainDisconnectTrip = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting);
            int iMainDisconnectTripAmpacity = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity);
            int iMainDisconnectTrip_SharedParameter = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter);
            string sMainDisconnectTrip_SharedParameter = pli.InfoFamilyClassObject.Info.GetString(index, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter);
            if (iMainDisconnectTrip_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                var sharedParam = new DMSharedParameterClass(pli.fi, sMainDisconnectTrip_SharedParameter);
                return sharedParam.ToString();
            }
            else if (iMainDisconnectTrip == 1) //bus amps
                return Display_Strings.sMainTripBusAmps;
            else
                return iMainDisconnectTripAmpacity.ToString();
        }
            
        /// <summary>
        /// Like the frame list, this getter sets the selection, the enabled flag and
        /// shared-parameter visibility on each read, and returns null when nothing is selected or a
        /// transformer is selected. Because the selected-item setter returns early on an unchanged
        /// value, reading this list again saves and resizes only when the derived selection
        /// changes.
        /// </summary>
        public List<string> MainDisconnectAmpsTripItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) return null;
                if (SelectedPanelsContainsXFMR) return null;

                // The selection assignments below run between this call and
                // TurnOff_IgnoreSave_UpdatingField(b), and the flag is handed back on both return
                // paths.
                bool b = TurnOn_IgnoreSave_UpdatingField();
                List<string> collection = new List<string>(Model.WireAmpacitiesMainBreakerTrip);                
                // The shared-parameter option sits after the first model entry. Family-default and
                // Varies entries are later inserted in front of it at index 0.
                collection.Insert(1, FamilyOptions.sSharedParameter_UseParameter);

                // An MLO selection also hides the shared-parameter field here, and the list
                // shrinks to the one disabled label.
                if (SelectedPanelsContainsMLO)
                {
                    if (SelectedPanelsOnlyMLO)
                    {
                        MainDisconnectAmpsTripSelectedItem = DistributionEquipment.sMainMLO;
                    }
                    else
                    {
                        MainDisconnectAmpsTripSelectedItem = EditMultiUtil.Varies;
                    }
                    
                    collection = new List<string> { MainDisconnectAmpsTripSelectedItem };
                    MainDisconnectAmpsTripIsEnabled = false;
                    MainDisconnectTripSharedParameterIsVisible = false;
                    RaisePropertyChanged("MainDisconnectAmpsTripIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(b);

                    return collection;
                }
                else
                {
                    MainDisconnectAmpsTripIsEnabled = true;
                    RaisePropertyChanged("MainDisconnectAmpsTripIsEnabled");
                    bool IsFamilyPanel = false;
                    // The family-default entry appears only when every selected family is a panel
                    // device. It wraps Varies when the panels' family values differ.
                    if (SelectedPanels.All(x => x.InfoFamilyClassObject.GetInt(FK.iDeviceType) == FamilyOptions.iDevice_panel))
                    {
                        IsFamilyPanel = true;
                        string familyDefault = GetMainDisconnectTripFamilyValueAsString(FirstSelectedPanelListItem);
                        if (!SelectedPanels.All(x => GetMainDisconnectTripFamilyValueAsString(x) == familyDefault))
                        {
                            familyDefault = EditMultiUtil.Varies;
                        }
                        collection.Insert(0, DMFamily.FamilyDefault(familyDefault));
                    }
                    int iMainDisconnectTrip = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerTrip);
                    string sxWireAmpacityMainBreakerTrip = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerTrip);

                    MainDisconnectTripSharedParameterIsVisible = false;
                    // The branches are checked in order: all panels on a shared parameter, some on
                    // one (Varies), all with the same trip code and ampacity key, and otherwise
                    // mixed values.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        MainDisconnectTripSharedParameterIsVisible = true;
                        MainDisconnectAmpsTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        var sizeTrip_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sSizeMainBreakerTrip_SharedParameter);
                        // The parameter is resolved against the first instance only when every
                        // panel stores the same name. Otherwise a placeholder showing Varies backs
                        // MainDisconnectTripSharedParameterText.
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sSizeMainBreakerTrip_SharedParameter) == sizeTrip_SharedParameter))
                        {
                            mainDisconnectTripSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sizeTrip_SharedParameter);
                            RaisePropertyChanged("MainDisconnectTripSharedParameterText");
                        }
                        else
                        {
                            mainDisconnectTripSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                            mainDisconnectTripSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("MainDisconnectTripSharedParameterText");
                        }
                    }
                    else if (SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        collection.Insert(0, EditMultiUtil.Varies);
                        MainDisconnectAmpsTripSelectedItem = EditMultiUtil.Varies;
                    }
                    else if (
                    SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerTrip) == iMainDisconnectTrip && x.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerTrip) == sxWireAmpacityMainBreakerTrip)
                        )
                    {
                        // These codes mirror MainDisconnectAmpsTripSave. On family panels, family
                        // default stores 1, bus amps stores 3 and amps store 4. On other panels,
                        // bus amps stores 1 and amps store 2. So family codes 1 or 2 pick the
                        // first entry (the family default), and code 3, or 1 on a non-family
                        // panel, picks bus amps.
                        if (IsFamilyPanel && (iMainDisconnectTrip == 1 || iMainDisconnectTrip == 2))
                        {
                            MainDisconnectAmpsTripSelectedItem = collection.First();
                        }
                        else if (iMainDisconnectTrip == 3 || iMainDisconnectTrip == 1)
                        {
                            MainDisconnectAmpsTripSelectedItem = Display_Strings.sMainTripBusAmps;
                        }
                        else
                        {
                            // A key such as one stored by the amps branch of the save is mapped
                            // back to its ampacity number. An empty key falls back to the first
                            // list entry.
                            if (sxWireAmpacityMainBreakerTrip != "")
                            {
                                var index = Model.tblWireAmpacity.GetFieldInt(FK.sxWireAmpacity, sxWireAmpacityMainBreakerTrip, "", ref bDisplayError);
                                MainDisconnectAmpsTripSelectedItem = Model.tblWireAmpacity.GetFieldInt(FK.iAmpacity, index).ToString();
                            }
                            else
                            {
                                MainDisconnectAmpsTripSelectedItem = collection.First();
                            }
                        }
                    }
                    else
                    {
                        // Mixed codes still resolve to the family-default entry when all panels
                        // are family panels on code 1 or 2.
                        if (SelectedPanels.All(x => IsFamilyPanel && (x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerTrip) == 1 || x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerTrip) == 2)))
                        {
                            MainDisconnectAmpsTripSelectedItem = collection.First();
                        }
                        else
                        {
                            collection.Insert(0, EditMultiUtil.Varies);
                            MainDisconnectAmpsTripSelectedItem = EditMultiUtil.Varies;
                        }
                    }
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return collection;
                }
            }
        }
        public string MainDisconnectAmpsTripSelectedItem
        {
            get
            {
                return _mainDisconnectAmpsTripSelectedItem;
            }
            set
            {
                // An unchanged value returns at once, so no save, panel resize or graph update
                // happens. A new value goes to SaveField with MainDisconnectAmpsTripSave, then
                // UpsizePanels and UpdateTCCGraphs run in that order.
                if (_mainDisconnectAmpsTripSelectedItem == value) return;

                _mainDisconnectAmpsTripSelectedItem = value;
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MainDisconnectTripSharedParameterIsVisible = true;
                }
                else
                {
                    MainDisconnectTripSharedParameterIsVisible = false;
                }

                SaveField(MainDisconnectAmpsTripSave, value);
                RaisePropertyChanged("MainDisconnectAmpsTripSelectedItem");

                UpsizePanels(true, true);

                UpdateTCCGraphs();
            }
        }
        /// <summary>
        /// Computes one panel's starting trip string with the same code mapping as the item source
        /// getter, and records it with InitPanelState_Add against MainDisconnectAmpsTripSave.
        /// </summary>
        private void MainDisconnectAmpsTripInitValue(PanelListItem pli)
        {
            bool IsFamilyPanel = pli.InfoFamilyClassObject.GetInt(FK.iDeviceType) == FamilyOptions.iDevice_panel;
            int iMainDisconnectTrip = pli.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerTrip);
            int iMainDisconnectTrip_SharedParameter = pli.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter);
            string value = "";
            if (iMainDisconnectTrip_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (IsFamilyPanel && (iMainDisconnectTrip == 1 || iMainDisconnectTrip == 2))
            {
                // A fixed text inside the family-default wrapper is stored, not the family's
                // ampacity.
                value = DMFamily.FamilyDefault("Does not matter");
            }
            else if (iMainDisconnectTrip == 3 || iMainDisconnectTrip == 1)
            {
                value = Display_Strings.sMainTripBusAmps;
            }
            else
            {
                string sxWireAmpacityMainBreakerTrip = pli.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerTrip);
                // Uses a table built from the document's data storage rather than
                // Model.tblWireAmpacity.
                DMTable tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), (ElementInfo.GetDocumentDataStorage(doc)));
                var index = tblWireAmpacity.GetFieldInt(FK.sxWireAmpacity, sxWireAmpacityMainBreakerTrip, "", ref bDisplayError);
                value = tblWireAmpacity.GetFieldInt(FK.iAmpacity, index).ToString();
            }

            InitPanelState_Add(pli.fi, MainDisconnectAmpsTripSave, value);
        }

        /// <summary>
        /// Writes a chosen trip value into one panel's stored fields. Code 1 is written for main
        /// disconnect types 4 or 1, for a shared parameter, for family default on a family panel,
        /// and for bus amps on a non-family panel. Code 3 is written for bus amps and code 4 for
        /// amps on a family panel, and code 2 for amps on a non-family panel. Every branch ends
        /// with SaveDuringTransaction.
        /// </summary>
        private void MainDisconnectAmpsTripSave(PanelListItem pli, string value)
        {
            DMElementInfo elementInfoPanel = pli.InfoPanelClassObject.Info;

            //if MD uses overcurrent, then we use the same classes for sizing as any other overcurrent device, skipping some the family user selection below
            int iMainDisconnectType = DistributionEquipment.GetMainDisconnectType(elementInfoPanel, pli.fi);
            // These types disregard the chosen value and reset the trip fields to code 1, standard
            // input and empty strings.
            if (iMainDisconnectType == 4 || iMainDisconnectType == 1) //4 = Family Specified, 1 = Circuit Protective Device Specified
            {
                pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 1);
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, "");
                elementInfoPanel.SaveDuringTransaction();
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                // The stored shared parameter name is left as it is.
                // MainDisconnectTripSharedParameterSave writes it separately.
                pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 1);
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, "");
                elementInfoPanel.SaveDuringTransaction();
            }
            else if (pli.InfoFamilyClassObject.Info.GetInt(FK.iDeviceType) == FamilyOptions.iDevice_panel)
            {
                if (DMFamily.IsFamilyDefault(value))
                {
                    // Reads the trip ampacity from the family type's row, found the same way as in
                    // GetMainDisconnectTripFamilyValueAsString.
                    var index = pli.InfoFamilyClassObject.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    var iPanel_DisconnectTripAmpacity = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity);
                    pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 1);
                    // For family default, the family's trip ampacity is turned into an exact-match
                    // wire ampacity key.
                    pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(iPanel_DisconnectTripAmpacity, pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                    elementInfoPanel.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sMainTripBusAmps)
                {
                    pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 3);
                    pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, "");
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                    elementInfoPanel.SaveDuringTransaction();
                }
                else
                {
                    pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 4);
                    // The display text is parsed with DMUtil.atoi and mapped to an exact-match
                    // wire ampacity key with conductor sizing option 1 for this instance, so "400"
                    // is looked up as 400 amps.
                    pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                    pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                    elementInfoPanel.SaveDuringTransaction();
                }
            }
            else if (value == Display_Strings.sMainTripBusAmps)
            {
                pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 1);
                pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, "");
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                elementInfoPanel.SaveDuringTransaction();
            }
            else
            {
                pli.InfoPanelClassObject.SetInt(FK.iSizeMainBreakerTrip, 2);
                // A null value stores an empty key instead of looking one up.
                if (value != null)
                    pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError));
                else
                    pli.InfoPanelClassObject.SetString(FK.sxWireAmpacityMainBreakerTrip, "");
                pli.InfoPanelClassObject.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");
                elementInfoPanel.SaveDuringTransaction();
            }
        }

        // MainDisconnectTripSharedParameter
        private bool mainDisconnectTripSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Every set raises a change notification, even when the value is the same.
        /// </summary>
        public bool MainDisconnectTripSharedParameterIsVisible
        {
            get
            {
                return mainDisconnectTripSharedParameterIsVisible;
            }
            set
            {
                mainDisconnectTripSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(MainDisconnectTripSharedParameterIsVisible));
            }
        }
        /// <summary>
        /// Set by the item source getter or by the picker dialog. Until then it is null, and the
        /// text property returns an empty string.
        /// </summary>
        private DMSharedParameterClass mainDisconnectTripSharedParameterClassObject { get; set; }
        public string MainDisconnectTripSharedParameterText
        {
            get
            {
                if (mainDisconnectTripSharedParameterClassObject == null) return "";
                return mainDisconnectTripSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Editing is allowed for a single panel, or when every selected instance has the same
        /// family type id as the first.
        /// </summary>
        public bool MainDisconnectTripSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;
                else if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                else return false;
            }
        }
        public ICommand MainDisconnectTripSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared parameter picker seeded with the current object's SaveString, so the
        /// object set by the item source getter must exist first. On OK, the picked parameter
        /// replaces it, the text is refreshed, its name goes to SaveField with
        /// MainDisconnectTripSharedParameterSave, and ClearCacheAndUpdateFeederSize runs last. On
        /// cancel nothing changes.
        /// </summary>
        public void MainDisconnectTripSharedParameter(object obj)
        {
            var model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, mainDisconnectTripSharedParameterClassObject.SaveString);
            var vm = new SelectSharedParamViewModel(model);
            var dialog = new SelectSharedParamView(vm);
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                mainDisconnectTripSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(MainDisconnectTripSharedParameterText));
                SaveField(MainDisconnectTripSharedParameterSave, mainDisconnectTripSharedParameterClassObject.Name);

                ClearCacheAndUpdateFeederSize();
            }
        }
        /// <summary>
        /// Does not use value: it writes the SaveString of the object chosen in the picker, so each
        /// panel receives the same parameter. It then saves and calls UpdatePanelParameters for the
        /// instance.
        /// </summary>
        private void MainDisconnectTripSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo elementInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, mainDisconnectTripSharedParameterClassObject.SaveString);
            elementInfo.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }
    }
}
