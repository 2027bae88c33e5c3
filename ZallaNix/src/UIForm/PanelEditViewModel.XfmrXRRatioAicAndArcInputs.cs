/*
 * Drives the panel-edit controls for the transformer XFMRXRRatio mode and value, the AIC rating,
 * whether arc flash is calculated, the arc electrode configuration and whether enclosure size
 * applies. Each control follows one pattern. An ItemSource getter reads every selected panel and
 * sets the matching selected item, text and enablement, falling back to EditMultiUtil.Varies when
 * the panels disagree. A setter sends the user's choice through SaveField to a per-panel Save
 * method, and an InitValue method records each panel's starting value with InitPanelState_Add.
 * Save methods write into the panel's InfoPanelClassObject or Revit parameters, call
 * SaveDuringTransaction, and the setters then raise change notifications and refresh TCC graphs or
 * arc-flash results.
 */
using Autodesk.Revit.DB;
using ZallaNix.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;


namespace ZallaNix.UIForm
{

	public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region XFMRXRRatio
        /// <summary>
        /// Builds the mode list and, as a side effect, sets the selected mode, the text, and the
        /// enablement and visibility of the text box, combo box and shared-parameter controls.
        /// Checks run in priority order: a ratio set in the family, then shared-parameter mode on
        /// any panel, then agreement of the Fixed/Calc flag, and otherwise Varies.
        /// </summary>
        public List<string> XFMRXRRatioItemSource
        {
            get
            {
                // Returns before TurnOn_IgnoreSave_UpdatingField, so this exit needs no matching
                // TurnOff; every later exit passes the token back.
                if (SelectedPanels.Count == 0) return new List<string>();

                // Keep this token; each return below hands it to TurnOff_IgnoreSave_UpdatingField,
                // including the early one for a missing first item.
                var ignore = TurnOn_IgnoreSave_UpdatingField();

                var itemSource = new List<string>()
                    { Display_Strings.CALCSTR, Display_Strings.FIXEDSTR, FamilyOptions.sSharedParameter_UseParameter };
                if (FirstSelectedPanelListItem == null) 
                {
                    TurnOff_IgnoreSave_UpdatingField(ignore);

                    return itemSource;
                }

                // The first panel's flag is the reference value that the agreement check further
                // down compares every panel against.
                var bXFMRXRRatio = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bXFMRXRRatio");
                var iParameter = FirstSelectedPanelInfo.GetInt(PanelFields.iXFMRXRRatio_SharedParameter);

                XFMRXRRatioComboBoxIsEnabled = true;
                // When the family supplies the ratio, both the text and the combo box are locked
                // and the family's display string goes first. If only some panels take it from the
                // family, Varies is put in front of that string, giving Varies, family string,
                // Calc, Fixed, UseParameter.
                if (AnyXRRationSetInFamily) {
                    XFMRXRRatioSharedParameterIsVisible = false;
                    itemSource.Insert(0, GetXFMRRatioFamilyDisplayString());
                    XFMRXRRatioTextIsEnabled = false;
                    XFMRXRRatioComboBoxIsEnabled = false;
                    if (AllXRRatioSetInFamily) {
                        XFMRXRRatioSelectedItem = itemSource.First();
                    }
                    else {
                        itemSource.Insert(0, EditMultiUtil.Varies);
                        XFMRXRRatioSelectedItem = EditMultiUtil.Varies;
                    }
                }
                else if(SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iXFMRXRRatio_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)) {
                    XFMRXRRatioSharedParameterIsVisible = true;
                    string sXFMRXRRatio_SharedParameter;
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iXFMRXRRatio_SharedParameter) ==
                        FamilyOptions.iSharedParameter_UseParameter)) {
                        XFMRXRRatioSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        sXFMRXRRatio_SharedParameter = FirstSelectedPanelInfo.GetString(PanelFields.sXFMRXRRatio_SharedParameter);
                        // A single parameter object is built from the first instance only when
                        // every panel names the same parameter; otherwise a placeholder named
                        // Varies stands in for the mix.
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sXFMRXRRatio_SharedParameter) ==
                            sXFMRXRRatio_SharedParameter)) {
                            xfmrXRRatioSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sXFMRXRRatio_SharedParameter);
                            RaisePropertyChanged(nameof(XFMRXRRatioSharedParameterText));
                        }
                        else {
                            xfmrXRRatioSharedParameterClassObject = new DMSharedParameterClass { Name = EditMultiUtil.Varies};
                            xfmrXRRatioSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged(nameof(XFMRXRRatioSharedParameterText));
                        }
                    }
                    else {
                        itemSource.Insert(0, EditMultiUtil.Varies);
                        XFMRXRRatioSelectedItem = EditMultiUtil.Varies;
                        xfmrXRRatioSharedParameterClassObject = new DMSharedParameterClass { Name = EditMultiUtil.Varies};
                        xfmrXRRatioSharedParameterClassObject.SetValueToVaries();
                        RaisePropertyChanged(nameof(XFMRXRRatioSharedParameterText));
                    }
                }
                else if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bXFMRXRRatio") == bXFMRXRRatio)) {
                    XFMRXRRatioSharedParameterIsVisible = false;
                    if (bXFMRXRRatio) {
                        XFMRXRRatioSelectedItem = Display_Strings.FIXEDSTR;
                        XFMRXRRatioTextIsEnabled = true;
                    }
                    else {
                        XFMRXRRatioSelectedItem = Display_Strings.CALCSTR;
                        XFMRXRRatioTextIsEnabled = false;
                    }
                }
                else {
                    XFMRXRRatioSharedParameterIsVisible = false;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    XFMRXRRatioSelectedItem = EditMultiUtil.Varies;
                    XFMRXRRatioTextIsEnabled = false;
                }

                // The text always shows the ratio each panel actually resolves to, not the stored
                // entry. For example, ratios of 8 and 8.5 give "8" and "8.5", which differ, so the
                // text becomes Varies.
                var retText = XFMRXRRatioCheck(FirstSelectedPanelListItem);

                retText = (SinglePanel || SelectedPanels.All(x => XFMRXRRatioCheck(x) == retText))
                    ? retText
                    : EditMultiUtil.Varies;

                // Assigning through the setter runs its SaveField and UpdateTCCGraphs while the
                // ignore flag taken above is still on.
                XFMRXRRatioText = retText;
                RaisePropertyChanged(nameof(XFMRXRRatioTextIsEnabled));
                RaisePropertyChanged(nameof(XFMRXRRatioComboBoxIsEnabled));

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }

        }

        /// <summary>
        /// Asks DistributionEquipment.XFMRXRRatio for the ratio the panel resolves to and formats
        /// it with at most six decimals and no trailing zeros, so 10 gives "10" and 8.25 gives
        /// "8.25". XFMRXRRatioTextInitValue uses the same format, so both kinds of string compare
        /// equal for the same number.
        /// </summary>
        private string XFMRXRRatioCheck(PanelListItem pli)
        {
            double XFMRXRRatio;
            DistributionEquipment.XFMRXRRatio(pli.InfoPanelClassObject.Info, pli.fi, out XFMRXRRatio);
            return XFMRXRRatio.ToString("0.######");
        }

        private string _xFMRXRRatioText { get; set; }
        /// <summary>
        /// The setter reduces anything except Varies to a positive number before storing it, so
        /// later string comparisons and atof calls see digits only.
        /// </summary>
        public string XFMRXRRatioText
        {
            get => _xFMRXRRatioText;
            set
            {
				//If XFMRXRRatioSelectedItem is Calc then this doesn't matter
                if (value != EditMultiUtil.Varies) value = DMUtil.StripToPositiveNumber(value);
                _xFMRXRRatioText = value;
                RaisePropertyChanged(nameof(XFMRXRRatioText));
                // SaveField forwards the cleaned value to XFMRXRRatioTextSave, which ignores it
                // unless the mode is Fixed.
                SaveField(XFMRXRRatioTextSave, value);
                // FaultWithMotorText is re-announced so the view re-reads it after the ratio
                // changes.
                RaisePropertyChanged(nameof(FaultWithMotorText));
                UpdateTCCGraphs();
            }
        }

        private string _xFMRXRRatioSelectedItem { get; set; }
        /// <summary>
        /// The field is stored before SaveField runs because XFMRXRRatioSave and
        /// XFMRXRRatioTextSave read XFMRXRRatioSelectedItem back to decide what to write.
        /// </summary>
        public string XFMRXRRatioSelectedItem
        {
            get => _xFMRXRRatioSelectedItem;
            set
            {
                _xFMRXRRatioSelectedItem = value;

                // Fixed enables the text and moves focus to it. UseParameter only reveals the
                // shared-parameter control and leaves the text's enablement as it was. Calc, the
                // family string and Varies disable the text.
                if (value == Display_Strings.FIXEDSTR)
                {
                    XFMRXRRatioTextIsEnabled = true;
                    RaisePropertyChanged(nameof(XFMRXRRatioTextIsEnabled));
                    XFMRXRRatioTextIsFocused = true;
                    XFMRXRRatioSharedParameterIsVisible = false;
                }
                else if ( value == FamilyOptions.sSharedParameter_UseParameter) {
                    XFMRXRRatioSharedParameterIsVisible = true;
                }
                else
                {
                    XFMRXRRatioTextIsEnabled = false;
                    XFMRXRRatioSharedParameterIsVisible = false;
                    RaisePropertyChanged(nameof(XFMRXRRatioTextIsEnabled));
                }

                SaveField(XFMRXRRatioSave, value);

                RaisePropertyChanged(nameof(XFMRXRRatioText));
                RaisePropertyChanged(nameof(XFMRXRRatioSelectedItem));
                UpdateTCCGraphs();
            }
        }

        /// <summary>
        /// Starting mode per panel: shared-parameter mode takes precedence over the Fixed flag, and
        /// Calc is the default when neither is set.
        /// </summary>
        private void XFMRXRRatioInitValue(PanelListItem pli)
        {
            string value = Display_Strings.CALCSTR;
            if (pli.InfoPanelClassObject.GetInt(PanelFields.iXFMRXRRatio_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (pli.InfoPanelClassObject.GetBool("bXFMRXRRatio")) {
                value = Display_Strings.FIXEDSTR;
            }
            InitPanelState_Add(pli.fi, XFMRXRRatioSave, value);
        }

        /// <summary>
        /// Save whether we are using default behavior or supplied number
        /// </summary>
        /// <param name="pli"></param>
        /// <param name="value"></param>
        private void XFMRXRRatioSave(PanelListItem pli, string value)
        {
            // Writes the mode flags for one panel; the ratio itself is written only when the new
            // mode is Fixed.
            var info = pli.InfoPanelClassObject.Info;

            // Shared-parameter mode sets the integer selector and clears the Fixed flag; the other
            // modes reset the selector to standard input.
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRXRRatio_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoPanelClassObject.SetBool("bXFMRXRRatio", false);
            }
            else {
                // (value == Display_Strings.FIXEDSTR) then store 1.  Otherwise store 0.
                pli.InfoPanelClassObject.SetBool("bXFMRXRRatio", value == Display_Strings.FIXEDSTR);
                pli.InfoPanelClassObject.SetInt(PanelFields.iXFMRXRRatio_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }

            // Either way we save the boolean 
            pli.InfoPanelClassObject.SetBool("bXFMRXRRatio", value == Display_Strings.FIXEDSTR);
            info.SaveDuringTransaction();

            // Switching to Fixed writes the ratio to each transformer parameter: the string form
            // through Options.filter to the current and old text parameters, the raw string to the
            // second old text parameter, and the atof value to the numeric parameters and
            // dXFMRXRRatio.
            if(value == Display_Strings.FIXEDSTR)
			{
                //Save it!
                // A restore (the mode shows Varies) puts back each panel's own ratio recorded at load.
                var xfmrRatio = XFMRXRRatioSelectedItem == EditMultiUtil.Varies ? InitPanelState_Value(pli.fi, XFMRXRRatioTextSave) : XFMRXRRatioText;
                // A Varies text cannot be stored as a number, so the panel's own resolved ratio
                // from XFMRXRRatioCheck is used instead.
                if (XFMRXRRatioText == EditMultiUtil.Varies) xfmrRatio = XFMRXRRatioCheck(pli);
                var fi = pli.fi;
                DMUtil.SetParam(fi, DMP.DMET_Transformer_XRRatio, Options.filter(fi, xfmrRatio), true); 
                DMUtil.SetOldParam(fi, DMP.old_DMET_Fault_Transformer_XRRatio, Options.filter(fi, xfmrRatio));
                DMUtil.SetOldParam(fi, DMP.old_DMET_Fault_Transformer_XRRatio2, xfmrRatio);
                DMUtil.SetParam(fi, DMP.DMEN_Transformer_XRRatio, DMUtil.atof(xfmrRatio));
                DMUtil.SetOldParam(fi, DMP.old_DMEN_Fault_Transformer_XRRatio, DMUtil.atof(xfmrRatio));
                // dXFMRXRRatio is the value XFMRXRRatioTextInitValue reads on the next load, so it
                // has to match what went into the parameters.
                pli.InfoPanelClassObject.SetDouble("dXFMRXRRatio", DMUtil.atof(xfmrRatio));
                info.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Records the stored dXFMRXRRatio in the same "0.######" format as XFMRXRRatioCheck, so
        /// restored and computed strings match for the same number.
        /// </summary>
        private void XFMRXRRatioTextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, XFMRXRRatioTextSave, pli.InfoPanelClassObject.GetDouble("dXFMRXRRatio").ToString("0.######"));
        }

        /// <summary>
        /// Writes the same set of parameters as the Fixed branch of XFMRXRRatioSave.
        /// </summary>
        private void XFMRXRRatioTextSave(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;

            //Use the number entered only if XFMRXRRatioSelectedItem == FIXED
            if (XFMRXRRatioSelectedItem == Display_Strings.FIXEDSTR)
            {
                var xfmrRatio = value;
                // With Varies typed, each panel keeps its own stored dXFMRXRRatio, formatted the
                // same way as on load.
                if (value == EditMultiUtil.Varies) xfmrRatio = pli.InfoPanelClassObject.GetDouble("dXFMRXRRatio").ToString("0.######");
                // The sign is stripped here as well because this method can receive the value
                // recorded at load rather than the cleaned text.
                xfmrRatio = DMUtil.StripNegativeSign(xfmrRatio);
                var fi = pli.fi;
                DMUtil.SetParam(fi, DMP.DMET_Transformer_XRRatio, Options.filter(fi, xfmrRatio), true);
                DMUtil.SetOldParam(fi, DMP.old_DMET_Fault_Transformer_XRRatio, Options.filter(fi, xfmrRatio));
                DMUtil.SetOldParam(fi, DMP.old_DMET_Fault_Transformer_XRRatio2, xfmrRatio);
                DMUtil.SetParam(fi, DMP.DMEN_Transformer_XRRatio, DMUtil.atof(xfmrRatio));
                DMUtil.SetOldParam(fi, DMP.old_DMEN_Fault_Transformer_XRRatio, DMUtil.atof(xfmrRatio));
                pli.InfoPanelClassObject.SetDouble("dXFMRXRRatio", DMUtil.atof(xfmrRatio));
                info.SaveDuringTransaction();
            }
        }

        private bool xfmrXRRatioSharedParameterIsVisible { get; set; }
        /// <summary>
        /// The shared-parameter control and the ratio text always have opposite visibility. This
        /// setter is where the text's visibility gets changed.
        /// </summary>
        public bool XFMRXRRatioSharedParameterIsVisible
        {
            get => xfmrXRRatioSharedParameterIsVisible;
            set
            {
                xfmrXRRatioSharedParameterIsVisible = value;
                XFMRXRRatioTextIsVisible = !value;
                RaisePropertyChanged(nameof(XFMRXRRatioSharedParameterIsVisible));
            }
        }

        private bool xfmrXRRatioTextIsVisible { get; set; }
        public bool XFMRXRRatioTextIsVisible {
            get => xfmrXRRatioTextIsVisible;
            set {
                xfmrXRRatioTextIsVisible = value;
                RaisePropertyChanged(nameof(XFMRXRRatioTextIsVisible));
            }
        }
        /// <summary>
        /// Holds the parameter currently chosen or loaded for the selection. It stays null until
        /// the item source or the picker assigns it, and the display text then shows an empty
        /// string.
        /// </summary>
        private DMSharedParameterClass xfmrXRRatioSharedParameterClassObject { get; set; }

        public string XFMRXRRatioSharedParameterText =>
            xfmrXRRatioSharedParameterClassObject == null ? "" : xfmrXRRatioSharedParameterClassObject.DialogDisplay;

        /// <summary>
        /// Allowed for one panel, or for several when every instance has the same Symbol Id as the
        /// first, because the picker lists parameters from that first instance only.
        /// </summary>
        public bool XFMRXRRatioSharedParameterIsEnabled
            => SelectedPanels.Count == 1 ? true
            : SelectedPanels.All(x => x.fi.Symbol.Id.Equals(FirstSelectedFamilyInstance.Symbol.Id)) ? true
            : false;

        public ICommand XFMRXRRatioSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current SaveString. Only a dialog
        /// result of true replaces the object, saves it to each panel and clears the cache before
        /// the feeder size is updated.
        /// </summary>
        public void XFMRXRRatioSharedParameter(object obj) {
            var model = new SelectSharedParamModel(doc, FirstSelectedFamilyInstance, xfmrXRRatioSharedParameterClassObject.SaveString);
            var modelView = new SelectSharedParamViewModel(model);
            var v = new SelectSharedParamView(modelView);

            if (v.ShowDialog() == true) {
                xfmrXRRatioSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(XFMRXRRatioSharedParameterText));
                SaveField(XFMRXRRatioSharedParameterSave, xfmrXRRatioSharedParameterClassObject.Name);
                ClearCacheAndUpdateFeederSize();
            }
        }

        /// <summary>
        /// Stores the SaveString of the view model's current parameter object; the value argument,
        /// which carries the name, is not used. Panel parameters are then recomputed through
        /// DistributionEquipment.UpdatePanelParameters.
        /// </summary>
        private void XFMRXRRatioSharedParameterSave(PanelListItem pli, string value) {
            var info = pli.InfoPanelClassObject.Info;

            pli.InfoPanelClassObject.SetString(PanelFields.sXFMRXRRatio_SharedParameter, xfmrXRRatioSharedParameterClassObject.SaveString);

            info.SaveDuringTransaction();
            DistributionEquipment.UpdatePanelParameters(pli.fi, ref bDisplayError, null, null);
        }

        #endregion

        #region AICRating
        /// <summary>
        /// Plain auto-property with no notification, so every writer raises AICRatingTextIsEnabled
        /// itself.
        /// </summary>
        public bool AICRatingTextIsEnabled
			{ get; set; }



		private bool _aICRatingTextIsFocused { get; set; }
		/// <summary>
		/// Setting the flag to the value it already holds first flips it and notifies, then sets it
		/// back and notifies again. This way the view sees a change each time focus is requested.
		/// The request is dropped while IgnoreSave_UpdatingField is on.
		/// </summary>
		public bool AICRatingTextIsFocused
		{
			get => _aICRatingTextIsFocused;
			set
			{
				if (IgnoreSave_UpdatingField) return;
				if (_aICRatingTextIsFocused == value)
				{
					_aICRatingTextIsFocused = !value;
					RaisePropertyChanged(nameof(AICRatingTextIsFocused));
				}
				_aICRatingTextIsFocused = value;
				RaisePropertyChanged(nameof(AICRatingTextIsFocused));
			}
		}

        /// <summary>
        /// Sets the AIC selection from the Revit RBS_ELEC_MAX_AIC_RATING parameter of each panel,
        /// with values compared as loaded strings.
        /// </summary>
        public List<string> AICRatingItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();

                var ignore = TurnOn_IgnoreSave_UpdatingField();

                var itemSource = Display_Strings.sAICRatingList;
				var sAICRating = LoadParameterValue(FirstSelectedFamilyInstance, BuiltInParameter.RBS_ELEC_MAX_AIC_RATING, true);

                if (SinglePanel || SelectedPanels.All(x => LoadParameterValue(x.fi, BuiltInParameter.RBS_ELEC_MAX_AIC_RATING, true) == sAICRating))
                {
                    // A rating that is not among the preset strings is shown as Custom with the
                    // number in the text box, which is then editable; a preset leaves the text
                    // read-only.
                    if (!Display_Strings.sAICRatingList.Contains(sAICRating))
                    {
                        AICRatingSelectedItem = Display_Strings.Custom;
                        AICRatingText = sAICRating;
                        AICRatingTextIsEnabled = true;
                    }
                    else
                    {
                        AICRatingSelectedItem = sAICRating;
                        AICRatingText = sAICRating;
                        AICRatingTextIsEnabled = false;
                    }

                }
                else
                {
                    // Panels with different ratings get Varies at the front and a Varies text, so
                    // AICRatingSave writes nothing for them.
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    AICRatingSelectedItem = EditMultiUtil.Varies;
                    AICRatingText = EditMultiUtil.Varies;
                    AICRatingTextIsEnabled = false;
                }

                RaisePropertyChanged(nameof(AICRatingTextIsEnabled));

                TurnOff_IgnoreSave_UpdatingField(ignore);

                return itemSource;
            }

        }

		private string _aICRatingText { get; set; }
		/// <summary>
		/// After saving, a Custom entry that equals a preset numerically switches the selection to
		/// that preset. For example, if the list held "10", typing "10.0" would select "10".
		/// Assigning the preset re-enters this setter with a non-Custom selection, so the switch
		/// happens only once.
		/// </summary>
		public string AICRatingText
		{
			get => _aICRatingText;
			set
			{
                if (value != EditMultiUtil.Varies) value = DMUtil.StripToPositiveNumber(value);
                _aICRatingText = value;
				RaisePropertyChanged(nameof(AICRatingText));
				SaveField(AICRatingSave, value);
                if (AICRatingSelectedItem == Display_Strings.Custom && !string.IsNullOrWhiteSpace(value) && value != EditMultiUtil.Varies)
                {
                    var dEntered = DMUtil.atof(value);
                    var dropDownMatch = Display_Strings.sAICRatingList.FirstOrDefault(x => x != Display_Strings.Custom && DMUtil.atof(x) == dEntered);
                    if (dropDownMatch != null)
                    {
                        AICRatingSelectedItem = dropDownMatch;
                    }
                }
			}
		}

		private string _aICRatingSelectedItem { get; set; }
		/// <summary>
		/// Custom unlocks and focuses the text. Any other choice, including Varies, is copied into
		/// the text, which runs the text setter and its save.
		/// </summary>
		public string AICRatingSelectedItem
		{
			get => _aICRatingSelectedItem;
			set
			{
				_aICRatingSelectedItem = value;

				if (value == Display_Strings.Custom)
				{
					AICRatingTextIsEnabled = true;
					RaisePropertyChanged(nameof(AICRatingTextIsEnabled));
					AICRatingTextIsFocused = true;
				}
				else
				{
					AICRatingText = value;
					AICRatingTextIsEnabled = false;
					RaisePropertyChanged(nameof(AICRatingTextIsEnabled));
				}

				RaisePropertyChanged(nameof(AICRatingText));
				// AICRatingSave ignores the value passed here and writes AICRatingText, which the
				// branch above has already set for presets.
				SaveField(AICRatingSave, value);
				RaisePropertyChanged(nameof(AICRatingSelectedItem));
                UpdateTCCGraphs();
            }
		}

		/// <summary>
		/// Off-list ratings are recorded as Custom, the same mapping the item source uses.
		/// </summary>
		private void AICRatingInitValue(PanelListItem pli)
		{
			string value = LoadParameterValue(pli.fi, BuiltInParameter.RBS_ELEC_MAX_AIC_RATING, true);
			
			if (!Display_Strings.sAICRatingList.Contains(value)) value = Display_Strings.Custom;

			InitPanelState_Add(pli.fi, AICRatingSave, value);
		}

		/// <summary>
		/// Skipping Varies leaves each panel's own rating untouched when the selection disagrees.
		/// </summary>
		private void AICRatingSave(PanelListItem pli, string value)
		{
			//Use the value in the AICRatingText Text box since we're saving that
			if (AICRatingText == EditMultiUtil.Varies) return;

			SaveParameterValue(pli.fi, AICRatingText, BuiltInParameter.RBS_ELEC_MAX_AIC_RATING, true);
		}

		#endregion

		#region ArcCalcFault
		/// <summary>
		/// Unlike the XFMRXRRatio and AIC sources, there is no empty-selection check here; a
		/// missing first item returns plain Yes/No with the token released.
		/// </summary>
		public List<string> ArcCalcFaultItemSource
		{
			get
			{
				var ignore = TurnOn_IgnoreSave_UpdatingField();

				var itemSource = new List<string>() { Display_Strings.Yes, Display_Strings.No };
				bool bArcCalcFault;

				if (FirstSelectedPanelListItem == null) 
				{
					TurnOff_IgnoreSave_UpdatingField(ignore);

					return itemSource;
				}
				
				bArcCalcFault = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bArcCalcFault");

                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bArcCalcFault") == bArcCalcFault))
				{
					if (bArcCalcFault)
					{
						ArcCalcFaultSelectedItem = Display_Strings.Yes;
					}
					else
					{
						ArcCalcFaultSelectedItem = Display_Strings.No;
					}

				}
				else
				{
					itemSource.Insert(0, EditMultiUtil.Varies);
					ArcCalcFaultSelectedItem = EditMultiUtil.Varies;
				}
				TurnOff_IgnoreSave_UpdatingField(ignore);

				return itemSource;
			}

		}

		/// <summary>
		/// The getter fills the selection lazily by evaluating the item source, whose setter call
		/// stores the value. The resolving flag stops a nested read from starting a second
		/// evaluation. Any exception is swallowed, and the stored value is returned, which may
		/// still be null.
		/// </summary>
		public string ArcCalcFaultSelectedItem
		{
			get
			{
				if (_arcCalcFaultSelectedItem == null && !_resolvingArcCalcFault)
				{
					_resolvingArcCalcFault = true;
					try
					{
						var _ = ArcCalcFaultItemSource;
					}
					catch
					{
						// If we fail to resolve, still let the user see loaded controls and continue.
					}
					finally
					{
						_resolvingArcCalcFault = false;
					}
				}

				return _arcCalcFaultSelectedItem;
			}
			set
			{
				// Saving comes before UpdateArcFlash, so the recalculation sees the new flag. The
				// enablement notifications follow for every arc input that depends on it.
				_arcCalcFaultSelectedItem = value;

				//value is the Yes/No string that was selected from the dropdown list
				SaveField(ArcCalcFaultSave, value);

				RaisePropertyChanged(nameof(ArcCalcFaultSelectedItem));
                RaisePropertyChanged(nameof(ArcElectrodeConfigurationIsEnabled));
                UpdateArcFlash();

				RaisePropertyChanged(nameof(ArcEnclosureSizeIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureWidthIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureHeightIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureDepthIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));
				RaisePropertyChanged(nameof(ArcGapIsEnabled));
				RaisePropertyChanged(nameof(ArcGapTextIsEnabled));
				RaisePropertyChanged(nameof(ArcWorkingDistIsEnabled));
				RaisePropertyChanged(nameof(ArcWorkingDistTextIsEnabled));
                RaisePropertyChanged(nameof(ArcingCurrent100IsEnabled));
                RaisePropertyChanged(nameof(ArcingCurrent85IsEnabled));
				RaisePropertyChanged(nameof(ArcCalcManuallyIsEnabled));
				RaisePropertyChanged(nameof(ArcTime100IsEnabled));
				RaisePropertyChanged(nameof(ArcTime85IsEnabled));
				RaisePropertyChanged(nameof(ArcIncidentEnergy100IsEnabled));
				RaisePropertyChanged(nameof(ArcIncidentEnergy85IsEnabled));
				RaisePropertyChanged(nameof(ArcFPBDistanceIsEnabled));
			}
		}
        /// <summary>
        /// True only for Yes; No, Varies and an unresolved null all turn the calculation off.
        /// </summary>
        public bool CalculateArcFlash { get => ArcCalcFaultSelectedItem == Display_Strings.Yes; }

		private void ArcCalcFaultInitValue(PanelListItem pli)
		{
			bool bArcCalcFault = pli.InfoPanelClassObject.GetBool("bArcCalcFault");
			
			InitPanelState_Add(pli.fi, ArcCalcFaultSave, bArcCalcFault? Display_Strings.Yes : Display_Strings.No);
		}
		
		/// <summary>
		/// Only the Yes string sets bArcCalcFault; every other string clears it.
		/// </summary>
		private void ArcCalcFaultSave(PanelListItem pli, string value)
		{
			var info = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetBool("bArcCalcFault", value == Display_Strings.Yes);
			info.SaveDuringTransaction();
		}


		#endregion

		#region ArcElectrodeConfiguration
		/// <summary>
		/// Electrode configuration can be edited only when arc flash is calculated.
		/// </summary>
		public bool ArcElectrodeConfigurationIsEnabled { get => CalculateArcFlash; }

		/// <summary>
		/// List positions 0 to 5 correspond to the stored iArcElectrodeConfiguration values 0 to 5.
		/// A stored value outside that range leaves the current selection unchanged.
		/// </summary>
		public List<string> ArcElectrodeConfigurationItemSource
		{
			get
			{
				var ignore = TurnOn_IgnoreSave_UpdatingField();

				var itemSource = new List<string>() {
                    "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)",
                    "Vertical conductors or electrodes inside a metal box or enclosure",
                    "Vertical conductors or electrodes terminated in an insulating barrier inside a metal box or enclosure",
                    "Horizontal conductors or electrodes inside a metal box or enclosure",
                    "Vertical conductors or electrodes in open air",
                    "Horizontal conductors or electrodes in open air"
                };

				if (FirstSelectedPanelListItem == null) 
				{
					TurnOff_IgnoreSave_UpdatingField(ignore);

					return itemSource;
				}
				
				int iArcElectrodeConfiguration = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iArcElectrodeConfiguration");

                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iArcElectrodeConfiguration") == iArcElectrodeConfiguration))
				{
					switch (iArcElectrodeConfiguration) {
						case 0: ArcElectrodeConfigurationSelectedItem = "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)"; break;
						case 1: ArcElectrodeConfigurationSelectedItem = "Vertical conductors or electrodes inside a metal box or enclosure"; break;
                        case 2: ArcElectrodeConfigurationSelectedItem = "Vertical conductors or electrodes terminated in an insulating barrier inside a metal box or enclosure"; break;
                        case 3: ArcElectrodeConfigurationSelectedItem = "Horizontal conductors or electrodes inside a metal box or enclosure"; break;
						case 4: ArcElectrodeConfigurationSelectedItem = "Vertical conductors or electrodes in open air"; break;
                        case 5: ArcElectrodeConfigurationSelectedItem = "Horizontal conductors or electrodes in open air"; break;
                        default: break;
					}
				}
				else
				{
					itemSource.Insert(0, EditMultiUtil.Varies);
					ArcElectrodeConfigurationSelectedItem = EditMultiUtil.Varies;
				}
				TurnOff_IgnoreSave_UpdatingField(ignore);

				return itemSource;
			}

		}

		/// <summary>
		/// Same lazy resolution as ArcCalcFaultSelectedItem, with its own guard flag.
		/// </summary>
		public string ArcElectrodeConfigurationSelectedItem
		{
			get
			{
				if (_arcElectrodeConfigurationSelectedItem == null && !_resolvingArcElectrodeConfiguration)
				{
					_resolvingArcElectrodeConfiguration = true;
					try
					{
						var _ = ArcElectrodeConfigurationItemSource;
					}
					catch
					{
						// If we fail to resolve, still let the user see loaded controls and continue.
					}
					finally
					{
						_resolvingArcElectrodeConfiguration = false;
					}
				}

				return _arcElectrodeConfigurationSelectedItem;
			}
			set
			{
				// Saves before UpdateArcFlash, then re-announces the enclosure fields, whose
				// enablement depends on the configuration.
				_arcElectrodeConfigurationSelectedItem = value;
				SaveField(ArcElectrodeConfigurationSave, value);
				UpdateArcFlash();

				RaisePropertyChanged(nameof(ArcElectrodeConfigurationSelectedItem));
				RaisePropertyChanged(nameof(ArcEnclosureSizeIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureWidthIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureHeightIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureDepthIsEnabled));
				RaisePropertyChanged(nameof(ArcEnclosureDepthTextIsEnabled));
			}
		}

		/// <summary>
		/// An integer outside 0 to 5 is recorded as an empty string, which
		/// ArcElectrodeConfigurationSave maps to no write.
		/// </summary>
		private void ArcElectrodeConfigurationInitValue(PanelListItem pli)
		{
			int value = pli.InfoPanelClassObject.GetInt("iArcElectrodeConfiguration");
			string retValue = "";
			switch (value) {
				case 0: retValue = "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)"; break;
				case 1: retValue = "Vertical conductors or electrodes inside a metal box or enclosure"; break;
				case 2: retValue = "Vertical conductors or electrodes terminated in an insulating barrier inside a metal box or enclosure"; break;
				case 3: retValue = "Horizontal conductors or electrodes inside a metal box or enclosure"; break;
				case 4: retValue = "Vertical conductors or electrodes in open air"; break;
				case 5: retValue = "Horizontal conductors or electrodes in open air"; break;
				default: break;
			}
			
			InitPanelState_Add(pli.fi, ArcElectrodeConfigurationSave, retValue);
		}
		
		/// <summary>
		/// Reverses the string-to-index mapping used by the item source. Since an unmatched string
		/// returns early, the -1 default is never stored.
		/// </summary>
		private void ArcElectrodeConfigurationSave(PanelListItem pli, string value)
		{
			var info = pli.InfoPanelClassObject.Info;
			int savedValue = -1;
			if (value == "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)") { 
				savedValue = 0;
			}
			else if(value == "Vertical conductors or electrodes inside a metal box or enclosure")
			{
				savedValue = 1;
			}
			else if(value == "Vertical conductors or electrodes terminated in an insulating barrier inside a metal box or enclosure")
			{
				savedValue = 2;
			}
			else if(value == "Horizontal conductors or electrodes inside a metal box or enclosure")
			{
				savedValue = 3;
			}
			else if(value == "Vertical conductors or electrodes in open air")
			{
				savedValue = 4;
			}
			else if(value == "Horizontal conductors or electrodes in open air")
			{
				savedValue = 5;
			}
			else
			{
				// Varies or an unknown starting value keeps each panel's stored configuration.
				return;
			}

			pli.InfoPanelClassObject.SetInt("iArcElectrodeConfiguration", savedValue);
			info.SaveDuringTransaction();
		}
		#endregion
		#region ArcEnclosureSize
		/// <summary>
		/// Enclosure size applies only when arc flash is calculated and the electrodes are in a
		/// box. Configurations 0, 4 and 5 disable it.
		/// </summary>
		public bool ArcEnclosureSizeIsEnabled { 
			get
			{
				if (ArcCalcFaultSelectedItem == Display_Strings.No || ArcCalcFaultSelectedItem == EditMultiUtil.Varies) return false;
				if (ArcElectrodeConfigurationSelectedItem == "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)") return false;
				if (ArcElectrodeConfigurationSelectedItem == "Vertical conductors or electrodes in open air") return false;
				if (ArcElectrodeConfigurationSelectedItem == "Horizontal conductors or electrodes in open air") return false;
				// With mixed configurations, each panel's stored integer is checked; for example,
				// panels holding 1 and 4 disable the field because 4 is an open-air setup.
				if (ArcElectrodeConfigurationSelectedItem == EditMultiUtil.Varies)
				{
					//Do on a panel by panel basis
					if(SelectedPanels.Any(x => ArcEnclosureSizeIsEnabledCheck(x) == false)) return false;
				}

				return true;
			}
		}
		/// <summary>
		/// Mirrors the string checks above using the stored integers: 0, 4 and 5 return false, and
		/// every other value returns true.
		/// </summary>
		private bool ArcEnclosureSizeIsEnabledCheck(PanelListItem pli)
		{
			int value = pli.InfoPanelClassObject.GetInt("iArcElectrodeConfiguration");
			if(value == 0) return false;
			if (value == 4) return false;
			if (value == 5) return false;
			return true;
		}
		#endregion
	}
}
