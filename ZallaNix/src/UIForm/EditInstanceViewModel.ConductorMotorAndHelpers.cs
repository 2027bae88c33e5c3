/*
 * Edits breaker (OCP trip) size, conductor size and motor short-circuit settings for the selected
 * panel devices, with the helper types those edits use. Each editable field has an InitValue
 * method that works out a device's starting display text and registers it with InitPanelState_Add,
 * and a Save callback that writes the per-instance info fields and calls SaveDuringTransaction.
 * Property setters and dialog commands pass a Save callback and a value to SaveField. A field can
 * also be switched to shared-parameter mode, which sets a flag and stores the parameter string
 * picked in a dialog. With several devices selected, values that differ are shown as
 * EditMultiUtil.Varies.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        #region OCP Trip

        /// <summary>
        /// Works out the starting breaker-size text for one device and registers it, with
        /// OCPTripSave as its callback, through InitPanelState_Add. Shared-parameter mode wins
        /// first. Otherwise the stored integer is looked up in the breaker-size text map, and if it
        /// is not found the text comes from GetBreakerSizeFromInfo.
        /// </summary>
        private void OCPTripInitValue(PanelListItem pli)
        {
            string value = "DEFAULT";

            // Every branch below overwrites the "DEFAULT" placeholder, so it never reaches
            // InitPanelState_Add.
            int iOverride = pli.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iBreakerSize_SharedParameter);
            if (pli.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iBreakerSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (model.iEqu_breakerSizeToString.ContainsKey(iOverride))
            {
                value = model.iEqu_breakerSizeToString[iOverride];
            }
            else
            {
                value = GetBreakerSizeFromInfo(pli);
            }

            InitPanelState_Add(pli.fi, OCPTripSave, value);
        }
        /// <summary>
        /// Writes a chosen breaker-size text back to one device's info. A null value leaves the
        /// device unchanged.
        /// </summary>
        private void OCPTripSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            // Shared-parameter mode turns the flag on, resets the override code to the automatic
            // family default and clears the custom size string, so values from an earlier manual
            // entry are not kept.
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iBreakerSize_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iBreakerSizeOverride, FamilyOptions.iEqu_breakerSize_auto_familyDefault);
                pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sxBreakerSize, "");
                info.SaveDuringTransaction();
            }
            else
            {
                // Any other text switches the device back to standard input and maps the text to
                // an override code plus an optional size string. Both are written together below.
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iBreakerSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                int iBreakerSizeOverride = 14;
                string sBreakerSizeOverride = "";
                // Family-default text stores code 14, the same code the variable starts with.
                if (DMFamily.IsFamilyDefault(value))
                {
                    iBreakerSizeOverride = 14;
                }
                else if (model.sEqu_breakerSizeToInt.ContainsKey(value))
                {
                    iBreakerSizeOverride = model.sEqu_breakerSizeToInt[value];
                }
                else
                {
                    // Text not found in the size map is stored as code 7. It is read as whole amps
                    // with DMUtil.atoi and resolved to an exact-match ampacity string, using the
                    // size option of the first configured conductor. A text such as "225" goes
                    // down this path.
                    iBreakerSizeOverride = 7;

                    bool bError = false;
                    ConductorOption DefaultConductor = model.Conductor_Options.Conductors.First();
                    sBreakerSizeOverride = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, false, true, false, DefaultConductor.SizeOption, pli.fi.Name, ref bError);
                }

                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iBreakerSizeOverride, iBreakerSizeOverride);
                pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sxBreakerSize, sBreakerSizeOverride);
                info.SaveDuringTransaction();
            }
        }

        private bool ocpTripSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Raises change notification on every set, even when the value has not changed.
        /// </summary>
        public bool OCPTripSharedParameterIsVisible
        {
            get
            {
                return this.ocpTripSharedParameterIsVisible;
            }
            set
            {
                this.ocpTripSharedParameterIsVisible = value;
                this.RaisePropertyChanged("OCPTripSharedParameterIsVisible");
            }
        }

        private DMSharedParameterClass ocpTripSharedParameterClassObject { get; set; }
        /// <summary>
        /// Returns an empty string until a shared parameter has been chosen or loaded; after that
        /// it returns the parameter's dialog display text.
        /// </summary>
        public string OCPTripSharedParameterText
        {
            get
            {
                if (ocpTripSharedParameterClassObject == null) return "";
                else return ocpTripSharedParameterClassObject.DialogDisplay;
            }

        }

        /// <summary>
        /// Follows SharedParameterButtonIsEnabled. The property raises no change notification of
        /// its own.
        /// </summary>
        public bool OCPTripSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }

        /// <summary>
        /// The breaker-curve button is always enabled.
        /// </summary>
        public bool OCPTripBreakerCurveEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Brings the first selected instance's project data up to date before the curve dialog
        /// reads it. Non-editable instances are skipped entirely.
        /// </summary>
        private void UpdateProject()
        {
            if (!FirstSelectedFamilyInstance.IsEditable()) return;
            // The fixture info and every connected circuit are updated inside one transaction, so
            // they commit or fail together. Instances with no MEP model only get their fixture
            // info updated.
            using (Transaction t = new Transaction(Doc, "UpdateOneLineDiagram"))
            {
                t.Start();
                DistributionEquipment.SetFixtureInfo(FirstSelectedFamilyInstance);
                if (FirstSelectedFamilyInstance.MEPModel != null)
                    foreach (ElectricalSystem es in FirstSelectedFamilyInstance.MEPModel.GetElectricalSystems())
                    {
                        DistributionEquipment.UpdateCircuit(es);
                    }
                t.Commit();
            }

            // The one-line diagram transfer and the time-current graph refresh run after the
            // commit, outside the transaction.
            OneLineDiagram.TransferDataFromEquipment(FirstSelectedFamilyInstance);
            TimeCurrentCurve.UpdateGraphList(Doc, FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.Info);
        }

        public ICommand OCPTripBreakerCurve_Click { get; set; }
        /// <summary>
        /// Refreshes project data, then opens the breaker-curve selection dialog for the selected
        /// devices. The TimeCurrentCurve is disposed when the modal dialog closes.
        /// </summary>
        public void OCPTripBreakerCurve(object obj)
        {
            UpdateProject();

            if (FirstSelectedFamilyInstance != null)
            {
                using (TimeCurrentCurve tcc = new TimeCurrentCurve())
                {
                    bool bDisplayError = false;
                    List<FamilyInstance> fiList = new List<FamilyInstance>(SelectedDevices.Select(x => x.fi));
                    // Breaker sizes are read in the same order as fiList, so index i in both lists
                    // refers to the same device. bDisplayError is shared by reference across every
                    // call in this method.
                    List<int> breakerSizes = new List<int>(SelectedDevices.Select(x => Device.GetBreakerSize(x.fi, ref bDisplayError)));

                    // The dialog is not opened when the selected devices differ in amps or
                    // voltage.
                    if (!SelectBreakerCurveViewModel.AreAmpsAndVoltageTheSame(fiList, breakerSizes))
                    {
                        return;
                    }

                    SelectBreakerCurveViewModel selectBreakerCurveVM = new SelectBreakerCurveViewModel(Doc, fiList, tcc, Device.GetBreakerSize(FirstSelectedFamilyInstance, ref bDisplayError), false, 1);
                    // The dialog is also not opened when the curve model could not be prepared.
                    if (!selectBreakerCurveVM.CurveModel.IsReady)
                    {
                        return;
                    }
                    SelectBreakerCurve selectBreakerCurve = new SelectBreakerCurve(selectBreakerCurveVM);
                    selectBreakerCurve.ShowDialog();
                }
            }
        }

        public ICommand OCPTripSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker, seeded with the current parameter's save string.
        /// ocpTripSharedParameterClassObject must already be set here, because its SaveString is
        /// read before the dialog opens.
        /// </summary>
        public void OCPTripSharedParameter(object obj)
        {
            SelectSharedParamModel params_selectSharedParamModel = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, ocpTripSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel params_selectSharedParamVM = new SelectSharedParamViewModel(params_selectSharedParamModel);
            SelectSharedParamView params_selectSharedParamView = new SelectSharedParamView(params_selectSharedParamVM);
            // GetValueOrDefault treats a null dialog result the same as cancel, so only an OK
            // result changes anything.
            if (params_selectSharedParamView.ShowDialog().GetValueOrDefault())
            {
                ocpTripSharedParameterClassObject = params_selectSharedParamModel.SelectedParameter;
                this.RaisePropertyChanged("OCPTripSharedParameterText");

                // The field is assigned before SaveField runs, because OCPTripSharedParameterSave
                // ignores its value argument and writes this field's SaveString.
                SaveField(OCPTripSharedParameterSave, ocpTripSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Stores the chosen shared parameter's save string on one device. The name passed in as
        /// value is not used.
        /// </summary>
        private void OCPTripSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sBreakerSize_SharedParameter, ocpTripSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
        }

        #endregion OCP Trip

        #region Conductor

        /// <summary>
        /// The conductor combo box is always enabled.
        /// </summary>
        public bool CondutorComboBoxIsEnabled
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// Builds the family-type conductor text shown as the family-default choice, read from the
        /// instance symbol's sizing info. A shared parameter shows its display text, a custom
        /// method shows its stored size string, and any other method maps its integer key to a size
        /// name. Each result is wrapped by DMFamily.FamilyDefault.
        /// </summary>
        private string GetConductorFamilyDisplay(PanelListItem pli)
        {
            EquipmentSizingInfo esInfo = new EquipmentSizingInfo();
            esInfo.Get(pli.fi.Symbol);

            if (esInfo.iWireSize_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                string sSharedParamString = esInfo.sWireSize_SharedParameter;
                DMSharedParameterClass sharedParameter = new DMSharedParameterClass(pli.fi, sSharedParamString);
                return DMFamily.FamilyDefault(sharedParameter.DialogDisplay);
            }
            else if (esInfo.iWireSizeMethod == FamilyOptions.iEqu_wireSize_custom || esInfo.iWireSizeMethod == FamilyOptions.iEqu_wireSize_custom_familyDefault)
            {
                return DMFamily.FamilyDefault(esInfo.sxWireSize);
            }
            else
            {
                return DMFamily.FamilyDefault(DMUtil.IntKeyToString(esInfo.iWireSizeMethod, FamilyOptions.iEqu_wireSize_familyDefault, FamilyOptions.sEqu_wireSize));
            }
        }

        /// <summary>
        /// Builds the conductor choice list. Reading it also sets ConductorSelectedItem, the
        /// shared-parameter visibility and, in shared-parameter mode, the shared-parameter object,
        /// based on every selected device. An empty selection returns an empty list and changes
        /// nothing.
        /// </summary>
        public List<string> ConductorItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return new List<string>();
                // The using block ends the SuspendFieldSave scope on every return path. The
                // ConductorSelectedItem assignments below run while it is active.
                using (var suspension = SuspendFieldSave())
                {
                    List<string> options = new List<string>();
                    // List.Remove drops only the first "Custom" entry. The use-parameter choice
                    // and the ampacity-table conductors are then appended after the standard size
                    // names.
                    options.AddRange(FamilyOptions.sEqu_wireSize);
                    options.Remove("Custom");
                    options.Add(FamilyOptions.sSharedParameter_UseParameter);
                    options.AddRange(model.sWireAmpacitiesEquConductors);

                    // For all-equipment selections a family-default entry goes first. It becomes a
                    // wrapped Varies entry when the devices' family conductor texts differ.
                    if (AllDevicesAreEquipment)
                    {
                        string conductorDefault = GetConductorFamilyDisplay(FirstSelectedPanelListItem);
                        if (!SelectedDevices.All(x => GetConductorFamilyDisplay(x) == conductorDefault))
                        {
                            conductorDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                        }
                        options.Insert(0, conductorDefault);
                    }

                    // These two flags detect mixed shared-parameter use. For example, with two
                    // devices where only one uses a parameter, Any is true and All is false.
                    bool bAllDevices_UseConductorParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iWireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                    bool bAnyDevices_UseConductorParameter = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iWireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);

                    int iOverride = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iWireSizeOverride);
                    bool bAllSameConducorListOverride = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iWireSizeOverride) == iOverride);
                    bool bAnyDevices_UsesSameConducor = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iWireSizeOverride) == iOverride);


                    // && binds tighter than ||, so Varies is chosen when shared-parameter use is
                    // mixed, or when some device's override code matches the first device's but
                    // not all do. Varies goes in at index 0 and is selected.
                    if (bAnyDevices_UseConductorParameter && !bAllDevices_UseConductorParameter
                        || (bAnyDevices_UsesSameConducor) && !bAllSameConducorListOverride)
                    {
                        options.Insert(0, EditMultiUtil.Varies);
                        this.ConductorSelectedItem = options.First();
                        this.ConductorSharedParameterIsVisible = false;
                        return options;
                    }

                    // When every device uses a shared parameter, the parameter text is shown only
                    // if all devices store the same parameter string. Otherwise a placeholder
                    // parameter set to Varies is shown.
                    if (bAllDevices_UseConductorParameter)
                    {
                        this.ConductorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        this.ConductorSharedParameterIsVisible = true;
                        string sSharedParameter = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.sWireSize_SharedParameter);
                        if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sWireSize_SharedParameter) == sSharedParameter))
                        {
                            this.conductorSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sSharedParameter);
                            this.RaisePropertyChanged("ConductorSharedParameterText");
                        }
                        else
                        {
                            DMSharedParameterClass param = new DMSharedParameterClass();
                            param.Name = EditMultiUtil.Varies;
                            param.SetValueToVaries();
                            this.conductorSharedParameterClassObject = param;
                            this.RaisePropertyChanged("ConductorSharedParameterText");
                        }
                        return options;
                    }
                    else
                    {
                        // Codes 4 and 10 carry a custom size string in sxWireSize. ConductorSave
                        // writes code 4 together with the typed text, so that text comes back here
                        // as the selected item, or Varies if devices differ.
                        if (iOverride == 4 || iOverride == 10)
                        {
                            string sSelect = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.sxWireSize);

                            if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sxWireSize) == sSelect))
                            {
                                options.Insert(0, EditMultiUtil.Varies);
                                sSelect = EditMultiUtil.Varies;
                            }
                            this.ConductorSelectedItem = sSelect;
                            this.ConductorSharedParameterIsVisible = false;
                            return options;
                        }
                        else if (iOverride == 11)
                        {
                            // Code 11 is what ConductorSave stores for family-default text. It
                            // selects the list's first entry, which is the family-default entry
                            // when every device is equipment.
                            this.ConductorSelectedItem = options.First();
                        }
                        else
                        {
                            // Any other code selects its mapped size name.
                            this.ConductorSelectedItem = model.iEqu_wireSizeToString[iOverride];
                        }
                        this.ConductorSharedParameterIsVisible = false;
                        return options;
                    }
                }
            }
        }
        private string conductorSelectedItem { get; set; }
        /// <summary>
        /// Each assignment saves at once through SaveField, then shows the shared-parameter button
        /// only for the use-parameter choice. Change notification is raised last.
        /// </summary>
        public string ConductorSelectedItem
        {
            get
            {
                return conductorSelectedItem;
            }
            set
            {
                conductorSelectedItem = value;
                SaveField(ConductorSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ConductorSharedParameterIsVisible = true;
                }
                else
                {
                    ConductorSharedParameterIsVisible = false;
                }

                this.RaisePropertyChanged("ConductorSelectedItem");
            }
        }
        /// <summary>
        /// Works out the starting conductor text for one device and registers it with
        /// ConductorSave. The order matches OCPTripInitValue: shared-parameter mode first, then the
        /// size-text map. The last fallback uses the device's stored shared-parameter string.
        /// </summary>
        private void ConductorInitValue(PanelListItem pli)
        {
            string value = "DEFAULT";

            int iOverride = pli.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iWireSize_SharedParameter);
            if (pli.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iWireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (model.iEqu_wireSizeToString.ContainsKey(iOverride))
            {
                value = model.iEqu_wireSizeToString[iOverride];
            }
            else
            {
                value = pli.InfoFamilyInstanceClassObject.GetString(InstanceFields.sWireSize_SharedParameter);
            }

            InitPanelState_Add(pli.fi, ConductorSave, value);
        }
        /// <summary>
        /// Writes a chosen conductor text back to one device. A null value leaves the device
        /// unchanged. Shared-parameter mode resets the override to the automatic family default and
        /// clears the custom size string.
        /// </summary>
        private void ConductorSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iWireSize_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iWireSizeOverride, FamilyOptions.iEqu_wireSize_auto_familyDefault);
                pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sxWireSize, "");
                info.SaveDuringTransaction();
            }
            else
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iWireSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                // Family-default text stores code 11, and text found in the size map stores its
                // mapped code.
                int iWireSizeOverride = 11;
                string sWireSizeOverride = "";
                if (DMFamily.IsFamilyDefault(value))
                {
                    iWireSizeOverride = 11;
                }
                else if (model.sEqu_wireSizeToInt.ContainsKey(value))
                {
                    iWireSizeOverride = model.sEqu_wireSizeToInt[value];
                }
                else
                {
                    // Unknown text is kept verbatim in sxWireSize with code 4, which
                    // ConductorItemSource later reads back as the selected item.
                    iWireSizeOverride = 4;
                    sWireSizeOverride = value;
                }

                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iWireSizeOverride, iWireSizeOverride);
                pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sxWireSize, sWireSizeOverride);
                info.SaveDuringTransaction();
            }
        }

        private bool conductorSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Raises change notification on every set. ConductorSelectedItem and ConductorItemSource
        /// both assign it.
        /// </summary>
        public bool ConductorSharedParameterIsVisible
        {
            get
            {
                return this.conductorSharedParameterIsVisible;
            }
            set
            {
                this.conductorSharedParameterIsVisible = value;
                this.RaisePropertyChanged("ConductorSharedParameterIsVisible");
            }
        }
        private DMSharedParameterClass conductorSharedParameterClassObject { get; set; }
        /// <summary>
        /// Returns an empty string when no conductor shared parameter has been set; otherwise it
        /// returns its dialog display text.
        /// </summary>
        public string ConductorSharedParameterText
        {
            get
            {
                if (conductorSharedParameterClassObject == null) return "";
                else return conductorSharedParameterClassObject.DialogDisplay;
            }

        }

        /// <summary>
        /// Follows SharedParameterButtonIsEnabled, as the OCP trip button does.
        /// </summary>
        public bool ConductorSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }

        public ICommand ConductorSharedParameter_Click { get; set; }
        /// <summary>
        /// Same flow as OCPTripSharedParameter: the picker is seeded with the current save string,
        /// and only an OK result updates the field and saves it. The field is assigned before
        /// SaveField, because the save callback reads it.
        /// </summary>
        public void ConductorSharedParameter(object obj)
        {
            SelectSharedParamModel params_selectSharedParamModel = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, conductorSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel params_selectSharedParamVM = new SelectSharedParamViewModel(params_selectSharedParamModel);
            SelectSharedParamView params_selectSharedParamView = new SelectSharedParamView(params_selectSharedParamVM);
            if (params_selectSharedParamView.ShowDialog().GetValueOrDefault())
            {
                conductorSharedParameterClassObject = params_selectSharedParamModel.SelectedParameter;
                this.RaisePropertyChanged("ConductorSharedParameterText");

                SaveField(ConductorSharedParameterSave, conductorSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Writes the chosen conductor parameter's save string. The value argument is not used.
        /// </summary>
        private void ConductorSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sWireSize_SharedParameter, conductorSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
        }

        #endregion

        #region Short Circuit Current (SCC)

        /// <summary>
        /// Motor multiplier and ratio are shown only when every selected device is equipment.
        /// </summary>
        public bool MotorMultiplierIsVisible
        {
            get
            {
                return AllDevicesAreEquipment;
            }
        }
        /// <summary>
        /// Two-step lookup in the family info: the symbol's type name resolves to a family-type
        /// index, and the field is then read for that index.
        /// </summary>
        private int GetiEqu_motorMultiplier(PanelListItem pli)
        {
            int iFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetInt(iFamilyType, ElementInfo.FamilyFields.iEqu_motorMultiplier);
        }
        private double GetdEqu_customMotorMultiplier(PanelListItem pli)
        {
            int iFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetDouble(iFamilyType, ElementInfo.FamilyFields.dEqu_customMotorMultiplier);
        }
        /// <summary>
        /// Summarises the motor multiplier across the selection. An empty selection gives an empty
        /// string.
        /// </summary>
        public string MotorMultiplierText
        {
            get
            {
                if (SelectedDevices.Count == 0) return "";
                string sMotorMultiplier;

                // Code 1 means the device uses a custom multiplier. For example, with codes 1, 1
                // and 0, Any is true and All is false, so the result is Varies.
                bool bAllEqualToCustom = SelectedDevices.All(x => GetiEqu_motorMultiplier(x) == 1);
                if (SelectedDevices.Any(x => GetiEqu_motorMultiplier(x) == 1) && !bAllEqualToCustom)
                {
                    return EditMultiUtil.Varies;
                }
                else if (bAllEqualToCustom)
                {
                    // When every device is custom, the custom values are compared as text. Any
                    // difference gives Varies. When no device is custom the text is "4".
                    sMotorMultiplier = GetdEqu_customMotorMultiplier(FirstSelectedPanelListItem).ToString();
                    if (!SelectedDevices.All(x => GetdEqu_customMotorMultiplier(x).ToString() == sMotorMultiplier))
                    {
                        sMotorMultiplier = EditMultiUtil.Varies;
                    }
                }
                else sMotorMultiplier = "4";

                return sMotorMultiplier;
            }
        }

        /// <summary>
        /// Visibility follows the same all-equipment rule as the motor multiplier.
        /// </summary>
        public bool MotorRaioIsVisible
        {
            get
            {
                return AllDevicesAreEquipment;
            }
        }
        /// <summary>
        /// Uses the same type-index lookup as GetiEqu_motorMultiplier.
        /// </summary>
        private int GetiEqu_motorXR(PanelListItem pli)
        {
            int iFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetInt(iFamilyType, ElementInfo.FamilyFields.iEqu_motorXR);
        }
        private double GetdEqu_customMotorXR(PanelListItem pli)
        {
            int iFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoFamilyClassObject.Info.GetDouble(iFamilyType, ElementInfo.FamilyFields.dEqu_customMotorXR);
        }
        /// <summary>
        /// Works like MotorMultiplierText, reading the XR fields. Code 1 means a custom value, a
        /// mixed selection gives Varies, and the text is "5" when no device is custom.
        /// </summary>
        public string MotorRaioText
        {
            get
            {
                if (SelectedDevices.Count == 0) return "";
                string sMotorXR;

                bool bAllEqualToCustom = SelectedDevices.All(x => GetiEqu_motorXR(x) == 1);
                if (SelectedDevices.Any(x => GetiEqu_motorXR(x) == 1) && !bAllEqualToCustom)
                {
                    return EditMultiUtil.Varies;
                }
                else if (bAllEqualToCustom)
                {
                    sMotorXR = GetdEqu_customMotorXR(FirstSelectedPanelListItem).ToString();
                    if (!SelectedDevices.All(x => GetdEqu_customMotorXR(x).ToString() == sMotorXR))
                    {
                        sMotorXR = EditMultiUtil.Varies;
                    }
                }
                else sMotorXR = "5";

                return sMotorXR;
            }
        }

        #endregion

        #region Feeder Graphics

        /// <summary>
        /// Groups feeder graphics. It holds the group names, a delegate that maps a string to a
        /// group name, and a delegate that returns the one-line graphics for a group name.
        /// </summary>
        private sealed class FeederGroupSet
        {
            public List<string> GroupNames;
            public Func<string, string> GroupNameForFamily;
            public Func<string, List<OneLineDiagram.FeederGraphics.OneLine>> GraphicsInGroup;
        }
        #endregion

        /// <summary>
        /// Sets IgnoreSave_UpdatingField for the lifetime of a using block. The previous flag value
        /// is captured first, so nested suspensions put back the outer state instead of clearing
        /// it.
        /// </summary>
        private readonly struct SaveSuspension : IDisposable
        {
            private readonly EditInstanceViewModel vm;
            private readonly bool previous;
            internal SaveSuspension(EditInstanceViewModel viewModel)
            {
                vm = viewModel;
                previous = viewModel.IgnoreSave_UpdatingField;
                viewModel.IgnoreSave_UpdatingField = true;
            }
            /// <summary>
            /// Restores the flag captured by the constructor. Disposing one instance more than once
            /// just writes the same value again.
            /// </summary>
            public void Dispose()
            {
                vm.IgnoreSave_UpdatingField = previous;
            }
        }
    }
}
