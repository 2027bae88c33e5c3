/*
 * Backs the second overcurrent-protection (OCP) trip and frame pickers of the panel edit dialog,
 * along with the feeder readouts for the selected panels. Each picker has four parts that work
 * together. The ItemSource getter builds the choice list and sets the selected item from the
 * stored values of the first selected panel. The selected-item setter passes the chosen string to
 * SaveField along with a save delegate. The save delegate turns the string back into stored
 * integers and strings. The InitValue method does the reverse mapping to register each panel's
 * starting state. Feeder callouts are cached per panel id in
 * _dictFeederCallout1/_dictFeederCallout2 until ClearCacheAndUpdateFeederSize removes entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using ZallaNix.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {

        #region NEMA OCP Type

        /// <summary>
        /// Display string of the second OCP trip choice. The setter enables the breaker-curve
        /// control for every choice except None, and shows the shared parameter controls for the
        /// use-parameter choice. It then hands the string to OCPTrip2Save through SaveField for the
        /// selected panels, and finally calls UpsizePanels.
        /// </summary>
        public string OCPTrip2SelectedItem
        {
            get { return _OCPTrip2SelectedItem; }
            set
            {
                _OCPTrip2SelectedItem = value;

                // Choices are compared by string value, so these Display_Strings constants must
                // match exactly what OCPTrip2ItemSource puts in the list.
                if (value == PanelEditViewModel.Display_Strings.sUpstreamOCPNone)
                {
                    OCPTrip2BreakerCurveEnabled = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OCPTrip2BreakerCurveEnabled = true;
                    OCPTrip2SharedParameterIsVisible = true;
                }
                else
                {
                    OCPTrip2BreakerCurveEnabled = true;
                }
                RaisePropertyChanged("OCPTrip2BreakerCurveEnabled");
                RaisePropertyChanged("OCPTrip2SharedParameterIsEnabled");
                SaveField(OCPTrip2Save, value);

                UpsizePanels(false, true);

                RaisePropertyChanged("OCPTripSelectedItem");

            }
        }
        /// <summary>
        /// Converts one panel's stored OCP trip fields into the display string that the picker
        /// would show, and registers it with InitPanelState_Add together with OCPTrip2Save. The
        /// order of checks sets the precedence. The shared parameter flag wins over iSizeOCP2, then
        /// values 2 and 1 are checked, and only after that the equipment kind. For example, a
        /// stored 4 on equipment that IsPanel rejects still yields the transformer automatic
        /// string.
        /// </summary>
        private void OCPTrip2InitValue(PanelListItem pli)
        {
            Int32 iSizeOCP2 = pli.InfoPanelClassObject.GetInt("iSizeOCP2");
            Int32 iSizeOCP_SharedParameter2 = pli.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter2");
            String sxWireAmpacityOCP2 = pli.InfoPanelClassObject.GetString("sxWireAmpacityOCP2");

            String sValue = "";
            // The shared parameter flag is checked first, so whatever iSizeOCP2 holds is ignored
            // while the parameter is in use.
            if (iSizeOCP_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
            {
                sValue = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iSizeOCP2 == 2)
            {
                // Two-step table lookup. The first call finds the row whose sxWireAmpacity equals
                // the stored key, and the second reads iAmpacity from that row. A row with
                // ampacity 225 gives "225", the same plain integer text that OCPTrip2Save later
                // parses with atoi.
                Int32 iWireAmpacityRow = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityOCP2, pli.fi.Name, ref bDisplayError);
                Int32 iAmps = Model.tblWireAmpacity.GetFieldInt("iAmpacity", iWireAmpacityRow);
                sValue = iAmps.ToString();
            }
            else if (iSizeOCP2 == 1)
            {
                sValue = PanelEditViewModel.Display_Strings.sUpstreamOCPNone;
            }
            else if (!DistributionEquipment.IsPanel(pli.fi))
            {
                sValue = PanelEditViewModel.Display_Strings.sUpstreamOCPXFMRAutomatic;
            }
            else if (iSizeOCP2 == 4)
            {
                sValue = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker;
            }
            else
            {
                // Reached for a panel whose iSizeOCP2 is 0, 3 or any value not matched above.
                sValue = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs;
            }

            InitPanelState_Add(pli.fi, OCPTrip2Save, sValue);
        }
        /// <summary>
        /// Reverse of OCPTrip2InitValue. Every field starts at its neutral value (size 0, standard
        /// input, empty strings), so each branch writes a complete set of fields. Choosing None,
        /// for example, stores iSizeOCP2 = 1 and also clears sxWireAmpacityOCP2 and the shared
        /// parameter name.
        /// </summary>
        private void OCPTrip2Save(PanelListItem pli, String value)
        {
            Int32 iSizeOCP2 = 0;
            Int32 iSizeOCP_SharedParameter2 = FamilyOptions.iSharedParameter_StandardInput;
            String sSizeOCP_SharedParameter2 = "";
            Boolean bSaveSharedParameter = true;
            String sxWireAmpacityOCP2 = "";

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeOCP_SharedParameter2 = FamilyOptions.iSharedParameter_UseParameter;
                sSizeOCP_SharedParameter2 = ocpTrip2SharedParameterClassObject.SaveString;
                // With several panels whose parameter names differ, the text reads Varies. The
                // flag is still set to use the parameter, but each panel keeps its own stored
                // name.
                if (OCPTrip2SharedParameterText == EditMultiUtil.Varies) { bSaveSharedParameter = false; }
            }
            else if (value == PanelEditViewModel.Display_Strings.sUpstreamOCPNone)
            {
                // These constants are the inverse of OCPTrip2InitValue: None is 1, transformer
                // automatic is 0, panel automatic with breaker is 4, and panel automatic with lugs
                // is 3.
                iSizeOCP2 = 1;
            }
            else if (value == PanelEditViewModel.Display_Strings.sUpstreamOCPXFMRAutomatic)
            {
                iSizeOCP2 = 0;
            }
            else if (value == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker)
            {
                iSizeOCP2 = 4;
            }
            else if (value == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs)
            {
                iSizeOCP2 = 3;
            }
            else
            {
                // Any other string is treated as an amp rating. For example, "400" becomes 400
                // through atoi, and the exact-match lookup returns the wire-ampacity key stored in
                // sxWireAmpacityOCP2.
                iSizeOCP2 = 2;
                sxWireAmpacityOCP2 = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document,
                    true, false, false, GetConductorSizingOption(2, pli.fi), pli.fi.Name, ref bDisplayError);
            }

            // All four fields are set before SaveDuringTransaction is called once on the panel's
            // info object.
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iSizeOCP2", iSizeOCP2);
            pli.InfoPanelClassObject.SetInt("iSizeOCP_SharedParameter2", iSizeOCP_SharedParameter2);
            if (bSaveSharedParameter) { pli.InfoPanelClassObject.SetString("sSizeOCP_SharedParameter2", sSizeOCP_SharedParameter2); }
            pli.InfoPanelClassObject.SetString("sxWireAmpacityOCP2", sxWireAmpacityOCP2);
            info.SaveDuringTransaction();


        }

        /// <summary>
        /// Checks each selected panel. Only the first equipment returned by FindUpstreamPanels is
        /// examined. If that equipment is a transformer and the stored upstream OCP size is 0 or 3,
        /// the panel's name is collected. When any name was collected, a single message lists all
        /// of them and the method returns false. Otherwise it returns true, including when nothing
        /// is selected.
        /// </summary>
        private Boolean OCPTrip2BreakerCurve_AnyUpstreamXfrm()
        {
            String sNames = "";
            Boolean badXfrm = false;
            foreach (PanelListItem pli in SelectedPanels)
            {
                List<FamilyInstance> upstreams = DistributionEquipment.FindUpstreamPanels(pli.fi);
                if (upstreams.Count > 0)
                {
                    FamilyInstance upstream = upstreams[0];
                    if (DistributionEquipment.IsXFMR(upstream))
                    {
                        GetUpstreamOCP2(pli.fi, out Int32 iSizeOCP, out Int32 iSharedParameter);
                        // Values 0 and 3 are the ones OCPTrip2Save writes for the
                        // transformer-automatic and panel-automatic-with-lugs choices.
                        if ((iSizeOCP == 0) || (iSizeOCP == 3))
                        {
                            badXfrm = true;
                            sNames += "\n" + pli.fi.Name; //Get the names in case this is a multiselect
                        }
                    }
                }
            }
            if (badXfrm)
            {
                DMUtil.MessageBox("The following equipment are connected to a transformer.\n" + sNames + "\n\nThey do not have an upstream OCP.\n\nTo select a breaker, set the \"OCP Trip\" setting to a specific size.");

                return false;
            }

            return true;
        }
        /// <summary>
        /// Builds the trip choices and, as a side effect, sets OCPTrip2SelectedItem to match the
        /// stored values. The getter returns null when no panel is selected.
        /// </summary>
        public List<String> OCPTrip2ItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) { return null; }

                // The flag returned here is handed back to TurnOff_IgnoreSave_UpdatingField at the
                // end of the getter, so the selections made in between are bracketed by the pair.
                Boolean bIgnoreSave_UpdatingField = TurnOn_IgnoreSave_UpdatingField();

                List<String> items = new List<String>();
                // The panel ampacity list is the default. The whole list is replaced by the
                // transformer list if even one selected item is a transformer.
                items.AddRange(Model.WireAmpacitiesPanel);
                if (SelectedPanelsContainsXFMR)
                {
                    items = new List<String>(Model.WireAmpacitiesXFMR);
                }
                // Each Insert(0, …) pushes the earlier entries down, so the last insert ends up
                // first. Panels only gives: breaker automatic, lugs automatic, None, use
                // parameter, then the amps. Transformers only gives: transformer automatic, None,
                // use parameter, then the amps. A mixed selection gets neither automatic entry:
                // None, use parameter, then the transformer amps.
                items.Insert(0, FamilyOptions.sSharedParameter_UseParameter);
                items.Insert(0, PanelEditViewModel.Display_Strings.sUpstreamOCPNone);
                if (!SelectedPanelsContainsXFMR)
                {
                    items.Insert(0, PanelEditViewModel.Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs);
                    items.Insert(0, Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker);
                }
                if (!SelectedPanelsContainsNonXFMR)
                {
                    items.Insert(0, PanelEditViewModel.Display_Strings.sUpstreamOCPXFMRAutomatic);
                }

                // The first selected panel is the reference that every other panel is compared
                // against.
                Int32 iSizeOCP2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeOCP2");
                Int32 iSizeOCP_SharedParameter2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter2");
                String sSizeOCP_SharedParameter2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sSizeOCP_SharedParameter2");
                String sxWireAmpacityOCP = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityOCP2");

                // Varies is shown when panels differ in size, shared parameter flag or ampacity
                // key. The shared parameter name is not part of this test; it is compared in the
                // branches below.
                if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iSizeOCP2") == iSizeOCP2
                    && x.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter2") == iSizeOCP_SharedParameter2
                    && x.InfoPanelClassObject.GetString("sxWireAmpacityOCP2") == sxWireAmpacityOCP))
                {
                    items.Insert(0, EditMultiUtil.Varies);
                    OCPTrip2SelectedItem = EditMultiUtil.Varies;
                }
                else
                {
                    // Every panel uses the same parameter name, so the real parameter is loaded
                    // from the first selected instance.
                    if ((iSizeOCP_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
                        && SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sSizeOCP_SharedParameter2") == sSizeOCP_SharedParameter2))
                    {
                        OCPTrip2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpTrip2SharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sSizeOCP_SharedParameter2);
                        RaisePropertyChanged("OCPTrip2SharedParameterText");
                    }
                    else if (iSizeOCP_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
                    {
                        OCPTrip2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpTrip2SharedParameterClassObject = new DMSharedParameterClass();
                        ocpTrip2SharedParameterClassObject.Name = EditMultiUtil.Varies;
                        ocpTrip2SharedParameterClassObject.SetValueToVaries();
                        RaisePropertyChanged("OCPTrip2SharedParameterText");
                    }
                    else if (iSizeOCP2 == 2)
                    {
                        Int32 iWireAmpacityRow = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityOCP, FirstSelectedFamilyInstance.Name, ref bDisplayError);
                        Int32 iAmps = Model.tblWireAmpacity.GetFieldInt("iAmpacity", iWireAmpacityRow);
                        OCPTrip2SelectedItem = iAmps.ToString();
                    }
                    else if (iSizeOCP2 == 1)
                    {
                        OCPTrip2SelectedItem = Display_Strings.sUpstreamOCPNone;
                    }
                    else if (DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance))
                    {
                        OCPTrip2SelectedItem = Display_Strings.sUpstreamOCPXFMRAutomatic;
                    }
                    else if (iSizeOCP2 == 4)
                    {
                        OCPTrip2SelectedItem = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker;
                    }
                    else
                    {
                        OCPTrip2SelectedItem = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs;
                    }
                }

                TurnOff_IgnoreSave_UpdatingField(bIgnoreSave_UpdatingField);
                RaisePropertyChanged("OCPTrip2SelectedItem");

                return items;
            }
        }
        private Boolean ocpTrip2SharedParameterIsVisible { get; set; }
        public Boolean OCPTrip2SharedParameterIsVisible
        {
            get { return ocpTrip2SharedParameterIsVisible; }
            set
            {
                ocpTrip2SharedParameterIsVisible = value;
                RaisePropertyChanged("OCPTrip2SharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Current shared parameter for the trip picker. It is null until OCPTrip2ItemSource takes
        /// the use-parameter branch or the dialog returns a parameter. OCPTrip2SharedParameterText
        /// tolerates null, but OCPTrip2Save (use-parameter choice) and OCPTrip2SharedParameter read
        /// SaveString from it directly, so it must be set before they run.
        /// </summary>
        DMSharedParameterClass ocpTrip2SharedParameterClassObject { get; set; }

        public string OCPTrip2SharedParameterText
        {
            get
            {
                if (ocpTrip2SharedParameterClassObject == null) return "";
                return ocpTrip2SharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// A shared parameter can only be picked for a multi-selection when all selected instances
        /// share the first one's family type (Symbol Id). A single selection is always allowed.
        /// </summary>
        public Boolean OCPTrip2SharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id)))
                    return true;
                return false;
            }
        }

        public ICommand OCPTrip2SharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared parameter picker, preselecting the current parameter's SaveString. Only
        /// a true dialog result replaces the parameter object, saves it to the selected panels and
        /// refreshes the second feeder. Cancel leaves everything as it was.
        /// </summary>
        public void OCPTrip2SharedParameter(Object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(this.doc, this.FirstSelectedFamilyInstance, ocpTrip2SharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog().GetValueOrDefault())
            {
                ocpTrip2SharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("OCPTrip2SharedParameterText");
                SaveField(OCPTrip2SharedParameterSave, ocpTrip2SharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize2();
            }
        }
        /// <summary>
        /// Stores the SaveString of the current parameter object rather than the value argument,
        /// then calls UpdatePanelParameters so the panel picks up the new source.
        /// </summary>
        private void OCPTrip2SharedParameterSave(PanelListItem pli, String value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sSizeOCP_SharedParameter2", ocpTrip2SharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();

            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        #endregion NEMA OCP Type
        #region Frame

        /// <summary>
        /// Display string of the second frame choice. Unlike the trip setter, this one also hides
        /// the shared parameter controls for every other choice. After the save through
        /// OCPFrame2Save it refreshes the second feeder.
        /// </summary>
        public string OCPFrame2SelectedItem
        {
            get { return _OCPFrame2SelectedItem; }
            set
            {
                _OCPFrame2SelectedItem = value;

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OCPFrame2SharedParameterIsVisible = true;
                }
                else
                {
                    OCPFrame2SharedParameterIsVisible = false;
                }
                RaisePropertyChanged("OCPFrame2SharedParameterIsEnabled");

                SaveField(OCPFrame2Save, value);

                ClearCacheAndUpdateFeederSize2();

                RaisePropertyChanged("OCPFrame2SelectedItem");
            }
        }
        /// <summary>
        /// Reverse mapping for the frame. A stored 1 gives None. A stored 0 gives the transformer
        /// or panel automatic string depending on IsPanel. Any other value, such as 2, is looked up
        /// through sxWireAmpacityFrame2 and shown as its ampacity.
        /// </summary>
        private void OCPFrame2InitValue(PanelListItem pli)
        {
            Int32 iSizeFrame2 = pli.InfoPanelClassObject.GetInt("iSizeFrame2");
            Int32 iSizeFrame_SharedParameter2 = pli.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter2");

            String sValue = "";
            if (iSizeFrame_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
            {
                sValue = FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                switch (iSizeFrame2)
                {
                    case 1:
                        sValue = PanelEditViewModel.Display_Strings.sFrameAmpsNone;
                        break;
                    case 0:
                        if (!DistributionEquipment.IsPanel(pli.fi))
                        {
                            sValue = PanelEditViewModel.Display_Strings.sFrameAmpsXFMRAutomatic;
                        }
                        else
                        {
                            sValue = PanelEditViewModel.Display_Strings.sFrameAmpsPanelAutomatic;
                        }
                        break;
                    default:
                        String sxWireAmpacityFrame2 = pli.InfoPanelClassObject.GetString("sxWireAmpacityFrame2");
                        Int32 iWireAmpacityRow = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityFrame2, pli.fi.Name, ref bDisplayError);
                        Int32 iAmps = Model.tblWireAmpacity.GetFieldInt("iAmpacity", iWireAmpacityRow);
                        sValue = iAmps.ToString();
                        break;
                }
            }
            InitPanelState_Add(pli.fi, OCPFrame2Save, sValue);
        }
        /// <summary>
        /// The three automatic strings all store 0. Which one is displayed is worked out again from
        /// the selection mix each time OCPFrame2ItemSource runs.
        /// </summary>
        private void OCPFrame2Save(PanelListItem pli, String value)
        {
            Int32 iSizeFrame2 = 0;
            Int32 iSizeFrame_SharedParameter2 = FamilyOptions.iSharedParameter_StandardInput;
            String sSizeFrame_SharedParameter2 = "";
            Boolean bSaveSharedParameter = true;
            String sxWireAmpacityFrame2 = "";

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeFrame_SharedParameter2 = FamilyOptions.iSharedParameter_UseParameter;
                sSizeFrame_SharedParameter2 = ocpFrame2SharedParameterClassObject.SaveString;
                if (OCPFrame2SharedParameterText == EditMultiUtil.Varies) { bSaveSharedParameter = false; }
            }
            else if (value == PanelEditViewModel.Display_Strings.sFrameAmpsNone)
            {
                iSizeFrame2 = 1;
            }
            else if (value == PanelEditViewModel.Display_Strings.sFrameAmpsPanelAutomatic)
            {
                iSizeFrame2 = 0;
            }
            else if (value == Display_Strings.sFrameAmpsXFMRAutomatic)
            {
                iSizeFrame2 = 0;
            }
            else if (value == Display_Strings.sFrameAmpsXFMRAndPanelAutomatic)
            {
                iSizeFrame2 = 0;
            }
            else
            {
                iSizeFrame2 = 2;
                // Passes the view model's doc and an empty name, where the trip save passes the
                // panel's document and name.
                sxWireAmpacityFrame2 = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), doc,
                    true, false, false, GetConductorSizingOption(2, pli.fi), "", ref bDisplayError);
            }

            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iSizeFrame2", iSizeFrame2);
            pli.InfoPanelClassObject.SetInt("iSizeFrame_SharedParameter2", iSizeFrame_SharedParameter2);
            if (bSaveSharedParameter) { pli.InfoPanelClassObject.SetString("sSizeFrame_SharedParameter2", sSizeFrame_SharedParameter2); }
            pli.InfoPanelClassObject.SetString("sxWireAmpacityFrame2", sxWireAmpacityFrame2);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Builds the frame choices with the same insert-at-front pattern as the trip list. A mixed
        /// selection shows: transformer and panel automatic, None, use parameter, then the
        /// transformer amps. Panels only shows: panel automatic, None, use parameter, then the
        /// panel amps.
        /// </summary>
        public List<String> OCPFrame2ItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) { return null; }

                Boolean bIgnoreSave_UpdatingField = TurnOn_IgnoreSave_UpdatingField();

                List<String> items = new List<String>();
                items.AddRange(Model.WireAmpacitiesPanel);

                if (SelectedPanelsContainsXFMR)
                {
                    items = new List<String>(Model.WireAmpacitiesXFMR);
                }
                items.Insert(0, FamilyOptions.sSharedParameter_UseParameter);
                items.Insert(0, PanelEditViewModel.Display_Strings.sFrameAmpsNone);
                if (!SelectedPanelsContainsXFMR)
                {
                    items.Insert(0, PanelEditViewModel.Display_Strings.sFrameAmpsPanelAutomatic);
                }
                if (!SelectedPanelsContainsNonXFMR)
                {
                    items.Insert(0, PanelEditViewModel.Display_Strings.sFrameAmpsXFMRAutomatic);
                }
                if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                {
                    items.Insert(0, PanelEditViewModel.Display_Strings.sFrameAmpsXFMRAndPanelAutomatic);
                }

                Int32 iSizeFrame2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeFrame2");
                Int32 iSizeFrame_SharedParameter2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter2");
                String sSizeFrame_SharedParameter2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sSizeFrame_SharedParameter2");
                String sxWireAmpacityFrame2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityFrame2");

                // Same Varies test as the trip list, over the frame size, frame shared parameter
                // flag and frame ampacity key.
                if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iSizeFrame2") == iSizeFrame2
                    && x.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter2") == iSizeFrame_SharedParameter2
                    && x.InfoPanelClassObject.GetString("sxWireAmpacityFrame2") == sxWireAmpacityFrame2))
                {
                    items.Insert(0, EditMultiUtil.Varies);
                    OCPFrame2SelectedItem = EditMultiUtil.Varies;
                }
                else
                {
                    if ((iSizeFrame_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
                        && SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sSizeFrame_SharedParameter2") == sSizeFrame_SharedParameter2))
                    {
                        OCPFrame2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpFrame2SharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sSizeFrame_SharedParameter2);
                        RaisePropertyChanged("OCPFrame2SharedParameterText");
                    }
                    else if (iSizeFrame_SharedParameter2 == FamilyOptions.iSharedParameter_UseParameter)
                    {
                        OCPFrame2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpFrame2SharedParameterClassObject = new DMSharedParameterClass();
                        ocpFrame2SharedParameterClassObject.Name = EditMultiUtil.Varies;
                        ocpFrame2SharedParameterClassObject.SetValueToVaries();
                        RaisePropertyChanged("OCPFrame2SharedParameterText");
                    }
                    else
                    {
                        switch (iSizeFrame2)
                        {
                            case 1:
                                OCPFrame2SelectedItem = Display_Strings.sFrameAmpsNone;
                                break;
                            // Stored 0 has no fixed display string. It maps to whichever automatic
                            // entry the selection mix put into the list above.
                            case 0:
                                if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                                {
                                    OCPFrame2SelectedItem = PanelEditViewModel.Display_Strings.sFrameAmpsXFMRAndPanelAutomatic;
                                }
                                else if (!SelectedPanelsContainsXFMR)
                                {
                                    OCPFrame2SelectedItem = PanelEditViewModel.Display_Strings.sFrameAmpsPanelAutomatic;
                                }
                                else if (!SelectedPanelsContainsNonXFMR)
                                {
                                    OCPFrame2SelectedItem = PanelEditViewModel.Display_Strings.sFrameAmpsXFMRAutomatic;
                                }
                                break;
                            // Covers size 2 and any other value not matched above, looking up the
                            // stored ampacity key.
                            default:

                                Int32 iWireAmpacityRow = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityFrame2, FirstSelectedFamilyInstance.Name, ref bDisplayError);
                                Int32 iAmps = Model.tblWireAmpacity.GetFieldInt("iAmpacity", iWireAmpacityRow);
                                OCPFrame2SelectedItem = iAmps.ToString();
                                break;
                        }
                    }
                }
                TurnOff_IgnoreSave_UpdatingField(bIgnoreSave_UpdatingField);
                return items;
            }
        }
        private Boolean ocpFrame2SharedParameterIsVisible { get; set; }
        public Boolean OCPFrame2SharedParameterIsVisible
        {
            get { return ocpFrame2SharedParameterIsVisible; }
            set
            {
                ocpFrame2SharedParameterIsVisible = value;
                RaisePropertyChanged("OCPFrame2SharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Frame counterpart of the trip shared parameter object, with the same null and SaveString
        /// rules.
        /// </summary>
        DMSharedParameterClass ocpFrame2SharedParameterClassObject { get; set; }

        public string OCPFrame2SharedParameterText
        {
            get
            {
                if (ocpFrame2SharedParameterClassObject == null) return "";
                return ocpFrame2SharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Same rule as the trip picker: one panel, or all instances of one family type.
        /// </summary>
        public Boolean OCPFrame2SharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id)))
                    return true;
                return false;
            }
        }

        public ICommand OCPFrame2SharedParameter_Click { get; set; }
        /// <summary>
        /// Frame counterpart of the trip parameter dialog. Only a true result replaces the
        /// parameter, saves it and refreshes the second feeder.
        /// </summary>
        public void OCPFrame2SharedParameter(Object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(this.doc, this.FirstSelectedFamilyInstance, ocpFrame2SharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog().GetValueOrDefault())
            {
                ocpFrame2SharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("OCPFrame2SharedParameterText");
                SaveField(OCPFrame2SharedParameterSave, ocpFrame2SharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize2();
            }
        }
        /// <summary>
        /// Writes the chosen parameter's SaveString to the panel and then updates the panel
        /// parameters.
        /// </summary>
        private void OCPFrame2SharedParameterSave(PanelListItem pli, String value)
        {
            DMElementInfo info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sSizeFrame_SharedParameter2", ocpFrame2SharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();

            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }
        #endregion

        /// <summary>
        /// Gives "Fed From: " followed by the base equipment name and circuit number of the first
        /// feeder found for the first selected panel. When there is no feeder the part after the
        /// prefix is empty. When any selected panel has a different source, that part reads Varies.
        /// </summary>
        public String FeederFedFromText
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";

                String sText = "Fed From: ";

                List<ElectricalSystem> elecs = DistributionEquipment.FindFeeders(this.FirstSelectedFamilyInstance);

                String sName = (elecs.Count == 0) ? "" : elecs[0].BaseEquipment.Name + "-"
                         + Circuit.ConvertCircuitNumberToString(elecs[0]);
                if (!SinglePanel)
                {
                    // The loop includes the first panel again; its name always matches, so only
                    // the others can trigger Varies.
                    foreach (PanelListItem pli in SelectedPanels)
                    {
                        elecs = DistributionEquipment.FindFeeders(pli.fi);
                        String sName2 = (elecs.Count == 0) ? "" : elecs[0].BaseEquipment.Name + "-"
                                 + Circuit.ConvertCircuitNumberToString(elecs[0]);

                        if (sName != sName2)
                        {
                            sName = EditMultiUtil.Varies;
                            break;
                        }
                    }
                }

                return sText + sName;
            }
        }

        public Boolean FeederSizeTextVisible
        {
            get { return !SelectedPanelsHaveCustomFeeder; }
        }

        /// <summary>
        /// Callout text for feeder 1, or empty text when the panels use a custom feeder. The getter
        /// has side effects. Unless the conductor amps choice is "Custom", it writes each panel's
        /// computed callout through CustomFeederTextSave. It also raises ConduitFillText and
        /// updates the one-line diagram, so any read of this property does that work.
        /// </summary>
        public String FeederSizeText
        {
            get
            {
                if (SelectedPanelsHaveCustomFeeder) return "";

                String sText;
                // GetFeederSize serves from the per-panel cache, so repeated reads stay cheap
                // until ClearCacheAndUpdateFeederSize removes the entries.
                String val = GetFeederSize( FirstSelectedPanelListItem, 1);

                // For a multi-selection both branches compare every panel's callout with the first
                // panel's. A single panel keeps its own value.
                if (!SinglePanel && bClearFeederCache)
                {
                    val = SelectedPanels.All(x => GetFeederSize(x, 1) == val) ? val : EditMultiUtil.Varies;
                }
                else
                {
                    val = (SinglePanel || SelectedPanels.All(x => GetFeederSize(x, 1) == val)) ? val : EditMultiUtil.Varies;
                }

                if (GetConductorAmpsSelectedItemFromInfo() != "Custom")
                {
                    //copy from feeder
                    foreach (PanelListItem pli in SelectedPanels)
                    {
                        // While a panel list refresh is in progress, only panels whose
                        // sCustomFeeder is still empty receive the computed callout. Otherwise
                        // every selected panel is written.
                        if ((!IgnoreSave_RefreshingPanelList) || (pli.InfoPanelClassObject.GetString("sCustomFeeder") == ""))
                        {
                            SaveField(CustomFeederTextSave, GetFeederSize(pli, 1));
                        }
                    }
                }
                RaisePropertyChanged("ConduitFillText");
                UpdateOneLine();

                sText = "Callout: " + val;

                return sText;
            }
        }

        private Boolean IgnoreSave_RefreshingPanelList { get; set; }
        
        private bool McpSuppressDisplayRefresh { get; set; }

        internal void Mcp_SetSuppressDisplayRefresh(bool suppress) => McpSuppressDisplayRefresh = suppress;

        /// <summary>
        /// Returns the callout for feeder 1 or 2 of one panel. It returns "" for a null item and
        /// otherwise serves from the matching cache first. With no feeder connected, a conductor
        /// size of 0 gives the no-feeder string and 1 gives empty text; neither result is cached,
        /// so both are recomputed on each call. Any other case computes the full callout and caches
        /// it. For an iFeeder other than 1 or 2, the result is computed from iSizeConductor but not
        /// cached.
        /// </summary>
        private String GetFeederSize(PanelListItem pli, Int32 iFeeder)
        {
            if (pli == null)
            {
                return "";
            }

            if (iFeeder == 1 && _dictFeederCallout1.ContainsKey(pli.PanelId)) return _dictFeederCallout1[pli.PanelId];
            if (iFeeder == 2 && _dictFeederCallout2.ContainsKey(pli.PanelId)) return _dictFeederCallout2[pli.PanelId];

            DMElementInfo info = pli.InfoPanelClassObject.Info;
            Int32 iSizeConductor = pli.InfoPanelClassObject.GetInt("iSizeConductor");
            // Feeder 2 reads its own conductor sizing field; feeder 1 and any other number use
            // iSizeConductor.
            if (iFeeder == 2)
            {
                iSizeConductor = pli.InfoPanelClassObject.GetInt("iSizeConductor2");
            }

            Boolean bConnected = (DistributionEquipment.FindFeeders(pli.fi).Count > 0);

            if (!bConnected && iSizeConductor == 0)
            {
                return PanelEditViewModel.Display_Strings.sNoFeeder;
            }
            else if (!bConnected && iSizeConductor == 1)
            {
                return "";
            }
            else
            {
                // Of the many out values, only sCalloutLabel is used here; it is both cached and
                // returned.
                DistributionEquipment.GetFeederCalloutFromInfoComplete(ElementInfo.GetPanelInfo(pli.fi), pli.fi, iFeeder,
                    out String sCalloutLabel,
                    out String sCalloutLugOnly,
                    out String sCalloutWireOnly,
                    new FeederTagOptions(null),
                    out Int32 iSizeLugs,
                    out String sFeederEquipmentGroundingConductor,
                    out Double iEGCArea,
                    out String sLugOnlyConductorSizeAndType,
                    out String sWireSizeAndType,
                    out String sConduitSize,
                    out String sxLugOnlyConductorSize,
                    out String sxLugOnlyConductorInsulation,
                    out Boolean bLugOnlyConductor,
                    out Boolean bWireConductor,
                    out Double dLugOnlyConductorAmpacity,
                    out Double dWireConductorAmpacity,
                    out Double dWireConductorAmpacityTemperature,
                    out Int32 iNumParallelSets_LugOnly,
                    out Double dEGCTradeSize,
                    out Int32 iNumParallelSets_Wire,
                    ref bDisplayError);

                if (iFeeder == 1)
                {
                    _dictFeederCallout1[pli.PanelId] = sCalloutLabel;
                }
                if (iFeeder == 2)
                {
                    _dictFeederCallout2[pli.PanelId] = sCalloutLabel;
                }

                return sCalloutLabel;
            }
        }

        /// <summary>
        /// The feeder 1 voltage drop is formatted with "P2", so 0.0312 becomes 3.12 percent (the
        /// exact text follows the current culture). Panels are compared on this formatted text, so
        /// drops that round to the same two decimals do not show Varies.
        /// </summary>
        public String FeederVoltageDropText
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";

                String val = DMUtil.GetParamDouble(FirstSelectedFamilyInstance, DMP.DMEN_VoltageDrop_Feeder1).ToString("P2");
                val = SinglePanel ? val :
                    (SelectedPanels.All(x => DMUtil.GetParamDouble(x.fi, DMP.DMEN_VoltageDrop_Feeder1).ToString("P2") == val) ? val : EditMultiUtil.Varies);

                return "Voltage Drop from Upstream Equipment: " + val;
            }
        }
        /// <summary>
        /// Same as FeederVoltageDropText, but reads the total drop parameter measured from the
        /// utility.
        /// </summary>
        public String TotalVoltageDropText
        {
            get
            {
                if (SelectedPanels.Count == 0) return "";

                String val = DMUtil.GetParamDouble(FirstSelectedFamilyInstance, DMP.DMEN_VoltageDrop_Feeder).ToString("P2");
                val = SinglePanel ? val :
                    (SelectedPanels.All(x => DMUtil.GetParamDouble(x.fi, DMP.DMEN_VoltageDrop_Feeder).ToString("P2") == val) ? val : EditMultiUtil.Varies);

                return "Voltage Drop from Utility: " + val;
            }
        }

        /// <summary>
        /// Runs the dependent recalculations in a fixed order: voltage drop, fault, one-line, arc
        /// flash, then the feeder callout. displaySpecialReport is false during the chain and set
        /// back to true before the special report call.
        /// </summary>
        private void UpdateFeederSize_and_More()
        {
            displaySpecialReport = false;
            UpdateVoltageDrop();
            UpdateFault();
            UpdateOneLine();
            UpdateArcFlash();
            ClearCacheAndUpdateFeederSize();
            displaySpecialReport = true;
            NotModifiableSingleton.Instance.SpecialReport("The single-line diagram was not updated.", "Calculate");
        }

        /// <summary>
        /// When bClearFeederCache is set, drops the feeder 1 callout and conduit fill cache entries
        /// for the selected panels only; the feeder 2 cache and unselected panels are untouched.
        /// FeederSizeText is raised in either case. Without the flag, the refreshed text comes from
        /// the old cached values.
        /// </summary>
        private void ClearCacheAndUpdateFeederSize()
        {
            if (bClearFeederCache)
            {
                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (_dictConduitFill1.ContainsKey(pli.PanelId))
                    {
                        _dictConduitFill1.Remove(pli.PanelId);
                    }
                    if (_dictFeederCallout1.ContainsKey(pli.PanelId))
                    {
                        _dictFeederCallout1.Remove(pli.PanelId);
                    }
                }
            }
            RaisePropertyChanged("FeederSizeText");
        }

    }
}
