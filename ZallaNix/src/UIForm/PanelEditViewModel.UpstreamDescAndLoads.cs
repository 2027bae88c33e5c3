/*
 * Backs part of a Revit panel-edit dialog. It covers changing the family type of the selected
 * panels, the upstream-description controls (a combo box, a custom text box and a shared-parameter
 * picker), read-only voltage and load summaries, and the bus-amps transfer. Edits flow from bound
 * setters into SaveField, together with a per-panel callback that writes the panel's
 * InfoPanelClassObject, calls SaveDuringTransaction and usually calls
 * DistributionEquipment.UpdatePanelParameters. Multi-selection summaries compare each selected
 * panel with the first one and show EditMultiUtil.Varies on any mismatch. The upstream-description
 * state is built lazily by Populate_UpstreamDescItemSource the first time a getter finds its
 * backing field null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ZallaNix.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Family type chosen in the combo box; setting it retypes every selected panel in one
        /// undoable step and then refreshes the dialog.
        /// </summary>
        public string FamilyTypeSelectedItem
        {
            get
            {
                // Null is the state the failure path leaves behind, so re-announcing
                // FamilyTypeItemSource makes the combo box re-read its list and reselect the
                // actual type.
                if (_familyTypeSelectedItem == null)
                {
                    RaisePropertyChanged(nameof(FamilyTypeItemSource));
                }
                return _familyTypeSelectedItem;
            }
            set
            {
                _familyTypeSelectedItem = value;
                // Picking the type the first instance already has, or a change made while the
                // panel list is refreshing, only stores the value. No caches are cleared, no
                // transaction runs and no refresh calls are made.
                if (value == FirstSelectedFamilyInstance.Symbol.Name) return;
                if (IgnoreSave_RefreshingPanelList) return;

                // The ten ElementId-keyed family-name caches are replaced with empty ones, so
                // later lookups don't reuse names found under the previous type.
                _oneLineGraphicFamilyCache = new Dictionary<ElementId, string>();
                _oneLineTypeFamilyCache = new Dictionary<ElementId, string>();
                _upstreamOcpGraphicFamilyCache = new Dictionary<ElementId, string>();
                _upstreamOcpTypeFamilyCache = new Dictionary<ElementId, string>();
                _upstreamOcpGraphicFamilyCache2 = new Dictionary<ElementId, string>();
                _upstreamOcpTypeFamilyCache2 = new Dictionary<ElementId, string>();
                _ocpGraphicFamilyCache = new Dictionary<ElementId, string>();
                _ocpTypeFamilyCache = new Dictionary<ElementId, string>();
                _feederIdGraphicFamilyCache = new Dictionary<ElementId, string>();
                _feederIdTypeFamilyCache = new Dictionary<ElementId, string>();

                // The target symbol is found by name among the first selected instance's family
                // symbols. If no name matches, the model is untouched, but the refresh calls at
                // the end still run.
                foreach (ElementId symbolId in FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds())
                {
                    var symbol = doc.GetElement(symbolId) as FamilySymbol;
                    if (symbol.Name == value)
                    {
                        // The transaction runs inside a group that is assimilated, so the type
                        // change and the follow-up parameter writes appear as a single undo entry
                        // labelled with DeviceNameLabel.
                        using (TransactionGroup group = new TransactionGroup(doc, "Panel Edit:" + DeviceNameLabel))
                        {
                            try
                            {
                                group.Start();
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                // If the group can't start, this returns from the whole setter.
                                // The new value stays in _familyTypeSelectedItem and the refresh
                                // calls below are skipped.
                                return;
                            }
                            using (Transaction trans = new Transaction(doc, "Panel Edit: " + DeviceNameLabel))
                            {
                                trans.Start();
                                bool bSuccess = true;
                                // currentPanel records which panel was being retyped when Revit
                                // rejected the symbol, so the message can name it. It is reset to
                                // null after a full pass.
                                PanelListItem currentPanel = null;
                                try
                                {
                                    foreach (var pli in SelectedPanels)
                                    {
                                        currentPanel = pli;
                                        pli.fi.Symbol = symbol;
                                    }
                                    currentPanel = null;
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException)
                                {
                                    bSuccess = false;
                                    // With several panels selected, the message says none were
                                    // changed, because the rollback below also undoes assignments
                                    // already made to earlier panels in the loop.
                                    DMUtil.MessageBox("Could not change the family type.", "Revit does not allow the family type \"" + value + "\" for " + (currentPanel == null ? "this distribution equipment instance" : "\"" + currentPanel.Name + "\"") + "." + (SelectedPanels.Count > 1 ? " No panels were changed." : "") + "\n\nSelect a different family type, or change the type in Revit to see why Revit considers it invalid for this instance.");
                                }
                                catch (System.Exception ex)
                                {
                                    bSuccess = false;
                                    DMCommand.HandleException("Panel Edit", ex);
                                }

                                if (bSuccess)
                                {
                                    try
                                    {
                                        // When the kVA combo box is disabled, each panel whose
                                        // transformer info is fixed gets its kVA re-read for the
                                        // new type. The value is written as filtered text and as a
                                        // VA number. Example: 75.0 formats as "75" and 112.456 as
                                        // "112.46".
                                        if (!XFMRkVAComboBoxIsEnabled)
                                        {
                                            foreach (var pli in SelectedPanels)
                                            {
                                                if (!DistributionEquipment.IsXFMRInfoFixed(pli.fi)) continue;
                                                double kva = DistributionEquipment.GetXFMRkVA(pli.InfoPanelClassObject.Info, pli.fi);
                                                DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_kVA, Options.filter(pli.fi, kva.ToString("0.##")), true);
                                                DMUtil.SetParam(pli.fi, DMP.DMEN_Transformer_VA, DMUtil.RevitSetKVAConversion(kva));
                                            }
                                        }
                                        // Impedance follows the same pattern but keeps up to five
                                        // decimals. For example, 5.75 stays "5.75" and 0.0123456
                                        // becomes "0.01235".
                                        if (!XFMRImpedanceComboBoxIsEnabled)
                                        {
                                            foreach (var pli in SelectedPanels)
                                            {
                                                if (!DistributionEquipment.IsXFMRInfoFixed(pli.fi)) continue;
                                                double impedance;
                                                DistributionEquipment.XFMRImpedance(pli.InfoPanelClassObject.Info, pli.fi, 0d, out impedance);
                                                string sImpedance = impedance.ToString("0.#####");
                                                DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_Z, Options.filter(pli.fi, sImpedance), true);
                                                DMUtil.SetParam(pli.fi, DMP.DMEN_Transformer_Z, impedance);
                                            }
                                        }
                                        // The X/R ratio keeps up to six decimals before being
                                        // written as text and as a number.
                                        if (!XFMRXRRatioComboBoxIsEnabled)
                                        {
                                            foreach (var pli in SelectedPanels)
                                            {
                                                if (!DistributionEquipment.IsXFMRInfoFixed(pli.fi)) continue;
                                                double xrRatio;
                                                DistributionEquipment.XFMRXRRatio(pli.InfoPanelClassObject.Info, pli.fi, out xrRatio);
                                                string sXRRatio = xrRatio.ToString("0.######");
                                                DMUtil.SetParam(pli.fi, DMP.DMET_Transformer_XRRatio, Options.filter(pli.fi, sXRRatio), true);
                                                DMUtil.SetParam(pli.fi, DMP.DMEN_Transformer_XRRatio, xrRatio);
                                            }
                                        }
                                        // Unlike the three transformer blocks, this runs for every
                                        // selected panel regardless of fixed info, and all calls
                                        // share bDisplayError by reference.
                                        foreach (var pli in SelectedPanels)
                                        {
                                            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        bSuccess = false;
                                        DMCommand.HandleException("Panel Edit", ex);
                                    }
                                }

                                // The transaction commits only if both the type assignment and the
                                // parameter updates succeeded; any exception in either leads to a
                                // rollback.
                                if (bSuccess)
                                {
                                    trans.Commit();
                                }
                                else
                                {
                                    trans.RollBack();
                                    // The reset is queued at ApplicationIdle so it runs after this
                                    // setter returns. Clearing the field then makes the getter
                                    // re-announce the item source, and the combo box falls back to
                                    // the real type.
                                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _familyTypeSelectedItem = null;
                                        RaisePropertyChanged(nameof(FamilyTypeItemSource));
                                        RaisePropertyChanged(nameof(FamilyTypeSelectedItem));
                                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                }
                            }
                            // Assimilate runs after a commit and after a rollback alike, closing
                            // the group as one entry.
                            group.Assimilate();
                        }
                    }
                }
                // These refreshes run whenever the early returns were not taken, including when no
                // symbol matched or the change was rolled back.
                RaisePropertyChanged_all();
                UpdateOneLine();
                UpdateTCCGraphs();
            }
        }

        /// <summary>
        /// These are plain auto-properties that raise no change notification;
        /// SetUpstreamDescVisibility sets them as an exclusive pair.
        /// </summary>
        public bool IsUpstreamDescRevitVisible { get; set; }
        public bool IsUpstreamDescVisible { get; set; }
        public string UpstreamDescRevitText { get => Display_Strings.Controlled_By_Revit; }

        /// <summary>
        /// The document-wide setting iDMCircuitDescriptions picks the mode. When it equals the
        /// Revit option, only the read-only "controlled by Revit" label shows; for any other value,
        /// only the editable controls show.
        /// </summary>
        private void SetUpstreamDescVisibility()
        {
            if (InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit)
            {
                IsUpstreamDescRevitVisible = true;
                IsUpstreamDescVisible = false;
            }
            else
            {
                IsUpstreamDescRevitVisible = false;
                IsUpstreamDescVisible = true;
            }
        }

        /// <summary>
        /// Null means "not built yet"; the public getters call Populate_UpstreamDescItemSource on
        /// first access.
        /// </summary>
        private List<string> upstreamDescItemSource { get; set; }

        /// <summary>
        /// Builds the combo list and sets the selection, text and visibility from the selected
        /// panels' stored flags. There are three cases: the panels disagree (Varies at the top),
        /// all panels use a shared parameter, or the first panel's custom/default choice applies.
        /// </summary>
        private void Populate_UpstreamDescItemSource()
        {
            bool bUpstreamDescription;
            //bTurnOn var to call on the bool 'IgnoreSave_UpdatingField()', then the TurnOff() is located by the end.
            bool bTurnOn = TurnOn_IgnoreSave_UpdatingField();

            // "Old" is the custom-text flag and "new" is the shared-parameter mode. An All/Any
            // pair that differs means the selection is mixed. With no panels selected, All is true
            // and Any is false.
            var bOldAll = SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bUpstreamDescription"));
            var bOldAny = SelectedPanels.Any(x => x.InfoPanelClassObject.GetBool("bUpstreamDescription"));
            var bNewAll = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iUpstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
            var bNewAny = SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iUpstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);

            var itemSource = new List<string> { Display_Strings.Default, Display_Strings.Custom, FamilyOptions.sSharedParameter_UseParameter };
            // Some, but not all, panels use a shared parameter, so the parameter display gets a
            // Varies placeholder object.
            if (bNewAny && !bNewAll)
            {
                var variesParameter = new DMSharedParameterClass();
                variesParameter.Name = EditMultiUtil.Varies;
                variesParameter.SetValueToVaries();
                upstreamDescSharedParameterClassObject = variesParameter;
                RaisePropertyChanged(nameof(UpstreamDescSharedParameterText));  //This is called because we've set the value, but it's not updating the UI for whatever reason, have to call a refresh.
            }

            // Mixed means one of the two flags is set on some panels but not all. Example: with
            // three panels, two custom and one default, bOldAny is true and bOldAll is false, so
            // the first clause is false and its negation sends control here. A missing first panel
            // also lands here, which keeps the later branches from dereferencing it.
            if (!((!bOldAny || bOldAll) && (!bNewAny || bNewAll)) || FirstSelectedPanelListItem == null)
            {
                // Varies is inserted at index 0 and selected. The selected-item setter shows the
                // text box, so the next two lines hide both controls again; the text flag is set
                // on its backing field without a notification.
                itemSource.Insert(0, EditMultiUtil.Varies);
                UpstreamDescSelectedItem = itemSource.First();
                UpstreamDescSharedParameterIsVisible = false;
                upstreamDescTextIsVisible = false;
                //This TurnOff_ counterpart ends the TurnOn_ function started earlier.
                TurnOff_IgnoreSave_UpdatingField(bTurnOn);
                upstreamDescItemSource = itemSource;
            }
            else if (bNewAll)
            {
                // All panels use a shared parameter. The picker shows the first panel's parameter
                // only if every panel stores the same save string; otherwise it shows Varies.
                UpstreamDescSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                UpstreamDescSharedParameterIsVisible = true;
                upstreamDescTextIsVisible = false;
                string param_sUpstreamDescription_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sUpstreamDescription_SharedParameter);
                if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sUpstreamDescription_SharedParameter) == param_sUpstreamDescription_SharedParameter))
                {
                    upstreamDescSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, param_sUpstreamDescription_SharedParameter);
                    RaisePropertyChanged(nameof(UpstreamDescSharedParameterText));  //This is called because we've set the value, but it's not updating the UI for whatever reason, have to call a refresh.
                }
                else
                {
                    var variesParameter = new DMSharedParameterClass();
                    variesParameter.Name = EditMultiUtil.Varies;
                    variesParameter.SetValueToVaries();
                    upstreamDescSharedParameterClassObject = variesParameter;
                    RaisePropertyChanged(nameof(UpstreamDescSharedParameterText));  //This is called because we've set the value, but it's not updating the UI for whatever reason, have to call a refresh.
                }
                TurnOff_IgnoreSave_UpdatingField(bTurnOn);
                upstreamDescItemSource = itemSource;
            }
            else
            {
                // Here the panels agree on both flags, so the first panel's custom flag stands for
                // all of them.
                bUpstreamDescription = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bUpstreamDescription");
                if (bUpstreamDescription)
                {
                    UpstreamDescSelectedItem = Display_Strings.Custom;
                    var sUpstreamDescription = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sUpstreamDescription");
                    // Custom text is shown only if every panel stores the same text; otherwise the
                    // box reads Varies.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sUpstreamDescription") == sUpstreamDescription))
                    {
                        upstreamDescCustomText = sUpstreamDescription;
                    }
                    else
                    {
                        upstreamDescCustomText = EditMultiUtil.Varies;
                    }
                }
                if (!bUpstreamDescription)
                {
                    UpstreamDescSelectedItem = Display_Strings.Default;
                    // Default mode shows the generated description for the first instance in a
                    // disabled text box.
                    upstreamDescCustomText = DistributionEquipment.GetDefaultUpstreamDescription(FirstSelectedFamilyInstance);
                }
                if (!SinglePanel)
                {
                    if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bUpstreamDescription") == bUpstreamDescription))
                    {
                        itemSource.Add(EditMultiUtil.Varies);
                        UpstreamDescSelectedItem = EditMultiUtil.Varies;
                        upstreamDescCustomText = DeviceNameLabel;
                    }
                }
                TurnOff_IgnoreSave_UpdatingField(bTurnOn);
                upstreamDescItemSource = itemSource;
            }
        }

        /// <summary>
        /// First access builds the list and the selection together.
        /// </summary>
        public List<string> UpstreamDescItemSource
        {
            get
            {
                if (upstreamDescItemSource == null)
                {
                    Populate_UpstreamDescItemSource();
                }
                return upstreamDescItemSource;
            }
        }

        private string upstreamDescCustomText { get; set; }

        /// <summary>
        /// Reading triggers the lazy build. Writing stores the text and passes it to every selected
        /// panel through UpstreamDescriptionSave.
        /// </summary>
        public string UpstreamDescCustomText
        {
            get
            {
                if (upstreamDescCustomText == null)
                {
                    Populate_UpstreamDescItemSource();
                }
                return upstreamDescCustomText;
            }
            set
            {
                upstreamDescCustomText = value;
                RaisePropertyChanged(nameof(UpstreamDescCustomText));
                SaveField(UpstreamDescriptionSave, value);
            }
        }

        private string _upstreamDescSelectedItem { get; set; }

        /// <summary>
        /// Setting the selection switches control visibility for the chosen mode and saves it
        /// through UpstreamDescriptionIsCustomSave. Any value other than the shared-parameter
        /// marker or one containing "Custom", such as Default or Varies, leaves the text box
        /// visible but disabled.
        /// </summary>
        public string UpstreamDescSelectedItem
        {
            get
            {
                return _upstreamDescSelectedItem;
            }
            set
            {
                _upstreamDescSelectedItem = value;
                if (_upstreamDescSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    // The shared-parameter visibility setter already hides the text box, so the
                    // next line only restates that.
                    UpstreamDescSharedParameterIsVisible = true;
                    UpstreamDescTextIsVisible = false;
                }
                else if (value.Contains("Custom"))
                {
                    UpstreamDescSharedParameterIsVisible = false;
                    UpstreamDescTextIsVisible = true;
                    UpstreamDescTextIsEnabled = true;
                    // Requests focus on the custom text box so the user can type immediately after
                    // picking Custom.
                    UpstreamDescTextIsFocused = true;
                }
                else
                {
                    UpstreamDescSharedParameterIsVisible = false;
                    UpstreamDescTextIsVisible = true;
                    UpstreamDescTextIsEnabled = false;
                }
                SaveField(UpstreamDescriptionIsCustomSave, value);
                RaisePropertyChanged(nameof(UpstreamDescSelectedItem));
            }
        }

        /// <summary>
        /// Records each panel's starting choice, Custom or Default, for the IsCustom save callback.
        /// </summary>
        void UpstreamDescriptionIsCustomInitValue(PanelListItem pli)
        {
            var v = Display_Strings.Default;
            if (pli.InfoPanelClassObject.GetBool("bUpstreamDescription")) v = Display_Strings.Custom;
            InitPanelState_Add(pli.fi, UpstreamDescriptionIsCustomSave, v);
        }
        /// <summary>
        /// Maps a combo choice to two stored values. "Custom" gives StandardInput and true. The
        /// shared-parameter marker gives UseParameter and false. Default or Varies gives
        /// StandardInput and false.
        /// </summary>
        void UpstreamDescriptionIsCustomSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            var iUpstreamDescription_SharedParameter = FamilyOptions.iSharedParameter_StandardInput;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iUpstreamDescription_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
            }
            var bUpstreamDescription = false;
            if (value == Display_Strings.Custom)
            {
                bUpstreamDescription = true;
            }
            pli.InfoPanelClassObject.SetInt(PanelFields.iUpstreamDescription_SharedParameter, iUpstreamDescription_SharedParameter);
            pli.InfoPanelClassObject.SetBool("bUpstreamDescription", bUpstreamDescription);
            // Unlike UpstreamDescriptionSave, this persists the flags without calling
            // UpdatePanelParameters.
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Records the starting text. In shared-parameter mode, it records the marker string
        /// instead, because passing the marker back through UpstreamDescriptionSave restores that
        /// mode.
        /// </summary>
        void UpstreamDescriptionInitValue(PanelListItem pli)
        {
            var s = pli.InfoPanelClassObject.GetString("sUpstreamDescription");
            if (pli.InfoPanelClassObject.GetInt(PanelFields.iUpstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                s = FamilyOptions.sSharedParameter_UseParameter;
            }
            InitPanelState_Add(pli.fi, UpstreamDescriptionSave, s);
        }
        /// <summary>
        /// A value equal to the shared-parameter marker switches the panel to shared-parameter mode
        /// and also stores the marker as the description text. Any other value selects standard
        /// input. Revit parameters are then refreshed from the saved info.
        /// </summary>
        void UpstreamDescriptionSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            var iUpstreamDescription_SharedParameter = FamilyOptions.iSharedParameter_StandardInput;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iUpstreamDescription_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
            }
            pli.InfoPanelClassObject.SetInt(PanelFields.iUpstreamDescription_SharedParameter, iUpstreamDescription_SharedParameter);
            pli.InfoPanelClassObject.SetString("sUpstreamDescription", value);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }


        /// <summary>
        /// This public backing field bypasses the change notification raised by
        /// UpstreamDescTextIsEnabled.
        /// </summary>
        public bool upstreamDescTextIsEnabled { get; set; }

        public bool UpstreamDescTextIsEnabled
        {
            get => upstreamDescTextIsEnabled;
            set
            {
                upstreamDescTextIsEnabled = value;
                RaisePropertyChanged(nameof(UpstreamDescTextIsEnabled));
            }
        }

        bool upstreamDescTextIsFocused { get; set; }

        /// <summary>
        /// Requesting the same value flips it to the opposite and back, raising two notifications.
        /// Example: if it is already true, setting true announces false and then true, so the
        /// binding sees a change and focus is applied again. Writes are ignored while fields are
        /// being populated.
        /// </summary>
        public bool UpstreamDescTextIsFocused
        {
            get => upstreamDescTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (upstreamDescTextIsFocused == value)
                {
                    upstreamDescTextIsFocused = !value;
                    RaisePropertyChanged(nameof(UpstreamDescTextIsFocused));
                }
                upstreamDescTextIsFocused = value;
                RaisePropertyChanged(nameof(UpstreamDescTextIsFocused));
            }
        }

        /// <summary>
        /// The combo box is always enabled.
        /// </summary>
        public bool UpstreamDescComboBoxIsEnabled { get => true; }

        bool upstreamDescSharedParameterIsVisible { get; set; }
        /// <summary>
        /// The shared-parameter picker and the text box are kept mutually exclusive by setting the
        /// text visibility to the opposite value.
        /// </summary>
        public bool UpstreamDescSharedParameterIsVisible
        {
            get => upstreamDescSharedParameterIsVisible;
            set
            {
                upstreamDescSharedParameterIsVisible = value;
                UpstreamDescTextIsVisible = !value;
                RaisePropertyChanged(nameof(UpstreamDescSharedParameterIsVisible));
            }
        }

        bool upstreamDescTextIsVisible { get; set; }
        public bool UpstreamDescTextIsVisible
        {
            get => upstreamDescTextIsVisible;
            set
            {
                upstreamDescTextIsVisible = value;
                RaisePropertyChanged(nameof(UpstreamDescTextIsVisible));
            }
        }

        /// <summary>
        /// Null until a parameter is loaded or picked; UpstreamDescSharedParameterText then shows
        /// an empty string.
        /// </summary>
        DMSharedParameterClass upstreamDescSharedParameterClassObject { get; set; }

        public string UpstreamDescSharedParameterText
        {
            get
            {
                if (upstreamDescSharedParameterClassObject == null) return "";
                return upstreamDescSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// The picker is enabled for a single panel, or when every selected panel has the same
        /// family type Id as the first.
        /// </summary>
        public bool UpstreamDescSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count() == 1) return true;
                else if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                else return false;
            }
        }

        public System.Windows.Input.ICommand UpstreamDescSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the picker seeded with the current save string. Only a true dialog result stores
        /// the chosen parameter, refreshes its text and saves it to the selected panels.
        /// </summary>
        public void UpstreamDescSharedParameter(object obj)
        {
            var m = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, upstreamDescSharedParameterClassObject.SaveString);
            var v = new SelectSharedParamViewModel(m);
            var win = new SelectSharedParamView(v);
            if (win.ShowDialog() == true)
            {
                upstreamDescSharedParameterClassObject = m.SelectedParameter;
                RaisePropertyChanged(nameof(UpstreamDescSharedParameterText));  //This is called because we've set the value, but it's not updating the UI for whatever reason, have to call a refresh.
                SaveField(UpstreamDescSharedParameterSave, upstreamDescSharedParameterClassObject.Name); ;
            }

        }
        /// <summary>
        /// The stored text comes from upstreamDescSharedParameterClassObject.SaveString, the same
        /// object for every panel, not from value. Revit parameters are refreshed afterward.
        /// </summary>
        void UpstreamDescSharedParameterSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sUpstreamDescription_SharedParameter, upstreamDescSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        #region Primary Voltage

        /// <summary>
        /// Shows the first instance's voltage system name, or "None" when it has none. Varies
        /// appears if any panel's name differs, and an empty string appears with no selection.
        /// </summary>
        public string PrimaryVoltageText
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var val = DistributionEquipment.GetVoltageSystem(FirstSelectedFamilyInstance) != null ? DistributionEquipment.GetVoltageSystem(FirstSelectedFamilyInstance).Name : "None";
                    return SelectedPanels.All(x => (DistributionEquipment.GetVoltageSystem(x.fi) != null ? DistributionEquipment.GetVoltageSystem(x.fi).Name : "None") == val) ? val : EditMultiUtil.Varies;
                }
                return "";
            }
        }


        #endregion

        #region Secondary Voltage

        /// <summary>
        /// Same comparison for the secondary voltage system, taking the first item of
        /// SelectedPanels as the reference.
        /// </summary>
        public string SecondaryVoltageText
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var val = DistributionEquipment.GetSecondaryVoltageSystem(SelectedPanels.First().fi) != null ? DistributionEquipment.GetSecondaryVoltageSystem(SelectedPanels.First().fi).Name : "None";
                    return SelectedPanels.All(x => (DistributionEquipment.GetSecondaryVoltageSystem(x.fi) != null ? DistributionEquipment.GetSecondaryVoltageSystem(x.fi).Name : "None") == val) ? val : EditMultiUtil.Varies;
                }
                return "";
            }
        }

        /// <summary>
        /// Hidden whenever SelectedPanelsContainsNonXFMR is true.
        /// </summary>
        public bool SecondaryVoltageVisible => !SelectedPanelsContainsNonXFMR;

        #endregion

        #region Connected Load Amps

        /// <summary>
        /// Per panel, this uses primary amps for a transformer and connected amps otherwise. The
        /// values are compared as "N2" strings, so 12.344 and 12.341 both read "12.34 A" and count
        /// as equal. The "Primary: " prefix applies when any transformer is selected, even to
        /// Varies.
        /// </summary>
        public string ConnectedLoadAmpsPrimary
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var p = "";
                    if (SelectedPanelsContainsXFMR) p = "Primary: ";
                    var val1 = DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance) ? DistributionEquipment.GetConnectedAmpsPrimary(FirstSelectedFamilyInstance).ToString("N2") + " A" : DistributionEquipment.GetConnectedAmps(FirstSelectedFamilyInstance).ToString("N2") + " A";
                    foreach (var i in SelectedPanels) { var v = DistributionEquipment.IsXFMR(i.fi) ? DistributionEquipment.GetConnectedAmpsPrimary(i.fi).ToString("N2") + " A" : DistributionEquipment.GetConnectedAmps(i.fi).ToString("N2") + " A"; if (val1 != v) return p + EditMultiUtil.Varies; }
                    return p + val1;
                }
                return "";
            }
        }

        /// <summary>
        /// Shown only when the secondary voltage is visible. It compares GetConnectedAmps for all
        /// panels, formatted the same way.
        /// </summary>
        public string ConnectedLoadAmpsSecondary
        {
            get
            {
                if (SelectedPanels.Count > 0 && SecondaryVoltageVisible)
                {
                    var p = "Secondary: ";
                    var val = DistributionEquipment.GetConnectedAmps(FirstSelectedFamilyInstance).ToString("N2") + " A";
                    return SelectedPanels.All(x => (DistributionEquipment.GetConnectedAmps(x.fi).ToString("N2") + " A") == val) ? p + val : p + EditMultiUtil.Varies;

                }
                return "";
            }
        }

        /// <summary>
        /// kVA values are compared after DMUtil.kvaToString formatting, so values that format
        /// identically show as one value.
        /// </summary>
        public string ConnectedLoadkVA
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var val = DMUtil.kvaToString(DistributionEquipment.GetConnectedKVA(FirstSelectedFamilyInstance));
                    return SelectedPanels.All(x => DMUtil.kvaToString(DistributionEquipment.GetConnectedKVA(x.fi)) == val) ? val : EditMultiUtil.Varies;
                }
                return "";
            }
        }

        public bool ConnectedLoadAmpsSecondaryVisible => !SelectedPanelsContainsNonXFMR;

        #endregion

        #region Calculated Load Amps

        /// <summary>
        /// Mirrors the connected-amps logic, using the calculated primary or calculated amps.
        /// </summary>
        public string CalculatedLoadAmpsPrimary
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var p = "";
                    if (SelectedPanelsContainsXFMR) p = "Primary: ";
                    var val1 = DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance) ? DistributionEquipment.GetCalculatedAmpsPrimary(FirstSelectedFamilyInstance).ToString("N2") + " A" : DistributionEquipment.GetCalculatedAmps(FirstSelectedFamilyInstance).ToString("N2") + " A";
                    foreach (var i in SelectedPanels) { var v = DistributionEquipment.IsXFMR(i.fi) ? DistributionEquipment.GetCalculatedAmpsPrimary(i.fi).ToString("N2") + " A" : DistributionEquipment.GetCalculatedAmps(i.fi).ToString("N2") + " A"; if (val1 != v) return p + EditMultiUtil.Varies; }
                    return p+val1;
                }
                return "";
            }
        }

        /// <summary>
        /// Mirrors the connected secondary logic, using calculated amps.
        /// </summary>
        public string CalculatedLoadAmpsSecondary
        {
            get
            {
                if (SelectedPanels.Count > 0 && SecondaryVoltageVisible)
                {
                    var p = "Secondary: ";
                    var val = DistributionEquipment.GetCalculatedAmps(FirstSelectedFamilyInstance).ToString("N2") + " A";
                    return SelectedPanels.All(x => (DistributionEquipment.GetCalculatedAmps(x.fi).ToString("N2") + " A") == val) ? p + val : p + EditMultiUtil.Varies;
                }
                return "";
            }
        }

        /// <summary>
        /// kVA values are compared after DMUtil.kvaToString formatting, as for connected load.
        /// </summary>
        public string CalculatedLoadkVA
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    var val = DMUtil.kvaToString(DistributionEquipment.GetCalculatedKVA(FirstSelectedFamilyInstance));
                    return SelectedPanels.All(x => DMUtil.kvaToString(DistributionEquipment.GetCalculatedKVA(x.fi)) == val) ? val : EditMultiUtil.Varies;
                }
                return "";
            }
        }

        public bool CalculatedLoadAmpsSecondaryVisible => !SelectedPanelsContainsNonXFMR;

        #endregion

        #region Bus Amps

        /// <summary>
        /// Bus amps are hidden as soon as any transformer is selected.
        /// </summary>
        public bool BusAmpsVisible => !SelectedPanelsContainsXFMR;

        public bool BusAmpsCustomTextIsEnabled { get; set; }

        bool _busAmpsCustomTextIsFocused { get; set; }

        /// <summary>
        /// Uses the same flip-then-set pattern as UpstreamDescTextIsFocused, so repeated focus
        /// requests still notify the binding.
        /// </summary>
        public bool BusAmpsCustomTextIsFocused
        {
            get => _busAmpsCustomTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_busAmpsCustomTextIsFocused == value)
                {
                    _busAmpsCustomTextIsFocused = !value;
                    RaisePropertyChanged(nameof(BusAmpsCustomTextIsFocused));
                }
                _busAmpsCustomTextIsFocused = value;
                RaisePropertyChanged(nameof(BusAmpsCustomTextIsFocused));
            }
        }

        public bool BusAmpsComboBoxIsEnabled { get; set; }

        /// <summary>
        /// Writes the computed bus amps into Revit's built-in bus-amp parameter in its own
        /// transaction. _transferDataCache ensures each panel Id is written at most once while the
        /// cache holds it. With no eligible panels, an empty transaction is committed.
        /// </summary>
        void TransferDataforBusAmps()
        {
            using (Transaction trans = new Transaction(doc, "Updating Bus Amps"))
            {
                try
                {
                    trans.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex) //this means we couldn't start the transaction because we're rolling back the transaction group or something.
                {
                    return;
                }
                foreach (var pli in SelectedPanels)
                {
                    // Instances for which IsEditable returns false are skipped without being added
                    // to the cache, so a later call tries them again.
                    if (!pli.fi.IsEditable()) continue;
                    if (_transferDataCache.Contains(pli.PanelId)) continue;

                    DMUtil.SetParam(pli.fi, BuiltInParameter.RBS_ELEC_PANEL_BUSAMP_PARAM, DistributionEquipment.GetBusAmps(pli.fi));
                    _transferDataCache.Add(pli.PanelId);
                }
                trans.Commit();
            }
        }
        #endregion
    }
}
