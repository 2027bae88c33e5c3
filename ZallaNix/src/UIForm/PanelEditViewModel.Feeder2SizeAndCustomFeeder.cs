/*
 * Drives the second-feeder controls of the panel editor for one or more selected panels. It covers
 * the feeder ID family and type, the callout and voltage-drop texts, the conductor ampacity
 * choice, and the custom feeder values: callout, X, R, conduit size, parallel runs and feeder ID.
 * Editable fields share one pattern. An InitValue method registers the panel's starting value with
 * InitPanelState_Add and a Save delegate. The public setter passes the new value to SaveField with
 * that delegate. The Save method writes one InfoPanelClassObject key and calls
 * SaveDuringTransaction. Getters compare the first selected panel with all selected panels and
 * show EditMultiUtil.Varies on any mismatch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using DorleRa;
using static ZallaNix.OneLineDiagram;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region DisplayVisible - Feeder 2 etc. 
        /// <summary>
        /// Visibility comes straight from SelectedPanelsAllHaveConnectedSecondFeeder; nothing here
        /// raises a change notification for it.
        /// </summary>
        public bool Feeder2Visible { get => SelectedPanelsAllHaveConnectedSecondFeeder; }
        #endregion
        #region FeederIdType2


        /// <summary>
        /// Rebuilds the feeder ID type list from the selected feeder ID family label. The special
        /// labels Varies, family-default-of-Varies, use-default-group and "None", and any other
        /// family-default label, each give a one-entry disabled list. An unknown label gives an
        /// empty disabled list. A label found in Model.FeederIdLabelToFamily gives the enabled type
        /// list of that family. The special labels are tested before IsFamilyDefault and before the
        /// dictionary lookup, so they never reach the enabled branch.
        /// </summary>
        private void SetFeederIdTypeItemSource2()
        {
            // The selected panels disagree on the family, so the type is shown as Varies and
            // cannot be edited.
            if (feederIdFamilySelectedItem2 == EditMultiUtil.Varies)
            {
                feederIdTypeItemSource2 = new List<string> { EditMultiUtil.Varies };
                FeederIdTypeSelectedItem2 = EditMultiUtil.Varies;
                this.FeederIdTypeIsEnabled2 = false;
            }
            else if (feederIdFamilySelectedItem2 == DMFamily.FamilyDefault(EditMultiUtil.Varies))
            {
                feederIdTypeItemSource2 = new List<string> { DMFamily.FamilyDefault(EditMultiUtil.Varies) };
                FeederIdTypeSelectedItem2 = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                this.FeederIdTypeIsEnabled2 = false;
            }
            else if (feederIdFamilySelectedItem2 == Display_Strings.sUseDefaultFeederGroup)
            {
                feederIdTypeItemSource2 = new List<string> { Display_Strings.sUseDefaultFeederGroup };
                FeederIdTypeSelectedItem2 = feederIdTypeItemSource2.First();
                this.FeederIdTypeIsEnabled2 = false;
            }
            else if (feederIdFamilySelectedItem2 == "None")
            {
                feederIdTypeItemSource2 = new List<string> { "None" };
                FeederIdTypeSelectedItem2 = "None";
                this.FeederIdTypeIsEnabled2 = false;
            }
            else if (DMFamily.IsFamilyDefault(feederIdFamilySelectedItem2))
            {
                // Picks the single family-default entry: a fixed text for the default feeder
                // group, the cached type of the first selected instance when one is cached,
                // otherwise the family default of "Default".
                if (feederIdFamilySelectedItem2 == DMFamily.FamilyDefault(Display_Strings.sUseDefaultFeederGroup))
                {
                    feederIdTypeItemSource2 = new List<string> { "Family default" };
                }
                else if (FirstSelectedFamilyInstance != null && _feederIdTypeFamilyCache.ContainsKey(FirstSelectedFamilyInstance.Id))
                {
                    feederIdTypeItemSource2 = new List<string> { DMFamily.FamilyDefault(_feederIdTypeFamilyCache[FirstSelectedFamilyInstance.Id]) };
                }
                else
                {
                    feederIdTypeItemSource2 = new List<string> { DMFamily.FamilyDefault("Default") };
                }
                // Every assignment to FeederIdTypeSelectedItem2 runs its setter, which passes the
                // value to SaveField and flags the one-line diagram for update.
                FeederIdTypeSelectedItem2 = feederIdTypeItemSource2.First();
                this.FeederIdTypeIsEnabled2 = false;
            }
            else if (!Model.FeederIdLabelToFamily.ContainsKey(feederIdFamilySelectedItem2))
            {
                this.FeederIdTypeIsEnabled2 = false;
                feederIdTypeItemSource2 = new List<string>();
                FeederIdTypeSelectedItem2 = "";
            }
            else
            {
                string sFamily = Model.FeederIdLabelToFamily[feederIdFamilySelectedItem2];
                this.FeederIdTypeIsEnabled2 = true;
                feederIdTypeItemSource2 = FeederGraphics.TypeList(sFamily, doc);
                // The stored type of the first panel is the reference for the agreement check
                // below.
                string sFeederIdType2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sFeederIdType2");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sFeederIdType2") == sFeederIdType2))
                {
                    FeederIdTypeSelectedItem2 = OneLineDiagram.GetDefaultTypeFromFamily(sFamily, doc);
                    // A stored type that is absent from the family's type list falls back to the
                    // first listed type, or to "" when the list is empty.
                    if (feederIdTypeItemSource2.Contains(sFeederIdType2))
                    {
                        FeederIdTypeSelectedItem2 = sFeederIdType2;
                    }
                    else
                        FeederIdTypeSelectedItem2 = feederIdTypeItemSource2.FirstOrDefault() ?? "";
                }
                else
                {
                    // Varies is placed first so the combo box can show it as the current selection
                    // when the panels store different types.
                    feederIdTypeItemSource2.Insert(0, EditMultiUtil.Varies);
                    FeederIdTypeSelectedItem2 = EditMultiUtil.Varies;
                }
            }
        }
        /// <summary>
        /// Backing list filled only by SetFeederIdTypeItemSource2; it stays null until that method
        /// runs.
        /// </summary>
        private List<string> feederIdTypeItemSource2
        {
            get;
            set;
        }
        public List<string> FeederIdTypeItemSource2
        {
            get
            {
                // While the list is still null, the getter returns null.
                if (feederIdTypeItemSource2 == null)
                {
                    //Refresh display corresponding family change
                    RaisePropertyChanged("FeederIdFamilyItemSource2");
                }
                return feederIdTypeItemSource2;
            }
        }
        /// <summary>
        /// The setter saves to panels through SaveField and sets updateOneLine, so any selection
        /// change marks the one-line diagram for refresh.
        /// </summary>
        public string FeederIdTypeSelectedItem2
        {
            get
            {
                return feederIdTypeSelectedItem2;
            }
            set
            {
                feederIdTypeSelectedItem2 = value;
                SaveField(FeederIdType2Save, value);
                RaisePropertyChanged("FeederIdTypeSelectedItem2");
                updateOneLine = true;
            }
        }
        /// <summary>
        /// The stored type counts as the starting value only when the panel's family flag equals
        /// FeederIdFieldValue.iCustom; for any other family the starting value is "".
        /// </summary>
        private void FeederIdType2InitValue(PanelListItem pli)
        {
            int iFeederIdFamily = pli.InfoPanelClassObject.GetInt("iFeederIdFamily2");
            string sFeederIdType = "";
            if (iFeederIdFamily == FeederIdFieldValue.iCustom)
            {
                sFeederIdType = pli.InfoPanelClassObject.GetString("sFeederIdType2");
            }
            InitPanelState_Add(pli.fi, FeederIdType2Save, sFeederIdType);
        }
        /// <summary>
        /// Writes the type key and then persists the panel's element info inside the current
        /// transaction.
        /// </summary>
        private void FeederIdType2Save(PanelListItem pli, string value)
        {
            DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sFeederIdType2", value);
            dmInfo.SaveDuringTransaction();
        }
        #endregion

        #region FeederFedFrom
        /// <summary>
        /// Reruns voltage drop, fault, one-line, arc flash and feeder-size refresh in this order
        /// after a conductor choice changes.
        /// </summary>
        private void UpdateFeederSize_and_More2()
        {
            UpdateVoltageDrop();
            UpdateFault();
            UpdateOneLine();
            UpdateArcFlash();
            ClearCacheAndUpdateFeederSize2();
        }
        /// <summary>
        /// When bClearFeederCache2 is set, the cached conduit fill and callout of each selected
        /// panel are dropped, so the next read of FeederSize2Text recomputes them.
        /// </summary>
        private void ClearCacheAndUpdateFeederSize2()
        {
            if (bClearFeederCache2)
                foreach (var item in SelectedPanels)
                {
                    _dictConduitFill2.Remove(item.PanelId);
                    _dictFeederCallout2.Remove(item.PanelId);
                }
            RaisePropertyChanged("FeederSize2Text");
        }

        /// <summary>
        /// Shows the second feeder of each panel as equipment name, a dash and the circuit number.
        /// It is empty when a panel has fewer than two feeders and Varies when the selected panels
        /// differ.
        /// </summary>
        public string FeederFedFrom2Text
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";
                var feeders = DistributionEquipment.FindFeeders(FirstSelectedFamilyInstance);
                string text = feeders.Count < 2 ? "" : feeders[1].BaseEquipment.Name + "-" + Circuit.ConvertCircuitNumberToString(feeders[1]);
                if (!SinglePanel)
                {
                    foreach (var item in SelectedPanels)
                    {
                        feeders = DistributionEquipment.FindFeeders(item.fi);
                        string text2 = feeders.Count < 2 ? "" : feeders[1].BaseEquipment.Name + "-" + Circuit.ConvertCircuitNumberToString(feeders[1]);
                        if (text != text2) { text = EditMultiUtil.Varies; break; }
                    }
                }
                return text;
            }
        }
        public bool FeederSize2TextVisible { get => !SelectedPanelsHaveCustomFeeder2; }
        /// <summary>
        /// This getter has side effects. For multiple panels it returns Varies unless every panel's
        /// computed callout matches the first. When the conductor choice is not Custom, it also
        /// pushes the computed callouts into the custom-feeder field, raises ConduitFill2Text and
        /// updates the one-line diagram.
        /// </summary>
        public string FeederSize2Text
        {
            get
            {
                // With a Custom conductor the computed callout is hidden, and
                // FeederSize2TextVisible is false at the same time.
                if (SelectedPanelsHaveCustomFeeder2) return "";
                string val = GetFeederSize(FirstSelectedPanelListItem, 2);
                if (!SinglePanel && bClearFeederCache2)
                    val = SelectedPanels.All(x => GetFeederSize(x, 2) == val) ? val : EditMultiUtil.Varies;
                else
                    val = SinglePanel || SelectedPanels.All(x => GetFeederSize(x, 2) == val) ? val : EditMultiUtil.Varies;

                // The conductor choice is read again from stored info rather than from the combo
                // box selection, so a not-yet-saved selection does not affect this check.
                if (GetConductorAmps2SelectedItemFromInfo() != "Custom")
                {
                    foreach (var item in SelectedPanels)
                    {
                        // While the panel list is refreshing, only panels whose custom feeder text
                        // is still empty get the computed callout; outside a refresh, each panel's
                        // callout is passed to SaveField.
                        if (!IgnoreSave_RefreshingPanelList || item.InfoPanelClassObject.GetString("sCustomFeeder2") == "")
                        {
                            SaveField(CustomFeeder2TextSave, GetFeederSize(item, 2));
                        }
                    }
                }
                RaisePropertyChanged("ConduitFill2Text"); UpdateOneLine();
                return "Callout: " + val;
            }
        }
        /// <summary>
        /// The fraction is formatted with "P2", so 0.0312 shows as 3.12% under an en-US culture.
        /// Panels are compared on the formatted strings, so values equal to two decimal places of a
        /// percent count as matching.
        /// </summary>
        public string FeederVoltageDrop2Text
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";
                string val = DMUtil.GetParamDouble(FirstSelectedFamilyInstance, DMP.DMEN_VoltageDrop_Feeder2).ToString("P2");
                val = SinglePanel || SelectedPanels.All(x => DMUtil.GetParamDouble(x.fi, DMP.DMEN_VoltageDrop_Feeder2).ToString("P2") == val) ? val : EditMultiUtil.Varies;
                return "Voltage Drop from Upstream Equipment: " + val;
            }
        }
        /// <summary>
        /// Reads DMEN_VoltageDrop_Feeder rather than the Feeder2 parameter and labels it as the
        /// drop from the utility.
        /// </summary>
        public string TotalVoltageDrop2Text
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";
                string val = DMUtil.GetParamDouble(FirstSelectedFamilyInstance, DMP.DMEN_VoltageDrop_Feeder).ToString("P2");
                val = SinglePanel || SelectedPanels.All(x => DMUtil.GetParamDouble(x.fi, DMP.DMEN_VoltageDrop_Feeder).ToString("P2") == val) ? val : EditMultiUtil.Varies;
                return "Voltage Drop from Utility: " + val;
            }
        }
        #endregion

        #region ConductorAmps - and XR
        /// <summary>
        /// Builds the conductor option labels and also sets the current selection while saving is
        /// suppressed. Suppression keeps the setter's SaveField and SetDefaultXR from acting on a
        /// display refresh. It returns null when no panel is selected.
        /// </summary>
        public List<string> ConductorAmps2ItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return null;
                var itemsource = new List<string>(Model.Conductor_Options.GetLabels());
                //changing display of combobox selection can trigger property changed to 'sizeConductor2' and so forth - we don't need to update these fields.
                var bIgnoreSave = TurnOn_IgnoreSave_UpdatingField();

                ConductorAmps2SelectedItem = GetConductorAmps2SelectedItemFromInfo();
                if (ConductorAmps2SelectedItem == EditMultiUtil.Varies)
                {
                    itemsource.Insert(0, EditMultiUtil.Varies);
                }
                else if (ConductorAmps2SelectedItem == Model.ConductorUpsized2?.LabelText)
				{
					string baseOpt = Model.ConductorUpsized2.BasisLabel;
					int baseIndex = string.IsNullOrEmpty(baseOpt)? - 1 : itemsource.IndexOf(baseOpt);
					if (baseIndex >= 0) itemsource[baseIndex] = Model.ConductorUpsized2.LabelText;
                    else itemsource.Insert(0, Model.ConductorUpsized2.LabelText);
				}
    		
                TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                return itemsource;
            }
        }
        /// <summary>
        /// Resolves the first panel's stored conductor size, option and ampacity value into an
        /// option label. With multiple panels it returns Varies as soon as any panel differs in
        /// upsize reason or resolved label. It returns "" when nothing is selected.
        /// </summary>
        private string GetConductorAmps2SelectedItemFromInfo()
        {
            if (FirstSelectedPanelListItem == null)
			{
				return "";
			}
			int sizeConductor = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductor2");
			int sizeConductorOption = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductorOption2");
            int upsized = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iConductorUpsized2");
			string sxValue = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityConductor2");
            ConductorOption opt;
			Model.Conductor_Options.FirstOrDefaultOption(out opt, sizeConductor, sizeConductorOption, sxValue);

			bool differ = false;
			if (!SinglePanel)
			{
                foreach (PanelListItem pli in SelectedPanels)
				{
					if (upsized != pli.InfoPanelClassObject.GetInt("iConductorUpsized2"))
					{
						differ = true;
						break;
					}
					ConductorOption opt2;
					Model.Conductor_Options.FirstOrDefaultOption(out opt2, pli.InfoPanelClassObject.GetInt("iSizeConductor2"), pli.InfoPanelClassObject.GetInt("iSizeConductorOption2"), pli.InfoPanelClassObject.GetString("sxWireAmpacityConductor2"));
					if (opt.LabelText != opt2.LabelText)
					{
						differ = true;
						break;
					}
				}
			}

			if (differ)
			{
				return EditMultiUtil.Varies;
			}
			else
			{
				// A positive upsize code rebuilds Model.ConductorUpsized2 from a copy of the
				// resolved option, with the upsize reason and its auto basis label.
				// ConductorAmps2ItemSource then reads this shared model state to place the upsized
				// label.
				if (upsized > 0)
				{
					Model.ConductorUpsized2 = new ConductorOption(opt);
					Model.ConductorUpsized2.SetUpsize((ConductorUpsizeReason)upsized, Model.Conductor_Options.GetAutoBasisLabel(sizeConductorOption));
					return Model.ConductorUpsized2.LabelText;
				}
				else return opt.LabelText;
			}
        }
        /// <summary>
        /// Stores the choice, saves it and recomputes the mixed-custom flag. It then notifies the
        /// neutral, ground, IG, conduit and ambient temperature controls, whose sources and
        /// visibility depend on whether the choice is Custom, and reruns the feeder-dependent
        /// calculations.
        /// </summary>
        public string ConductorAmps2SelectedItem
        {
            get
            {
                return _conductorAmps2SelectedItem;
            }
            set
            {
                _conductorAmps2SelectedItem = value;
                // Default X and R values are set only for a user-driven switch to Custom, not
                // while a display refresh has saving suppressed.
                if (value == "Custom" && !IgnoreSave_UpdatingField)
                {
                    SetDefaultXR(2);
                }
                SaveField(ConductorAmps2Save, value);
                SetSelectedPanelsHaveMixedCustomFeeder2();
                RaisePropertyChanged("ConductorAmps2SelectedItem");
                RaisePropertyChanged("FeederSize2TextVisible"); RaisePropertyChanged("CustomFeeder2Visible"); RaisePropertyChanged("SizeNeutral2ItemSource"); RaisePropertyChanged("SizeNeutral2IsVisible");
                RaisePropertyChanged("SizeGround2ItemSource"); RaisePropertyChanged("SizeGround2IsVisible"); RaisePropertyChanged("IG2ItemSource"); RaisePropertyChanged("IG2IsVisible");
                RaisePropertyChanged("SizeConduit2ItemSource"); RaisePropertyChanged("SizeConduit2IsVisible"); RaisePropertyChanged("ConduitFill2TextIsVisible");
                RaisePropertyChanged("AmbientTemp2ItemSource"); RaisePropertyChanged("AmbientTemp2IsVisible");
                if (value == "Custom")
                {
                    // The custom text box gets focus only outside a panel-list refresh, so
                    // reloading the list does not move focus.
                    RaisePropertyChanged("CustomFeeder2Text"); if (!IgnoreSave_RefreshingPanelList) { CustomFeeder2TextFocused = true; };
                    RaisePropertyChanged("CustomX2Text"); RaisePropertyChanged("CustomR2Text");
                }
                UpdateFeederSize_and_More2();
            }
        }
        /// <summary>
        /// Setting the same value again first raises a change to false and then to the value. A
        /// binding therefore sees a fresh change even when focus is already requested.
        /// </summary>
        public bool CustomFeeder2TextFocused
        {
            get
            {
                return _CustomFeeder2TextFocused;
            }
            set
            {
                if (value == _CustomFeeder2TextFocused)
                {
                    _CustomFeeder2TextFocused = false;
                    RaisePropertyChanged("CustomFeeder2TextFocused");
                }
                _CustomFeeder2TextFocused = value;
                RaisePropertyChanged("CustomFeeder2TextFocused");
            }
        }
        

        /// <summary>
        /// The starting value is the label of the option resolved from the panel's stored size,
        /// option and ampacity value.
        /// </summary>
        private void ConductorAmps2InitValue(PanelListItem pli)
        {
            int sizeConductor = pli.InfoPanelClassObject.GetInt("iSizeConductor2");
            int sizeConductorOption = pli.InfoPanelClassObject.GetInt("iSizeConductorOption2");
            string sxWireAmpacity = pli.InfoPanelClassObject.GetString("sxWireAmpacityConductor2");
            ConductorOption opt;
			Model.Conductor_Options.FirstOrDefaultOption(out opt, sizeConductor, sizeConductorOption, sxWireAmpacity);
            InitPanelState_Add(pli.fi, ConductorAmps2Save, opt.LabelText);
        }
        /// <summary>
        /// Nothing is written when GetConductorAmps cannot resolve the label, for example for
        /// Varies. Otherwise size, ampacity save value, size option and upsize reason are written
        /// together, so they stay consistent.
        /// </summary>
        private void ConductorAmps2Save(PanelListItem pli, string value)
        {
            ConductorOption opt;
            if (GetConductorAmps(value, out opt, 2))
            {
                DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
                pli.InfoPanelClassObject.SetInt("iSizeConductor2", opt.SizeConductor);
                pli.InfoPanelClassObject.SetString("sxWireAmpacityConductor2", Model.Conductor_Options.SaveValue(opt));
                pli.InfoPanelClassObject.SetInt("iSizeConductorOption2", opt.SizeOption);
                pli.InfoPanelClassObject.SetInt("iConductorUpsized2", (int)opt.UpsizeReason);
                dmInfo.SaveDuringTransaction();
            }
        }
        /// <summary>
        /// Custom mode is detected only by the literal "Custom" label of the current selection.
        /// </summary>
        private bool SelectedPanelsHaveCustomFeeder2 { get => ConductorAmps2SelectedItem == "Custom"; }

        private bool _selectedPanelsHaveMixedCustomFeeder2 { get; set; }
        private bool SelectedPanelsHaveMixedCustomFeeder2 { get => _selectedPanelsHaveMixedCustomFeeder2; }
        /// <summary>
        /// The flag is false for no selection or a single panel. Otherwise it turns true when any
        /// panel's resolved label is Custom while the first panel's is not, or the reverse.
        /// </summary>
        private void SetSelectedPanelsHaveMixedCustomFeeder2()
        {
            _selectedPanelsHaveMixedCustomFeeder2 = false;
            if (SelectedPanels.Count == 0 || SinglePanel) return;
            int sizeConductor = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductor2");
            int sizeConductorOption = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductorOption2");
            string sxValue = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityConductor2");
            ConductorOption opt;
            Model.Conductor_Options.FirstOrDefaultOption(out opt, sizeConductor, sizeConductorOption, sxValue);
            foreach (PanelListItem PLIitem in SelectedPanels)
            {
                ConductorOption opt2;
                Model.Conductor_Options.FirstOrDefaultOption(out opt2, PLIitem.InfoPanelClassObject.GetInt("iSizeConductor2"), PLIitem.InfoPanelClassObject.GetInt("iSizeConductorOption2"), PLIitem.InfoPanelClassObject.GetString("sxWireAmpacityConductor2"));
                bool isFirstCustom = opt.LabelText == "Custom";
                bool isSecondCustom = opt2.LabelText == "Custom";
                if (isFirstCustom != isSecondCustom) { _selectedPanelsHaveMixedCustomFeeder2 = true; break; }
            }
        }
        #endregion

        #region Custom Feeder 2 Text
        public bool CustomFeeder2Visible { get => SelectedPanelsHaveCustomFeeder2; }
        /// <summary>
        /// For multiple panels the getter returns Varies unless all stored custom callouts match.
        /// The setter refreshes the one-line diagram rather than the electrical system feeder.
        /// </summary>
        public string CustomFeeder2Text
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                string val = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomFeeder2");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomFeeder2") == val))
                    return val;
                else return EditMultiUtil.Varies;
            }
            set
            {
                SaveField(CustomFeeder2TextSave, value);
                RaisePropertyChanged("CustomFeeder2Text");
                UpdateOneLine();
            }
        }
        /// <summary>
        /// The starting state is always registered as "", whatever the panel currently stores.
        /// </summary>
        private void CustomFeeder2TextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomFeeder2TextSave, "");
        }
        private void CustomFeeder2TextSave(PanelListItem pli, string sCustomFeeder2)
        {
            DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sCustomFeeder2", sCustomFeeder2);
            dmInfo.SaveDuringTransaction();
        }
        #endregion

        #region Custom X and R
        /// <summary>
        /// Panels are compared by exact double equality, and the value is shown with the current
        /// culture's default number formatting.
        /// </summary>
        public string CustomX2Text
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                double val = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCustomX10002");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dCustomX10002") == val))
                    return val.ToString();
                else return EditMultiUtil.Varies;
            }
            set
            {
                SaveField(CustomX2TextSave, value);
                RaisePropertyChanged("CustomX2Text");
                UpdateElectricalSystemFeeder();
            }
        }
        private void CustomX2TextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomX2TextSave, "");
        }
        /// <summary>
        /// Parses the text with DMUtil.atof and stores the absolute value, so "-0.05" is saved as
        /// 0.05.
        /// </summary>
        private void CustomX2TextSave(PanelListItem pli, string dCustomX10002)
        {
            DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetDouble("dCustomX10002", Math.Abs(DMUtil.atof(dCustomX10002)));
            dmInfo.SaveDuringTransaction();
        }
        /// <summary>
        /// The resistance counterpart of CustomX2Text, with the same exact-equality comparison
        /// across panels.
        /// </summary>
        public string CustomR2Text
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                double val = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCustomR10002");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dCustomR10002") == val))
                    return val.ToString();
                else return EditMultiUtil.Varies;
            }
            set
            {
                SaveField(CustomR2TextSave, value);
                RaisePropertyChanged("CustomR2Text");
                UpdateElectricalSystemFeeder();
            }
        }
        private void CustomR2TextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomR2TextSave, "");
        }
        /// <summary>
        /// Stores the absolute parsed value, so a negative entry such as "-0.2" is saved as 0.2.
        /// </summary>
        private void CustomR2TextSave(PanelListItem pli, string dCustomR10002)
        {
            DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetDouble("dCustomR10002", Math.Abs(DMUtil.atof(dCustomR10002)));
            dmInfo.SaveDuringTransaction();
        }
        #endregion

        #region CustomConduitSize
        /// <summary>
        /// Lists all conduit size names and sets the selection while saving is suppressed. The
        /// suppression is lifted on both return paths. Varies is prepended when panels store
        /// different sizes.
        /// </summary>
        public List<string> CustomConduitSize2ItemSource
        {
            get
            {
                var bIgnoreSave = TurnOn_IgnoreSave_UpdatingField();
                var itemsource = Model.ConduitSizesAll.Select(x => x.Name).ToList();
                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                    return itemsource;
                }

                string val = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxCustomConduitSize2");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sxCustomConduitSize2") == val))
                {
                    // An empty stored size shows the first conduit size. First() throws on an
                    // empty ConduitSizesAll, so at least one size must exist.
                    if (val == "")
                    {
                        val = Model.ConduitSizesAll.First().ToString();
                    }
                    CustomConduitSize2SelectedItem = val;
                }
                else
                {
                    itemsource.Insert(0, EditMultiUtil.Varies);
                    CustomConduitSize2SelectedItem = EditMultiUtil.Varies;
                }                    

                TurnOff_IgnoreSave_UpdatingField(bIgnoreSave);
                return itemsource;
            }
        }
        /// <summary>
        /// Saves the chosen size and recalculates the electrical system feeder.
        /// </summary>
        public string CustomConduitSize2SelectedItem
        {
            get
            {
                return _customConduitSize2SelectedItem;
            }
            set
            {
                _customConduitSize2SelectedItem = value;
                SaveField(CustomConduitSize2Save, value);
                RaisePropertyChanged("CustomConduitSize2SelectedItem");
                UpdateElectricalSystemFeeder();
            }
        }
        /// <summary>
        /// Registers the stored conduit size as the panel's starting state.
        /// </summary>
        private void CustomConduitSize2InitValue(PanelListItem pli)
        {
            string sxCustomConduitSize2 = pli.InfoPanelClassObject.GetString("sxCustomConduitSize2");
            InitPanelState_Add(pli.fi, CustomConduitSize2Save, sxCustomConduitSize2);
        }
        private void CustomConduitSize2Save(PanelListItem pli, string value)
        {
            DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sxCustomConduitSize2", value);
            dmInfo.SaveDuringTransaction();
        }
		#endregion

		#region CustomParallelRuns
		/// <summary>
		/// Shows the stored run count of the first panel, or Varies when any selected panel stores
		/// a different count.
		/// </summary>
		public string CustomParallelRuns2Text
		{
			get
			{
				if (FirstSelectedPanelListItem == null)
				{
					return "";
				}
				int val = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iCustomParallelRuns2");
				if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iCustomParallelRuns2") == val))
					return val.ToString();
				else return EditMultiUtil.Varies;
			}
			set
			{
				SaveField(CustomParallelRuns2TextSave, value);
				RaisePropertyChanged("CustomParallelRuns2Text");
				UpdateElectricalSystemFeeder();
			}
		}
		/// <summary>
		/// The starting state is the stored integer converted to text, matching the string form the
		/// Save method parses.
		/// </summary>
		private void CustomParallelRuns2TextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, CustomParallelRuns2TextSave, pli.InfoPanelClassObject.GetInt("iCustomParallelRuns2").ToString());
		}
		/// <summary>
		/// Parses with DMUtil.atoi and stores the absolute value, so "-2" becomes 2.
		/// </summary>
		private void CustomParallelRuns2TextSave(PanelListItem pli, string iCustomParallelRuns2)
		{
			DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetInt("iCustomParallelRuns2", Math.Abs(DMUtil.atoi(iCustomParallelRuns2)));
			dmInfo.SaveDuringTransaction();
		}
		#endregion

		#region CustomFeederId
		/// <summary>
		/// The setter saves the custom feeder ID and then recalculates the electrical system
		/// feeder.
		/// </summary>
		public string CustomFeederId2Text
		{
			get
			{
				if (FirstSelectedPanelListItem == null)
				{
					return "";
				}
				string val = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomFeederId2");
				if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomFeederId2") == val))
					return val;
				else return EditMultiUtil.Varies;
			}
			set
			{
				SaveField(CustomFeederId2TextSave, value);
				RaisePropertyChanged("CustomFeederId2Text");
				UpdateElectricalSystemFeeder();
			}
		}
		private void CustomFeederId2TextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, CustomFeederId2TextSave, pli.InfoPanelClassObject.GetString("sCustomFeederId2").ToString());
		}
		/// <summary>
		/// Writes the custom feeder ID text as entered, without trimming or parsing.
		/// </summary>
		private void CustomFeederId2TextSave(PanelListItem pli, string sCustomFeederId2)
		{
			DMElementInfo dmInfo = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetString("sCustomFeederId2", sCustomFeederId2);
			dmInfo.SaveDuringTransaction();
		}
		#endregion

		#region IsEnabled
		/// <summary>
		/// A plain notifying flag; it only drives the control's enabled state and saves nothing.
		/// </summary>
		public bool SizeNeutral2IsEnabled
		{
			get => _sizeNeutral2IsEnabled;
			set
			{
				_sizeNeutral2IsEnabled = value;
				RaisePropertyChanged("SizeNeutral2IsEnabled");
			}
		}
		private bool _sizeNeutral2IsEnabled { get; set; }
        #endregion

        #region IsVisible 
        /// <summary>
        /// The neutral size control is hidden whenever the conductor choice is Custom.
        /// </summary>
        public bool SizeNeutral2IsVisible { get => !SelectedPanelsHaveCustomFeeder2; }
		#endregion


	}//class PanelEditViewModel
}//namespace
