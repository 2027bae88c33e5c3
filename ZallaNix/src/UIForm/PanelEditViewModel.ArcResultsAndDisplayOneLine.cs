/*
 * Backs the arc-flash, show-on-one-line and one-line-graphics parts of the panel editor when one
 * or many panels are selected. Most text getters format a stored field for the first selected
 * panel and show it only when every selected panel formats the same way; otherwise they show the
 * Varies marker. Editable fields pair a setter that calls SaveField with a per-panel Save
 * callback, which writes the stored field and calls SaveDuringTransaction. A matching InitValue
 * method records each panel's starting value as the same display string. Item-source getters build
 * a combo's list and also assign its selected item, inside the TurnOn/TurnOff ignore-save bracket.
 * The one-line graphics command loads family symbols for every selected panel before it opens a
 * child dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Arc
        /// <summary>
        /// Every arc-flash field here is enabled or disabled together by the single
        /// CalculateArcFlash switch.
        /// </summary>
        public bool ArcingCurrent100IsEnabled { get { return CalculateArcFlash; } }
        public string ArcingCurrent100Text
        {
            get
            {
                // With nothing selected there is no first panel to read, so the field shows blank
                // instead of a value or Varies.
                if (SelectedPanels.Count == 0) { return ""; }

                // N0 rounds to a whole number with group separators, so 12345.6 shows as "12,346
                // A". Panels are compared on this rounded text, which means 12345.2 and 12345.4
                // both give "12,345 A" and do not count as Varies.
                String val = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcCurrent100").ToString("N0") + " A";

                // If single selection
                // or all have the same value
                // then show the value as string
                // otherwise show Varies
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dArcCurrent100").ToString("N0") + " A" == val))
                {
                    return val;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
                
            }
        }
        public bool ArcingCurrent85IsEnabled { get { return CalculateArcFlash; } }
        public string ArcingCurrent85Text
        {
            get
            {
                if (SelectedPanels.Count == 0) { return ""; }

                // Uses the same N0 rounding and " A" suffix as the 100% current, written with
                // String.Format. The comparison below must build the string the same way or equal
                // values would look different.
                string val = String.Format("{0:N0} A", FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcCurrent85"));

                // If single selection
                // or all have the same value
                // then show the value as string
                // otherwise show Varies
                if (SinglePanel || SelectedPanels.All(x => String.Format("{0:N0} A", x.InfoPanelClassObject.GetDouble("dArcCurrent85")) == val))
                {
                    return val;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }

            }
        }
        public bool ArcCalcManuallyIsEnabled { get { return CalculateArcFlash; } }
        public List<string> ArcCalcManuallyItemSource
        {
            get
            {
                // The value returned by TurnOn is handed back to TurnOff on every return path.
                // This restores the earlier guard state rather than always clearing it, so a
                // getter called inside another guarded call does not end that caller's guard.
                bool ignoreSave = TurnOn_IgnoreSave_UpdatingField();
                // Yes and No are the only choices when all panels agree. Varies is put in front
                // only when they disagree, so a user cannot pick Varies from a list where it would
                // mean nothing.
                List<string> list = new List<string>() { Display_Strings.Yes, Display_Strings.No };

                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                    return list;
                }

                // A panel's manual-calculation flag is a plain bool, so the list has exactly two
                // states and no family-default entry.
                bool bArcCalcManually = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bArcCalcManually");

                // If single selection
                // or all have the same value
                // then show the value as string
                // otherwise show Varies
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bArcCalcManually") == bArcCalcManually))
                {
                    if (bArcCalcManually)
                    {
                        // Setting the selected item runs its setter, which calls SaveField. This
                        // happens while the ignore-save guard is on, so filling the combo is not
                        // meant to count as an edit.
                        ArcCalcManuallySelectedItem = Display_Strings.Yes;
                    }
                    else
                    {
                        ArcCalcManuallySelectedItem = Display_Strings.No;
                    }
                }
                else
                {
                    list.Insert(0, EditMultiUtil.Varies);
                    ArcCalcManuallySelectedItem = EditMultiUtil.Varies;
                }

                // The two arc-time fields read ArcCalcManuallySelectedItem to decide whether they
                // are enabled. They are re-raised after the selection is assigned above so the
                // view picks up the new state.
                RaisePropertyChanged("ArcTime100IsEnabled");
                RaisePropertyChanged("ArcTime85IsEnabled");
                TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                return list;
            }
        }
        // Used to prevent the enabled/disabled
        // state of ArcTime100 and ArcTime85 from being triggered
        // whenever they're called from Initializing
        bool _ignoreArcTimeUpdate { get; set; }
        /// <summary>
        /// Drives the Yes/No/Varies combo for manual arc time. Changing it saves the flag, reruns
        /// UpdateArcFlash and turns the two arc-time boxes on or off.
        /// </summary>
        public string ArcCalcManuallySelectedItem
        {
            get
            {
                // When nothing has been chosen yet, raising the item source makes the view re-read
                // ArcCalcManuallyItemSource, whose getter assigns this property. The flag set
                // around that raise keeps the setter from raising enablement and moving focus
                // while the value is only being filled in.
                if (_arcCalcManuallySelectedItem == null)
                {
                    _ignoreArcTimeUpdate = true;
                    RaisePropertyChanged("ArcCalcManuallyItemSource");
                    _ignoreArcTimeUpdate = false;
                }
                return _arcCalcManuallySelectedItem;
            }
            set
            {
                // The backing field is stored before anything else because ArcTime100IsEnabled and
                // ArcTime85IsEnabled read this property when they are re-raised below.
                _arcCalcManuallySelectedItem = value;
                SaveField(ArcCalcManuallySave, value);
                UpdateArcFlash();
                if (!_ignoreArcTimeUpdate)
                {
                    RaisePropertyChanged("ArcTime100IsEnabled");
                    RaisePropertyChanged("ArcTime85IsEnabled");

                    // Choosing Yes moves the cursor to the 100% time box. The ArcTime100IsFocused
                    // setter ignores this while the ignore-save guard is on.
                    if (value == Display_Strings.Yes) { ArcTime100IsFocused = true; }
                }
            }
        }
        private void ArcCalcManuallyInitValue(PanelListItem pli)
        {
            // Records the starting value as Yes or No, the same strings ArcCalcManuallySave
            // understands, so a panel the user left unchanged can be told apart from one they
            // edited.
            InitPanelState_Add(pli.fi, ArcCalcManuallySave, pli.InfoPanelClassObject.GetBool("bArcCalcManually") ? Display_Strings.Yes : Display_Strings.No);
        }
        private void ArcCalcManuallySave(PanelListItem pli, string value)
        {
            DMElementInfo di = pli.InfoPanelClassObject.Info;
            // Only Yes and No change the flag. Any other string, such as Varies, leaves the stored
            // bool as it was, but the element info is still saved.
            if (value == Display_Strings.Yes)
            {
                pli.InfoPanelClassObject.SetBool("bArcCalcManually", true);
            }
            else if (value == Display_Strings.No)
            {
                pli.InfoPanelClassObject.SetBool("bArcCalcManually", false);
            }
            di.SaveDuringTransaction();
        }
        public bool ArcTime100IsEnabled
        {
            get
            {
                // The 100% time can be typed in only when manual calculation is Yes and arc-flash
                // calculation is on. A Varies selection keeps it disabled.
                return ArcCalcManuallySelectedItem == Display_Strings.Yes && ArcCalcManuallyIsEnabled;
            }
        }
        private bool _arcTime100IsFocused { get; set; }
        public bool ArcTime100IsFocused
        {
            get
            {
                return _arcTime100IsFocused;
            }
            set
            {
                // Assignments made while the ignore-save guard is on, such as those caused by
                // filling the manual-calc combo, do not move focus.
                if (IgnoreSave_UpdatingField) return;


                // When the new value equals the current one, it is flipped to the opposite and
                // raised first. For example, true to true raises false and then true, so the
                // binding sees a real change and focuses the box again.
                if (_arcTime100IsFocused == value)
                {
                    _arcTime100IsFocused = !value;
                    RaisePropertyChanged("ArcTime100IsFocused");
                }
                _arcTime100IsFocused = value;
                RaisePropertyChanged("ArcTime100IsFocused");
            }
        }
        public string ArcTime100Text
        {
            get
            {
                if (SelectedPanels.Count < 1) { return ""; }
                // The format "0.####" keeps up to four decimals and drops trailing zeros, so
                // 0.12345 shows as "0.1235" and 2.0 shows as "2". Panels are compared on this
                // text.
                string sArcTime100 = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcTime100").ToString("0.####");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dArcTime100").ToString("0.####") == sArcTime100))
                {
                    return sArcTime100;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
            set
            {
                // SaveField hands the typed text to ArcTime100Save. UpdateArcFlash then recomputes
                // the results, and the text is re-raised so the box shows the stored, reformatted
                // value.
                SaveField(ArcTime100Save, value);
                UpdateArcFlash();
                RaisePropertyChanged("ArcTime100Text");
            }
        }
        private void ArcTime100InitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, ArcTime100Save, pli.InfoPanelClassObject.GetDouble("dArcTime100").ToString("0.####"));
        }
        private void ArcTime100Save(PanelListItem pli, string value)
        {
            DMElementInfo di = pli.InfoPanelClassObject.Info;
            // Text is parsed with atof and made positive, so "-0.5" is stored as 0.5.
            pli.InfoPanelClassObject.SetDouble("dArcTime100", Math.Abs(DMUtil.atof(value)));
            di.SaveDuringTransaction();
        }

        public bool ArcTime85IsEnabled
        {
            get
            {
                // A panel with a non-empty sLeeBasis shows that basis text instead of a number
                // (see GetArcTime85String). The box is therefore disabled if any selected panel
                // has one, even when manual calculation is Yes.
                return ArcCalcManuallySelectedItem == Display_Strings.Yes && ArcCalcManuallyIsEnabled && SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sLeeBasis") == "");
            }
        }
        /// <summary>
        /// Returns what the 85% time box shows for one panel: the stored time formatted like the
        /// 100% time when there is no basis text, otherwise the basis text itself.
        /// </summary>
        private string GetArcTime85String(PanelListItem pli)
        {
            string sLeeBasis = pli.InfoPanelClassObject.GetString("sLeeBasis");
            if (sLeeBasis == "")
            {
                return pli.InfoPanelClassObject.GetDouble("dArcTime85").ToString("0.####");
            }
            else
            {
                // The first character is dropped and the remaining newlines become comma
                // separators, so "\nA\nB" becomes "A, B".
                sLeeBasis = sLeeBasis.Substring(1); // Remove newline at beginning
                sLeeBasis = sLeeBasis.Replace("\n", ", ");
                return sLeeBasis;
            }
        }
        public string ArcTime85Text
        {
            get
            {
                if (SelectedPanels.Count < 1) { return ""; }
                string sArcTime85 = GetArcTime85String(FirstSelectedPanelListItem);
                // Comparison uses the display string, so two panels with the same basis text match
                // even if their stored dArcTime85 values differ.
                if (SinglePanel || SelectedPanels.All(x => GetArcTime85String(x) == sArcTime85))
                {
                    return sArcTime85;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
            set
            {
                // The text goes through ArcTime85Save, which parses it as a number, so the box is
                // only useful when it shows a time and not basis text.
                SaveField(ArcTime85Save, value);
                UpdateArcFlash();
                RaisePropertyChanged("ArcTime85Text");
            }
        }
        private void ArcTime85InitValue(PanelListItem pli)
        {
            // The initial state uses the display string, which can be basis text. That matches
            // what the box showed, so an unedited box is seen as unchanged.
            InitPanelState_Add(pli.fi, ArcTime85Save, GetArcTime85String(pli));
        }
        private void ArcTime85Save(PanelListItem pli, string value)
        {
            DMElementInfo di = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetDouble("dArcTime85", Math.Abs(DMUtil.atof(value)));
            di.SaveDuringTransaction();
        }
        public bool ArcIncidentEnergy100IsEnabled { get { return CalculateArcFlash; } }
        public string ArcIncidentEnergy100Text
        {
            get
            {
                if (SelectedPanels.Count == 0) { return ""; }
                // The stored energy is passed through ArcFlash.JtoCal before being formatted to
                // two decimals with a cal/cm² suffix. Panels are compared on this rounded text.
                String val = String.Format("{0:N2} cal/cm²", ArcFlash.JtoCal(FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcIncidentEnergy100")));
                if (SinglePanel || SelectedPanels.All(x => String.Format("{0:N2} cal/cm²", ArcFlash.JtoCal(x.InfoPanelClassObject.GetDouble("dArcIncidentEnergy100"))) == val))
                {
                    return val;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
        }
        public bool ArcIncidentEnergy85IsEnabled { get { return CalculateArcFlash; } }
        public string ArcIncidentEnergy85Text
        {
            get
            {
                if (SelectedPanels.Count == 0) { return ""; }
                // Same conversion, rounding and comparison as the 100% energy, applied to the 85%
                // field.
                String val = String.Format("{0:N2} cal/cm²", ArcFlash.JtoCal(FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcIncidentEnergy85")));
                if (SinglePanel || SelectedPanels.All(x => String.Format("{0:N2} cal/cm²", ArcFlash.JtoCal(x.InfoPanelClassObject.GetDouble("dArcIncidentEnergy85"))) == val))
                {
                    return val;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
        }

        public string ArcFPBDistanceLabel
        {
            get
            {
                // The label follows the document's own distance display units, so its abbreviation
                // matches the text from GetArcFPBDistanceString.
                FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Distance);
                DMUnitType dmUnitType = DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
                return "Arc-Flash Boundary Distance (" + DmUnitUtils.GetAbbreviation(dmUnitType) + "):";
            }
        }
        public bool ArcFPBDistanceIsEnabled { get { return CalculateArcFlash; } }
        /// <summary>
        /// The stored distance is in millimetres. It is converted to feet, Revit's internal length
        /// unit, before the document's formatter turns it into display text in the project's units.
        /// </summary>
        private string GetArcFPBDistanceString(PanelListItem pli)
        {
            double val = pli.InfoPanelClassObject.GetDouble("dArcFPBDistance");
            val = DMUtil.mmToFeet(val);
            return ConduitSize.GetDistanceAsRevitString(doc, (val));
        }
        public string ArcFPBDistanceText
        {
            get
            {
                if (SelectedPanels.Count == 0) { return ""; }

                String val = GetArcFPBDistanceString(FirstSelectedPanelListItem);

                // Panels are compared on the formatted distance, so values that round to the same
                // display text do not show Varies.
                if (SinglePanel || SelectedPanels.All(x => GetArcFPBDistanceString(x) == val))
                {
                    return val;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
        }
        #endregion
        #region Miscellaneous

        private bool _displayOneLineIsEnabled { get; set; }
        /// <summary>
        /// The setter always raises a change, even when the value is unchanged.
        /// DisplayOneLineItemSource sets it each time the list is rebuilt.
        /// </summary>
        public bool DisplayOneLineIsEnabled { 
            get { return _displayOneLineIsEnabled; }
            set
            {
                _displayOneLineIsEnabled = value;
                RaisePropertyChanged("DisplayOneLineIsEnabled");
            }
        }
        
        /// <summary>
        /// Works out the family's own show-on-one-line choice as "Yes" or "No"; a null panel gives
        /// "Yes". In shared-parameter mode it returns the parameter's dialog text, and if building
        /// that parameter throws, it falls back to the family rule.
        /// </summary>
        private string GetFamilyDefaultShowonOneLine(PanelListItem pli)
        {
            if(pli != null)
            {
                DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(pli.fi);
                // The family info is indexed per type; the type name is looked up first to get the
                // row used for the per-type fields below.
                int typeIndex = familyInfo.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                int iShowOnOneLine = familyInfo.GetInt(typeIndex, ElementInfo.FamilyFields.iShowOnOneLine);
                if (iShowOnOneLine == FamilyOptions.IntegerIndex.SharedParameter)
                {
                    string sShowOnOneLine_SharedParameter = familyInfo.GetString(typeIndex, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter);
                    try
                    {
                        DMSharedParameterClass dmSharedParameterClassObject = new DMSharedParameterClass(pli.fi, sShowOnOneLine_SharedParameter);
                        return dmSharedParameterClassObject.DialogDisplay;
                    }
                    catch {}
                }
                
                // Only an explicit false gives "No". A null or true result falls through to "Yes".
                bool? familyShow = Circuit.ResolveShowOnOneLineFromFamily(familyInfo, pli.fi);
                if(familyShow == false)
                {
                    return "No";
                }
            }
            return "Yes";
        }
        public List<string> DisplayOneLineItemSource
        {
            get
            {
                bool ignoreSave = TurnOn_IgnoreSave_UpdatingField();
                // Computes the family default for every selected panel. If they disagree, the
                // default entry is shown as Varies before being wrapped by DMFamily.FamilyDefault.
                string sFamilyDefault = GetFamilyDefaultShowonOneLine(FirstSelectedPanelListItem);
                if (!SelectedPanels.All(x => GetFamilyDefaultShowonOneLine(x) == sFamilyDefault))
                {
                    sFamilyDefault = EditMultiUtil.Varies;
                }
                sFamilyDefault = DMFamily.FamilyDefault(sFamilyDefault);

                // The base list has the family-default entry first, then Yes, No and the
                // use-parameter choice. The family-default branch below relies on the default
                // being at index 0.
                List<string> list = new List<string>() { sFamilyDefault, Display_Strings.Yes, Display_Strings.No, FamilyOptions.sSharedParameter_UseParameter };

                // Panels already placed on the one-line diagram cannot be changed here, so the
                // combo is disabled and holds a single read-only entry. Only the first panel is
                // tested to enter this branch.
                if (FirstSelectedPanelInfo != null && OneLineDiagram.IsDeviceOnOneLine(FirstSelectedPanelInfo))
                {
                    DisplayOneLineIsEnabled = false;
                    DisplayOneLineSharedParameterIsVisible = false;
                    // If every panel is on the diagram the entry reads as already inserted. A mix
                    // of placed and unplaced panels shows only Varies.
                    if (SinglePanel || SelectedPanels.All(x => OneLineDiagram.IsDeviceOnOneLine(x.InfoPanelClassObject.Info)))
                    {
                        list = new List<string>() { Display_Strings.Yes_AlreadyInserted };
                        DisplayOneLineSelectedItem = Display_Strings.Yes_AlreadyInserted;
                    }
                    else
                    {
                        list = new List<string>() { EditMultiUtil.Varies };
                        DisplayOneLineSelectedItem = EditMultiUtil.Varies;
                    }
                    TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                    return list;
                }
                else
                {
                    DisplayOneLineIsEnabled = true;

                    if (FirstSelectedPanelListItem != null)
                    {
                        int iDisplayOneLine = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt(PanelFields.iDisplayOneLine);

                        // When the stored mode index differs between panels, Varies is put in
                        // front and the parameter box is hidden, because no single mode applies to
                        // all of them.
                        if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iDisplayOneLine) == iDisplayOneLine))
                        {
                            list.Insert(0, EditMultiUtil.Varies);
                            DisplayOneLineSelectedItem = EditMultiUtil.Varies;
                            DisplayOneLineSharedParameterIsVisible = false;
                            TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                            return list;
                        }

                        if (iDisplayOneLine == FamilyOptions.IntegerIndex.FamilyDefault)
                        {
                            // With no Varies prepended on this path, FirstOrDefault picks the
                            // family-default entry built above.
                            DisplayOneLineSelectedItem = list.FirstOrDefault();
                            DisplayOneLineSharedParameterIsVisible = false;
                            TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                            return list;
                        }
                        
                        if(iDisplayOneLine == FamilyOptions.IntegerIndex.SharedParameter)
                        {
                            // Assigning the use-parameter choice also shows the parameter box
                            // through this property's setter. The explicit line after it sets the
                            // same state.
                            DisplayOneLineSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                            DisplayOneLineSharedParameterIsVisible = true;
                            
                            string sDisplayOneLine_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sDisplayOneLine_SharedParameter);
                            // The parameter is built from the first panel only when all panels
                            // name the same parameter. Otherwise a placeholder named Varies with
                            // its value set to Varies is shown.
                            if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sDisplayOneLine_SharedParameter) == sDisplayOneLine_SharedParameter))
                            {
                                displayOneLineSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedPanelListItem.fi, sDisplayOneLine_SharedParameter);
                                RaisePropertyChanged("DisplayOneLineSharedParameterText");
                            }
                            else
                            {
                                DMSharedParameterClass dmSharedParameterClassObject = new DMSharedParameterClass();
                                dmSharedParameterClassObject.Name = EditMultiUtil.Varies;
                                dmSharedParameterClassObject.SetValueToVaries();
                                displayOneLineSharedParameterClassObject = dmSharedParameterClassObject;
                                RaisePropertyChanged("DisplayOneLineSharedParameterText");
                            }
                            TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                            return list;
                        }

                        DisplayOneLineSharedParameterIsVisible = false;
                        // In the remaining case the mode is a fixed Yes or No taken from the
                        // stored bool. A mix of true and false across several panels gives Varies.
                        bool bDisplayOneLine = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bDisplayOneLine");

                        DisplayOneLineSelectedItem = bDisplayOneLine ? Display_Strings.Yes : Display_Strings.No;
                        if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bDisplayOneLine") == bDisplayOneLine))
                        {
                            list.Insert(0, EditMultiUtil.Varies);
                            DisplayOneLineSelectedItem = EditMultiUtil.Varies;
                        }
                    }
                    TurnOff_IgnoreSave_UpdatingField(ignoreSave);
                    return list;
                }
            }
        }
        public string DisplayOneLineSelectedItem
        {
            get
            {
                return _displayOneLineSelectedItem;
            }
            set
            {
                _displayOneLineSelectedItem = value;
                // Shows the parameter box exactly when the use-parameter choice is selected. It
                // stays hidden for Yes, No, family default and Varies.
                SaveField(DisplayOneLineSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisplayOneLineSharedParameterIsVisible = true;
                }
                else
                {
                    DisplayOneLineSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("DisplayOneLineSelectedItem");
            }
        }
        /// <summary>
        /// Turns a panel's stored mode into the same display string the combo would show, so the
        /// starting state can be compared with later selections. For example, family-default mode
        /// records the wrapped family default, just like item 0 of the list.
        /// </summary>
        private void DisplayOneLineInitValue(PanelListItem pli)
        {
            int iDisplayOneLine = pli.InfoPanelClassObject.GetInt(PanelFields.iDisplayOneLine);
            if (iDisplayOneLine == FamilyOptions.IntegerIndex.SharedParameter)
            {
                InitPanelState_Add(pli.fi, DisplayOneLineSave, FamilyOptions.sSharedParameter_UseParameter);
            }
            else if (iDisplayOneLine == FamilyOptions.IntegerIndex.FamilyDefault)
            {
                InitPanelState_Add(pli.fi, DisplayOneLineSave, DMFamily.FamilyDefault(GetFamilyDefaultShowonOneLine(pli)));
            }
            else
            {
                InitPanelState_Add(pli.fi, DisplayOneLineSave, pli.InfoPanelClassObject.GetBool("bDisplayOneLine") ? Display_Strings.Yes : Display_Strings.No);
            }
        }

        private void DisplayOneLineSave(PanelListItem pli, string value)
        {
            // A null selection, which a combo can send while its list is being replaced, writes
            // nothing.
            if(value == null) return;
            
            DMElementInfo di = pli.InfoPanelClassObject.Info;
            // The mapping is: Yes gives the Use index with true, No gives the Use index with
            // false, and use-parameter gives the SharedParameter index with true. Any other
            // string, including the family-default entry, writes index 0 with the bool set to
            // true.
            int iValue = 0;
            bool bValue = true;
            if (value == Display_Strings.Yes)
            {
                iValue = FamilyOptions.IntegerIndex.Use;
            }
            else if (value == Display_Strings.No)
            {
                iValue = FamilyOptions.IntegerIndex.Use;
                bValue = false;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iValue = FamilyOptions.IntegerIndex.SharedParameter;
            }
            pli.InfoPanelClassObject.SetBool("bDisplayOneLine", bValue);
            pli.InfoPanelClassObject.SetInt(PanelFields.iDisplayOneLine, iValue);
            di.SaveDuringTransaction();
        }
        private bool _displayOneLineSharedParameterIsVisible { get; set; }
        public bool DisplayOneLineSharedParameterIsVisible
        {
            get
            {
                return _displayOneLineSharedParameterIsVisible;
            }
            set
            {
                _displayOneLineSharedParameterIsVisible = value;
                RaisePropertyChanged("DisplayOneLineSharedParameterIsVisible");
            }
        }
        /// <summary>
        /// Holds the parameter chosen for the selected panels. It is set by
        /// DisplayOneLineItemSource or by the picker dialog, and DisplayOneLineSharedParameterSave
        /// reads its SaveString.
        /// </summary>
        private DMSharedParameterClass displayOneLineSharedParameterClassObject { get; set; }
        public string DisplayOneLineSharedParameterText
        {
            get
            {
                // Blank until a parameter has been loaded for the selection.
                if(displayOneLineSharedParameterClassObject == null) { return ""; }
                return displayOneLineSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool DisplayOneLineSharedParameterIsEnabled
        {
            get
            {
                // The picker lists parameters of FirstSelectedFamilyInstance, so a multi-selection
                // may use it only when every panel has the same family type (symbol Id) as the
                // first.
                if (SelectedPanels.Count == 1) { return true; }
                else if (SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id))) { return true; }
                else { return false; }
            }
        }
        public ICommand DisplayOneLineSharedParameter_Click { get; set; }
        public void DisplayOneLineSharedParameter(object obj)
        {
            // The dialog is seeded with the current parameter's SaveString, so the field must
            // already hold a parameter, as the item-source getter sets it in shared-parameter
            // mode.
            SelectSharedParamModel model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, displayOneLineSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewmodel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewmodel);
            // ShowDialog returns true only when the dialog is accepted. A cancel (false or null)
            // keeps the previous parameter and saves nothing.
            if (view.ShowDialog() == true)
            {
                displayOneLineSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("DisplayOneLineSharedParameterText");
                // The name passed here only goes through SaveField;
                // DisplayOneLineSharedParameterSave ignores it and writes the chosen parameter's
                // SaveString to each panel.
                SaveField(DisplayOneLineSharedParameterSave, displayOneLineSharedParameterClassObject.Name);
            }
        }
        private void DisplayOneLineSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo di = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString(PanelFields.sDisplayOneLine_SharedParameter, displayOneLineSharedParameterClassObject.SaveString);
            di.SaveDuringTransaction();
        }
        #endregion
        #region OneLineGroup
        public ICommand OnelineGraphics_Click { get; set; }
        /// <summary>
        /// Makes sure every family this panel's one-line graphics could use is loaded into the
        /// document, then opens the one-line dialog for the panel.
        /// </summary>
        public void OnelineGraphics(object obj)
        {
            foreach (PanelListItem pli in SelectedPanels)
            {
                // The downstream panel count feeds GetOneLineGraphicType, so the graphic chosen
                // for the panel depends on how many panels it feeds.
                List<FamilyInstance> lstDownPanels = DistributionEquipment.FindDownstreamPanels(pli.fi, DistributionEquipment.SortOrder.equipmentName, true);

                // Downstream
                string OneLineGraphic, OneLineType;
                DistributionEquipment.GetOneLineGraphicType(pli.fi, lstDownPanels.Count, OneLineSettings, out OneLineGraphic, out OneLineType);
                OneLineDiagram.LoadFamilySymbolList(OneLineGraphic, doc);
                // upstream Ocp 1
                OneLineDiagram.PanelUpstreamOCPFamilyAndType(pli.fi, 1, out OneLineGraphic, out OneLineType);
                OneLineDiagram.LoadFamilySymbolList(OneLineGraphic, doc);
                // upstream Ocp 2
                OneLineDiagram.PanelUpstreamOCPFamilyAndType(pli.fi, 2, out OneLineGraphic, out OneLineType);
                OneLineDiagram.LoadFamilySymbolList(OneLineGraphic, doc);
                // upstream OCP
                OneLineDiagram.LoadFamilySymbolList(OneLineDiagram.GetOCPFamily(pli.fi, doc), doc); ;

                // Feeder Tag
                FeederTagGroupModel feederTagGroupModel = new FeederTagGroupModel();
                // The default feeder-tag family is read first. It is the value loaded below when
                // neither the panel nor its family type names a custom one.
                feederTagGroupModel.SetDefaultFamily(doc);
                OneLineGraphic = feederTagGroupModel.FeederIdGraphic;
                OneLineType = feederTagGroupModel.FeederIdType;

                // Panel's FeederIdFamily
                DMElementInfo di = ElementInfo.GetPanelInfo(pli.fi);
                int iFeederIdFamily = di.GetInt("iFeederIdFamily");
                string sFeederIdFamily = di.GetString("sFeederIdFamily");

                // Priority is: the panel's custom feeder-tag family, then the family type's custom
                // one, then the default read above.
                if (iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
                {
                    // Panel's custom FeederIdFamily
                    OneLineDiagram.LoadFamilySymbolList(sFeederIdFamily, doc);
                }
                else
                {
                    // Family's FeederIdFamily
                    DMElementInfo fiFamily = ElementInfo.GetFamilyInfo(pli.fi);
                    int iTypeIndex = fiFamily.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                    int iFeederIdFamilyFamily = fiFamily.GetInt(iTypeIndex, OneLineDiagram.FeederIdFieldName.iFamily);

                    if (iFeederIdFamilyFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
                    {
                        // Family's Custom FeederIdFamily
                        OneLineGraphic = fiFamily.GetString(iTypeIndex, OneLineDiagram.FeederIdFieldName.sFamily);
                    }
                    // If 0 then family default, revert back to default family loaded previously
                    OneLineDiagram.LoadFamilySymbolList(OneLineGraphic, doc);
                }
            }


            // IsOneLineDialog is on only while the child dialog is open. updateOneLine is cleared
            // first so only a change made during this opening makes UpdateOneLine run afterwards.
            IsOneLineDialog = true;
            updateOneLine = false;
            EditPanel_OneLine children = new EditPanel_OneLine(this);
            children.ShowDialog();
            IsOneLineDialog = false;

            if (updateOneLine) { UpdateOneLine(); }
        }
        private bool updateOneLine { get; set; }

        // Check that the selected family symbols are in the project
        public void CheckIfSingleLineGraphicExists()
        {
            // Collects the family files for each one-line choice that names a real family. Varies,
            // family-default and "use project/upstream/default group" sentinels are skipped, and
            // labels missing from their lookup map are skipped too.
            List<string> families = new List<string>();
            // The main one-line choice is passed to GetOneLineFile directly, whereas the OCP and
            // feeder-tag choices are labels that are first translated through the Model lookup
            // maps.
            if (!IsVaries(oneLineFamilySelectedItem) && !IsDefault(oneLineFamilySelectedItem) && oneLineFamilySelectedItem != Display_Strings.InsertedOnOneLine)
            {
                families.Add(GetOneLineFile(oneLineFamilySelectedItem));
            }
            if (!DMFamily.IsFamilyDefault(upstreamOcpFamilySelectedItem) && upstreamOcpFamilySelectedItem != Display_Strings.sUseUpstreamOCP)
            {
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(upstreamOcpFamilySelectedItem))
                {
                    families.Add(GetOneLineFile(Model.UpstreamOcpGraphicLabelToFamily[upstreamOcpFamilySelectedItem]));
                }
            }
            if (!DMFamily.IsFamilyDefault(upstreamOcpFamilySelectedItem2) && upstreamOcpFamilySelectedItem2 != Display_Strings.sUseUpstreamOCP)
            {
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(upstreamOcpFamilySelectedItem2))
                {
                    families.Add(GetOneLineFile(Model.UpstreamOcpGraphicLabelToFamily[upstreamOcpFamilySelectedItem2]));
                }
            }
            if (!DMFamily.IsFamilyDefault(ocpFamilySelectedItem) && ocpFamilySelectedItem != Display_Strings.sUseProjectOneLineGraphic)
            {
                if (Model.OcpPanelLabelToFamily.ContainsKey(ocpFamilySelectedItem))
                {
                    families.Add(GetOneLineFile(Model.OcpPanelLabelToFamily[ocpFamilySelectedItem]));
                }
            }
            if (!DMFamily.IsFamilyDefault(feederIdFamilySelectedItem) && feederIdFamilySelectedItem != Display_Strings.sUseDefaultFeederGroup)
            {
                if (Model.FeederIdLabelToFamily.ContainsKey(feederIdFamilySelectedItem))
                {
                    families.Add(GetOneLineFile(Model.FeederIdLabelToFamily[feederIdFamilySelectedItem]));
                }
            }
            if (!DMFamily.IsFamilyDefault(feederIdFamilySelectedItem2) && feederIdFamilySelectedItem2 != Display_Strings.sUseDefaultFeederGroup)
            {
                if (Model.FeederIdLabelToFamily.ContainsKey(feederIdFamilySelectedItem2))
                {
                    families.Add(GetOneLineFile(Model.FeederIdLabelToFamily[feederIdFamilySelectedItem2]));
                }
            }
            // One check covers all the collected files; it is called with the GENERAL source.
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, families, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }


        private void SetOneLineFamilyAndTypeState(List<string> itemSource)
        {
            SetOneLineFamilyState(itemSource);
            SetOneLineTypeState(itemSource);
        }
        private void SetOneLineFamilyState(List<string> itemSource)
        {
            // A null list means free entry: the selection is cleared and the combo enabled. A list
            // means a fixed value: its first item is selected and the combo disabled. For example,
            // ["A"] selects "A" and locks it, and an empty list selects null and locks it.
            string selectedItem = itemSource == null ? "" : itemSource.FirstOrDefault();
            bool isEnabled = itemSource == null ? true : false;
            SetOneLineFamilyState(itemSource, selectedItem, isEnabled);
        }
        private void SetOneLineFamilyState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            // The selected item is raised before the list, then the enabled flag is set through
            // its own property.
            oneLineFamilySelectedItem = selectedItem;
            RaisePropertyChanged("OneLineFamilySelectedItem");
            oneLineFamilyItemSource = itemSource;
            RaisePropertyChanged("OneLineFamilyItemSource");
            OneLineFamilyIsEnabled = isEnabled;
        }
        private void SetOneLineTypeState(List<string> itemSource)
        {
            // Uses the same null-versus-list rule as the family combo, applied to the type combo.
            string selectedItem = itemSource == null ? "" : itemSource.FirstOrDefault();
            bool isEnabled = itemSource == null ? true : false;
            SetOneLineTypeState(itemSource, selectedItem, isEnabled);

        }
        private void SetOneLineTypeState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            oneLineTypeSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineTypeSelectedItem");
            oneLineTypeItemSource = itemSource;
            RaisePropertyChanged("OneLineTypeItemSource");
            OneLineTypeIsEnabled = isEnabled;
        }

        /// <summary>
        /// A null or empty value counts as Varies, so an unset selection is never treated as a
        /// family name.
        /// </summary>
        private bool IsVaries(string value) => String.IsNullOrEmpty(value) || value == EditMultiUtil.Varies;
        private bool IsDefault(string value) => DMFamily.IsFamilyDefault(value) || value == Display_Strings.sUseProjectOneLineGraphic;

        public bool OneLineGroupVisible
        {
            get
            {
                // The group is shown only for a non-empty selection that is all transformers or
                // all non-transformers. A mix hides it.
                if (SelectedPanels.Count == 0) return false;
                bool isXFMR = DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance);
                if (!SelectedPanels.All(x => DistributionEquipment.IsXFMR(x.fi) == isXFMR)) return false;
                return true;
            }
        }

        private bool oneLineGroupIsEnabled { get; set; }

        #endregion
    }
}
