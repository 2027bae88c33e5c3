/*
 * Panel-edit view-model logic that recalculates selected panels after a field changes, and that
 * backs the feeder conductor and custom feeder fields. Property setters save the new value through
 * SaveField and then call one of the Update* methods. Each Update* method opens Revit
 * transactions, reruns part of the calculation (panel parameters, fault, arc flash, voltage drop,
 * upsizing), copies results into each panel's cached info object and raises PropertyChanged so
 * bound fields reread. The flags IgnoreSave_UpdatingField, IgnoreSave_RefreshingPanelList and
 * McpSuppressDisplayRefresh are shared guards: the dropdown getters turn the first one on while
 * they assign a selected item, so the Update* methods return early.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using static ZallaNix.DistributionEquipment;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {

        /// <summary>
        /// Recomputes panel parameters for every selected panel that has a feeder. Custom X, R and
        /// conduit size changes call it. It returns at once while a field is being filled
        /// programmatically or the panel list is refreshing, so it does not write back values that
        /// were only being displayed.
        /// </summary>
        private void UpdateElectricalSystemFeeder()
        {
            if (IgnoreSave_UpdatingField || IsRaiseAllPropertiesFlag)
                return;
            if (IgnoreSave_RefreshingPanelList)
                return;
            foreach (PanelListItem pli in SelectedPanels)
            {
                // A null list item or a panel that cannot be edited is skipped rather than ending
                // the loop, so the other panels are still updated.
                FamilyInstance fi = pli?.fi;
                if (fi == null || !fi.IsEditable())
                    continue;

                // Panels with no feeder are skipped before a transaction is opened.
                if (DistributionEquipment.FindFeeders(fi).Count == 0)
                {
                    continue;
                }

                // Each panel gets its own transaction, so a panel whose transaction cannot start
                // is skipped without undoing the panels already committed.
                using (Transaction t = new Transaction(fi.Document, "Panel Edit: update feeder"))
                {
                    if (!t.StartIfModifiable(fi.Document))
                    {
                        continue;
                    }
                    // Passes null feeder tag options but the view-model's BreakerOps.
                    DistributionEquipment.UpdatePanelParameters(fi, ref bDisplayError, null, BreakerOps);
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Recalculates voltage drop for one panel and rebuilds its total from the stored feeder
        /// contributions. With more than one panel selected it does nothing.
        /// </summary>
        private void UpdateVoltageDrop()
        {
            if (IgnoreSave_UpdatingField || IsRaiseAllPropertiesFlag)
                return;
            if (SelectedPanels.Count != 1)
                return;
            FamilyInstance fi = FirstSelectedFamilyInstance;
            if (!fi.IsEditable())
                return;
            using (Transaction t = new Transaction(fi.Document, "Panel Edit: " + fi.Name))
            {
                t.Start();

                // Clears the upstream-panel cache so the calculation does not reuse results from
                // before the edit.
                VoltageDrop.CalculateUpstreamPanelFactoryClearCache();

                double dPanel = DMUtil.GetParamDouble(fi, DMP.DMEN_VoltageDrop_Feeder);
                double dFeeder1 = DMUtil.GetParamDouble(fi, DMP.DMEN_VoltageDrop_Feeder1);
                double dFeeder2 = DMUtil.GetParamDouble(fi, DMP.DMEN_VoltageDrop_Feeder2);

                // Leaves the part of the total that is not feeder drop. Example: total 3.0,
                // feeder1 1.0, feeder2 0.5 gives 1.5.
                dPanel -= dFeeder1; //not calculating these so remove them first
                dPanel -= dFeeder2;

                VoltageDrop.Calculate(fi, ref bDisplayError);

                // Reads the feeder values again because VoltageDrop.Calculate has just recomputed
                // them.
                dFeeder1 = DMUtil.GetParamDouble(fi, DMP.DMEN_VoltageDrop_Feeder1);
                dFeeder2 = DMUtil.GetParamDouble(fi, DMP.DMEN_VoltageDrop_Feeder2);

                // Continuing the example: new feeder1 1.2 and feeder2 0.4 give a stored total of
                // 1.5 + 1.6 = 3.1.
                dPanel += dFeeder1;
                dPanel += dFeeder2;

                DMUtil.SetParam(fi, DMP.DMEN_VoltageDrop_Feeder, dPanel);

                // For the info you need to raise properties changed for each reference variable.
                RaisePropertyChanged("FeederVoltageDropText");
                RaisePropertyChanged("TotalVoltageDropText");
                RaisePropertyChanged("FeederVoltageDrop2Text");
                RaisePropertyChanged("TotalVoltageDrop2Text");
                t.Commit();
            }
        }

        /// <summary>
        /// Runs the calculation twice, first resetting and upsizing the feeder, then a plain pass
        /// on the result, and stops if either pass returns false. It then reloads the panel's info
        /// and raises the dropdown item sources chosen by the two flags, so their getters rebuild
        /// the labels.
        /// </summary>
        void UpsizePanels(bool updateOne = true, bool updateTwo = true)
        {
            if (IgnoreSave_UpdatingField || IsRaiseAllPropertiesFlag)
                return;
            if (!CalcPanels(true))
                return;
            if (!CalcPanels(false))
                return;

            // Refreshes the cached info from the model so the dropdown getters read the conductor
            // values just written.
            FirstSelectedPanelListItem.GetInfoPanel(dictPanelKeyList);

            if (updateOne)
            {
                RaisePropertyChanged("ConductorAmpsItemSource");
            }
            if (updateTwo)
            {
                RaisePropertyChanged("ConductorAmps2ItemSource");
            }
        }

        /// <summary>
        /// Returns true only when exactly one panel is selected, it is editable, CanDoUpsizing is
        /// set and conductor options exist. Because the method returns inside the first editable
        /// panel, the loop handles at most one panel.
        /// </summary>
        private bool CalcPanels(bool resetAndUpsize = false)
        {
            if (SelectedPanels.Count != 1)
                return false;

            // Both upstream caches are cleared so fault and voltage drop are computed from the
            // current model.
            VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
            Fault.CalculateUpstreamPanelFactoryClearCache();

            foreach (PanelListItem pli in SelectedPanels)
            {
                FamilyInstance fi = pli.fi;

                if (!fi.IsEditable())
                {
                    return false;
                }

                if (CanDoUpsizing && fi != null && Model.Conductor_Options != null)
                {
                    // The transaction uses the view-model's doc. When it cannot start, the
                    // calculations below still run and only the commit is skipped.
                    using (Transaction t = new Transaction(doc, "Upsizing feeder from panel edit"))
                    {
                        bool bTransaction = t.StartIfModifiable(doc);

                        ConductorOptions wireCondAmpacity = Model.Conductor_Options;
                        FeederTagOptions fto = new FeederTagOptions(fi.Document);

                        List<FamilyInstance> feederList = new List<FamilyInstance> { fi };

                        if (resetAndUpsize)
                        {
                            // On the reset pass, earlier upsizing is cleared first so the upsize
                            // step starts from the base conductor.
                            ResetFeedersUpsized(feederList);
                        }

                        using (TimeCurrentCurve TCC = new TimeCurrentCurve())
                        {
                            // The order matters: panel parameters first, then fault, arc flash
                            // only when the fault calculation returns true, then voltage drop,
                            // which the upsize step uses.
                            DistributionEquipment.UpdatePanelParameters(fi, ref bDisplayError, fto, BreakerOps);
                            if (Fault.Calculate(fi, false, ref bDisplayError, fto))
                            {
                                ArcFlash.Calculate(fi, TCC, ref bDisplayError);
                            }
                            VoltageDrop.Calculate(fi, ref bDisplayError);
                            if (resetAndUpsize)
                            {
                                // Upsizes the single feeder in feederList within the chosen
                                // conductor options. This step runs on the reset pass only.
                                VoltageDrop.UpsizeFeedersToLimit(feederList, wireCondAmpacity, feederList, true);
                            }
                            // Panel parameters are updated a second time so they reflect the
                            // results of the fault, voltage drop and upsizing steps.
                            DistributionEquipment.UpdatePanelParameters(fi, ref bDisplayError, fto, BreakerOps);
                        }
                        if (bTransaction)
                        {
                            t.CommitIfStarted(doc, true);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Recalculates fault current for all editable selected panels in one transaction and
        /// copies both fault values into each panel's cached info for display. It does not check
        /// IsRaiseAllPropertiesFlag.
        /// </summary>
        private void UpdateFault()
        {
            if (IgnoreSave_UpdatingField)
                return;
            if (SelectedPanels.Count == 0)
                return;
            FamilyInstance fi = FirstSelectedFamilyInstance;
            // A local error flag is passed instead of the shared bDisplayError, so the shared flag
            // is not changed by this recalculation.
            bool bDisplayErrorFirstTime = false;
            // The transaction is named after the first selected panel, though it covers all of
            // them.
            using (Transaction t = new Transaction(fi.Document, "Panel Edit: " + fi.Name))
            {
                t.Start();
                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (!pli.fi.IsEditable())
                    {
                        continue; //go to next
                    }

                    Fault.Calculate(pli.fi, false, ref bDisplayErrorFirstTime, null);

                    // Replaces the cached Info with a fresh read, then sets the two fault values
                    // on the class object so bound fields show them.
                    DMElementInfo info = ElementInfo.GetPanelInfo(pli.fi);
                    pli.InfoPanelClassObject.Info = info;
                    pli.InfoPanelClassObject.SetDouble("dFaultWithMotor", info.GetDouble("dFaultWithMotor"));
                    pli.InfoPanelClassObject.SetDouble("dFault", info.GetDouble("dFault"));
                }
                t.Commit();
            }

            RaisePropertyChanged("FaultWithMotorText");
            RaisePropertyChanged("FaultItemSource");
        }

        /// <summary>
        /// Updates panel parameters and pushes each panel's data to the single-line diagram.
        /// Diagram elements that cannot be modified are collected by NotModifiableSingleton and
        /// reported afterwards.
        /// </summary>
        private void UpdateOneLine()
        {
            if (IgnoreSave_UpdatingField)
                return;
            if (IgnoreSave_RefreshingPanelList || McpSuppressDisplayRefresh)
                return;
            // Registers the test that decides whether a diagram element is unmodifiable, and the
            // function that names it in the report. Both must be set before
            // TransferDataFromEquipment runs.
            NotModifiableSingleton.Instance.StartSpecialCheck(CheckIfOLDIsNotModifiable);
            NotModifiableSingleton.Instance.specialToString = OLDName;

            // Update panel and update graphs
            foreach (PanelListItem pli in SelectedPanels)
            {
                if (!pli.fi.IsEditable())
                {
                    continue; //go to next
                }

                // First pass: one transaction per editable panel for the parameter update.
                // Transferring to the diagram happens in a second pass, after every panel's
                // parameters are committed.
                using (Transaction t = new Transaction(doc, "Updating OneLine Diagram"))
                {
                    t.Start();
                    DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, BreakerOps);
                    t.Commit();
                }
            }
            foreach (PanelListItem pli in SelectedPanels)
            {
                if (!pli.fi.IsEditable())
                {
                    continue; //go to next
                }

                OneLineDiagram.TransferDataFromEquipment(pli.fi);
            }
            // displaySpecialReport is not set in these methods; when it is true, the collected
            // unmodifiable elements are reported under this message.
            if (displaySpecialReport)
            {
                NotModifiableSingleton.Instance.SpecialReport(
                    "The single-line diagram was not updated.", "Calculate"
                    );
            }
        }

        /// <summary>
        /// Gives a readable name for an unmodifiable diagram element in the report. It uses the
        /// device model behind the element first, then "&lt;downstream panel&gt; Feeder" for a
        /// feeder element, and otherwise the element's own name.
        /// </summary>
        private string OLDName(NotModifiableElement nme)
        {
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(nme.eNotModifiable);
            if (fi != null)
            {
                FamilyInstance pDM = OneLineDiagram.DeviceModelFromOneLine(fi);
                if (pDM != null)
                {
                    return pDM.Name;
                }

                DMElementInfo OLDInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                if (OLDInfo.GetBool("bOneLineFeeder"))
                {
                    // For a feeder line, the downstream device id is looked up in the element's
                    // own document; if it is not a FamilyInstance, the method falls through to the
                    // element's name.
                    ElementId idPanelDown = OLDInfo.GetId("idDeviceDownstream");
                    FamilyInstance fiPanelDown = nme.eNotModifiable.Document.GetElement(idPanelDown) as FamilyInstance;
                    if (fiPanelDown != null)
                    {
                        return fiPanelDown.Name + " Feeder";
                    }
                }
            }
            return nme.eNotModifiable.Name;
        }

        /// <summary>
        /// Treats an element as unmodifiable when it is in a group, or when the document is
        /// workshared and the element cannot be checked out.
        /// </summary>
        private bool CheckIfOLDIsNotModifiable(Element e)
        {
            if (e.IsInGroup()) return true;
            if (e.Document.IsWorkshared && !e.CanCheckoutElement(false)) return true;
            return false;
        }

        /// <summary>
        /// Recalculates arc flash for the editable selected panels, then refreshes the selective
        /// coordination graphs that contain them and reports once if any graph update failed.
        /// </summary>
        private void UpdateTCCGraphs()
        {
            if (IgnoreSave_UpdatingField)
                return;
            if (IgnoreSave_RefreshingPanelList || McpSuppressDisplayRefresh)
                return;

            // Update panel and update graphs
            foreach (PanelListItem pli in SelectedPanels)
            {
                if (!pli.fi.IsEditable())
                {
                    continue; //go to next
                }

                using (Transaction t = new Transaction(doc, "Updating TCC"))
                {
                    t.Start();
                    // Null is passed for both feeder tag options and breaker operations, unlike
                    // UpdateOneLine.
                    DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);
                    using (TimeCurrentCurve TCC = new TimeCurrentCurve())
                    {
                        ArcFlash.Calculate(pli.fi, TCC, ref bDisplayError);
                    }
                    t.Commit();
                }
            }

            bool allUpdated = true;

            // The graph pass does not skip non-editable panels. The &= keeps allUpdated false once
            // any panel's update returns false.
            foreach (PanelListItem pli in SelectedPanels)
            {
                bool updated = TimeCurrentCurve.UpdateGraphList(doc, ElementInfo.GetPanelInfo(pli.fi));
                allUpdated &= updated;
            }

            if (!allUpdated)
            {
                NotModifiableSingleton.Instance.SpecialReport(
                    "A selective coordination graph with this device on it was not updated.", "Calculate"
                    );
            }
        }

        /// <summary>
        /// Refreshes coordination graphs for every panel in ListBoxPanelList, not only the selected
        /// ones, and has no guard flags. A single report is raised if any update returned false.
        /// </summary>
        private void UpdateTCCGraphsAfterCalculate()
        {
            bool allUpdated = true;

            foreach (PanelListItem pli in ListBoxPanelList)
            {
                bool updated = TimeCurrentCurve.UpdateGraphList(doc, ElementInfo.GetPanelInfo(pli.fi));
                allUpdated &= updated;
            }

            if (!allUpdated)
            {
                NotModifiableSingleton.Instance.SpecialReport(
                    "A selective coordination graph with this device on it was not updated.", "Calculate"
                    );
            }
        }

        /// <summary>
        /// Recalculates arc flash for all editable selected panels in one transaction and copies
        /// the five arc-flash results into each panel's cached info before raising the matching
        /// display properties.
        /// </summary>
        private void UpdateArcFlash()
        {
            if (IgnoreSave_UpdatingField)
                return;
            if (IgnoreSave_RefreshingPanelList || McpSuppressDisplayRefresh)
                return;

            using (Transaction t = new Transaction(doc, "Updating ArcFlash"))
            {
                t.Start();

                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (!pli.fi.IsEditable())
                    {
                        continue; //go to next
                    }

                    DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);


                    DMElementInfo info;
                    using (TimeCurrentCurve TCC = new TimeCurrentCurve())
                    {
                        ArcFlash.Calculate(pli.fi, TCC, ref bDisplayError);
                    }

                    // Info is read after ArcFlash.Calculate so the copied values are the new ones.
                    info = ElementInfo.GetPanelInfo(pli.fi);
                    pli.InfoPanelClassObject.Info = info;
                    pli.InfoPanelClassObject.SetDouble("dArcCurrent100", info.GetDouble("dArcCurrent100"));
                    pli.InfoPanelClassObject.SetDouble("dArcCurrent85", info.GetDouble("dArcCurrent85"));
                    pli.InfoPanelClassObject.SetDouble("dArcIncidentEnergy100", info.GetDouble("dArcIncidentEnergy100"));
                    pli.InfoPanelClassObject.SetDouble("dArcIncidentEnergy85", info.GetDouble("dArcIncidentEnergy85"));
                    pli.InfoPanelClassObject.SetDouble("dArcFPBDistance", info.GetDouble("dArcFPBDistance"));
                }
                t.Commit();
            }

            RaisePropertyChanged("ArcingCurrent100Text");
            RaisePropertyChanged("ArcingCurrent85Text");
            RaisePropertyChanged("ArcIncidentEnergy100Text");
            RaisePropertyChanged("ArcIncidentEnergy85Text");
            RaisePropertyChanged("ArcFPBDistanceText");
        }

        /// <summary>
        /// Builds the conductor dropdown from the option labels and, as a side effect, sets
        /// ConductorAmpsSelectedItem from the stored panel data. A multi-selection that differs
        /// gets a leading Varies entry.
        /// </summary>
        public List<String> ConductorAmpsItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0)
                    return null;

                List<String> sxAmpsDropDown = new List<String>(Model.Conductor_Options.GetLabels());

                // Saving is suppressed while the selected item is assigned, so the setter does not
                // save the value or reset custom X/R. The previous flag state is restored
                // afterwards.
                bool bSavedFlag = TurnOn_IgnoreSave_UpdatingField();

                ConductorAmpsSelectedItem = GetConductorAmpsSelectedItemFromInfo();

                if (ConductorAmpsSelectedItem == EditMultiUtil.Varies)
                {
                    sxAmpsDropDown.Insert(0, EditMultiUtil.Varies);
                }
                else if (ConductorAmpsSelectedItem == Model.ConductorUpsized?.LabelText)
                {
                    string widthBase = Model.ConductorUpsized.BasisLabel;
                    int indexBase = String.IsNullOrEmpty(widthBase) ? -1 : sxAmpsDropDown.IndexOf(widthBase);
                    if (indexBase >= 0) sxAmpsDropDown[indexBase] = Model.ConductorUpsized.LabelText;
                    else sxAmpsDropDown.Insert(0, Model.ConductorUpsized.LabelText);
                }

                TurnOff_IgnoreSave_UpdatingField(bSavedFlag);
                return sxAmpsDropDown;
            }
        }
        /// <summary>
        /// Works out the label shown for the first selected panel's conductor. It returns "" with
        /// nothing selected, and Varies when any selected panel has a different upsize reason or
        /// resolved label.
        /// </summary>
        string GetConductorAmpsSelectedItemFromInfo()
        {
            if (FirstSelectedPanelListItem == null)
            {
                return "";
            }

            int SizeConductor = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductor");
            int SizeOption = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductorOption");
            int ixUpsize = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iConductorUpsized");
            string sxWireAmpacity = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityConductor");

            // Resolves the stored size, sizing option and saved ampacity string to a conductor
            // option.
            Model.Conductor_Options.FirstOrDefaultOption(out ConductorOption op, SizeConductor, SizeOption, sxWireAmpacity);

            bool variesUpsized = false;
            // For a multi-selection, the comparison stops at the first panel that differs. The
            // first panel is compared with itself, which always matches.
            if (!SinglePanel)
            {
                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (ixUpsize != pli.InfoPanelClassObject.GetInt("iConductorUpsized"))
                    {
                        variesUpsized = true;
                        break;
                    }
                    Model.Conductor_Options.FirstOrDefaultOption(out ConductorOption pliOp,
                        pli.InfoPanelClassObject.GetInt("iSizeConductor"),
                        pli.InfoPanelClassObject.GetInt("iSizeConductorOption"),
                        pli.InfoPanelClassObject.GetString("sxWireAmpacityConductor"));
                    if (op.LabelText != pliOp.LabelText)
                    {
                        variesUpsized = true;
                        break;
                    }
                }
            }

            if (variesUpsized)
            {
                return EditMultiUtil.Varies;
            }

            // A positive upsize reason builds a copy of the resolved option marked as upsized,
            // with the auto basis label for the stored sizing option. It is stored in
            // Model.ConductorUpsized, which the lookup methods below match by label.
            if (ixUpsize > 0)
            {
                Model.ConductorUpsized = new ConductorOption(op);
                Model.ConductorUpsized.SetUpsize((ConductorUpsizeReason)ixUpsize, Model.Conductor_Options.GetAutoBasisLabel(SizeOption));
                return Model.ConductorUpsized.LabelText;
            }

            return op.LabelText;
        }

        /// <summary>
        /// Feeder number 2 selects the second upsized conductor; any other number selects the
        /// first.
        /// </summary>
        ConductorOption GetUpsizedConductor(int feederNum)
        {
            if (feederNum == 2) {
                return Model.ConductorUpsized2;
            }
            return Model.ConductorUpsized;
        }

        /// <summary>
        /// Resolves a dropdown label to a conductor option by checking the feeder's upsized option
        /// first and then the option list. On a failed lookup op is set to the first conductor but
        /// the method returns false. A null op also gives false.
        /// </summary>
        bool GetConductorAmps(string sKey, out ConductorOption op, int feederNum = 1)
        {
            bool success = true;
            op = null;

            ConductorOption upsizedOp = GetUpsizedConductor(feederNum);
            if (upsizedOp != null && upsizedOp.LabelText == sKey)
            {
                op = upsizedOp;
                success = true;
            }
            else if (!Model.Conductor_Options.GetConductorFromLabel(sKey, 
                    ref op))
            {
                op = Model.Conductor_Options.Conductors.First();
                success = false;
            }

            if (op == null)
            {
                success = false;
            }

            return success;
        }
        /// <summary>
        /// Same lookup, but returns the option as its stored fields. It always compares against
        /// Model.ConductorUpsized, whatever feederNum is. With no option the outputs stay 0, -1 and
        /// "". On a failed lookup the first conductor's values are output with a false result.
        /// </summary>
        bool GetConductorAmps(out int iSizeConductor, out string sxWireAmpacityConductor, 
            out int iSizeOption, string sKey, int feederNum = 1)
        {
            iSizeConductor = 0;
            iSizeOption = -1;
            sxWireAmpacityConductor = "";

            bool success = true;
            ConductorOption op = null;
            ConductorOption upsizedOp = GetUpsizedConductor(feederNum);
            if (Model.ConductorUpsized != null && Model.ConductorUpsized.LabelText == sKey)
            {
                op = Model.ConductorUpsized;
                success = true;
            }
            else if (!Model.Conductor_Options.GetConductorFromLabel(sKey,
                ref op))
            {
                op = Model.Conductor_Options.Conductors.First();
                success = false;
            }

            if (op != null)
            {
                iSizeConductor = op.SizeConductor;
                iSizeOption = op.SizeOption;
                sxWireAmpacityConductor = Model.Conductor_Options.SaveValue(op);
            }
            return success;
        }

        /// <summary>
        /// Setting the conductor saves it to the selected panels, refreshes every dependent field's
        /// visibility and source, and recalculates feeder size through UpdateFeederSize_and_More.
        /// </summary>
        public string ConductorAmpsSelectedItem
        {
            get
            {
                return _conductorAmpsSelectedItem;
            }
            set
            {
                _conductorAmpsSelectedItem = value;
                // Choosing Custom seeds the first feeder's custom X and R from the default
                // impedance, unless the value is being assigned programmatically.
                if (value == "Custom" && !IgnoreSave_UpdatingField)
                {
                    SetDefaultXR(1);
                }
                SaveField(ConductorAmpsSave, value);
                // Recomputed before the visibility properties are raised, because those may read
                // the mixed-custom state.
                SetSelectedPanelsHaveMixedCustomFeeder();
                RaisePropertyChanged("ConductorAmpsSelectedItem");
                RaisePropertyChanged("FeederSizeTextVisible");
                RaisePropertyChanged("CustomFeederVisible");
                RaisePropertyChanged("SizeNeutralItemSource");
                RaisePropertyChanged("SizeNeutralListVisible");
                RaisePropertyChanged("SizeGroundItemSource");
                RaisePropertyChanged("SizeGroundListVisible");
                RaisePropertyChanged("IGItemSource");
                RaisePropertyChanged("IGListVisible");
                RaisePropertyChanged("SizeConduitItemSource");
                RaisePropertyChanged("SizeConduitListVisible");
                RaisePropertyChanged("ConduitFillTextVisible");
                RaisePropertyChanged("AmbientTempItemSource");
                RaisePropertyChanged("AmbientTempVisible");
                if (value == "Custom")
                {
                    RaisePropertyChanged("CustomFeederText");
                    // Focus moves to the custom feeder text only on a user change, not while the
                    // panel list is refreshing.
                    if (!IgnoreSave_RefreshingPanelList)
                    {
                        CustomFeederTextFocused = true;
                    }
                    RaisePropertyChanged("CustomXText");
                    RaisePropertyChanged("CustomRText");
                }
                UpdateFeederSize_and_More();
            }
        }

        /// <summary>
        /// Builds wire ampacity conversion options for one panel. The conductor size and sizing
        /// option come from the currently displayed selection, the ambient temperature and neutrals
        /// from the panel. Neutral arrangement codes 1 and 5 count as a doubled neutral, and a
        /// nonzero conductor size counts as a user-selected conductor.
        /// </summary>
        Circuit.WireAmpacityConvertOptions GetConvertOptions(PanelListItem pli, int iFeederNum)
        {
            GetConductorAmps(out int iSizeConductorOne, out string _, out int iSizeOption, _conductorAmpsSelectedItem);
            DistributionEquipment.GetNeutral(pli.InfoPanelClassObject.Info, pli.fi, out int _, out string _, out int iSizeNeutral, out string _, out int ixNeutrals, out string _);
            Circuit.WireAmpacityConvertOptions convertAmpacityOpts = new Circuit.WireAmpacityConvertOptions();
            convertAmpacityOpts.iAmbientTemp = pli.InfoPanelClassObject.GetInt("iAmbientTemp");
            convertAmpacityOpts.dAmbientTemp = pli.InfoPanelClassObject.GetDouble("dAmbientTemp");
            convertAmpacityOpts.bDisplayAmbientTempError = false;
            convertAmpacityOpts.bStandardFeeder = true;
            convertAmpacityOpts.bDoubleNeutral = ixNeutrals == 1 || ixNeutrals == 5;
            convertAmpacityOpts.bUserSelectedConductor = (iSizeConductorOne != 0);
            convertAmpacityOpts.ixSizingOptionConductor = iSizeOption;
            convertAmpacityOpts.iPoles = DistributionEquipment.GetVoltagePhases(pli.fi);
            return convertAmpacityOpts;
        }

        /// <summary>
        /// Gets the default reactance and resistance for a feeder by reading its conductor
        /// description and looking up the wire impedance. It uses a local error flag so the shared
        /// bDisplayError is left as it is.
        /// </summary>
        private void GetDefaultXR(PanelListItem pli, int iFeederNumber, out double dX, out double dR)
        {
            bool bDisplayErrorFirstTime = false;
            DistributionEquipment.GetFeederConductor(pli.InfoPanelClassObject.Info, pli.fi, iFeederNumber, false, out string sxPhaseCount, out string sxWireSizeFinalBestFit, ref bDisplayErrorFirstTime);
            string sxWireSize = sxWireSizeFinalBestFit;
            if (sxWireSizeFinalBestFit != sxPhaseCount)
            {
                sxWireSize = sxPhaseCount;
            }
            Circuit.WireImpedance(doc, sxWireSize, out dX, out dR, pli.fi.Name, ref bDisplayErrorFirstTime);
        }

        /// <summary>
        /// Writes default custom X and R to every selected panel. Feeder 2 uses keys with a "2"
        /// suffix (dCustomX10002) and any other number uses the plain keys. Each panel's info is
        /// saved as it is written.
        /// </summary>
        private void SetDefaultXR(int iFeederNumber)
        {
            foreach (PanelListItem pli in SelectedPanels)
            {
                string sxNumber = "";
                if (iFeederNumber == 2)
                {
                    sxNumber = "2";
                }

                GetDefaultXR(pli, iFeederNumber, out double dX, out double dR);
                DMElementInfo info = pli.InfoPanelClassObject.Info;
                pli.InfoPanelClassObject.SetDouble("dCustomX1000" + sxNumber, dX);
                pli.InfoPanelClassObject.SetDouble("dCustomR1000" + sxNumber, dR);
                info.Save();
            }
        }

        /// <summary>
        /// Setting the same value again first toggles to false and raises, so a focus binding sees
        /// a change and focus can be requested repeatedly.
        /// </summary>
        public bool CustomFeederTextFocused
        {
            get
            {
                return _CustomFeederTextFocused;
            }
            set
            {
                if (value == _CustomFeederTextFocused)
                {
                    _CustomFeederTextFocused = false;
                    RaisePropertyChanged("CustomFeederTextFocused");
                }
                _CustomFeederTextFocused = value;
                RaisePropertyChanged("CustomFeederTextFocused");
            }
        }

        /// <summary>
        /// Records the panel's current conductor label as its initial state, with ConductorAmpsSave
        /// as the callback that writes that field back.
        /// </summary>
        private void ConductorAmpsInitValue(PanelListItem pli)
        {
            int sizeOne = pli.InfoPanelClassObject.GetInt("iSizeConductor");
            int SizeOptionOne = pli.InfoPanelClassObject.GetInt("iSizeConductorOption");
            string sxWireAmpacityOne = pli.InfoPanelClassObject.GetString("sxWireAmpacityConductor");
            Model.Conductor_Options.FirstOrDefaultOption(out ConductorOption op, sizeOne, SizeOptionOne, sxWireAmpacityOne);
            InitPanelState_Add(pli.fi, ConductorAmpsSave, op.LabelText);
        }
        /// <summary>
        /// Nothing is written unless the label resolves, so a label that fails the lookup leaves
        /// the panel's stored conductor unchanged. The upsize reason is stored as its integer
        /// value.
        /// </summary>
        private void ConductorAmpsSave(PanelListItem pli, string value)
        {
            if (GetConductorAmps(value, out ConductorOption op))
            {
                DMElementInfo info = pli.InfoPanelClassObject.Info;
                pli.InfoPanelClassObject.SetInt("iSizeConductor", op.SizeConductor);
                pli.InfoPanelClassObject.SetString("sxWireAmpacityConductor", Model.Conductor_Options.SaveValue(op));
                pli.InfoPanelClassObject.SetInt("iSizeConductorOption", op.SizeOption);
                pli.InfoPanelClassObject.SetInt("iConductorUpsized", (int)op.UpsizeReason);
                info.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Depends on the displayed label, so a multi-selection showing Varies counts as not
        /// custom.
        /// </summary>
        bool SelectedPanelsHaveCustomFeeder
        {
            get { return ConductorAmpsSelectedItem == "Custom"; }
        }
        bool _selectedPanelsHaveMixedCustomFeeder { get; set; }
        bool SelectedPanelsHaveMixedCustomFeeder
        {
            get { return _selectedPanelsHaveMixedCustomFeeder; }
        }
        /// <summary>
        /// Sets the flag when some selected panels use a Custom conductor and others do not. It
        /// stays false for an empty or single selection.
        /// </summary>
        void SetSelectedPanelsHaveMixedCustomFeeder()
        {
            _selectedPanelsHaveMixedCustomFeeder = false;

            if (SelectedPanels.Count == 0 || SinglePanel)
                return;

            int sizeOne = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductor");
            int SizeOptionOne = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConductorOption");
            string sxWireAmpacityOne = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityConductor");
            Model.Conductor_Options.FirstOrDefaultOption(out ConductorOption opFirst, sizeOne, SizeOptionOne, sxWireAmpacityOne);

            foreach (PanelListItem pli in SelectedPanels)
            {
                Model.Conductor_Options.FirstOrDefaultOption(out ConductorOption opSelected,
                    pli.InfoPanelClassObject.GetInt("iSizeConductor"),
                    pli.InfoPanelClassObject.GetInt("iSizeConductorOption"),
                    pli.InfoPanelClassObject.GetString("sxWireAmpacityConductor")
                    );

                // Compares only whether each option is Custom: Custom with any non-Custom gives
                // true, while two different non-Custom sizes do not.
                if (!((opFirst.LabelText == "Custom") == (opSelected.LabelText == "Custom")))
                {
                    _selectedPanelsHaveMixedCustomFeeder = true;
                    break;
                }
            }
        }

        public bool CustomFeederVisible
        {
            get { return SelectedPanelsHaveCustomFeeder; }
        }
        /// <summary>
        /// Shows the first panel's custom feeder description, or Varies when the selected panels
        /// differ. Setting it saves to every selected panel and pushes the change to the
        /// single-line diagram.
        /// </summary>
        public string CustomFeederText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                string CustomFeeder = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomFeeder");
                if (!SinglePanel && !
                    SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomFeeder") == CustomFeeder))
                {
                    return EditMultiUtil.Varies;
                }
                return CustomFeeder;
            }
            set
            {
                SaveField(CustomFeederTextSave, value);
                RaisePropertyChanged("CustomFeederText");
                UpdateOneLine();
            }
        }
        /// <summary>
        /// The initial custom feeder description is recorded as an empty string.
        /// </summary>
        private void CustomFeederTextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomFeederTextSave, "");
        }
        private void CustomFeederTextSave(PanelListItem pli, string sCustomFeeder)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sCustomFeeder", sCustomFeeder);
            info.SaveDuringTransaction();
        }


        /// <summary>
        /// Shows the first panel's custom reactance, or Varies when the selected panels differ.
        /// Setting it saves and recalculates feeder parameters.
        /// </summary>
        public string CustomXText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                double dCustomX1000 = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCustomX1000");
                if (!SinglePanel && !
                    SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dCustomX1000") == dCustomX1000))
                {
                    return EditMultiUtil.Varies;
                }
                return dCustomX1000.ToString();
            }
            set
            {
                SaveField(CustomXTextSave, value);
                RaisePropertyChanged("CustomXText");
                UpdateElectricalSystemFeeder();
            }
        }
        private void CustomXTextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomXTextSave, "");
        }
        private void CustomXTextSave(PanelListItem pli, string dCustomX1000)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // The absolute value of the parsed text is stored, so "-0.05" is saved as 0.05.
            pli.InfoPanelClassObject.SetDouble("dCustomX1000", Math.Abs(DMUtil.atof(dCustomX1000)));
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Same as CustomXText but for the custom resistance.
        /// </summary>
        public string CustomRText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                double dCustomR1000 = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCustomR1000");
                if (!SinglePanel && !
                    SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dCustomR1000") == dCustomR1000))
                {
                    return EditMultiUtil.Varies;
                }
                return dCustomR1000.ToString();
            }
            set
            {
                SaveField(CustomRTextSave, value);
                RaisePropertyChanged("CustomRText");
                UpdateElectricalSystemFeeder();
            }
        }
        private void CustomRTextInitValue(FamilyInstance fi)
        {
            InitPanelState_Add(fi, CustomRTextSave, "");
        }
        private void CustomRTextSave(PanelListItem pli, string dCustomR1000)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            // The absolute value is stored here as well.
            pli.InfoPanelClassObject.SetDouble("dCustomR1000", Math.Abs(DMUtil.atof(dCustomR1000)));
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Lists all conduit size names and, as a side effect, sets the selected item with saving
        /// suppressed. An equal but empty stored value falls back to the first conduit size. Mixed
        /// values get a leading Varies entry.
        /// </summary>
        public List<string> CustomConduitSizeItemSource
        {
            get
            {
                bool bSavedFlag = TurnOn_IgnoreSave_UpdatingField();
                List<string> CustomConduitSizesAsString = Model.ConduitSizesAll.Select(x => x.Name).ToList();
                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(bSavedFlag);
                    return CustomConduitSizesAsString;
                }
                string sxCustomConduitSize = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxCustomConduitSize");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sxCustomConduitSize") == sxCustomConduitSize))
                {
                    if (sxCustomConduitSize == "")
                    {
                        // The fallback uses the size's ToString, while the list entries use Name.
                        sxCustomConduitSize = Model.ConduitSizesAll.First().ToString();
                    }
                    CustomConduitSizeSelectedItem = sxCustomConduitSize;
                }
                else
                {
                    CustomConduitSizesAsString.Insert(0, EditMultiUtil.Varies);
                    CustomConduitSizeSelectedItem = EditMultiUtil.Varies;
                }
                TurnOff_IgnoreSave_UpdatingField(bSavedFlag);
                return CustomConduitSizesAsString;
            }
        }
        /// <summary>
        /// Setting the conduit size saves it to the selected panels and recalculates their feeder
        /// parameters, unless a guard flag is on.
        /// </summary>
        public string CustomConduitSizeSelectedItem
        {
            get { return _customConduitSizeSelectedItem; }
            set
            {
                _customConduitSizeSelectedItem = value;
                SaveField(CustomConduitSizeSave, value);
                RaisePropertyChanged("CustomConduitSizeSelectedItem");
                UpdateElectricalSystemFeeder();
            }
        }
    }
}
