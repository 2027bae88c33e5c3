/*
 * Backs the panel editor's isolated-ground, conduit-size, conduit-fill, ambient-temperature and
 * feeder-length controls for one or many selected panels. Each choice follows the same pattern: an
 * ItemSource getter builds the combo options from the selected panels and sets the matching
 * SelectedItem while the ignore-save flag is on. A SelectedItem setter hands a per-panel Save
 * method to SaveField and then triggers feeder recalculation. Matching InitValue methods register
 * each panel's starting display string and the same Save delegate through InitPanelState_Add. Save
 * methods write to the panel's info object and persist it with SaveDuringTransaction. The chosen
 * shared parameter and the per-panel conduit-fill caches are state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Electrical;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase 
    {
        /// <summary>
        /// Options for the isolated-ground combo, recomputed on each get; as a side effect it also
        /// sets IGSelectedItem, IGIsEnabled and shared-parameter visibility to match the selection.
        /// </summary>
        public List<string> IGItemSource
        {
            get
            {
                int iIG_instance;
                // The flag state returned here is passed back to TurnOff_IgnoreSave_UpdatingField
                // on every return path, so the setters called below run while the flag is on and
                // the prior state is restored afterwards.
                bool b = TurnOn_IgnoreSave_UpdatingField();
                // When only some panels have a custom feeder, the list collapses to a single
                // Varies entry and the control is disabled.
                if (SelectedPanelsHaveMixedCustomFeeder)
                {
                    List<string> c1 = new List<string> { EditMultiUtil.Varies };
                    IGSelectedItem = EditMultiUtil.Varies;
                    IGIsEnabled = false;
                    IGSharedParameterIsVisible = false;
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c1;
                }

                IGIsEnabled = true;
                // Base options are Yes, No and the use-shared-parameter entry; a family-default
                // entry or Varies may be inserted ahead of them below.
                List<string> c = new List<string> { Display_Strings.Yes, Display_Strings.No, FamilyOptions.sSharedParameter_UseParameter };

                if (FirstSelectedPanelListItem == null)
                {
                    IGSharedParameterIsVisible = false;
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c;
                }

                // iDeviceType is read here but the later checks read each panel's own device type
                // instead.
                int iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");

                int iIG_family; bool bIG_family;
                // Only iIG_instance is used later; it is compared with every panel's stored iIG in
                // bIf3 and picks Yes or No.
                DistributionEquipment.GetIG(FirstSelectedPanelInfo, FirstSelectedFamilyInstance, out iIG_instance, out iIG_family, out bIG_family);

                // For distribution equipment the first entry becomes a family-default label; if
                // two selected panels resolve to different family defaults, that label wraps
                // Varies instead.
                if (SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0))
                {
                    string sIGDefault = GetIGFamilyDefault(FirstSelectedPanelListItem);
                    if (!SelectedPanels.All(x => GetIGFamilyDefault(x) == sIGDefault))
                    {
                        sIGDefault = EditMultiUtil.Varies;
                    }
                    c.Insert(0, DMFamily.FamilyDefault(sIGDefault));
                }

                bool bIf1 = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                // bIf2 holds when every panel stores one of the two family-default isolated-ground
                // codes, even if the codes differ between panels.
                bool bIf2 = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iIG") == Circuit.iIsoGroundYes_familyDefault || x.InfoPanelClassObject.GetInt("iIG") == Circuit.iIsoGroundNo_familyDefault);
                bool bIf3 = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iIG") == iIG_instance);
                bool bIf4 = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iIG") == Circuit.iIsoGround_SharedParameter);

                // The shared-parameter case takes priority over the other checks and leaves the
                // list without a Varies entry.
                if (bIf4)
                {
                    IGSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    IGSharedParameterIsVisible = true;

                    string saveString = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sIG_SharedParameter);
                    // One shared parameter is shown only if all panels store the same save string;
                    // otherwise a placeholder named Varies with a Varies value is displayed.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sIG_SharedParameter) == saveString))
                    {
                        igSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedPanelListItem.fi, saveString);
                        RaisePropertyChanged(nameof(IGSharedParameterText));
                    }
                    else
                    {
                        var sp = new DMSharedParameterClass();
                        sp.Name = EditMultiUtil.Varies;
                        sp.SetValueToVaries();
                        igSharedParameterClassObject = sp;
                        RaisePropertyChanged(nameof(IGSharedParameterText));
                    }

                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c;
                }
                else
                {
                    IGSharedParameterIsVisible = false;

                    if (bIf1 && bIf2)
                    {
                        IGSelectedItem = c.First();
                    }
                    else if (bIf3)
                    {
                        // iIG_instance values 1 and 3 display as Yes and every other value
                        // displays as No.
                        if (iIG_instance == 1 || iIG_instance == 3)
                        {
                            IGSelectedItem = Display_Strings.Yes;
                        }
                        else
                        {
                            IGSelectedItem = Display_Strings.No;
                        }
                    }
                    else
                    {
                        // With mixed settings, Varies is added as the first option and selected,
                        // so the combo has an entry that matches no single panel.
                        c.Insert(0, EditMultiUtil.Varies);
                        IGSelectedItem = EditMultiUtil.Varies;
                    }

                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c;
                }
            }
        }

        /// <summary>
        /// Setting a value stores it, queues IGSave for the panels through SaveField, shows the
        /// shared-parameter picker only for the use-parameter entry, and recalculates feeder sizes.
        /// </summary>
        public string IGSelectedItem
        {
            get
            {
                return _IGSelectedItem;
            }
            set
            {
                _IGSelectedItem = value;
                SaveField(IGSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    IGSharedParameterIsVisible = true;
                }
                else
                {
                    IGSharedParameterIsVisible = false;
                }

                RaisePropertyChanged(nameof(IGSelectedItem));

                UpdateFeederSize_and_More();
            }
        }
        /// <summary>
        /// The isolated-ground list is hidden when the selection has a custom feeder.
        /// </summary>
        public bool IGListVisible => !SelectedPanelsHaveCustomFeeder;

        /// <summary>
        /// Converts a panel's stored iIG code to the display string the combo would show, then
        /// registers it with IGSave as the panel's initial state. The shared-parameter code is
        /// checked first. Family-default codes show a family-default label only for distribution
        /// equipment; for other devices they fall through to plain Yes or No. Any unrecognised code
        /// registers an empty string.
        /// </summary>
        void IGInitValue(PanelListItem pli)
        {
            int iIG = pli.InfoPanelClassObject.GetInt("iIG");
            bool bType = (pli.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0;

            string sString = "";
            if (iIG == Circuit.iIsoGround_SharedParameter)
            {
                sString = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (bType && iIG == Circuit.iIsoGroundYes_familyDefault)
            {
                sString = DMFamily.FamilyDefault(Display_Strings.Yes);
            }
            else if (bType && iIG == Circuit.iIsoGroundNo_familyDefault)
            {
                sString = DMFamily.FamilyDefault(Display_Strings.No);
            }
            else if (iIG == Circuit.iIsoGroundYes || iIG == Circuit.iIsoGroundYes_familyDefault)
            {
                sString = Display_Strings.Yes;
            }
            else if (iIG == Circuit.iIsoGroundNo || iIG == Circuit.iIsoGroundNo_familyDefault)
            {
                sString = Display_Strings.No;
            }

            InitPanelState_Add(pli.fi, IGSave, sString);
        }

        /// <summary>
        /// Writes one panel's isolated-ground choice as an iIG code and a bIG flag, saves the panel
        /// info, and mirrors the flag to the feeder parameters. A null value is ignored.
        /// </summary>
        void IGSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo info_panel = pli.InfoPanelClassObject.Info;

            int iIG; int iSize; bool bIG;
            // iSize receives the second out value of GetIG, the same slot the getter calls
            // iIG_family; it is used only for the family-default Varies case.
            DistributionEquipment.GetIG(info_panel, pli.fi, out iIG, out iSize, out bIG);

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGround_SharedParameter);
                // For the use-parameter choice, bIG is resolved from the shared parameter already
                // stored on the panel rather than from a new selection.
                bool bValue = Circuit.ResolveYesNoSharedParameter(pli.fi, pli.InfoPanelClassObject.GetString(PanelFields.sIG_SharedParameter));
                pli.InfoPanelClassObject.SetBool("bIG", bValue);
                info_panel.SaveDuringTransaction();
                SetIGFeederParam(pli, bValue);
            }
            else
            {
                if (DMFamily.IsFamilyDefault(value))
                {
                    // A family-default choice is resolved against the family's type-level
                    // settings: the type index is looked up by symbol name, then the device
                    // isolated-ground field for that type is read.
                    DMElementInfo info_family = ElementInfo.GetFamilyInfo(pli.fi);
                    int ic2 = info_family.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    int iIG2 = info_family.GetInt(ic2, ElementInfo.FamilyFields.device_iIG);

                    // If the family type itself uses a shared parameter, the panel copies that
                    // parameter name and switches to the shared-parameter code, so the panel no
                    // longer tracks the family default afterwards.
                    if (iIG2 == FamilyOptions.iIG_SharedParameter)
                    {

                        string familySP = info_family.GetString(ic2, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                        pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGround_SharedParameter);
                        pli.InfoPanelClassObject.SetString(PanelFields.sIG_SharedParameter, familySP);
                        bool bValue = Circuit.ResolveYesNoSharedParameter(pli.fi, familySP);
                        pli.InfoPanelClassObject.SetBool("bIG", bValue);
                        info_panel.SaveDuringTransaction();
                        SetIGFeederParam(pli, bValue);

                        return;
                    }

                    // The family-default wrapper is removed so the remaining label can be compared
                    // with Yes, No or Varies.
                    value = DMFamily.RemoveFamilyDefault(value);

                    if (value == EditMultiUtil.Varies)
                    {
                        // For a Varies family default only iIG is rewritten, from GetIG's second
                        // out value; bIG and the feeder parameter are left as they were.
                        pli.InfoPanelClassObject.SetInt("iIG", iSize);
                        info_panel.SaveDuringTransaction();
                        return;
                    }

                    if (value == Display_Strings.Yes)
                    {
                        pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGroundYes_familyDefault);
                        pli.InfoPanelClassObject.SetBool("bIG", true);
                        info_panel.SaveDuringTransaction();
                        SetIGFeederParam(pli, true);
                        return;
                    }
                    else if (value == Display_Strings.No)
                    {
                        pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGroundNo_familyDefault);
                        pli.InfoPanelClassObject.SetBool("bIG", false);
                        info_panel.SaveDuringTransaction();
                        SetIGFeederParam(pli, false);
                        return;
                    }
                }

                // Plain Yes and No store the non-default codes, so the panel keeps its value even
                // if the family default changes.
                if (value == Display_Strings.Yes)
                {
                    pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGroundYes);
                    pli.InfoPanelClassObject.SetBool("bIG", true);
                    info_panel.SaveDuringTransaction();
                    SetIGFeederParam(pli, true);
                }
                else if (value == Display_Strings.No)
                {
                    pli.InfoPanelClassObject.SetInt("iIG", Circuit.iIsoGroundNo);
                    pli.InfoPanelClassObject.SetBool("bIG", false);
                    info_panel.SaveDuringTransaction();
                    SetIGFeederParam(pli, false);
                }
            }
        }

        /// <summary>
        /// Writes the literal "Yes" or "No", passed through Options.filter for this instance, to
        /// both the current and the old feeder isolated-ground parameter, keeping the two in step.
        /// </summary>
        static void SetIGFeederParam(PanelListItem pli, bool bIG)
        {
            string sValue = (bIG) ? "Yes" : "No";
            DMUtil.SetParam(pli.fi, DMP.DMET_Feeder_IGConductor, Options.filter(pli.fi, sValue), true);
            DMUtil.SetOldParam(pli.fi, DMP.old_DMET_Feeder_IGConductor, Options.filter(pli.fi, sValue));
        }

        bool _igSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Raises its own change notification on each set, even when the value is unchanged.
        /// </summary>
        public bool IGSharedParameterIsVisible
        {
            get
            {
                return _igSharedParameterIsVisible;
            }
            set
            {
                _igSharedParameterIsVisible = value;
                RaisePropertyChanged("IGSharedParameterIsVisible");
            }
        }
        /// <summary>
        /// The shared parameter currently shown in the dialog text; IGSharedParameterSave reads its
        /// SaveString for every panel.
        /// </summary>
        DMSharedParameterClass igSharedParameterClassObject { get; set; }
        public string IGSharedParameterText
        {
            get
            {
                // Shows empty text when no shared parameter has been loaded yet.
                if (igSharedParameterClassObject == null) return "";
                return igSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Picking a shared parameter is allowed for one panel, or for many panels only when all
        /// share the first panel's family type.
        /// </summary>
        public bool IGSharedParameterIsEnabled
        {
            get
            {
                if (SelectedPanels.Count == 1) return true;
                if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                return false;
            }
        }

        public ICommand IGSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker seeded with the current save string; the new selection
        /// is stored and saved only when the dialog returns true.
        /// </summary>
        public void IGSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, igSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog().GetValueOrDefault())
            {
                igSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(IGSharedParameterText));

                // Only the parameter name is passed as the value; IGSharedParameterSave ignores
                // that argument and uses igSharedParameterClassObject.SaveString.
                SaveField(IGSharedParameterSave, igSharedParameterClassObject.Name);
                UpdateFeederSize_and_More();
            }
        }
        /// <summary>
        /// Stores the chosen shared parameter on the panel, resolves its Yes/No value into bIG, and
        /// pushes the result to the feeder parameters. It then refreshes the panel's parameters,
        /// which may update bDisplayError by reference.
        /// </summary>
        void IGSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info_panel = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetString(PanelFields.sIG_SharedParameter, igSharedParameterClassObject.SaveString);
            bool bValue = Circuit.ResolveYesNoSharedParameter(pli.fi, igSharedParameterClassObject.SaveString);
            pli.InfoPanelClassObject.SetBool("bIG", bValue);
            info_panel.SaveDuringTransaction();
            SetIGFeederParam(pli, bValue);
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError);
        }

        public bool SizeConduitIsEnabled { get; set; }
        /// <summary>
        /// Tests whether a panel matches the first panel's conduit setting. For modes 0 and 1 only
        /// the mode must match; for any other mode the size string must match too. For example, (2,
        /// "1\"") matches a panel with mode 2 and size "1\"", but not one with mode 2 and size
        /// "2\"".
        /// </summary>
        bool SizeConduitItemSource_Compare(int iSizeConduit, string sxConduitSize, PanelListItem pli)
        {
            if (iSizeConduit == 0 && pli.InfoPanelClassObject.GetInt("iSizeConduit") == iSizeConduit) return true;
            if (iSizeConduit == 1 && pli.InfoPanelClassObject.GetInt("iSizeConduit") == iSizeConduit) return true;
            if (iSizeConduit == pli.InfoPanelClassObject.GetInt("iSizeConduit") &&
                 pli.InfoPanelClassObject.GetString("sxConduitSize") == sxConduitSize)
                return true;
            return false;
        }
        /// <summary>
        /// Options are Automatic, None, and then every conduit size name from the model; the getter
        /// also sets SizeConduitSelectedItem and enables or disables the control.
        /// </summary>
        public List<string> SizeConduitItemSource
        {
            get
            {
                int iSizeConduit;
                string sxConduitSize;

                bool b = TurnOn_IgnoreSave_UpdatingField();

                if (SelectedPanelsHaveMixedCustomFeeder)
                {
                    List<string> c1 = new List<string> { EditMultiUtil.Varies };
                    SizeConduitSelectedItem = EditMultiUtil.Varies;
                    SizeConduitIsEnabled = false;
                    RaisePropertyChanged(nameof(SizeConduitIsEnabled));

                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c1;
                }

                SizeConduitIsEnabled = true;
                RaisePropertyChanged(nameof(SizeConduitIsEnabled));


                List<string> c = Model.ConduitSizesAll.Select(x => x.Name).ToList();
                // Inserting None and then Automatic at index 0 leaves Automatic first and None
                // second, ahead of the size names.
                c.Insert(0, Display_Strings.sConduitNone);
                c.Insert(0, Display_Strings.sConduitAutomatic);

                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c;
                }

                iSizeConduit = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iSizeConduit");
                sxConduitSize = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sxConduitSize");

                // Automatic is the fallback selection when the first panel's mode is none of 0, 1
                // or 2.
                SizeConduitSelectedItem = Display_Strings.sConduitAutomatic;

                // A single panel always takes the first panel's values directly, even though the
                // comparison would also pass.
                if (SinglePanel ||
                    SelectedPanels.All(x => SizeConduitItemSource_Compare(iSizeConduit, sxConduitSize, x))
                    )
                {
                    if (iSizeConduit == 0)
                    {
                        SizeConduitSelectedItem = Display_Strings.sConduitAutomatic;
                    }
                    else if (iSizeConduit == 1)
                    {
                        SizeConduitSelectedItem = Display_Strings.sGroundNone;
                    }
                    else if (iSizeConduit == 2)
                    {
                        // Mode 2 selects the stored size string, which is expected to be one of
                        // the model's size names in the list.
                        SizeConduitSelectedItem = sxConduitSize;
                    }
                }
                else
                {
                    c.Insert(0, EditMultiUtil.Varies);
                    SizeConduitSelectedItem = EditMultiUtil.Varies;
                }

                TurnOff_IgnoreSave_UpdatingField(b);
                return c;
            }
        }

        /// <summary>
        /// Setting a value queues SizeConduitSave through SaveField, notifies the view, and
        /// recalculates feeder sizes.
        /// </summary>
        public string SizeConduitSelectedItem
        {
            get
            {
                return _SizeConduitSelectedItem;
            }
            set
            {
                _SizeConduitSelectedItem = value;
                SaveField(SizeConduitSave, value);
                RaisePropertyChanged(nameof(SizeConduitSelectedItem));

                UpdateFeederSize_and_More();
            }
        }
        public bool SizeConduitListVisible => !SelectedPanelsHaveCustomFeeder;

        /// <summary>
        /// Maps the stored conduit mode to its display string and registers it with
        /// SizeConduitSave; any mode other than 0, 1 or 2 registers an empty string.
        /// </summary>
        void SizeConduitInitValue(PanelListItem pli)
        {
            string s = "";
            int iSizeConduit = pli.InfoPanelClassObject.GetInt("iSizeConduit");
            string sxConduitSize = pli.InfoPanelClassObject.GetString("sxConduitSize");
            if (iSizeConduit == 0)
            {
                s = Display_Strings.sConduitAutomatic;
            }
            else if (iSizeConduit == 1)
            {
                s = Display_Strings.sGroundNone;
            }
            else if (iSizeConduit == 2)
            {
                s = sxConduitSize;
            }

            InitPanelState_Add(pli.fi, SizeConduitSave, s);
        }
        /// <summary>
        /// Automatic and None clear the stored size string; any other value, including Varies, is
        /// stored as an explicit conduit size.
        /// </summary>
        void SizeConduitSave(PanelListItem pli, string value)
        {
            DMElementInfo info_panel = pli.InfoPanelClassObject.Info;
            if (value == Display_Strings.sConduitAutomatic)
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit", Circuit.iSizeConduitAutomatic);
                pli.InfoPanelClassObject.SetString("sxConduitSize", "");
                info_panel.SaveDuringTransaction();
            }
            else if (value == Display_Strings.sConduitNone)
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit", Circuit.iSizeConduitNone);
                pli.InfoPanelClassObject.SetString("sxConduitSize", "");
                info_panel.SaveDuringTransaction();
            }
            else
            {
                pli.InfoPanelClassObject.SetInt("iSizeConduit", Circuit.iSizeConduitValue);
                pli.InfoPanelClassObject.SetString("sxConduitSize", value);
                info_panel.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Feeder 1's conduit-fill text prefixed with "Conduit Fill: ", or Varies when panels
        /// differ; it is empty for a custom feeder.
        /// </summary>
        public string ConduitFillText
        {
            get
            {
                string s = "Conduit Fill: ";
                if (SelectedPanelsHaveCustomFeeder) return "";

                string val = GetConduitFill(FirstSelectedPanelListItem, 1);
                val = (SinglePanel || SelectedPanels.All(x => GetConduitFill(x, 1) == val)) ? val : EditMultiUtil.Varies;
                return s + val;
            }
        }
        /// <summary>
        /// Returns the conduit-type callout for the given feeder of a panel. Results for feeders 1
        /// and 2 are cached per PanelId, so later calls skip the callout computation. Panels with
        /// no feeder return an empty string, which is not cached, so the feeder lookup runs again
        /// each time.
        /// </summary>
        string GetConduitFill(PanelListItem pli, int iFeeder)
        {
            if (pli == null) { return ""; }

            if (iFeeder == 1 && _dictConduitFill1.ContainsKey(pli.PanelId)) return _dictConduitFill1[pli.PanelId];
            if (iFeeder == 2 && _dictConduitFill2.ContainsKey(pli.PanelId)) return _dictConduitFill2[pli.PanelId];

            var Feeders0 = DistributionEquipment.FindFeeders(pli.fi);
            bool bThisPanelIsFed = Feeders0.Count > 0;
            if (!bThisPanelIsFed)
            {
                return "";
            }
            else
            {
                // Of the many outputs only sConduitType is used; the discards are required by the
                // method's signature.
                DistributionEquipment.GetFeederCalloutFromInfoComplete(pli.InfoPanelClassObject.Info, pli.fi, iFeeder,
                    out string sFeeder, out string sWire, out string sCircuitCount, null, out int iAmbientTemperature, out string sConduitType, out double _, out string _,
                    out string _, out string _, out string _, out string _, out bool _, out bool _, out double _, out double _,
                    out double _, out int _, out double _, out int _, ref bDisplayError);
                if (iFeeder == 1)
                {
                    _dictConduitFill1[pli.PanelId] = sConduitType;
                }
                if (iFeeder == 2)
                {
                    _dictConduitFill2[pli.PanelId] = sConduitType;
                }

                return sConduitType;
            }
        }

        public bool ConduitFillTextVisible => !SelectedPanelsHaveCustomFeeder;

        public bool AmbientTempComboBoxIsEnabled { get; set; }

        bool _ambientTempTextIsEnabled { get; set; }
        public bool AmbientTempTextIsEnabled
        {
            get
            {
                return _ambientTempTextIsEnabled;
            }
            set
            {
                _ambientTempTextIsEnabled = value;
                RaisePropertyChanged(nameof(AmbientTempTextIsEnabled));
            }
        }
        /// <summary>
        /// Backs a focus binding for the custom-temperature text; sets are ignored while the
        /// ignore-save flag is on.
        /// </summary>
        bool _ambientTempTextIsFocused { get; set; }
        public bool AmbientTempTextIsFocused
        {
            get => _ambientTempTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                // When the requested value equals the current one, the opposite value is raised
                // first, so the view sees a change and the focus request takes effect again.
                if (_ambientTempTextIsFocused == value)
                {
                    _ambientTempTextIsFocused = !value;
                    RaisePropertyChanged(nameof(this.AmbientTempTextIsFocused));
                }
                _ambientTempTextIsFocused = value;
                RaisePropertyChanged(nameof(this.AmbientTempTextIsFocused));
            }
        }

        public bool AmbientTempVisible => !SelectedPanelsHaveCustomFeeder;

        /// <summary>
        /// Options are Default and Custom, with Varies prepended when panels disagree. The getter
        /// also fills the custom text and sets whether the text box and combo are enabled. With no
        /// panels selected it returns an empty list and changes no state.
        /// </summary>
        public List<string> AmbientTempItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();

                double dAmbientTemp;

                bool b = TurnOn_IgnoreSave_UpdatingField();
                if (SelectedPanelsHaveMixedCustomFeeder)
                {
                    List<string> c1 = new List<string> { EditMultiUtil.Varies };
                    AmbientTempSelectedItem = EditMultiUtil.Varies;
                    AmbientTempTextIsEnabled = false;
                    AmbientTempComboBoxIsEnabled = false;
                    RaisePropertyChanged(nameof(AmbientTempComboBoxIsEnabled));

                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c1;
                }

                AmbientTempTextIsEnabled = true;
                AmbientTempComboBoxIsEnabled = true;
                RaisePropertyChanged(nameof(AmbientTempComboBoxIsEnabled));
                List<string> c = new List<string> { "Default", "Custom" };

                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return c;
                }

                int iAmbientTemp = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iAmbientTemp");
                dAmbientTemp = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dAmbientTemp");

                // Custom counts as shared only if every panel also stores exactly the first
                // panel's temperature; equal modes with different temperatures fall through to
                // Varies.
                bool bDefault = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iAmbientTemp") == Circuit.iAmbientTempDefault);
                bool bCustom = SelectedPanels.All(x => (x.InfoPanelClassObject.GetInt("iAmbientTemp") == Circuit.iAmbientTempCustom) && (x.InfoPanelClassObject.GetDouble("dAmbientTemp") == dAmbientTemp));

                if (bDefault)
                {
                    AmbientTempSelectedItem = "Default";
                    DMElementInfo info_doc = ElementInfo.GetDocumentInfo(doc);
                    // In Default mode the text shows the document-level ambient temperature,
                    // formatted with the current culture.
                    AmbientTempCustomText = info_doc.GetDouble("dAmbientTemperature").ToString();
                }
                else if (bCustom)
                {
                    AmbientTempSelectedItem = "Custom";
                    AmbientTempCustomText = dAmbientTemp.ToString();
                    AmbientTempTextIsEnabled = true;
                }
                else if (!SinglePanel)
                {
                    c.Insert(0, EditMultiUtil.Varies);
                    AmbientTempSelectedItem = EditMultiUtil.Varies;
                    AmbientTempCustomText = EditMultiUtil.Varies;
                    AmbientTempTextIsEnabled = false;
                }

                TurnOff_IgnoreSave_UpdatingField(b);
                return c;
            }
        }

        string _AmbientTempCustomText { get; set; }

        /// <summary>
        /// Setting a different value saves it through AmbientTempCustomSave, upsizes panels and
        /// clears cached feeder sizes. An unchanged value returns early without saving or
        /// recalculating.
        /// </summary>
        public string AmbientTempCustomText
        {
            get
            {
                return _AmbientTempCustomText;
            }
            set
            {
                if (_AmbientTempCustomText == value) return;
                _AmbientTempCustomText = value;
                RaisePropertyChanged(nameof(AmbientTempCustomText));
                SaveField(AmbientTempCustomSave, value);
                UpsizePanels();
                ClearCacheAndUpdateFeederSize();
            }
        }


        string _AmbientTempSelectedItem { get; set; }

        /// <summary>
        /// Updates the custom text and text-box state for the chosen mode, queues AmbientTempSave,
        /// and updates the electrical system feeder.
        /// </summary>
        public string AmbientTempSelectedItem
        {
            get
            {
                return _AmbientTempSelectedItem;
            }
            set
            {
                _AmbientTempSelectedItem = value;
                if (value == "Default")
                {
                    DMElementInfo info_doc = ElementInfo.GetDocumentInfo(doc);
                    // Setting the custom text here also queues AmbientTempCustomSave, which writes
                    // the custom mode code. AmbientTempSave is queued after it in this setter, so
                    // its Default mode write comes last.
                    AmbientTempCustomText = info_doc.GetDouble("dAmbientTemperature").ToString();
                    RaisePropertyChanged(nameof(AmbientTempCustomText));
                    AmbientTempTextIsEnabled = false;
                }
                else if (value == EditMultiUtil.Varies)
                {
                    // Varies in the custom text is not saved as a temperature, because
                    // AmbientTempCustomSave drops text that does not parse as a number.
                    AmbientTempCustomText = EditMultiUtil.Varies;
                    RaisePropertyChanged(nameof(AmbientTempCustomText));
                    AmbientTempTextIsEnabled = false;
                }
                else
                {
                    AmbientTempTextIsEnabled = true;
                    // Choosing Custom enables the text box and requests focus so the user can type
                    // a temperature.
                    AmbientTempTextIsFocused = true;
                }
                SaveField(AmbientTempSave, value);
                RaisePropertyChanged(nameof(AmbientTempSelectedItem));

                UpdateElectricalSystemFeeder();
            }
        }


        /// <summary>
        /// A stored mode of 0 registers Default; any other stored value registers Custom.
        /// </summary>
        void AmbientTempInitValue(PanelListItem pli)
        {
            int iAmbientTemp = pli.InfoPanelClassObject.GetInt("iAmbientTemp");
            InitPanelState_Add(pli.fi, AmbientTempSave, (iAmbientTemp == 0 ? "Default" : "Custom"));
        }
        /// <summary>
        /// Stores 0 for Default and 1 for any other value, so Varies is also saved as 1.
        /// </summary>
        void AmbientTempSave(PanelListItem pli, string value)
        {
            DMElementInfo info_panel = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iAmbientTemp", (value == "Default" ? 0 : 1));
            info_panel.SaveDuringTransaction();
        }


        /// <summary>
        /// Registers the panel's stored temperature as text, or an empty string in mode 0 so the
        /// text save skips it.
        /// </summary>
        void AmbientTempCustomInitValue(PanelListItem pli)
        {
            int iAmbientTemp = pli.InfoPanelClassObject.GetInt("iAmbientTemp");
            double dAmbientTemp = pli.InfoPanelClassObject.GetDouble("dAmbientTemp");
            string s = (iAmbientTemp == 0 ? "" : dAmbientTemp.ToString());
            InitPanelState_Add(pli.fi, AmbientTempCustomSave, s);
        }
        /// <summary>
        /// Empty or non-numeric text is ignored, so partial input such as "-" writes nothing. A
        /// parsed number, read with the current culture, switches the panel to the custom mode and
        /// stores that value.
        /// </summary>
        void AmbientTempCustomSave(PanelListItem pli, string value)
        {
            if (value == "") return;
            if (!double.TryParse(value, out double dValue)) return;
            DMElementInfo info_panel = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iAmbientTemp", Circuit.iAmbientTempCustom);
            pli.InfoPanelClassObject.SetDouble("dAmbientTemp", dValue);
            info_panel.SaveDuringTransaction();
        }


        /// <summary>
        /// The label uses the abbreviation of the document's length unit, so it reads "Length
        /// (ft):" when the project length unit's abbreviation is "ft".
        /// </summary>
        public string FeederLengthLabel
        {
            get
            {
                Autodesk.Revit.DB.FormatOptions fo = doc.GetUnits().GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length);
                DMUnitType dmut = DmUnitUtils.ForgeTypeIdToDmUnitType(fo.GetUnitTypeId());
                return "Length (" + DmUnitUtils.GetAbbreviation(dmut) + "):";
            }
        }

        /// <summary>
        /// Tests whether a feeder distance method equals the effective default. With no upstream
        /// panel the default is iDefaultValue. Otherwise it is the first upstream panel's
        /// iFeederDistanceMethod, with -1 meaning use iDefaultValue. For example, an upstream value
        /// of -1 with a default of 0 returns true only for iValueToCheck 0.
        /// </summary>
        bool FeederLengthItemSource_CheckUpstream(FamilyInstance fi, int iValueToCheck, int iDefaultValue)
        {

            List<FamilyInstance> Upstream = DistributionEquipment.FindUpstreamPanels(fi);
            if (Upstream.Count == 0)
            {
                return (iValueToCheck == iDefaultValue);
            }
            else
            {
                int iUpstreamDefault = ElementInfo.GetPanelInfo(Upstream.FirstOrDefault()).GetInt("iFeederDistanceMethod");
                if (iUpstreamDefault == -1) iUpstreamDefault = iDefaultValue;
                return (iUpstreamDefault == iValueToCheck);
            }
        }


    }
}
