/*
 * Backs the panel edit form's fields for the fault X/R ratio, the transformer impedance and the
 * transformer X/R ratio, for one or more selected panels at once. Most editable fields follow one
 * pattern. A getter folds the selected panels' stored values into one display string, or into
 * Varies when they differ. A setter hands the new text to SaveField along with a per-panel save
 * method. An InitValue method records each panel's starting value with InitPanelState_Add under
 * that same save method. The impedance combo box's item list is built in its getter, which also
 * sets the mode, the enabled and visibility flags and the impedance text. Save methods write into
 * the panel's info object, call SaveDuringTransaction, and in fixed impedance mode also write
 * parameters on pli.fi.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Threading;
using System.IO.MemoryMappedFiles;
using System.Windows.Input;
using System.Windows;
using ZallaNix.UIForm;
using ZallaNix.Electrical;
using Autodesk.Revit.Attributes;
using System.Data;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Fault Contribution: Transformer XR Ratio
        /// <summary>
        /// True only when every selected panel has its "bFault" flag set; with no panels selected,
        /// All returns true.
        /// </summary>
        public bool FaultXRRatioIsEnabled
        {
            get
            {
                return SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bFault"));
            }
        }
        public string FaultXRRatioText
        {
            get
            {
                // An empty selection shows a blank box instead of reading
                // FirstSelectedPanelListItem.
                if (SelectedPanels.Count < 1) return "";
                var sFaultXRRation = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFaultXRRatio").ToString("0.######");
                // Panels are compared by their six-decimal text, not by the raw doubles, so 8.5
                // and 8.5000001 both format as "8.5" and show as one value instead of Varies.
                return ((SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dFaultXRRatio").ToString("0.######") == sFaultXRRation)) ? (sFaultXRRation) : EditMultiUtil.Varies);
            }
            set
            {
                // The saved text goes through SaveField with FaultXRRatioSave as the per-panel
                // writer, then the box and the TCC graphs are refreshed from the new values.
                SaveField(FaultXRRatioSave, value);
                RaisePropertyChanged("FaultXRRatioText");
                UpdateTCCGraphs();
            }
        }
        void FaultXRRatioInitValue(PanelListItem pli)
        {
            // Records the panel's starting ratio in the same six-decimal text the getter shows,
            // keyed to FaultXRRatioSave.
            InitPanelState_Add(pli.fi, FaultXRRatioSave,
                                pli.InfoPanelClassObject.GetDouble("dFaultXRRatio").ToString("0.######"));
        }
        void FaultXRRatioSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // Stores the absolute value of whatever DMUtil.atof yields from the text, so a result
            // of -7 is kept as 7.
            pli.InfoPanelClassObject.SetDouble("dFaultXRRatio", Math.Abs(DMUtil.atof(value)));
            info.SaveDuringTransaction();
        }
        #endregion Fault Contribution: Transformer XR Ratio

        #region XFMR Impedance

        /// <summary>
        /// Shown only when every selected panel passes DistributionEquipment.IsXFMR; an empty
        /// selection also yields true.
        /// </summary>
        public bool XFMRImpedanceIsVisible
        { get { return SelectedPanels.All(x => DistributionEquipment.IsXFMR(x.fi)); } }
        public bool XFMRImpedanceComboBoxIsEnabled { get; set; }
        public bool XFMRImpedanceTextIsEnabled { get; set; }
        bool _xFMRImpedanceTextIsFocused { get; set; }
        /// <summary>
        /// Focus request for the impedance text box, ignored while IgnoreSave_UpdatingField is set
        /// during a list rebuild.
        /// </summary>
        public bool XFMRImpedanceTextIsFocused
        {
            get => _xFMRImpedanceTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_xFMRImpedanceTextIsFocused == value)
                {
                    // When the requested value equals the current one, a notification with the
                    // opposite value goes out first, so the bound view sees a real change and
                    // applies the request again.
                    _xFMRImpedanceTextIsFocused = !value;
                    RaisePropertyChanged("XFMRImpedanceTextIsFocused");
                }
                _xFMRImpedanceTextIsFocused = value;
                RaisePropertyChanged("XFMRImpedanceTextIsFocused");
            }
        }

        /// <summary>
        /// The type index comes from the family info object, keyed by the type name of pli.fi's
        /// symbol, but the per-type field is read from the panel info object.
        /// </summary>
        int GetiXFMR_impedance_SharedParameterFromPanel(PanelListItem pli)
        {
            // Get the type name 
            int iTypeCur = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoPanelClassObject.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter);
        }
        string GetsXFMR_impedance_SharedParameterFromPanel(PanelListItem pli)
        {
            // Get the type name 
            int iTypeCur = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoPanelClassObject.GetString(iTypeCur, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter);
        }
        /// <summary>
        /// Builds the label for the "set in family" combo entry. With no panel using a shared
        /// parameter it is plain "Set in family". With every panel using one and all names equal,
        /// it is "Set in family (x)", where x is that parameter's string form. When only some
        /// panels use one, or their names differ, the label ends in "(Varies)".
        /// </summary>
        string GetXFMRImpedanceFamilyDisplayString()
        {
            if (SelectedPanels.Any(x => GetiXFMR_impedance_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
            {
                if (SelectedPanels.All(x => GetiXFMR_impedance_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
                {
                    var sSharedParam = GetsXFMR_impedance_SharedParameterFromPanel(FirstSelectedPanelListItem);
                    if (SelectedPanels.All(x => GetsXFMR_impedance_SharedParameterFromPanel(x) == sSharedParam))
                    {
                        DMSharedParameterClass dmSharedParameterClassCur = new DMSharedParameterClass(FirstSelectedFamilyInstance,
                                sSharedParam);
                        return string.Format("Set in family ({0})", dmSharedParameterClassCur);
                    }
                    else
                    {
                        return $"Set in family ({EditMultiUtil.Varies})";
                    }
                }
                else
                {
                    return $"Set in family ({EditMultiUtil.Varies})";
                }
            }
            else return "Set in family";
        }

        /// <summary>
        /// True as soon as one selected panel has device type 16 and its type's iXFMR_impedance is
        /// anything other than iFamilySetInInstance_Yes; it is false for an empty selection.
        /// </summary>
        bool AnyImpedanceSetInFamily
        {
            get
            {
                foreach (var pliCur in SelectedPanels)
                {
                    DMElementInfo info = ElementInfo.GetFamilyInfo(pliCur.fi);
                    int iClassCur = info.GetInt("iDeviceType");
                    int iTypeCur = info.GetInt(DMFamily.TypeName(pliCur.fi.Symbol.Name));
                    int iXFMR_impedance = info.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_impedance);
                    // A panel of any other device type never counts here.
                    if (iClassCur == 16
                            && !(iXFMR_impedance == FamilyOptions.iFamilySetInInstance_Yes))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// True only when every selected panel has device type 16 and its type does not set
        /// impedance in the instance. One panel of another device type, or one set-in-instance
        /// panel, makes it false.
        /// </summary>
        bool AllImpedanceSetInFamily
        {
            get
            {
                foreach (var pliCur in SelectedPanels)
                {
                    DMElementInfo info = ElementInfo.GetFamilyInfo(pliCur.fi);
                    int iClassCur = info.GetInt("iDeviceType");
                    int iTypeCur = info.GetInt(DMFamily.TypeName(pliCur.fi.Symbol.Name));
                    int iXFMR_impedance = info.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_impedance);
                    // With two device type 16 panels, one of them set in the instance, Any is true
                    // and All is false, which is the case that gives the Varies entry in the item
                    // source.
                    if (iClassCur != 16
                        || (iClassCur == 16
                            && iXFMR_impedance == FamilyOptions.iFamilySetInInstance_Yes))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Rebuilds the impedance combo list and, as a side effect, sets the selected mode, the
        /// enabled and visibility flags, the shared parameter display and the impedance text. The
        /// base list always holds the calculated, fixed and use-parameter entries, and extra
        /// entries are inserted in front of them. The modes are tried in order: family-set, shared
        /// parameter, then fixed or calculated, and finally mixed.
        /// </summary>
        public List<string> XFMRImpedanceItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();
                // The previous flag state is kept so it can be restored on both return paths;
                // while the flag is on, the focus setters return without acting.
                bool iTemp = TurnOn_IgnoreSave_UpdatingField();
                List<string> XFMRImpedanceListCur = new List<string>
                {
                    Display_Strings.CALCSTR,
                    Display_Strings.FIXEDSTR,
                    FamilyOptions.sSharedParameter_UseParameter
                };
                // With no first item the three base entries are returned and none of the flags or
                // text are touched.
                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(iTemp);
                    return XFMRImpedanceListCur;
                }
                // The first panel's mode values are the reference that every other selected panel
                // is compared against.
                bool bXFMRImpedance = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bXFMRImpedance");
                int iXFMRImpedance_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt(PanelFields.iXFMRImpedance_SharedParameter);
                XFMRImpedanceComboBoxIsEnabled = true;
                // Load combo box items
                if (AnyImpedanceSetInFamily)
                {
                    // Family-set panels lock both the combo box and the text box, and hide the
                    // shared parameter field.
                    XFMRImpedanceListCur.Insert(0, GetXFMRImpedanceFamilyDisplayString());
                    XFMRImpedanceTextIsEnabled = false;
                    XFMRImpedanceComboBoxIsEnabled = false;
                    XFMRImpedanceSharedParameterIsVisible = false;
                    // When only part of the selection is family-set, Varies is put above the
                    // family label and selected.
                    if (AllImpedanceSetInFamily)
                    {
                        XFMRImpedanceSelectedItem = XFMRImpedanceListCur.First();
                    }
                    else
                    {
                        // The selection goes through the XFMRImpedanceSelectedItem setter, which
                        // also saves the value and refreshes the TCC graphs.
                        XFMRImpedanceListCur.Insert(0, EditMultiUtil.Varies);
                        XFMRImpedanceSelectedItem = EditMultiUtil.Varies;
                    }
                }
                else if (iXFMRImpedance_SharedParameter == FamilyOptions.iSharedParameter_UseParameter
                        && SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iXFMRImpedance_SharedParameter") == iXFMRImpedance_SharedParameter))
                {
                    // This branch is reached only when the first panel uses a shared parameter and
                    // every selected panel carries the same iXFMRImpedance_SharedParameter value.
                    string sXFMRImpedance_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sXFMRImpedance_SharedParameter);
                    XFMRImpedanceSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    XFMRImpedanceSharedParameterIsVisible = true;
                    // The parameter object is built against the first selected instance only when
                    // every panel names the same parameter; otherwise a placeholder named Varies
                    // is shown instead.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sXFMRImpedance_SharedParameter") == sXFMRImpedance_SharedParameter))
                    {
                        xfmrImpedanceSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance,
                                                                                            sXFMRImpedance_SharedParameter);
                        RaisePropertyChanged("XFMRImpedanceSharedParameterText");
                    }
                    else
                    {
                        // This placeholder object is also what the parameter picker dialog starts
                        // from when it opens.
                        xfmrImpedanceSharedParameterClassObject = new DMSharedParameterClass
                        {
                            Name = EditMultiUtil.Varies
                        };
                        xfmrImpedanceSharedParameterClassObject.SetValueToVaries();
                        RaisePropertyChanged("XFMRImpedanceSharedParameterText");
                    }
                }
                else if (SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bXFMRImpedance") == bXFMRImpedance))
                {
                    // This is the case where every panel agrees on "bXFMRImpedance". True selects
                    // the fixed mode and makes the text editable, while false selects the
                    // calculated mode and makes the text read-only.
                    XFMRImpedanceSharedParameterIsVisible = false;
                    if (bXFMRImpedance)
                    {
                        XFMRImpedanceSelectedItem = Display_Strings.FIXEDSTR;
                        XFMRImpedanceTextIsEnabled = true;
                    }
                    else
                    {
                        XFMRImpedanceSelectedItem = Display_Strings.CALCSTR;
                        XFMRImpedanceTextIsEnabled = false;
                    }
                }
                else    // mixed
                {
                    // Panels disagree on the fixed flag, so Varies is inserted on top, selected,
                    // and the text is locked.
                    XFMRImpedanceListCur.Insert(0, EditMultiUtil.Varies);
                    XFMRImpedanceSelectedItem = EditMultiUtil.Varies;
                    XFMRImpedanceTextIsEnabled = false;
                }
                // The shown impedance is the value computed by
                // DistributionEquipment.XFMRImpedance, rather than the stored "dXFMRImpedance",
                // rounded to four decimals.
                string sXFMRImpedance = XFMRImpedanceCheck(FirstSelectedPanelListItem);
                // A single panel skips the comparison; with several panels, any difference in the
                // four-decimal text shows Varies.
                sXFMRImpedance = (SinglePanel || (SelectedPanels.All(x => XFMRImpedanceCheck(x) == sXFMRImpedance))) ? (sXFMRImpedance) : EditMultiUtil.Varies;
                if (sXFMRImpedance == "")
                {
                    sXFMRImpedance = "0";
                }
                // Assigning the text runs its setter and so SaveField with XFMRImpedanceTextSave,
                // which writes only in fixed mode and never for Varies.
                XFMRImpedanceText = sXFMRImpedance;
                // The enabled flags are auto-properties with no notification of their own, so the
                // changes made above are announced here.
                RaisePropertyChanged("XFMRImpedanceComboBoxIsEnabled");
                RaisePropertyChanged("XFMRImpedanceTextIsEnabled");
                TurnOff_IgnoreSave_UpdatingField(iTemp);
                return XFMRImpedanceListCur;
            }
        }
        /// <summary>
        /// Works out the panel's transformer kVA first and passes it on to get the impedance; for
        /// example 5.75 formats as "5.75" and 0 formats as "0".
        /// </summary>
        string XFMRImpedanceCheck(PanelListItem pli)
        {
            double dkVA = DistributionEquipment.GetXFMRkVA(pli.InfoPanelClassObject.Info, pli.fi);
            DistributionEquipment.XFMRImpedance(pli.InfoPanelClassObject.Info, pli.fi, dkVA, out double dXFMRZ);
            return dXFMRZ.ToString("0.####");
        }
        string _xFMRImpedanceText { get; set; }
        public string XFMRImpedanceText
        {
            get
            {
                return _xFMRImpedanceText;
            }
            set
            {
                // Varies is kept as it is; any other input goes through
                // DMUtil.StripToPositiveNumber before it is stored and saved.
                if (value != EditMultiUtil.Varies) value = DMUtil.StripToPositiveNumber(value);
                _xFMRImpedanceText = value;
                RaisePropertyChanged("XFMRImpedanceText");
                // FaultWithMotorText is refreshed as well, since its display is raised here after
                // every impedance change.
                SaveField(XFMRImpedanceTextSave, value);
                RaisePropertyChanged("FaultWithMotorText");
                UpdateTCCGraphs();
            }
        }

        string _xFMRImpedanceSelectedItem { get; set; }
        public string XFMRImpedanceSelectedItem
        {
            get
            {
                return _xFMRImpedanceSelectedItem;
            }
            set
            {
                // The backing field is set before any branch runs, so the text save triggered
                // below reads the new mode and skips writing unless it is fixed.
                _xFMRImpedanceSelectedItem = value;
                // Fixed mode opens the text for editing and asks for focus, and the focus request
                // is dropped while the list is being rebuilt.
                if (value == Display_Strings.FIXEDSTR)
                {
                    XFMRImpedanceTextIsEnabled = true;
                    RaisePropertyChanged("XFMRImpedanceTextIsEnabled");
                    // Setting the focus to true again still reaches the view through the focus
                    // setter's double notification.
                    XFMRImpedanceTextIsFocused = true;
                    XFMRImpedanceSharedParameterIsVisible = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    XFMRImpedanceSharedParameterIsVisible = true;
                }
                else
                {
                    // Every mode other than fixed or shared parameter, including Varies and the
                    // family label, lands here and shows the stored "dXFMRImpedance" at five
                    // decimals, or Varies when panels differ.
                    string sXFMR_Impedance = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dXFMRImpedance").ToString("0.#####");
                    sXFMR_Impedance = (SinglePanel || (SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dXFMRImpedance").ToString("0.#####") == sXFMR_Impedance))) ? (sXFMR_Impedance) : EditMultiUtil.Varies;
                    // Because the mode is no longer fixed at this point, this assignment refreshes
                    // the display without writing parameters.
                    XFMRImpedanceText = sXFMR_Impedance;
                    XFMRImpedanceTextIsEnabled = false;
                    XFMRImpedanceSharedParameterIsVisible = false;
                    RaisePropertyChanged("XFMRImpedanceTextIsEnabled");
                }
                RaisePropertyChanged("XFMRImpedanceText");
                // The mode string itself is saved per panel through XFMRImpedanceSave.
                SaveField(XFMRImpedanceSave, value);
                RaisePropertyChanged("XFMRImpedanceSelectedItem");
                UpdateTCCGraphs();
            }
        }
        void XFMRImpedanceInitValue(PanelListItem pli)
        {
            string sXFMRImpedance = Display_Strings.CALCSTR;
            // The shared parameter setting wins over the fixed flag, which matches the order
            // XFMRImpedanceSave writes them back in.
            if (pli.InfoPanelClassObject.GetInt(PanelFields.iXFMRImpedance_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                sXFMRImpedance = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (pli.InfoPanelClassObject.GetBool("bXFMRImpedance"))
            {
                sXFMRImpedance = Display_Strings.FIXEDSTR;
            }
            InitPanelState_Add(pli.fi, XFMRImpedanceSave, sXFMRImpedance);
        }
        void XFMRImpedanceSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // Each mode is stored as a pair of fields: the fixed flag and the shared parameter
            // selector. Use-parameter becomes false with UseParameter, fixed becomes true with
            // StandardInput, and anything else becomes false with StandardInput.
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoPanelClassObject.SetBool("bXFMRImpedance", false);
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRImpedance_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
            }
            else if (value == Display_Strings.FIXEDSTR)
            {
                pli.InfoPanelClassObject.SetBool("bXFMRImpedance", true);
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRImpedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            else
            {
                // Calculated mode, Varies and the family label all take this branch and clear the
                // fixed flag.
                pli.InfoPanelClassObject.SetBool("bXFMRImpedance", false);
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRImpedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            info.SaveDuringTransaction();
            // Only fixed mode pushes a numeric impedance onto the element: the filtered text goes
            // to the text parameters and the atof number goes to the numeric ones.
            if (value == Display_Strings.FIXEDSTR)
            {
                // A restore (the mode shows Varies) puts back each panel's own impedance recorded at load.
                var text = XFMRImpedanceSelectedItem == EditMultiUtil.Varies ? InitPanelState_Value(pli.fi, XFMRImpedanceTextSave) : this.XFMRImpedanceText;
                // When the text box shows Varies, the panel's own stored "dXFMRImpedance" at five
                // decimals is used instead of the shared box text.
                if (XFMRImpedanceText == EditMultiUtil.Varies) text = pli.InfoPanelClassObject.GetDouble("dXFMRImpedance").ToString("0.#####");
                var fi = pli.fi;
                // Options.filter processes the text before it goes into the text parameters, while
                // the raw text is stored in old_DMET_Fault_Transformer_Z2.
                fi.SetParam(DMP.DMET_Transformer_Z, Options.filter(fi, text), true);
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, Options.filter(fi, text));
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, text);
                fi.SetParam(DMP.DMEN_Transformer_Z, text.atof());
                fi.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, text.atof());
                fi.SetParam(DMP.DMET_Transformer_Z, Options.filter(fi, text), true);
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, Options.filter(fi, text));
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, text);
                fi.SetParam(DMP.DMEN_Transformer_Z, text.atof());
                fi.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, text.atof());
                // The panel's own copy is updated last and saved again, so the info object and the
                // element parameters hold the same number.
                pli.InfoPanelClassObject.SetDouble("dXFMRImpedance", text.atof());
                info.SaveDuringTransaction();
            }
        }
        /// <summary>
        /// The stored impedance is recorded to five decimals, so 5.75 is recorded as "5.75" and a
        /// stored zero as "0".
        /// </summary>
        void XFMRImpedanceTextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, XFMRImpedanceTextSave,
                                pli.InfoPanelClassObject.GetDouble("dXFMRImpedance").ToString("0.#####"));
        }

        void XFMRImpedanceTextSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // Mode is checked first: outside fixed mode the typed or shown text is display only
            // and nothing is written.
            if (XFMRImpedanceSelectedItem == Display_Strings.FIXEDSTR)
            {
                // Varies means the panels keep their different values, so no panel is overwritten.
                if (value == EditMultiUtil.Varies) return;
                // The text passes through DMUtil.StripNegativeSign before it is written, in the
                // same parameter order XFMRImpedanceSave uses.
                value = DMUtil.StripNegativeSign(value);
                var fi = pli.fi;
                fi.SetParam(DMP.DMET_Transformer_Z, Options.filter(fi, value), true);
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, Options.filter(fi, value));
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, value);
                fi.SetParam(DMP.DMEN_Transformer_Z, value.atof());
                fi.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, value.atof());
                fi.SetParam(DMP.DMET_Transformer_Z, Options.filter(fi, value), true);
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, Options.filter(fi, value));
                fi.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, value);
                fi.SetParam(DMP.DMEN_Transformer_Z, value.atof());
                fi.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, value.atof());
                pli.InfoPanelClassObject.SetDouble("dXFMRImpedance", value.atof());
                info.SaveDuringTransaction();
            }
        }
        bool xfmrImpedanceSharedParameterIsVisible { get; set; }
        public bool XFMRImpedanceSharedParameterIsVisible
        {
            get { return xfmrImpedanceSharedParameterIsVisible; }
            set
            {
                // The two visibility flags are kept opposite, so showing the shared parameter
                // field hides the impedance text box and the reverse.
                xfmrImpedanceSharedParameterIsVisible = value;
                XFMRImpedanceTextIsVisible = !value;
                RaisePropertyChanged("XFMRImpedanceSharedParameterIsVisible");
            }
        }
        bool xfmrImpedanceTextIsVisible { get; set; }
        public bool XFMRImpedanceTextIsVisible
        {
            get { return xfmrImpedanceTextIsVisible; }
            set
            {
                xfmrImpedanceTextIsVisible = value;
                RaisePropertyChanged("XFMRImpedanceTextIsVisible");
            }
        }

        DMSharedParameterClass xfmrImpedanceSharedParameterClassObject { get; set; }

        public string XFMRImpedanceSharedParameterText
        {
            get
            {
                // Stays blank until the item source or the picker dialog has set the parameter
                // object.
                if (xfmrImpedanceSharedParameterClassObject == null) return "";
                else return xfmrImpedanceSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool XFMRImpedanceSharedParameterIsEnabled
        {
            get
            {
                // The picker is built against the first selected instance, so it is enabled only
                // for one panel or for panels whose symbols share one Id; an empty selection also
                // yields true.
                if (SelectedPanels.Count == 1) return true;
                else if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) return true;
                return false;
            }
        }
        public ICommand XFMRImpedanceSharedParameter_Click { get; set; }
        public void XFMRImpedanceSharedParameter(object obj)
        {
            // The dialog starts from the current parameter object's SaveString, so that object
            // must already be set, as it is after the item source chooses shared parameter mode.
            SelectSharedParamModel selectSharedParamModelCur = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance,
                                                                        xfmrImpedanceSharedParameterClassObject.SaveString);

            SelectSharedParamViewModel selectSharedParamViewModelCur = new SelectSharedParamViewModel(selectSharedParamModelCur);

            SelectSharedParamView selectSharedParamViewCur = new SelectSharedParamView(selectSharedParamViewModelCur);

            // ShowDialog returns a nullable bool, so only an explicit true applies the choice; a
            // cancelled or closed dialog leaves everything unchanged.
            if (selectSharedParamViewCur.ShowDialog() == true)
            {
                xfmrImpedanceSharedParameterClassObject = selectSharedParamModelCur.SelectedParameter;
                RaisePropertyChanged("XFMRImpedanceSharedParameterText");
                // The Name is passed to SaveField, but the per-panel save writes the chosen
                // object's SaveString, which is the same for every panel.
                SaveField(XFMRImpedanceSharedParameterSave, xfmrImpedanceSharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }
        void XFMRImpedanceSharedParameterSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // Stores the chosen parameter's SaveString, then has
            // DistributionEquipment.UpdatePanelParameters recompute the panel's values, with any
            // error state going into bDisplayError by reference.
            pli.InfoPanelClassObject.SetString(PanelFields.sXFMRImpedance_SharedParameter, this.xfmrImpedanceSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);
        }
        #endregion  // XFMR impedance

        #region XFMR XR Ratio
        #region XFMR XrRatio Properties
        /// <summary>
        /// The X/R ratio fields below use the same rules as the impedance fields, with iXFMR_xr and
        /// the xr shared parameter fields in place of the impedance ones.
        /// </summary>
        public bool XFMRXRRatioIsVisible
        { get { return SelectedPanels.All(x => DistributionEquipment.IsXFMR(x.fi)); } }
        public bool XFMRXRRatioComboBoxIsEnabled { get; set; }
        public bool XFMRXRRatioTextIsEnabled { get; set; }
        bool _xFMRXRRatioTextIsFocused { get; set; }
        /// <summary>
        /// Uses the same double notification as XFMRImpedanceTextIsFocused, so that repeated focus
        /// requests still reach the view.
        /// </summary>
        public bool XFMRXRRatioTextIsFocused
        {
            get => _xFMRXRRatioTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_xFMRXRRatioTextIsFocused == value)
                {
                    _xFMRXRRatioTextIsFocused = !value;
                    RaisePropertyChanged("XFMRXRRatioTextIsFocused");
                }
                _xFMRXRRatioTextIsFocused = value;
                RaisePropertyChanged("XFMRXRRatioTextIsFocused");
            }
        }
        /// <summary>
        /// The type index is looked up in the family info object and then used to read a per-type
        /// field from the panel info object.
        /// </summary>
        int GetiXFMR_xr_SharedParameterFromPanel(PanelListItem pli)
        {
            // Get the type name 
            int iTypeCur = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoPanelClassObject.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter);
        }
        string GetsXFMR_xr_SharedParameterFromPanel(PanelListItem pli)
        {
            // Get the type name 
            int iTypeCur = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            return pli.InfoPanelClassObject.GetString(iTypeCur, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter);
        }
        /// <summary>
        /// Gives "Set in family", "Set in family (Varies)" or "Set in family (x)" under the same
        /// conditions as the impedance label, but using the X/R shared parameter fields.
        /// </summary>
        string GetXFMRRatioFamilyDisplayString()
        {
            if (SelectedPanels.Any(x => GetiXFMR_xr_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
            {
                if (SelectedPanels.All(x => GetiXFMR_xr_SharedParameterFromPanel(x) == FamilyOptions.iSharedParameter_UseParameter))
                {
                    var sSharedParam = GetsXFMR_xr_SharedParameterFromPanel(FirstSelectedPanelListItem);
                    if (SelectedPanels.All(x => GetsXFMR_xr_SharedParameterFromPanel(x) == sSharedParam))
                    {
                        DMSharedParameterClass dmSharedParameterClassCur = new DMSharedParameterClass(FirstSelectedFamilyInstance,
                                sSharedParam);
                        return string.Format("Set in family ({0})", dmSharedParameterClassCur);
                    }
                    else
                    {
                        return $"Set in family ({EditMultiUtil.Varies})";
                    }
                }
                else
                {
                    return $"Set in family ({EditMultiUtil.Varies})";
                }
            }
            else return "Set in family";
        }

        /// <summary>
        /// True when any selected panel has device type 16 and its type's iXFMR_xr is anything
        /// other than iFamilySetInInstance_Yes; false for an empty selection.
        /// </summary>
        bool AnyXRRationSetInFamily
        {
            get
            {
                foreach (var pliCur in SelectedPanels)
                {
                    DMElementInfo info = ElementInfo.GetFamilyInfo(pliCur.fi);
                    int iClassCur = info.GetInt("iDeviceType");
                    int iTypeCur = info.GetInt(DMFamily.TypeName(pliCur.fi.Symbol.Name));
                    int iXFMR_xr = info.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_xr);
                    if (iClassCur == 16
                            && !(iXFMR_xr == FamilyOptions.iFamilySetInInstance_Yes))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// True only when every selected panel has device type 16 and does not set X/R in the
        /// instance; an empty selection gives true.
        /// </summary>
        bool AllXRRatioSetInFamily
        {
            get
            {
                foreach (var pliCur in SelectedPanels)
                {
                    DMElementInfo info = ElementInfo.GetFamilyInfo(pliCur.fi);
                    int iClassCur = info.GetInt("iDeviceType");
                    int iTypeCur = info.GetInt(DMFamily.TypeName(pliCur.fi.Symbol.Name));
                    int iXFMR_xr = info.GetInt(iTypeCur, ElementInfo.FamilyFields.iXFMR_xr);
                    if (iClassCur != 16
                        || (iClassCur == 16
                            && iXFMR_xr == FamilyOptions.iFamilySetInInstance_Yes))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion XFMR XrRatio Properties
        #endregion XFMR XR Ratio
    }
}
