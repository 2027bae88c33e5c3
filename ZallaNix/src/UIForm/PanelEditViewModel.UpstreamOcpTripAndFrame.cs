/*
 * Converts between the panel-edit dialog's upstream OCP trip and frame choices and the integer
 * size codes, shared-parameter fields and wire-ampacity keys stored on each panel's info object.
 * The item-source getters build the drop-down lists from the wire-ampacity lists plus special
 * entries, and pick the shown value from the first selected panel, falling back to Varies when a
 * multi-selection disagrees. Setting a selected item toggles shared-parameter visibility and hands
 * the value to SaveField with a save callback. That callback writes the fields and calls
 * SaveDuringTransaction. The init methods derive the same display string per panel, and
 * GetUpstreamOCP reads the trip choice back as a code and rating for feeder 1 or 2.
 */
using Autodesk.Revit.DB;
using ZallaNix.Electrical;
using System;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Returns the SizeOption of the conductor named by the panel's sxWireAmpacityConductor
        /// field. Feeder 2 reads the field with a "2" suffix, and any other feeder number reads the
        /// unsuffixed field. When the stored label matches no conductor, the first entry in
        /// Conductor_Options.Conductors is used instead, so -1 comes back only if the chosen option
        /// is null.
        /// </summary>
        private int GetConductorSizingOption(int iFeederNumber, FamilyInstance fi)
        {
            int iConductorOption = -1;

            string sFeederIndex = "";
            if (iFeederNumber == 2)
                sFeederIndex = "2";

            ConductorOption conductorOption = null;
            // GetConductorFromLabel fills conductorOption through the ref argument and returns
            // false when the label is not found, which triggers the fallback below.
            if (!Model.Conductor_Options.GetConductorFromLabel(ElementInfo.GetPanelInfo(fi).GetString("sxWireAmpacityConductor" + sFeederIndex), ref conductorOption))
            {
                conductorOption = Model.Conductor_Options.Conductors.First();
            }

            if (conductorOption != null)
            {
                iConductorOption = conductorOption.SizeOption;
            }

            return iConductorOption;
        }

        /// <summary>
        /// Derives a code and rating from MainDisconnectAmpsTripSelectedItem. The bus-amps entry
        /// gives code 3 with rating 0, and any other text gives code 4 with the rating parsed by
        /// atoi. For example, "225" yields 4 and 225.
        /// </summary>
        private void GetMainBreakerTrip(out int iSizeMainBreakerTrip, out int iMainBreakerRating)
        {
            // Main Breaker Trip
            string sMainBreakerTrip = MainDisconnectAmpsTripSelectedItem;
            // The family-default marker is stripped first, so a default-marked entry compares
            // equal to the plain bus-amps string and parses as a number.
            if (DMFamily.IsFamilyDefault(sMainBreakerTrip))
            {
                sMainBreakerTrip = DMFamily.RemoveFamilyDefault(sMainBreakerTrip);
            }

            iSizeMainBreakerTrip = 3;
            iMainBreakerRating = 0;
            if (sMainBreakerTrip == Display_Strings.sMainTripBusAmps)
            {
                iSizeMainBreakerTrip = 3;
            }
            else
            {
                iSizeMainBreakerTrip = 4;
                iMainBreakerRating = DMUtil.atoi(sMainBreakerTrip);
            }
        }

        /// <summary>
        /// Feeder 1 goes to GetUpstreamOCP, and every other feeder number goes to GetUpstreamOCP2.
        /// </summary>
        private void GetUpstreamOCP(FamilyInstance panel, out int iSizeOCP, out int iOCPRating, int iFeederNumber)
        {
            if (iFeederNumber == 1)
                GetUpstreamOCP(panel, out iSizeOCP, out iOCPRating);
            else
                GetUpstreamOCP2(panel, out iSizeOCP, out iOCPRating);
        }

        /// <summary>
        /// Maps OCPTripSelectedItem to a size code and rating. Lugs gives 3, Breaker gives 4, XFMR
        /// automatic or an empty string gives 0, and None gives 1, each with rating 0. Use
        /// Parameter gives 2 with the rating read from a panel parameter. Varies gives the panel's
        /// own stored values. Any other text is taken as amps, so "100" gives 2 and 100.
        /// </summary>
        private void GetUpstreamOCP(FamilyInstance panel, out int iSizeOCP, out int iOCPRating)
        {
            var upstreamPanels = DistributionEquipment.FindUpstreamPanels(panel);
            iSizeOCP = 0;
            iOCPRating = 0;

            if (OCPTripSelectedItem == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs)
            {
                iSizeOCP = 3;
            }
            else if (OCPTripSelectedItem == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker)
            {
                iSizeOCP = 4;
            }
            else if (OCPTripSelectedItem == Display_Strings.sUpstreamOCPXFMRAutomatic || OCPTripSelectedItem == "")
            {
                iSizeOCP = 0;
            }
            else if (OCPTripSelectedItem == Display_Strings.sUpstreamOCPNone)
            {
                iSizeOCP = 1;
            }
            else if (OCPTripSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeOCP = 2;
                // The parameter name comes from the panel's stored shared-parameter field, and
                // GetParamReturnInt reads that parameter's value from the same panel as an int.
                iOCPRating = DMUtil.GetParamReturnInt(panel, ElementInfo.GetPanelInfo(panel).GetString(PanelFields.sSizeOCP_SharedParameter));
            }
            else if (OCPTripSelectedItem == EditMultiUtil.Varies)
            {
                // bFound is passed by ref only to satisfy the signature, and its result is not
                // checked.
                bool bFound = false;
                // With Varies there is no single UI value, so this panel's own stored code is
                // used, together with the feeder-1 trip that GetFeederOCPTrip reports for it.
                iSizeOCP = ElementInfo.GetPanelInfo(panel).GetInt("iSizeOCP");
                iOCPRating = DistributionEquipment.GetFeederOCPTrip(panel, 1, ref bFound);
            }
            else
            {
                iSizeOCP = 2;
                iOCPRating = DMUtil.atoi(OCPTripSelectedItem);
            }
        }
        /// <summary>
        /// Mirror of GetUpstreamOCP for the second feeder. It reads OCPTrip2SelectedItem and the
        /// "2" fields, and the shared-parameter branch reads from the panel passed in.
        /// </summary>
        private void GetUpstreamOCP2(FamilyInstance panel, out int iSizeOCP, out int iOCPRating)
        {
            var upstreamPanels = DistributionEquipment.FindUpstreamPanels(panel);
            iSizeOCP = 0;
            iOCPRating = 0;

            if (OCPTrip2SelectedItem == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs)
            {
                iSizeOCP = 3;
            }
            else if (OCPTrip2SelectedItem == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker)
            {
                iSizeOCP = 4;
            }
            else if (OCPTrip2SelectedItem == Display_Strings.sUpstreamOCPXFMRAutomatic || OCPTrip2SelectedItem == "") 
            {
                iSizeOCP = 0;
            }
            else if (OCPTrip2SelectedItem == Display_Strings.sUpstreamOCPNone)
            {
                iSizeOCP = 1;
            }
            else if (OCPTrip2SelectedItem == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeOCP = 2;
                // This branch reads the second shared-parameter field, sSizeOCP_SharedParameter2,
                // instead of the feeder-1 field.
                iOCPRating = DMUtil.GetParamReturnInt(panel, ElementInfo.GetPanelInfo(panel).GetString(PanelFields.sSizeOCP_SharedParameter2));
            }
            else if (OCPTrip2SelectedItem == EditMultiUtil.Varies)
            {
                bool bFound = false;
                // The stored second-feeder code and the feeder-2 trip from GetFeederOCPTrip are
                // used here.
                iSizeOCP = ElementInfo.GetPanelInfo(panel).GetInt("iSizeOCP2");
                iOCPRating = DistributionEquipment.GetFeederOCPTrip(panel, 2, ref bFound);
            }
            else
            {
                iSizeOCP = 2;
                iOCPRating = DMUtil.atoi(OCPTrip2SelectedItem);
            }
        }

        /// <summary>
        /// Builds the trip choices. Each Insert(0) pushes the earlier entries down, so the last
        /// insert ends up first. Panels only gives Lugs, Breaker, None, Use Parameter, then panel
        /// ampacities. Transformers only gives XFMR automatic, None, Use Parameter, then
        /// transformer ampacities. A mixed selection gives Varies, None, Use Parameter, then
        /// transformer ampacities. The getter also sets OCPTripSelectedItem as a side effect.
        /// </summary>
        public System.Collections.Generic.List<string> OCPTripItemSource
        {
            get
            {
                // With no selection there are no reference values to read, so the binding gets
                // null.
                if (SelectedPanels.Count < 1)
                    return null;

                // Every OCPTripSelectedItem assignment below runs while this flag is on. The value
                // returned here is passed back to TurnOff_IgnoreSave_UpdatingField before
                // returning.
                var bIgnore = TurnOn_IgnoreSave_UpdatingField();

                System.Collections.Generic.List<string> list = null;
                // The transformer ampacity list replaces the panel list whenever at least one
                // transformer is selected, including in mixed selections.
                list = new System.Collections.Generic.List<string>(Model.WireAmpacitiesPanel);
                if (SelectedPanelsContainsXFMR)
                {
                    list = new System.Collections.Generic.List<string>(Model.WireAmpacitiesXFMR);
                }
                list.Insert(0, FamilyOptions.sSharedParameter_UseParameter);
                list.Insert(0, Display_Strings.sUpstreamOCPNone);
                if (!SelectedPanelsContainsXFMR)
                {
                    list.Insert(0, Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker);
                    list.Insert(0, Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs);
                }
                if (!SelectedPanelsContainsNonXFMR)
                {
                    list.Insert(0, Display_Strings.sUpstreamOCPXFMRAutomatic);
                }
                if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                {
                    list.Insert(0, EditMultiUtil.Varies);
                }

                // The first selected panel supplies the reference values that the other panels are
                // compared against.
                var iSizeOCP = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeOCP");
                var iSizeOCP_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter");
                var sSizeOCP_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sSizeOCP_SharedParameter");
                var sxWireAmpacityOCP = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityOCP");
                // Shows Varies when several panels differ in the code, the shared-parameter flag
                // or the ampacity key. Shared-parameter names are not compared here. They are
                // checked in the else branch.
                if (!SinglePanel && !SelectedPanels.All(x =>
                x.InfoPanelClassObject.GetInt("iSizeOCP") == iSizeOCP
                && x.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter") == iSizeOCP_SharedParameter
                && x.InfoPanelClassObject.GetString("sxWireAmpacityOCP") == sxWireAmpacityOCP
                ))
                {
                    // A mixed selection already has Varies at the head of the list, so it is added
                    // only when it is missing, which avoids a duplicate entry.
                    if (!list.Contains(EditMultiUtil.Varies))
                    {
                        list.Insert(0, EditMultiUtil.Varies);
                    }
                    OCPTripSelectedItem = EditMultiUtil.Varies;
                }
                else
                {
                    // Reaching this branch means every panel has the same flag. If they also name
                    // the same shared parameter, a real parameter object is built from the first
                    // instance so its text can be shown.
                    if (iSizeOCP_SharedParameter == FamilyOptions.iSharedParameter_UseParameter && SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sSizeOCP_SharedParameter") == sSizeOCP_SharedParameter))
                    {
                        OCPTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpTripSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sSizeOCP_SharedParameter);
                        RaisePropertyChanged("OCPTripSharedParameterText");
                    }
                    else if (iSizeOCP_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
                    {
                        // The panels all use a parameter but name different ones, so a placeholder
                        // named Varies is shown. OCPTripSave then keeps each panel's own name.
                        OCPTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        var sharedParameter = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                        sharedParameter.SetValueToVaries();
                        ocpTripSharedParameterClassObject = sharedParameter;
                        RaisePropertyChanged("OCPTripSharedParameterText");
                    }
                    else if (iSizeOCP == 2)
                    {
                        // Code 2 stores an ampacity key, not amps. The key is resolved to a table
                        // row id and then to iAmpacity, and the number is turned into text so it
                        // matches a numeric list entry.
                        int id_sxWireAmpacity = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityOCP, FirstSelectedFamilyInstance.Name, ref bDisplayError);
                        int iAmpacity = Model.tblWireAmpacity.GetFieldInt("iAmpacity", id_sxWireAmpacity);
                        OCPTripSelectedItem = iAmpacity.ToString();
                    }
                    else if (iSizeOCP == 1)
                    {
                        OCPTripSelectedItem = Display_Strings.sUpstreamOCPNone;
                    }
                    else if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                    {
                        // In a mixed selection the list head is the Varies entry inserted above.
                        OCPTripSelectedItem = list.First();
                    }
                    else if (DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance))
                    {
                        // A transformer first panel shows XFMR automatic for codes 0, 3 and 4,
                        // because those codes are not told apart for transformers.
                        OCPTripSelectedItem = Display_Strings.sUpstreamOCPXFMRAutomatic;
                    }
                    else if (iSizeOCP == 4)
                    {
                        OCPTripSelectedItem = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker;
                    }
                    else
                    {
                        // Code 3, code 0 on a panel, and any other unmatched code all show Lugs.
                        OCPTripSelectedItem = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs;
                    }
                }

                TurnOff_IgnoreSave_UpdatingField(bIgnore);
                return list;
            }
        }
        /// <summary>
        /// Records the choice, then sets the breaker-curve and shared-parameter flags from it. It
        /// then saves through OCPTripSave, calls UpsizePanels and finally raises its own change
        /// notification.
        /// </summary>
        public string OCPTripSelectedItem
        {
            get { return _OCPTripSelectedItem; }
            set
            {
                _OCPTripSelectedItem = value;
                // None is the only choice that disables the breaker curve.
                if (value == Display_Strings.sUpstreamOCPNone)
                {
                    OCPTripBreakerCurveEnabled = false;
                    OCPTripSharedParameterIsVisible = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OCPTripBreakerCurveEnabled = true;
                    OCPTripSharedParameterIsVisible = true;
                }
                else
                {
                    OCPTripBreakerCurveEnabled = true;
                    OCPTripSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("OCPTripBreakerCurveEnabled");
                RaisePropertyChanged("OCPTripSharedParameterIsEnabled");

                // SaveField receives OCPTripSave as the callback that turns this display string
                // into stored fields. UpsizePanels runs only after the save.
                SaveField(OCPTripSave, value);
                UpsizePanels(true, false);

                RaisePropertyChanged("OCPTripSelectedItem");
            }
        }
        /// <summary>
        /// Gives the display string for one panel using the same order of checks as the list
        /// builder, without its Varies and mixed-selection branches. The transformer test and the
        /// table lookup use FirstSelectedFamilyInstance, not pli.fi.
        /// </summary>
        private void OCPTripInitValue(PanelListItem pli)
        {
            var iSizeOCP = pli.InfoPanelClassObject.GetInt(PanelFields.iSizeOCP);
            var iSizeOCP_SharedParameter = pli.InfoPanelClassObject.GetInt("iSizeOCP_SharedParameter");
            var sxWireAmpacityOCP = pli.InfoPanelClassObject.GetString("sxWireAmpacityOCP");

            string value = "";

            // This branch tests for UseParameter, as the list builder does before showing Use
            // Parameter.
            if (iSizeOCP_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iSizeOCP == 2)
            {
                var findsxWireAmpacity = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityOCP, FirstSelectedFamilyInstance.Name, ref bDisplayError);
                int iAmpacity = Model.tblWireAmpacity.GetFieldInt("iAmpacity", findsxWireAmpacity);
                value = iAmpacity.ToString();
            }
            else if (iSizeOCP == 1)
            {
                value = Display_Strings.sUpstreamOCPNone;
            }
            else if (DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance))
            {
                value = Display_Strings.sUpstreamOCPXFMRAutomatic;
            }
            else if (iSizeOCP == 4)
            {
                value = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker;
            }
            else
            {
                value = Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs;
            }

            // Records the value with OCPTripSave as the callback, in the same form the setter
            // passes to SaveField.
            InitPanelState_Add(pli.fi, OCPTripSave, value);
        }
        /// <summary>
        /// Reverses the display mapping. None gives 1, XFMR automatic gives 0, Breaker gives 4,
        /// Lugs gives 3, and numeric text gives 2 with a wire-ampacity key. Use Parameter keeps
        /// code 0 but sets the UseParameter flag and the parameter's SaveString. Choices without
        /// amps store an empty key.
        /// </summary>
        private void OCPTripSave(PanelListItem pli, string value)
        {

            int iSizeOCP = 0;
            // Every choice except Use Parameter resets the flag to standard input, so picking any
            // other entry turns off parameter-driven sizing.
            int iSizeOCP_SharedParameter = FamilyOptions.iSharedParameter_StandardInput;
            string sSizeOCP_SharedParameter = "";
            bool bSaveParam = true;
            string sxWireAmpacityOCP = "";

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeOCP_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sSizeOCP_SharedParameter = ocpTripSharedParameterClassObject.SaveString;
                // When the shown parameter text is Varies, the name is not written, so each panel
                // keeps the parameter it already had.
                if (OCPTripSharedParameterText == EditMultiUtil.Varies)
                {
                    bSaveParam = false;
                }
            }
            else if (value == Display_Strings.sUpstreamOCPNone)
            { iSizeOCP = 1; }
            else if (value == Display_Strings.sUpstreamOCPXFMRAutomatic)
            {
                iSizeOCP = 0;
                double dXFMRkVA = pli.InfoPanelClassObject.GetDouble("dXFMRkVA");
            }
            else if (value == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRBreaker)
            {
                iSizeOCP = 4;
            }
            else if (value == Display_Strings.sUpstreamOCPPanelAutomatic_XFMRLugs)
            {
                iSizeOCP = 3;
            }
            else
            {
                iSizeOCP = 2;
                // For "200", this looks up the key whose amps exactly match 200, using the panel's
                // feeder-1 conductor sizing option.
                sxWireAmpacityOCP = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), pli.fi.Document, true, false, false, GetConductorSizingOption(1, pli.fi), pli.fi.Name, ref bDisplayError);
            }

            DMElementInfo pi = pli.InfoPanelClassObject.Info;

            // The code, flag and key are always written. The name is written only when bSaveParam
            // is set. SaveDuringTransaction then persists the info object.
            pli.InfoPanelClassObject.SetInt("iSizeOCP", iSizeOCP);
            pli.InfoPanelClassObject.SetInt("iSizeOCP_SharedParameter", iSizeOCP_SharedParameter);
            if (bSaveParam)
            {
                pli.InfoPanelClassObject.SetString("sSizeOCP_SharedParameter", sSizeOCP_SharedParameter);
            }
            pli.InfoPanelClassObject.SetString("sxWireAmpacityOCP", sxWireAmpacityOCP);

            pi.SaveDuringTransaction();
        }

        /// <summary>
        /// Backing store for OCPTripSharedParameterIsVisible, which the setter of
        /// OCPTripSelectedItem drives.
        /// </summary>
        bool ocpTripSharedParameterIsVisible { get; set; }
        public bool OCPTripSharedParameterIsVisible
        {
            get { return ocpTripSharedParameterIsVisible; }
            set
            {
                ocpTripSharedParameterIsVisible = value;
                RaisePropertyChanged("OCPTripSharedParameterIsVisible");
            }
        }
        DMSharedParameterClass ocpTripSharedParameterClassObject { get; set; }
        /// <summary>
        /// Returns an empty string until a shared-parameter object has been set.
        /// </summary>
        public string OCPTripSharedParameterText
        {
            get
            {
                if (ocpTripSharedParameterClassObject == null)
                    return "";
                return ocpTripSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// The parameter picker is enabled only for a single panel or when every selected panel
        /// shares the first one's family type (Symbol) id.
        /// </summary>
        public bool OCPTripSharedParameterIsEnabled
        {
            get
            {
                // if Single panel
                if (SelectedPanels.Count == 1)
                    return true;

                // if all selected Panels are the same type
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id)))
                    return true;

                return false;
            }
        }
        public ICommand OCPTripSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current object's SaveString, so
        /// ocpTripSharedParameterClassObject must already be set. On OK, the selected parameter
        /// replaces the object and is saved to the panels through OCPTripSharedParameterSave, and
        /// then ClearCacheAndUpdateFeederSize runs. Cancel changes nothing.
        /// </summary>
        public void OCPTripSharedParameter(object obj)
        {
            var m = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, ocpTripSharedParameterClassObject.SaveString);
            var vm = new SelectSharedParamViewModel(m);
            var u = new SelectSharedParamView(vm);
            if (u.ShowDialog() == true)
            {
                ocpTripSharedParameterClassObject = m.SelectedParameter;
                RaisePropertyChanged("OCPTripSharedParameterText");
                SaveField(OCPTripSharedParameterSave, ocpTripSharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }
        /// <summary>
        /// Writes the chosen parameter's SaveString to the panel and persists it.
        /// UpdatePanelParameters runs after SaveDuringTransaction so it sees the new name.
        /// </summary>
        private void OCPTripSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo pi = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sSizeOCP_SharedParameter", ocpTripSharedParameterClassObject.SaveString);
            pi.SaveDuringTransaction();

            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        /// <summary>
        /// Builds the frame choices in the same head-insert way as the trip list, with a single
        /// automatic entry. Panels only gives Panel automatic, None, Use Parameter, then
        /// ampacities. Transformers only gives XFMR automatic first. A mixed selection gives the
        /// combined XFMR-and-panel automatic entry first.
        /// </summary>
        public System.Collections.Generic.List<string> OCPFrameItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1)
                    return null;

                var bIgnore = TurnOn_IgnoreSave_UpdatingField();
                System.Collections.Generic.List<string> list = null;
                list = new System.Collections.Generic.List<string>(Model.WireAmpacitiesPanel);
                if (SelectedPanelsContainsXFMR)
                {
                    list = new System.Collections.Generic.List<string>(Model.WireAmpacitiesXFMR);
                }
                list.Insert(0, FamilyOptions.sSharedParameter_UseParameter);
                list.Insert(0, Display_Strings.sFrameAmpsNone);
                if (!SelectedPanelsContainsXFMR)
                {
                    list.Insert(0, Display_Strings.sFrameAmpsPanelAutomatic);
                }
                if (!SelectedPanelsContainsNonXFMR)
                {
                    list.Insert(0, Display_Strings.sFrameAmpsXFMRAutomatic);
                }
                if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                {
                    list.Insert(0, Display_Strings.sFrameAmpsXFMRAndPanelAutomatic);
                }

                var iSizeFrame = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeFrame");
                var iSizeFrame_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter");
                var sSizeFrame_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sSizeFrame_SharedParameter");
                var sxWireAmpacityFrame = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxWireAmpacityFrame");
                // Varies is inserted here without a check, because a mixed selection puts the
                // combined automatic entry at the head instead of Varies.
                if (!SinglePanel && !SelectedPanels.All(x =>
                    x.InfoPanelClassObject.GetInt("iSizeFrame") == iSizeFrame
                    && x.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter") == iSizeFrame_SharedParameter
                    && x.InfoPanelClassObject.GetString("sxWireAmpacityFrame") == sxWireAmpacityFrame
                    ))
                {
                    list.Insert(0, EditMultiUtil.Varies);
                    OCPFrameSelectedItem = EditMultiUtil.Varies;
                }
                else
                {
                    if (iSizeFrame_SharedParameter == FamilyOptions.iSharedParameter_UseParameter && SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sSizeFrame_SharedParameter") == sSizeFrame_SharedParameter))
                    {
                        OCPFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        ocpFrameSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sSizeFrame_SharedParameter);
                        RaisePropertyChanged("OCPFrameSharedParameterText");
                    }
                    else if (iSizeFrame_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
                    {
                        OCPFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        var sharedParameter = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                        sharedParameter.SetValueToVaries();
                        ocpFrameSharedParameterClassObject = sharedParameter;
                        RaisePropertyChanged("OCPFrameSharedParameterText");
                    }
                    else
                    {
                        // Code 1 is None, and code 0 is the automatic entry that matches the
                        // selection mix. Every other code, including 2, is treated as a stored
                        // ampacity key and shown as its amps.
                        switch (iSizeFrame)
                        {
                            case 1:
                                OCPFrameSelectedItem = Display_Strings.sFrameAmpsNone;
                                break;
                            case 0:
                                if (SelectedPanelsContainsNonXFMR && SelectedPanelsContainsXFMR)
                                {
                                    OCPFrameSelectedItem = Display_Strings.sFrameAmpsXFMRAndPanelAutomatic;
                                }
                                else if (!SelectedPanelsContainsXFMR)
                                {
                                    OCPFrameSelectedItem = Display_Strings.sFrameAmpsPanelAutomatic;
                                }
                                else if (!SelectedPanelsContainsNonXFMR)
                                {
                                    OCPFrameSelectedItem = Display_Strings.sFrameAmpsXFMRAutomatic;
                                }
                                break;
                            default:
                                int id_sxWireAmpacity = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityFrame, FirstSelectedFamilyInstance.Name, ref bDisplayError);
                                int iAmpacity = Model.tblWireAmpacity.GetFieldInt("iAmpacity", id_sxWireAmpacity);
                                OCPFrameSelectedItem = iAmpacity.ToString();
                                break;
                        }
                    }

                }

                TurnOff_IgnoreSave_UpdatingField(bIgnore);
                return list;
            }
        }
        /// <summary>
        /// Sets the shared-parameter visibility from the choice and saves through OCPFrameSave. It
        /// then runs ClearCacheAndUpdateFeederSize. Unlike the trip setter, it changes no
        /// breaker-curve flag.
        /// </summary>
        public string OCPFrameSelectedItem
        {
            get { return _OCPFrameSelectedItem; }
            set
            {
                _OCPFrameSelectedItem = value;

                if (OCPFrameSelectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    OCPFrameSharedParameterIsVisible = true;
                }
                else
                {
                    OCPFrameSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("OCPFrameSharedParameterIsEnabled");

                SaveField(OCPFrameSave, value);
                ClearCacheAndUpdateFeederSize();

                RaisePropertyChanged("OCPFrameSelectedItem");
            }
        }
        /// <summary>
        /// Gives the per-panel frame display string. For code 0 it decides by pli.fi: anything that
        /// IsPanel does not report as a panel shows XFMR automatic.
        /// </summary>
        private void OCPFrameInitValue(PanelListItem pli)
        {
            var iSizeFrame = pli.InfoPanelClassObject.GetInt("iSizeFrame");
            var iSizeFrame_SharedParameter = pli.InfoPanelClassObject.GetInt("iSizeFrame_SharedParameter");

            string value = "";

            // Like the trip init, this tests for UseParameter as the list builder does.
            if (iSizeFrame_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                switch (iSizeFrame)
                {
                    case 1:
                        value = Display_Strings.sFrameAmpsNone;
                        break;
                    case 0:
                        if (!DistributionEquipment.IsPanel(pli.fi))
                        {
                            value = Display_Strings.sFrameAmpsXFMRAutomatic;
                        }
                        else
                        {
                            value = Display_Strings.sFrameAmpsPanelAutomatic;
                        }
                        break;
                    default:
                        var sxWireAmpacityFrame = pli.InfoPanelClassObject.GetString("sxWireAmpacityFrame");
                        var findsxWireAmpacity = Model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireAmpacityFrame, pli.fi.Name, ref bDisplayError);
                        int iAmpacity = Model.tblWireAmpacity.GetFieldInt("iAmpacity", findsxWireAmpacity);
                        value = iAmpacity.ToString();
                        break;
                }
            }

            InitPanelState_Add(pli.fi, OCPFrameSave, value);
        }
        /// <summary>
        /// Reverses the frame mapping. All three automatic strings store code 0, None stores 1, and
        /// numeric text stores 2 with an exact-match ampacity key from the document, using the
        /// feeder-1 conductor option and an empty name. Use Parameter and Varies handling match
        /// OCPTripSave.
        /// </summary>
        private void OCPFrameSave(PanelListItem pli, string value)
        {
            int iSizeFrame = 0;
            int iSizeFrame_SharedParameter = FamilyOptions.iSharedParameter_StandardInput;
            string sSizeFrame_SharedParameter = "";
            bool bSaveParam = true;
            string sxWireAmpacityFrame = "";

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSizeFrame_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sSizeFrame_SharedParameter = ocpFrameSharedParameterClassObject.SaveString;
                if (OCPFrameSharedParameterText == EditMultiUtil.Varies)
                {
                    bSaveParam = false;
                }
            }
            else if (value == Display_Strings.sFrameAmpsNone)
            {
                iSizeFrame = 1;
            }
            else if (value == Display_Strings.sFrameAmpsPanelAutomatic)
            {
                iSizeFrame = 0;
            }
            else if (value == Display_Strings.sFrameAmpsXFMRAutomatic)
            {
                iSizeFrame = 0;
            }
            else if (value == Display_Strings.sFrameAmpsXFMRAndPanelAutomatic)
            {
                iSizeFrame = 0;
            }
            else
            {
                iSizeFrame = 2;
                sxWireAmpacityFrame = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(DMUtil.atoi(value), doc, true, false, false, GetConductorSizingOption(1, pli.fi), "", ref bDisplayError);
            }

            if (pli == null || pli.InfoPanelClassObject == null)
            {

            }
            else
            {
                // The fields are written and persisted only when the panel item and its info
                // object exist.
                DMElementInfo pi = pli.InfoPanelClassObject.Info;
                pli.InfoPanelClassObject.SetInt("iSizeFrame", iSizeFrame);
                pli.InfoPanelClassObject.SetInt("iSizeFrame_SharedParameter", iSizeFrame_SharedParameter);
                if (bSaveParam)
                {
                    pli.InfoPanelClassObject.SetString("sSizeFrame_SharedParameter", sSizeFrame_SharedParameter);
                }
                pli.InfoPanelClassObject.SetString("sxWireAmpacityFrame", sxWireAmpacityFrame);

                pi.SaveDuringTransaction();
            }
        }

        bool ocpFrameSharedParameterIsVisible { get; set; }
        public bool OCPFrameSharedParameterIsVisible
        {
            get { return ocpFrameSharedParameterIsVisible; }
            set
            {
                ocpFrameSharedParameterIsVisible = value;
                RaisePropertyChanged("OCPFrameSharedParameterIsVisible");
            }
        }
        /// <summary>
        /// Holds the frame's chosen shared parameter. OCPFrameSharedParameter reads its SaveString,
        /// and OCPFrameSave writes that to the panels.
        /// </summary>
        DMSharedParameterClass ocpFrameSharedParameterClassObject { get; set; }
        public string OCPFrameSharedParameterText
        {
            get
            {
                if (ocpFrameSharedParameterClassObject == null)
                    return "";
                return ocpFrameSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool OCPFrameSharedParameterIsEnabled
        {
            get
            {
                // if Single panel
                if (SelectedPanels.Count == 1)
                    return true;

                // if all selected Panels are the same type
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id)))
                    return true;

                return false;
            }
        }
        public ICommand OCPFrameSharedParameter_Click { get; set; }
        /// <summary>
        /// Works like the trip picker, but against the frame parameter object. On OK it saves
        /// through OCPFrameSharedParameterSave.
        /// </summary>
        public void OCPFrameSharedParameter(object obj)
        {
            var m = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, ocpFrameSharedParameterClassObject.SaveString);
            var vm = new SelectSharedParamViewModel(m);
            var u = new SelectSharedParamView(vm);
            if (u.ShowDialog() == true)
            {
                ocpFrameSharedParameterClassObject = m.SelectedParameter;
                RaisePropertyChanged("OCPFrameSharedParameterText");
                SaveField(OCPFrameSharedParameterSave, ocpFrameSharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }
        private void OCPFrameSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo pi = pli.InfoPanelClassObject.Info;
            // Uses the PanelFields constant for the field name, and then UpdatePanelParameters
            // pushes the change to the panel's parameters.
            pli.InfoPanelClassObject.SetString(PanelFields.sSizeFrame_SharedParameter, ocpFrameSharedParameterClassObject.SaveString);

            pi.SaveDuringTransaction();

            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        /// <summary>
        /// The second upstream connection is shown only when every selected panel has a connected
        /// second feeder.
        /// </summary>
        public bool UpstreamConnection2Visible
        {
            get => SelectedPanelsAllHaveConnectedSecondFeeder;
        }
        public bool OCPTrip2BreakerCurveEnabled
        {
            get
            {
                return _OCPTrip2BreakerCurveEnabled;
            }
            set
            {
                _OCPTrip2BreakerCurveEnabled = value;
            }
        }
        private bool _OCPTrip2BreakerCurveEnabled { get; set; }
        public ICommand OCPTrip2BreakerCurve_Click { get; set; }
        /// <summary>
        /// Opens the feeder-2 breaker-curve dialog. It returns early when the first panel has
        /// exactly one upstream panel or has no upstream transformer, when the selected panels'
        /// feeder-2 amps or voltages differ, or when the curve model is not ready.
        /// </summary>
        public void OCPTrip2BreakerCurve(object obj)
        {
            if (DistributionEquipment.FindUpstreamPanels(FirstSelectedFamilyInstance).Count == 1)
                return;

            if (!OCPTrip2BreakerCurve_AnyUpstreamXfrm())
                return;

            // The using block disposes the curve after the dialog closes or after an early return
            // inside the block.
            using (TimeCurrentCurve curve = new TimeCurrentCurve())
            {
                var fis = new System.Collections.Generic.List<FamilyInstance>(SelectedPanels.Select(x => x.fi));
                // Amps come from each panel's feeder-2 OCP, so AreAmpsAndVoltageTheSame can reject
                // mixed ratings before the dialog opens.
                var iAmps = new System.Collections.Generic.List<int>(SelectedPanels.Select(x => (int)getiAmpsfromOCP(2, x.fi)));

                if (!(SelectBreakerCurveViewModel.AreAmpsAndVoltageTheSame(fis, iAmps)))
                {
                    return;
                }

                var m = new SelectBreakerCurveViewModel(doc, fis, curve, (int)getiAmpsfromOCP(2, FirstSelectedFamilyInstance), true, 2);
                if (!m.CurveModel.IsReady)
                {
                    return;
                }

                var u = new SelectBreakerCurve(m);
                u.ShowDialog();
            }
            // The graphs are refreshed after the dialog closes, whatever the result, but not after
            // any early return.
            UpdateTCCGraphs();
        }
    }
}
