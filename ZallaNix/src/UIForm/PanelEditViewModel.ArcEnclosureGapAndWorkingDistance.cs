/*
 * Backs the arc flash part of the panel edit form: enclosure size and depth, conductor gap and
 * working distance, each shown as a choice list and, where a value is known, a length text box,
 * for one or many selected panels. Choices are kept as integer codes and lengths as doubles on
 * each panel's InfoPanelClassObject. Lengths are shown and parsed unconverted in metric projects
 * and through DMUtil inch conversions otherwise. The ItemSource getters rebuild each list and push
 * the panels' current state into the SelectedItem and Text properties while the ignore-save flag
 * is on; those setters pass values through SaveField to the matching Save callback and then call
 * UpdateArcFlash. Each InitValue method registers a panel's current value with its Save callback
 * through InitPanelState_Add, and disagreement across selected panels is shown as
 * EditMultiUtil.Varies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region ARC FLASH

        #region ArcEnclosureSize

        /// <summary>
        /// Builds the two-entry list (unit-specific Unknown label, then Known) on every read and,
        /// as a side effect, sets ArcEnclosureSizeSelectedItem from the panels' iArcEnclosureSize
        /// code, which runs that setter's save and recalculation.
        /// </summary>
        public List<string> ArcEnclosureSizeItemSource
        {
            get
            {
                // The token is handed back to TurnOff_IgnoreSave_UpdatingField on both exit paths
                // below, including the early return. While the flag is on, the focus setters
                // return early, so the selection assigned here does not move focus to the width
                // box.
                var ignore = TurnOn_IgnoreSave_UpdatingField();

                // This label is also what ArcEnclosureSizeInitValue produces for code 0, so both
                // strings must change together for a registered value to match an entry in this
                // list.
                string unknown = "Unknown (20\"x20\"x9\")";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unknown = "Unknown (500mmx500mmx230mm\")";
                }

                var itemSource = new List<string>
                {
                    unknown,
                    "Known"
                };

                // With no first panel, the list is returned without assigning a selection, so
                // ArcEnclosureSizeSelectedItem keeps whatever it held before, possibly null.
                if (FirstSelectedPanelListItem == null)
                {
                    //No first panel list item. Return item source.
                    TurnOff_IgnoreSave_UpdatingField(ignore);
                    return itemSource;
                }

                var iArcEnclosureSize = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iArcEnclosureSize");
                // Example: three panels with codes 1, 1 and 0 fail the All check, so Varies is
                // inserted ahead of the two entries and selected; codes 1, 1, 1 select Known. A
                // code other than 0 or 1 matches no case and leaves the selection as it was.
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iArcEnclosureSize") == iArcEnclosureSize))
                {
                    switch (iArcEnclosureSize)
                    {
                        case 0:
                            ArcEnclosureSizeSelectedItem = unknown;
                            break;
                        case 1:
                            ArcEnclosureSizeSelectedItem = "Known";
                            break;
                    }
                }
                else
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    ArcEnclosureSizeSelectedItem = EditMultiUtil.Varies;
                }

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }
        }
        /// <summary>
        /// The getter fills an empty selection by reading the item list once. The resolving flag
        /// stops a nested read of this getter, such as one from the IsEnabled properties raised by
        /// the setter, from starting that evaluation again.
        /// </summary>
        public string ArcEnclosureSizeSelectedItem
        {
            get
            {
                if (_arcEnclosureSizeSelectedItem == null
                    && !_resolvingArcEnclosureSize)
                {
                    _resolvingArcEnclosureSize = true;
                    // Any exception thrown while building the list is discarded, and the getter
                    // then returns whatever selection was reached, which may still be null.
                    try { _ = ArcEnclosureSizeItemSource; } catch { }
                    finally { _resolvingArcEnclosureSize = false; }
                    // Raised so a bound list picks up the entries built while the selection was
                    // being filled in.
                    RaisePropertyChanged(nameof(ArcEnclosureSizeItemSource));
                }
                return _arcEnclosureSizeSelectedItem;
            }
            set
            {
                // The backing field is set before the notifications below so the IsEnabled
                // properties, which read this getter, see the new choice.
                _arcEnclosureSizeSelectedItem = value;

                // ArcEnclosureSizeSave turns the label back into the integer code; UpdateArcFlash
                // runs after it so the calculation sees the saved choice.
                SaveField(ArcEnclosureSizeSave, value);

                UpdateArcFlash();

                RaisePropertyChanged(nameof(ArcEnclosureSizeSelectedItem));

                // Width, height and depth inputs depend on Known being chosen, so all four enabled
                // states are re-raised on every change of choice.
                RaisePropertyChanged(nameof(ArcEnclosureWidthIsEnabled));
                RaisePropertyChanged(nameof(ArcEnclosureHeightIsEnabled));
                RaisePropertyChanged(nameof(ArcEnclosureDepthIsEnabled));
                RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));

                // Focus moves to the width box only when Known is chosen; other choices leave
                // focus where it is.
                if (value == "Known")
                {
                    ArcEnclosureWidthIsFocused = true;
                }
            }
        }
        
        /// <summary>
        /// Maps the stored code to the same label strings the list uses: 0 gives the unit-specific
        /// Unknown label, 1 gives Known, and any other code registers an empty string.
        /// </summary>
        void ArcEnclosureSizeInitValue(PanelListItem pli)
        {
            var iArcEnclosureSize = pli.InfoPanelClassObject.GetInt("iArcEnclosureSize");
            var value = "";

            switch (iArcEnclosureSize)
            {
                case 0:
                    string unknown = "Unknown (20\"x20\"x9\")";
                    if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                    {
                        unknown = "Unknown (500mmx500mmx230mm\")";
                    }
                    value = unknown;
                    break;
                case 1:
                    value = "Known";
                    break;
            }

            InitPanelState_Add(pli.fi, ArcEnclosureSizeSave, value);
        }
        /// <summary>
        /// Only the exact text Known stores 1; every other value, either Unknown label included,
        /// stores 0, which is then written with info.SaveDuringTransaction.
        /// </summary>
        void ArcEnclosureSizeSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var iArcEnclosureSize = 0;

            switch (value)
            {
                case "Known":
                    iArcEnclosureSize = 1;
                    break;
            }

            pli.InfoPanelClassObject.SetInt("iArcEnclosureSize", iArcEnclosureSize);
            info.SaveDuringTransaction();
        }

        #endregion

        #region ArcEnclosureWidth

        /// <summary>
        /// The unit suffix follows the project's length units, the same test that decides how the
        /// width text is shown and parsed.
        /// </summary>
        public string ArcEnclosureWidthLabel
        {
            get
            {
                string unit = "in";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unit = "mm";
                }

                return $"Enclosure Width ({unit}):";
            }
        }

        /// <summary>
        /// True only when Known is chosen and the size control itself is enabled.
        /// </summary>
        public bool ArcEnclosureWidthIsEnabled => ArcEnclosureSizeSelectedItem == "Known" && ArcEnclosureSizeIsEnabled;

        bool _arcEnclosureWidthIsFocused { get; set; }
        /// <summary>
        /// Assigning the value already held first flips to the opposite value and raises, then sets
        /// the requested value and raises again, so a bound view always sees a change: setting true
        /// while true raises false, then true. While IgnoreSave_UpdatingField is on, the assignment
        /// is dropped entirely.
        /// </summary>
        public bool ArcEnclosureWidthIsFocused
        {
            get => _arcEnclosureWidthIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //When switching from true to false, RaisePropertyChanged wasn't updating UI with this text.Text = textString.Trim() command in Code Behind
                if (_arcEnclosureWidthIsFocused == value)
                {
                    _arcEnclosureWidthIsFocused = !value;
                    RaisePropertyChanged(nameof(ArcEnclosureWidthIsFocused));
                }

                _arcEnclosureWidthIsFocused = value;
                RaisePropertyChanged(nameof(ArcEnclosureWidthIsFocused));
            }
        }

        /// <summary>
        /// The stored width is shown as-is in metric projects and through DMUtil.mmToInch
        /// otherwise. The "0.##" format keeps at most two decimals and drops trailing zeros, so
        /// 12.0 shows as 12 and 3.14159 as 3.14.
        /// </summary>
        string GetArcEnclosureWidthText(PanelListItem pli)
        {
            double arcEnclosureWidth = DMUtil.mmToInch(pli.InfoPanelClassObject.GetDouble("dArcEnclosureWidth"));
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                arcEnclosureWidth = pli.InfoPanelClassObject.GetDouble("dArcEnclosureWidth");
            }

            return arcEnclosureWidth.ToString("0.##");
        }
        /// <summary>
        /// No backing field: each read recomputes from the panels. Panels are compared by their
        /// formatted strings, so widths that round to the same two decimals count as equal and show
        /// one value rather than Varies.
        /// </summary>
        public string ArcEnclosureWidthText
        {
            get
            {
                // With nothing selected an empty string is returned, so the first-item lookup
                // below runs only when at least one panel is selected.
                if (SelectedPanels.Count < 1) return "";

                var sArcEnclosureWidth = GetArcEnclosureWidthText(FirstSelectedPanelListItem);

                if (SinglePanel || SelectedPanels.All(x => GetArcEnclosureWidthText(x) == sArcEnclosureWidth))
                {
                    return sArcEnclosureWidth;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
            set
            {
                // The typed text is parsed by ArcEnclosureWidthSave; the notification comes last
                // so the getter re-reads the panel values just saved.
                SaveField(ArcEnclosureWidthSave, value);
                UpdateArcFlash();
                RaisePropertyChanged(nameof(ArcEnclosureWidthText));
            }
        }
        /// <summary>
        /// Registers the width in the same display form the text box uses, paired with
        /// ArcEnclosureWidthSave as its callback.
        /// </summary>
        void ArcEnclosureWidthInitValue(PanelListItem pli)
        {
            var text = GetArcEnclosureWidthText(pli);
            InitPanelState_Add(pli.fi, ArcEnclosureWidthSave, text);
        }
        /// <summary>
        /// Parses in the project's unit, DMUtil.inchStrToMM for imperial and DMUtil.atof for
        /// metric, and stores the magnitude with Math.Abs, so a parsed value of -5 is saved as 5.
        /// </summary>
        void ArcEnclosureWidthSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var newVal = DMUtil.inchStrToMM(value);
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                newVal = DMUtil.atof(value);
            }

            pli.InfoPanelClassObject.SetDouble("dArcEnclosureWidth", Math.Abs(newVal));

            info.SaveDuringTransaction();
        }

        #endregion

        #region ArcEnclosureHeight

        /// <summary>
        /// Unit suffix chosen the same way as the width label.
        /// </summary>
        public string ArcEnclosureHeightLabel
        {
            get
            {
                string unit = "in";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unit = "mm";
                }

                return $"Enclosure Height ({unit}):";
            }
        }

        /// <summary>
        /// Same rule as width: Known chosen and the size control enabled.
        /// </summary>
        public bool ArcEnclosureHeightIsEnabled => ArcEnclosureSizeSelectedItem == "Known" && ArcEnclosureSizeIsEnabled;

        /// <summary>
        /// Same display rule as the width text: unconverted in metric, converted with
        /// DMUtil.mmToInch otherwise, formatted "0.##".
        /// </summary>
        string GetArcEnclosureHeightText(PanelListItem pli)
        {
            double arcEnclosureHeight = DMUtil.mmToInch(pli.InfoPanelClassObject.GetDouble("dArcEnclosureHeight"));
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                arcEnclosureHeight = pli.InfoPanelClassObject.GetDouble("dArcEnclosureHeight");
            }

            return arcEnclosureHeight.ToString("0.##");
        }
        /// <summary>
        /// Recomputed on every read; formatted strings are compared, so heights equal to two
        /// decimals show as one value, and any mismatch gives Varies.
        /// </summary>
        public string ArcEnclosureHeightText
        {
            get
            {
                if (SelectedPanels.Count < 1) return "";

                var sArcEnclosureHeight = GetArcEnclosureHeightText(FirstSelectedPanelListItem);

                if (SinglePanel || SelectedPanels.All(x => GetArcEnclosureHeightText(x) == sArcEnclosureHeight))
                {
                    return sArcEnclosureHeight;
                }
                else
                {
                    return EditMultiUtil.Varies;
                }
            }
            set
            {
                // ArcEnclosureHeightSave parses the text before the recalculation, and the final
                // notification re-reads the saved value.
                SaveField(ArcEnclosureHeightSave, value);
                UpdateArcFlash();
                RaisePropertyChanged(nameof(ArcEnclosureHeightText));
            }
        }
        /// <summary>
        /// Registers the height in its display form with ArcEnclosureHeightSave as the callback.
        /// </summary>
        void ArcEnclosureHeightInitValue(PanelListItem pli)
        {
            var text = GetArcEnclosureHeightText(pli);
            InitPanelState_Add(pli.fi, ArcEnclosureHeightSave, text);
        }
        /// <summary>
        /// Same parsing as the width save: inch text converted for imperial projects, a plain
        /// number for metric, and only the magnitude kept.
        /// </summary>
        void ArcEnclosureHeightSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var newVal = DMUtil.inchStrToMM(value);
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                newVal = DMUtil.atof(value);
            }

            pli.InfoPanelClassObject.SetDouble("dArcEnclosureHeight", Math.Abs(newVal));

            info.SaveDuringTransaction();
        }

        #endregion

        #region ArcEnclosureDepth

        public string ArcEnclosureDepthLabel
        {
            get
            {
                string unit = "in";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unit = "mm";
                }
                return $"Enclosure Depth ({unit}):";
            }
        }

        /// <summary>
        /// Same rule as width and height: Known chosen and the size control enabled.
        /// </summary>
        public bool ArcEnclosureDepthIsEnabled => ArcEnclosureSizeSelectedItem == "Known" && ArcEnclosureSizeIsEnabled;

        bool _arcEnclosureDepthTextIsEnabled { get; set; }
        /// <summary>
        /// The stored flag counts only while the depth inputs are enabled; otherwise the text box
        /// reads as disabled whatever was last assigned.
        /// </summary>
        public bool ArcEnclosureDepthTextIsEnabled
        {
            get => (ArcEnclosureDepthIsEnabled) ? _arcEnclosureDepthTextIsEnabled : false;
            set => _arcEnclosureDepthTextIsEnabled = value;
        }

        bool _arcEnclosureDepthTextIsFocused { get; set; }
        /// <summary>
        /// Uses the same flip-then-set pattern as the width focus, and is likewise ignored while
        /// IgnoreSave_UpdatingField is on.
        /// </summary>
        public bool ArcEnclosureDepthTextIsFocused
        {
            get => _arcEnclosureDepthTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //When switching from true to false, RaisePropertyChanged wasn't updating UI with this text.Text = textString.Trim() command in Code Behind
                if (_arcEnclosureDepthTextIsFocused == value)
                {
                    _arcEnclosureDepthTextIsFocused = !value;
                    RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsFocused));
                }

                _arcEnclosureDepthTextIsFocused = value;
                RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsFocused));
            }
        }

        /// <summary>
        /// Builds the three-entry list and, from the panels' iArcEnclosureDepth code, sets the
        /// depth choice and text-box state; when all codes agree it also fills the depth text from
        /// dArcEnclosureDepth.
        /// </summary>
        public List<string> ArcEnclosureDepthItemSource
        {
            get
            {
                // Returns before the ignore flag is turned on, so this path needs no matching
                // TurnOff call.
                if (SelectedPanels.Count == 0) return new List<string>();

                var ignore = TurnOn_IgnoreSave_UpdatingField();

                // These labels must stay identical to those in ArcEnclosureDepthInitValue and to
                // the strings ArcEnclosureDepthSave compares against, or a Shallow choice is saved
                // as code 0.
                string unknown = "Typical (> 8\")";
                string shallow = "Shallow (<= 8\")";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unknown = "Typical (> 200mm)";
                    shallow = "Shallow (<= 200mm)";
                }

                var itemSource = new List<string>
                {
                    unknown,
                    shallow,
                    "Specific"
                };

                var iArcEnclosureDepth = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iArcEnclosureDepth");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iArcEnclosureDepth") == iArcEnclosureDepth))
                {
                    // The selection setter already sets the enabled state for each choice; the
                    // assignment after it repeats that state, so code 2 (Specific) is the only
                    // case that leaves the text enabled.
                    switch (iArcEnclosureDepth)
                    {
                        case 0:
                            ArcEnclosureDepthSelectedItem = unknown;
                            ArcEnclosureDepthTextIsEnabled = false;
                            break;

                        case 1:
                            ArcEnclosureDepthSelectedItem = shallow;
                            ArcEnclosureDepthTextIsEnabled = false;
                            break;

                        case 2:
                            ArcEnclosureDepthSelectedItem = "Specific";
                            ArcEnclosureDepthTextIsEnabled = true;
                            break;
                    }

                    var dArcEnclosureDepth = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcEnclosureDepth");
                    // The raw stored doubles are compared, so depths that differ only beyond two
                    // decimals still show Varies. Assigning ArcEnclosureDepthText here strips a
                    // minus sign, saves through ArcEnclosureDepthTextSave and recalculates.
                    if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dArcEnclosureDepth") == dArcEnclosureDepth))
                    {
                        // Stored depth is shown unconverted in metric projects and through
                        // DMUtil.mmToInch otherwise.
                        if (!Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                        {
                            dArcEnclosureDepth = DMUtil.mmToInch(dArcEnclosureDepth);
                        }
                        ArcEnclosureDepthText = dArcEnclosureDepth.ToString("0.##");
                    }
                    else
                    {
                        ArcEnclosureDepthText = EditMultiUtil.Varies;
                    }
                }
                else
                {
                    // Example: two panels with codes 0 and 2 disagree, so Varies heads the list
                    // and fills both the choice and the text, and the text box is disabled.
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    ArcEnclosureDepthSelectedItem = EditMultiUtil.Varies;
                    ArcEnclosureDepthText = EditMultiUtil.Varies;
                    ArcEnclosureDepthTextIsEnabled = false;
                }

                // Raised once here because the enabled flag may have been assigned several times
                // above.
                RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }
        }

        string _arcEnclosureDepthText { get; set; }
        /// <summary>
        /// Runs both when the user types and when ArcEnclosureDepthItemSource fills the text;
        /// either way a minus sign is stripped, the value saved and the calculation updated.
        /// </summary>
        public string ArcEnclosureDepthText
        {
            get => _arcEnclosureDepthText;
            set
            {
                value = DMUtil.StripNegativeSign(value);

                _arcEnclosureDepthText = value;
                RaisePropertyChanged(nameof(ArcEnclosureDepthText));

                SaveField(ArcEnclosureDepthTextSave, value);

                UpdateArcFlash();
            }
        }

        string _arcEnclosureDepthSelectedItem { get; set; }
        /// <summary>
        /// Specific enables and focuses the depth text; any other choice, Varies included, disables
        /// it. The text is re-raised before saving so the box reflects the enabled state.
        /// </summary>
        public string ArcEnclosureDepthSelectedItem
        {
            get => _arcEnclosureDepthSelectedItem;
            set
            {
                _arcEnclosureDepthSelectedItem = value;

                if (value == "Specific")
                {
                    ArcEnclosureDepthTextIsEnabled = true;
                    RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));
                    // This assignment is ignored while IgnoreSave_UpdatingField is on, so a choice
                    // pushed by ArcEnclosureDepthItemSource does not take focus.
                    ArcEnclosureDepthTextIsFocused = true;
                }
                else
                {
                    ArcEnclosureDepthTextIsEnabled = false;
                    RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));
                }

                RaisePropertyChanged(nameof(ArcEnclosureDepthText));

                SaveField(ArcEnclosureDepthSave, value);

                UpdateArcFlash();

                RaisePropertyChanged(nameof(ArcEnclosureDepthSelectedItem));
            }
        }
        /// <summary>
        /// Maps code 0, 1 or 2 to the unit-specific Typical or Shallow label or to Specific; any
        /// other code registers an empty string.
        /// </summary>
        void ArcEnclosureDepthInitValue(PanelListItem pli)
        {
            var iArcEnclosureDepth = pli.InfoPanelClassObject.GetInt("iArcEnclosureDepth");
            var value = "";

            string unknown = "Typical (> 8\")";
            string shallow = "Shallow (<= 8\")";
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                unknown = "Typical (> 200mm)";
                shallow = "Shallow (<= 200mm)";
            }

            switch (iArcEnclosureDepth)
            {
                case 0:
                    value = unknown;
                    break;
                case 1:
                    value = shallow;
                    break;
                case 2:
                    value = "Specific";
                    break;
            }

            InitPanelState_Add(pli.fi, ArcEnclosureDepthSave, value);
        }
        /// <summary>
        /// Both Shallow labels map to 1 whatever the project units, Specific maps to 2, and
        /// everything else, the Typical labels included, to 0.
        /// </summary>
        void ArcEnclosureDepthSave(PanelListItem pli, string value)
        {
            var iArcEnclosureDepth = 0;

            if (value == "Shallow (<= 8\")" || value == "Shallow (<= 200mm)") iArcEnclosureDepth = 1;
            if (value == "Specific") iArcEnclosureDepth = 2;

            var info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetInt("iArcEnclosureDepth", iArcEnclosureDepth);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Registers the depth in the same display form ArcEnclosureDepthItemSource produces,
        /// paired with ArcEnclosureDepthTextSave.
        /// </summary>
        void ArcEnclosureDepthTextInitValue(PanelListItem pli)
        {
            double dArcEnclosureDepth = DMUtil.mmToInch(pli.InfoPanelClassObject.GetDouble("dArcEnclosureDepth"));
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                dArcEnclosureDepth = pli.InfoPanelClassObject.GetDouble("dArcEnclosureDepth");
            }
            string value = dArcEnclosureDepth.ToString("0.##");

            InitPanelState_Add(pli.fi, ArcEnclosureDepthTextSave, value);
        }
        /// <summary>
        /// Same parsing as the width save: inch text converted for imperial projects, a plain
        /// number for metric, and only the magnitude stored.
        /// </summary>
        void ArcEnclosureDepthTextSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var newVal = DMUtil.inchStrToMM(value);
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                newVal = DMUtil.atof(value);
            }

            pli.InfoPanelClassObject.SetDouble("dArcEnclosureDepth", Math.Abs(newVal));

            info.SaveDuringTransaction();
        }

        #endregion

        #region ArcGap

        /// <summary>
        /// Unit suffix follows the project's length units, like the enclosure labels.
        /// </summary>
        public string ArcGapLabel
        {
            get
            {
                string unit = "in";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unit = "mm";
                }
                return $"Gap Between Conductors ({unit}):";
            }
        }

        /// <summary>
        /// Unlike the enclosure inputs, the gap choice depends only on CalculateArcFlash, not on
        /// the enclosure size choice.
        /// </summary>
        public bool ArcGapIsEnabled => CalculateArcFlash;

        bool _arcGapTextIsEnabled { get; set; }
        /// <summary>
        /// Reads as disabled whenever CalculateArcFlash is off, whatever flag was last assigned.
        /// </summary>
        public bool ArcGapTextIsEnabled
        {
            get => (CalculateArcFlash) ? _arcGapTextIsEnabled : false;
            set => _arcGapTextIsEnabled = value;
        }

        bool _arcGapTextIsFocused { get; set; }
        /// <summary>
        /// Same flip-then-set pattern as the other focus properties, dropped while
        /// IgnoreSave_UpdatingField is on.
        /// </summary>
        public bool ArcGapTextIsFocused
        {
            get => _arcGapTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //When switching from true to false, RaisePropertyChanged wasn't updating UI with this text.Text = textString.Trim() command in Code Behind
                if (_arcGapTextIsFocused == value)
                {
                    _arcGapTextIsFocused = !value;
                    RaisePropertyChanged(nameof(ArcGapTextIsFocused));
                }

                _arcGapTextIsFocused = value;
                RaisePropertyChanged(nameof(ArcGapTextIsFocused));
            }
        }

        /// <summary>
        /// Builds the Unknown and Known list for the conductor gap and pushes the panels' iArcGap
        /// code and dArcGap value into the choice and text, by the same agree-or-Varies rule as the
        /// depth list.
        /// </summary>
        public List<string> ArcGapItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();

                var ignore = TurnOn_IgnoreSave_UpdatingField();

                // Must match the label in ArcGapInitValue; ArcGapSave tests only for Known, so
                // either Unknown label saves as 0.
                string unknown = "Unknown (3\" <= 600V, 10\" > 600V)";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unknown = "Unknown (75mm <= 600V, 250mm > 600V)";
                }

                var itemSource = new List<string>
                {
                    unknown,
                    "Known"
                };

                var iArcGap = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iArcGap");
                // When the codes disagree, the value check is skipped and Varies is used for
                // choice and text alike, even if every dArcGap value matches.
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iArcGap") == iArcGap))
                {
                    switch (iArcGap)
                    {
                        case 0:
                            ArcGapSelectedItem = unknown;
                            ArcGapTextIsEnabled = false;
                            break;
                        case 1:
                            ArcGapSelectedItem = "Known";
                            ArcGapTextIsEnabled = true;
                            break;
                    }

                    var dArcGap = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcGap");
                    // Raw doubles are compared; only when every panel holds exactly the same value
                    // is it converted for imperial projects and shown with at most two decimals.
                    if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dArcGap") == dArcGap))
                    {
                        if (!Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                        {
                            dArcGap = DMUtil.mmToInch(dArcGap);
                        }
                        ArcGapText = dArcGap.ToString("0.##");
                    }
                    else
                    {
                        ArcGapText = EditMultiUtil.Varies;
                    }

                }
                else
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    ArcGapSelectedItem = EditMultiUtil.Varies;
                    ArcGapText = EditMultiUtil.Varies;
                    ArcGapTextIsEnabled = false;
                }

                RaisePropertyChanged(nameof(ArcGapTextIsEnabled));

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }
        }

        string _arcGapText { get; set; }
        /// <summary>
        /// A minus sign is stripped before the value is stored, saved through ArcGapTextSave and
        /// recalculated; this also runs when ArcGapItemSource fills the text.
        /// </summary>
        public string ArcGapText
        {
            get => _arcGapText;
            set
            {
                value = DMUtil.StripNegativeSign(value);

                _arcGapText = value;
                RaisePropertyChanged(nameof(ArcGapText));

                SaveField(ArcGapTextSave, value);

                UpdateArcFlash();
            }
        }

        string _arcGapSelectedItem { get; set; }
        /// <summary>
        /// Known enables and focuses the gap text; any other value disables it. The text is
        /// re-raised before the save so the box matches its new enabled state.
        /// </summary>
        public string ArcGapSelectedItem
        {
            get => _arcGapSelectedItem;
            set
            {
                _arcGapSelectedItem = value;

                if (value == "Known")
                {
                    ArcGapTextIsEnabled = true;
                    RaisePropertyChanged(nameof(ArcGapTextIsEnabled));
                    ArcGapTextIsFocused = true;
                }
                else
                {
                    ArcGapTextIsEnabled = false;
                    RaisePropertyChanged(nameof(ArcGapTextIsEnabled));
                }

                RaisePropertyChanged(nameof(ArcGapText));

                SaveField(ArcGapSave, value);

                UpdateArcFlash();

                RaisePropertyChanged(nameof(ArcGapSelectedItem));
            }
        }
        /// <summary>
        /// Maps code 0 to the unit-specific Unknown label and 1 to Known; other codes register an
        /// empty string.
        /// </summary>
        void ArcGapInitValue(PanelListItem pli)
        {
            var iArcGap = pli.InfoPanelClassObject.GetInt("iArcGap");
            var value = "";

            string unknown = "Unknown (3\" <= 600V, 10\" > 600V)";
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                unknown = "Unknown (75mm <= 600V, 250mm > 600V)";
            }

            switch (iArcGap)
            {
                case 0:
                    value = unknown;
                    break;
                case 1:
                    value = "Known";
                    break;
            }

            InitPanelState_Add(pli.fi, ArcGapSave, value);
        }
        /// <summary>
        /// Only the exact text Known stores 1; everything else stores 0.
        /// </summary>
        void ArcGapSave(PanelListItem pli, string value)
        {
            var iArcGap = 0;

            if (value == "Known") iArcGap = 1;

            var info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetInt("iArcGap", iArcGap);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Registers the gap in its display form: unconverted in metric, through DMUtil.mmToInch
        /// otherwise, formatted "0.##".
        /// </summary>
        void ArcGapTextInitValue(PanelListItem pli)
        {
            double dArcGap = DMUtil.mmToInch(pli.InfoPanelClassObject.GetDouble("dArcGap"));
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                dArcGap = pli.InfoPanelClassObject.GetDouble("dArcGap");
            }
            string value = dArcGap.ToString("0.##");

            InitPanelState_Add(pli.fi, ArcGapTextSave, value);
        }
        /// <summary>
        /// Parses inch text for imperial projects or a plain number for metric and stores the
        /// magnitude, so a parsed -3 becomes 3.
        /// </summary>
        void ArcGapTextSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var newVal = DMUtil.inchStrToMM(value);
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                newVal = DMUtil.atof(value);
            }

            pli.InfoPanelClassObject.SetDouble("dArcGap", Math.Abs(newVal));

            info.SaveDuringTransaction();
        }

        #endregion

        #region WorkingDist

        /// <summary>
        /// Unit suffix follows the project's length units.
        /// </summary>
        public string WorkingDistLabel
        {
            get
            {
                string unit = "in";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unit = "mm";
                }
                return $"Working Distance  ({unit}):";
            }
        }

        /// <summary>
        /// Enabled whenever arc flash calculation is on, as with the gap choice.
        /// </summary>
        public bool ArcWorkingDistIsEnabled => CalculateArcFlash;

        bool _arcWorkingDistTextIsEnabled { get; set; }
        /// <summary>
        /// Reads as disabled whenever CalculateArcFlash is off, whatever flag was last assigned.
        /// </summary>
        public bool ArcWorkingDistTextIsEnabled
        {
            get => (CalculateArcFlash) ? _arcWorkingDistTextIsEnabled : false;
            set => _arcWorkingDistTextIsEnabled = value;
        }

        bool _arcWorkingDistTextIsFocused { get; set; }
        /// <summary>
        /// Same flip-then-set pattern as the other focus properties, dropped while
        /// IgnoreSave_UpdatingField is on.
        /// </summary>
        public bool ArcWorkingDistTextIsFocused
        {
            get => _arcWorkingDistTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                //When switching from true to false, RaisePropertyChanged wasn't updating UI with this text.Text = textString.Trim() command in Code Behind
                if (_arcWorkingDistTextIsFocused == value)
                {
                    _arcWorkingDistTextIsFocused = !value;
                    RaisePropertyChanged(nameof(ArcWorkingDistTextIsFocused));
                }

                _arcWorkingDistTextIsFocused = value;
                RaisePropertyChanged(nameof(ArcWorkingDistTextIsFocused));
            }
        }

        /// <summary>
        /// Builds the Unknown and Known list for working distance and pushes the panels'
        /// iArcWorkingDist code and dArcWorkingDist value into the choice and text, by the same
        /// agree-or-Varies rule as the gap list.
        /// </summary>
        public List<string> ArcWorkingDistItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();

                var ignore = TurnOn_IgnoreSave_UpdatingField();

                // Must match the label in ArcWorkingDistInitValue; ArcWorkingDistSave tests only
                // for Known, so either Unknown label saves as 0.
                string unknown = "Unknown (12\")";
                if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                {
                    unknown = "Unknown (300mm)";
                }

                var itemSource = new List<string>
                {
                    unknown,
                    "Known"
                };

                var iArcWorkingDist = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iArcWorkingDist");
                // Example: two panels with codes 1 and 1 select Known and enable the text; codes 1
                // and 0 give Varies for choice and text and disable it.
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iArcWorkingDist") == iArcWorkingDist))
                {
                    switch (iArcWorkingDist)
                    {
                        case 0:
                            ArcWorkingDistSelectedItem = unknown;
                            ArcWorkingDistTextIsEnabled = false;
                            break;
                        case 1:
                            ArcWorkingDistSelectedItem = "Known";
                            ArcWorkingDistTextIsEnabled = true;
                            break;
                    }

                    var dArcWorkingDist = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dArcWorkingDist");
                    // Exact double comparison; a matching value is converted for imperial projects
                    // and shown with at most two decimals, so a value of 12.0 displays as 12.
                    if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dArcWorkingDist") == dArcWorkingDist))
                    {
                        if (!Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                        {
                            dArcWorkingDist = DMUtil.mmToInch(dArcWorkingDist);
                        }
                        ArcWorkingDistText = dArcWorkingDist.ToString("0.##");
                    }
                    else
                    {
                        ArcWorkingDistText = EditMultiUtil.Varies;
                    }

                }
                else
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    ArcWorkingDistSelectedItem = EditMultiUtil.Varies;
                    ArcWorkingDistText = EditMultiUtil.Varies;
                    ArcWorkingDistTextIsEnabled = false;
                }

                RaisePropertyChanged(nameof(ArcWorkingDistTextIsEnabled));

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }
        }

        string _arcWorkingDistText { get; set; }
        /// <summary>
        /// A minus sign is stripped before the value is stored, saved through
        /// ArcWorkingDistTextSave and recalculated, whether typed or filled in by
        /// ArcWorkingDistItemSource.
        /// </summary>
        public string ArcWorkingDistText
        {
            get => _arcWorkingDistText;
            set
            {
                value = DMUtil.StripNegativeSign(value);

                _arcWorkingDistText = value;
                RaisePropertyChanged(nameof(ArcWorkingDistText));

                SaveField(ArcWorkingDistTextSave, value);

                UpdateArcFlash();
            }
        }

        string _arcWorkingDistSelectedItem { get; set; }
        /// <summary>
        /// Known enables and focuses the distance text; any other value disables it. The text is
        /// re-raised before the save.
        /// </summary>
        public string ArcWorkingDistSelectedItem
        {
            get => _arcWorkingDistSelectedItem;
            set
            {
                _arcWorkingDistSelectedItem = value;

                if (value == "Known")
                {
                    ArcWorkingDistTextIsEnabled = true;
                    RaisePropertyChanged(nameof(ArcWorkingDistTextIsEnabled));
                    ArcWorkingDistTextIsFocused = true;
                }
                else
                {
                    ArcWorkingDistTextIsEnabled = false;
                    RaisePropertyChanged(nameof(ArcWorkingDistTextIsEnabled));
                }

                RaisePropertyChanged(nameof(ArcWorkingDistText));

                SaveField(ArcWorkingDistSave, value);

                UpdateArcFlash();

                RaisePropertyChanged(nameof(ArcWorkingDistSelectedItem));
            }
        }
        /// <summary>
        /// Maps code 0 to the unit-specific Unknown label and 1 to Known; other codes register an
        /// empty string.
        /// </summary>
        void ArcWorkingDistInitValue(PanelListItem pli)
        {
            var iArcWorkingDist = pli.InfoPanelClassObject.GetInt("iArcWorkingDist");
            var value = "";

            string unknown = "Unknown (12\")";
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                unknown = "Unknown (300mm)";
            }

            switch (iArcWorkingDist)
            {
                case 0:
                    value = unknown;
                    break;
                case 1:
                    value = "Known";
                    break;
            }

            InitPanelState_Add(pli.fi, ArcWorkingDistSave, value);
        }
        /// <summary>
        /// Only the exact text Known stores 1; everything else stores 0.
        /// </summary>
        void ArcWorkingDistSave(PanelListItem pli, string value)
        {
            var iArcWorkingDist = 0;

            if (value == "Known") iArcWorkingDist = 1;

            var info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetInt("iArcWorkingDist", iArcWorkingDist);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Registers the distance in its display form: unconverted in metric, through
        /// DMUtil.mmToInch otherwise, formatted "0.##".
        /// </summary>
        void ArcWorkingDistTextInitValue(PanelListItem pli)
        {
            double dArcWorkingDist = DMUtil.mmToInch(pli.InfoPanelClassObject.GetDouble("dArcWorkingDist"));
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                dArcWorkingDist = pli.InfoPanelClassObject.GetDouble("dArcWorkingDist");
            }
            string value = dArcWorkingDist.ToString("0.##");

            InitPanelState_Add(pli.fi, ArcWorkingDistTextSave, value);
        }
        /// <summary>
        /// Parses inch text for imperial projects or a plain number for metric and stores the
        /// magnitude with Math.Abs before saving.
        /// </summary>
        void ArcWorkingDistTextSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            var newVal = DMUtil.inchStrToMM(value);
            if (Utilities.Units.DmUnitUtils.AreLengthProjectUnitsMetric(doc))
            {
                newVal = DMUtil.atof(value);
            }

            pli.InfoPanelClassObject.SetDouble("dArcWorkingDist", Math.Abs(newVal));

            info.SaveDuringTransaction();
        }

        #endregion

        #endregion
    }
}
