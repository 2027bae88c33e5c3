using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        #region Dropdown Populate/Save controls

		#region MCA
        public List<string> MCAItemSource
        {
            get
            {
                // With nothing selected, the list is empty and no selection state is touched.
                if (SelectedDevices.Count == 0)
                    return new List<string>();
                // The using block keeps field saving suspended until the getter returns, early
                // returns included. The selected-item and text setters called below go through
                // SaveField, so building the list only mirrors the devices' stored state.
                using (var temp = SuspendFieldSave())
                {
					//Case 3 - none are equipment
					string mcaDefault = DMFamily.FamilyDefault("N/A");

					//Case 1 - all are equipment of the same type
					if (AllDevicesAreEquipment)
					{
						// The family display is compared per device because devices of different
						// types may show different defaults. Any mismatch shows the wrapped Varies
						// entry.
						mcaDefault = GetMCAFamilyDisplay(FirstSelectedPanelListItem);
						if (!SelectedDevices.All(x => GetMCAFamilyDisplay(x) == mcaDefault))
						{
							mcaDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
						}
					}
					//Case 2 - some are equipment, some are not
					else if (AnyDevicesAreEquipment)
					{
						// A mix of equipment and non-equipment has no single family default, so
						// plain Varies is shown without the family-default wrapper.
						mcaDefault = EditMultiUtil.Varies;
					}

					List<string> list = new List<string> { 
							mcaDefault, 
							FamilyOptions.sSharedParameter_UseParameter, 
							"Custom" };

					//Case A - all are using shared parameter
					bool AllUsingSharedParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iMCA_SharedParameter) 
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case B - any are using shared parameter
					bool AnyUsingSharedParameter = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iMCA_SharedParameter) 
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case C - all using instance override of family default
					bool AllUsingDefaultOverride = SelectedDevices.All(x =>
						IsMCADefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMCAOverride)));
					//Case D - any using instance override of family default
					bool AnyUsingDefaultOverride = SelectedDevices.Any(x =>
						IsMCADefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMCAOverride)));

					//If some are using the shared parameter, but not all, 
					//OR some are using override default, but others are not, 
					//set dropdown to Varies and don't save any changes made
					if ((AnyUsingSharedParameter && !AllUsingSharedParameter)
						||
						(AnyUsingDefaultOverride && !AllUsingDefaultOverride))
                    {
						// Varies is put at index 0 and selected, so the dropdown shows it in place
						// of any real option.
						list.Insert(0, EditMultiUtil.Varies);
						MCASelectedItem = list.First();
						MCATextIsVisible = false;
						MCASharedParameterIsVisible = false;
						return list;
					}

					//If all using the shared parameter, we know what the value of shared parameter is
					else if (AllUsingSharedParameter)
					{
						MCASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
						MCATextIsVisible = false;
						MCASharedParameterIsVisible = true;
						string sMCA_SharedParameter = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sMCA_SharedParameter);
						if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sMCA_SharedParameter) == sMCA_SharedParameter))
						{
							// All devices name the same shared parameter, so the first device's
							// instance is enough to resolve its display.
							mcaSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sMCA_SharedParameter);
							RaisePropertyChanged("MCASharedParameterText");
						}
						else
						{
							// The devices point at different shared parameters. A placeholder
							// object named Varies stands in so the button text still has something
							// to show.
							mcaSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
							mcaSharedParameterClassObject.SetValueToVaries();
							RaisePropertyChanged("MCASharedParameterText");
						}
					}
					//If all using the override default, we know what the selected item is
					else if (AllUsingDefaultOverride)
					{
						MCASelectedItem = list.First();
						MCATextIsVisible = false;
						MCASharedParameterIsVisible = false;
					}

					//If all are custom
					else
					{
						MCASelectedItem = "Custom";
						MCATextIsVisible = true;
						MCASharedParameterIsVisible = false;
						var sMCA = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMCA).ToString();
						// Values are compared by their default string form, so 10 and 10.0 as
						// doubles format alike and count as equal.
						if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMCA).ToString() == sMCA))
						{
							sMCA = EditMultiUtil.Varies;
						}
						MCAText = sMCA;
					}
					return list;
                }
            }
        }


        private string mcaText { get; set; }
		public string MCAText
		{
			get
			{
				return mcaText;
			}

			set
			{
				// The text is reduced to a positive number before it is stored, shown and saved.
				// The box can therefore end up showing something different from what was typed.
				value = DMUtil.StripToPositiveNumber(value);
				mcaText = value;
				RaisePropertyChanged("MCAText");
				SaveField(MCATextSave, value);
			}
		}

		private string mcaSelectedItem { get; set; }
        public string MCASelectedItem
        {
			get
			{
				return mcaSelectedItem;
			}
			set
			{
				mcaSelectedItem = value;

				//Always save the value, even if it is an invalid choice, because we need to change the Apply button to enabled
				SaveField(MCASave, value);

				//If the type is set to an option that is not Custom, hide the textbox
				if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
					MCATextIsVisible = false;
					MCASharedParameterIsVisible = true;
				}
				else if (value == "Custom")
				{
					MCATextIsVisible = true;
					MCASharedParameterIsVisible = false;
					// Enabling the box and raising the change must happen before focus is
					// requested, or the focus request would target a disabled control.
					MCATextIsEnabled = true;
					RaisePropertyChanged("MCATextIsEnabled");
					MCATextIsFocused = true;
				}
				else
				{
					MCATextIsVisible = false;
					MCASharedParameterIsVisible = false;
				}
				RaisePropertyChanged("MCASelectedItem");
			}
        }

        private void MCAInitValue(PanelListItem pli)
        {
			// Starts as "Custom" and changes only if the device uses the shared parameter or a
			// default override code. This mirrors the rules in MCASave.
			string initValue = "Custom";
			//Case 1 - units uses shared parameter
			if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMCA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
				initValue = FamilyOptions.sSharedParameter_UseParameter;
			}
			//Case 2 - MCA is set to override default
			else if (IsMCADefault(pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMCAOverride)))
            {
				// Any value that is neither the shared-parameter option nor "Custom" is saved as
				// override 2, so the text passed here is never read back.
				initValue = DMFamily.FamilyDefault("does not matter");
			}
			//Case 3 - standard input type, but the description will be custom because the int says to use the string value
			//Do nothing, since the initValue is already Custom.

			InitPanelState_Add(pli.fi, MCASave, initValue);
		}

		private void MCATextInitValue(PanelListItem pli)
        {
			// Records the starting custom number so later edits can be measured against it.
			InitPanelState_Add(pli.fi, MCATextSave, pli.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMCA).ToString());
		}

		private void MCASave(PanelListItem pli, string value)
        {
			// A null selection, as happens when the list is cleared, writes nothing to the device.
			if (value == null)
				return;

			DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
			//If value is the shared parameter, set MCA_SharedParameter to true
			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
				//The saved value is irrelevant
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMCAOverride, 0);
				pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dMCA, 0);
				Info.SaveDuringTransaction();
			}
			//else if value is the default (DMFamily.FamilyDefaultBlank() or DMFamily.FamilyDefault(value)), save MCA = 2
			//Otherwise, save the string result of MCA, and set MCA_SharedParameter = 0, MCAOverride = 1
			else
			{
				// Every choice other than the shared parameter switches the device back to
				// standard input before the override code is set.
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
				if (value == "Custom")
				{
					pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMCAOverride, 1);
				}
				else
				{
					//Could be DMFamilyDefaultBlank() or DMFamily.FamilyDefault(value)
					pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMCAOverride, 2);
				}
				Info.SaveDuringTransaction();
			}
		}

		private void MCATextSave(PanelListItem pli, string value)
        {
			// A null selection, as happens when the list is cleared, writes nothing to the device.
			if (value == null)
				return;

			DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
			// atof turns the stripped text into the number saved on the instance.
			pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dMCA, DMUtil.atof(value));
			Info.SaveDuringTransaction();
		}

		private bool mcaSharedParameterIsVisible { get; set; }
		public bool MCASharedParameterIsVisible 
		{ 
			get
            {
				return mcaSharedParameterIsVisible;
            } 
			set
            {
				mcaSharedParameterIsVisible = value;
				RaisePropertyChanged("MCASharedParameterIsVisible");
			} 
		}

		private bool mcaTextIsVisible { get; set; }
		public bool MCATextIsVisible
		{
			get
			{
				return mcaTextIsVisible;
			}
			set
			{
				mcaTextIsVisible = value;
				RaisePropertyChanged("MCATextIsVisible");
			}
		}


		DMSharedParameterClass mcaSharedParameterClassObject { get; set; }

        public string MCASharedParameterText
        {
            get
            {
                // Null until a selection has set the object, so the binding gets empty text
                // instead of an exception.
                if (mcaSharedParameterClassObject == null)
                    return "";
                return mcaSharedParameterClassObject.DialogDisplay;
            }
        }


        public bool MCASharedParameterIsEnabled
        {
            get { return SharedParameterButtonIsEnabled; }
        }

        public ICommand MCASharedParameter_Click { get; set; }

        public void MCASharedParameter(object obj)
        {
            // The current save string is passed so the dialog can start from the parameter already
            // in use.
            var model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, mcaSharedParameterClassObject.SaveString);
            var vm = new SelectSharedParamViewModel(model);
            var v = new SelectSharedParamView(vm);
            if (v.ShowDialog() == true)
            {
                mcaSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("MCASharedParameterText");
				//Always save, even if value is an invalid choice
				SaveField(MCASharedParameterSave, mcaSharedParameterClassObject.Name);
            }
        }

        private void MCASharedParameterSave(PanelListItem pli, String value)
        {
            DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
            // Every selected device receives the same shared parameter, taken from the object
            // picked in the dialog.
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sMCA_SharedParameter, mcaSharedParameterClassObject.SaveString);
            Info.SaveDuringTransaction();
        }


		#endregion MCA


		#region MOCP
		public bool MOCPTextIsEnabled { get; set; }

		private bool mocpTextIsFocused { get; set; }
		public bool MOCPTextIsFocused
		{
			get => mocpTextIsFocused;
			set
			{
				//Needed because RevitWpfControls don't have a WPF visible property
				if (IgnoreSave_UpdatingField)
					return;

				// WPF only reacts to a change in value. If the flag already holds the requested
				// value, it is flipped and raised first so that setting it again still moves focus
				// to the box.
				if (mocpTextIsFocused == value)
				{
					mocpTextIsFocused = !value;
					RaisePropertyChanged(nameof(MOCPTextIsFocused));
				}
				mocpTextIsFocused = value;
				RaisePropertyChanged(nameof(MOCPTextIsFocused));
			}
		}

		public bool MOCPComboBoxIsEnabled
		{
			get => true;
		}

		private string GetMOCPFamilyDisplay(PanelListItem pli)
        {
			EquipmentSizingInfo SizingInfo = new EquipmentSizingInfo();
			SizingInfo.Get(pli.fi.Symbol);
			//Build the default string
			string defaultString = DMFamily.FamilyDefault(SizingInfo.dMOCP.ToString("0.##"));
			if (SizingInfo.iMOCP_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
			{
				var sMOCP_SharedParameter = SizingInfo.sMOCP_SharedParameter;
				// If building the shared parameter object throws, the numeric default from the
				// family type stays in place.
				try
				{
					var mocpSharedParameterClassObject = new DMSharedParameterClass(pli.fi, sMOCP_SharedParameter);
					defaultString = DMFamily.FamilyDefault(mocpSharedParameterClassObject.DialogDisplay);
				}
				catch
				{
					//Default string is already set, do nothing
				}
			}
			//Else there is a formula or a fixed value, just use default string
			return defaultString;
		}

		/// <summary>
		/// Override codes 0 and 2 both mean the family default is in use. Only 1 (written by the
		/// save method for "Custom") means the instance's own value.
		/// </summary>
		private bool IsMOCPDefault(int iMOCPOverride)
        {
			//Check if iMOCPOverride is 0 or 2
			if (iMOCPOverride == 2)
				return true;
			else if (iMOCPOverride == 0)
				return true;
			return false;
		}

		public List<string> MOCPItemSource
		{
			get
			{
				// With nothing selected, the list is empty and no selection state is touched.
				if (SelectedDevices.Count == 0)
					return new List<string>();

				using (var temp = SuspendFieldSave())
				{
					//Case 3 - none are equipment
					string mocpDefault = DMFamily.FamilyDefault("N/A");

					//Case 1 - all are equipment of the same type
					if (AllDevicesAreEquipment)
					{
						mocpDefault = GetMOCPFamilyDisplay(FirstSelectedPanelListItem);
						if (!SelectedDevices.All(x => GetMOCPFamilyDisplay(x) == mocpDefault))
						{
							mocpDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
						}
					}
					//Case 2 - some are equipment, some are not
					else if (AnyDevicesAreEquipment)
					{
						// A mix of equipment and non-equipment has no single family default, so
						// plain Varies is shown without the family-default wrapper.
						mocpDefault = EditMultiUtil.Varies;
					}

					List<string> list = new List<string> {
							mocpDefault,
							FamilyOptions.sSharedParameter_UseParameter,
							"Custom" };

					//Case A - all are using shared parameter
					bool AllUsingSharedParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iMOCP_SharedParameter)
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case B - any are using shared parameter
					bool AnyUsingSharedParameter = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iMOCP_SharedParameter)
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case C - all using instance override of family default
					bool AllUsingDefaultOverride = SelectedDevices.All(x =>
						IsMOCPDefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMOCPOverride)));
					//Case D - any using instance override of family default
					bool AnyUsingDefaultOverride = SelectedDevices.Any(x =>
						IsMOCPDefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMOCPOverride)));

					//If some are using the shared parameter, but not all, 
					//OR some are using override default, but others are not, 
					//set dropdown to Varies and don't save any changes made
					if ((AnyUsingSharedParameter && !AllUsingSharedParameter)
						||
						(AnyUsingDefaultOverride && !AllUsingDefaultOverride))
					{
						// Varies is put at index 0 and selected, so the dropdown shows it in place
						// of any real option.
						list.Insert(0, EditMultiUtil.Varies);
						MOCPSelectedItem = list.First();
						MOCPTextIsVisible = false;
						MOCPSharedParameterIsVisible = false;
						return list;
					}

					//If all using the shared parameter, we know what the value of shared parameter is
					else if (AllUsingSharedParameter)
					{
						MOCPSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
						MOCPTextIsVisible = false;
						MOCPSharedParameterIsVisible = true;
						string sMOCP_SharedParameter = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sMOCP_SharedParameter);
						if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sMOCP_SharedParameter) == sMOCP_SharedParameter))
						{
							mocpSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sMOCP_SharedParameter);
							RaisePropertyChanged(nameof(MOCPSharedParameterText));
						}
						else
						{
							// The devices point at different shared parameters. A placeholder
							// object named Varies stands in so the button text still has something
							// to show.
							mocpSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
							mocpSharedParameterClassObject.SetValueToVaries();
							RaisePropertyChanged(nameof(MOCPSharedParameterText));
						}
					}
					//If all using the override default, we know what the selected item is
					else if (AllUsingDefaultOverride)
					{
						MOCPSelectedItem = list.First();
						MOCPTextIsVisible = false;
						MOCPSharedParameterIsVisible = false;
					}

					//If all are custom
					else
					{
						MOCPSelectedItem = "Custom";
						MOCPTextIsVisible = true;
						MOCPSharedParameterIsVisible = false;
						var sMOCP = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMOCP).ToString();
						// Values are compared by their default string form, so 10 and 10.0 as
						// doubles format alike and count as equal.
						if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMOCP).ToString() == sMOCP))
						{
							sMOCP = EditMultiUtil.Varies;
						}
						MOCPText = sMOCP;
					}
					return list;
				}
			}
		}


		private string mocpText { get; set; }
		public string MOCPText
		{
			get
			{
				return mocpText;
			}

			set
			{
				// The text is reduced to a positive number before it is stored, shown and saved.
				// The box can therefore end up showing something different from what was typed.
				value = DMUtil.StripToPositiveNumber(value);
				mocpText = value;
				RaisePropertyChanged(nameof(MOCPText));
				SaveField(MOCPTextSave, value);
			}
		}

		private string mocpSelectedItem { get; set; }
		public string MOCPSelectedItem
		{
			get
			{
				return mocpSelectedItem;
			}
			set
			{
				mocpSelectedItem = value;
				//Always save the value, even if it is an invalid choice, because we need to change the Apply button to enabled
				SaveField(MOCPSave, value);
				//If the type is set to an option that is not Custom, hide the textbox
				if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					MOCPTextIsVisible = false;
					MOCPSharedParameterIsVisible = true;
				}
				else if (value == "Custom")
				{
					MOCPTextIsVisible = true;
					MOCPSharedParameterIsVisible = false;
					MOCPTextIsEnabled = true;
					RaisePropertyChanged(nameof(MOCPTextIsEnabled));
					// Focus is requested last, after the box has been made visible and enabled.
					MOCPTextIsFocused = true;
				}
				else
				{
					MOCPTextIsVisible = false;
					MOCPSharedParameterIsVisible = false;
				}
				RaisePropertyChanged(nameof(MOCPSelectedItem));
			}
		}

		private void MOCPInitValue(PanelListItem pli)
		{
			// Starts as "Custom" and changes only if the device uses the shared parameter or a
			// default override code. This mirrors the rules in MOCPSave.
			string initValue = "Custom";
			//Case 1 - units uses shared parameter
			if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
			{
				initValue = FamilyOptions.sSharedParameter_UseParameter;
			}
			//Case 2 - MOCP is set to override default
			else if (IsMOCPDefault(pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMOCPOverride)))
			{
				// Any value that is neither the shared-parameter option nor "Custom" is saved as
				// override 2, so the text passed here is never read back.
				initValue = DMFamily.FamilyDefault("does not matter");
			}
			//Case 3 - standard input type, but the description will be custom because the int says to use the string value
			//Do nothing, since the initValue is already Custom.

			InitPanelState_Add(pli.fi, MOCPSave, initValue);
		}

		private void MOCPTextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, MOCPTextSave, pli.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dMOCP).ToString());
		}

		private void MOCPSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
			//If value is the shared parameter, set MOCP_SharedParameter to true
			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
				//The saved value is irrelevant
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMOCPOverride, 0);
				pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dMOCP, 0);
				Info.SaveDuringTransaction();
			}
			//else if value is the default (DMFamily.FamilyDefaultBlank() or DMFamily.FamilyDefault(value)), save MOCP = 2
			//Otherwise, save the string result of MOCP, and set MOCP_SharedParameter = 0, MOCPOverride = 1
			else
			{
				// Every choice other than the shared parameter switches the device back to
				// standard input before the override code is set.
				pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
				if (value == "Custom")
				{
					pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMOCPOverride, 1);
				}
				else
				{
					//Could be DMFamilyDefaultBlank() or DMFamily.FamilyDefault(value)
					pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iMOCPOverride, 2);
				}
				Info.SaveDuringTransaction();
			}
		}

		private void MOCPTextSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
			pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dMOCP, DMUtil.atof(value));
			Info.SaveDuringTransaction();
		}

		private bool mocpSharedParameterIsVisible { get; set; }
		public bool MOCPSharedParameterIsVisible
		{
			get
			{
				return mocpSharedParameterIsVisible;
			}
			set
			{
				mocpSharedParameterIsVisible = value;
				RaisePropertyChanged(nameof(MOCPSharedParameterIsVisible));
			}
		}

		private bool mocpTextIsVisible { get; set; }
		public bool MOCPTextIsVisible
		{
			get
			{
				return mocpTextIsVisible;
			}
			set
			{
				mocpTextIsVisible = value;
				RaisePropertyChanged(nameof(MOCPTextIsVisible));
			}
		}


		DMSharedParameterClass mocpSharedParameterClassObject { get; set; }

		public string MOCPSharedParameterText
		{
			get
			{
				// Null until a selection has set the object, so the binding gets empty text
				// instead of an exception.
				if (mocpSharedParameterClassObject == null)
					return "";
				return mocpSharedParameterClassObject.DialogDisplay;
			}
		}


		public bool MOCPSharedParameterIsEnabled
		{
			get { return SharedParameterButtonIsEnabled; }
		}

		public ICommand MOCPSharedParameter_Click { get; set; }

		public void MOCPSharedParameter(object obj)
		{
			// The current save string is passed so the dialog can start from the parameter already
			// in use.
			var model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, mocpSharedParameterClassObject.SaveString);
			var vm = new SelectSharedParamViewModel(model);
			var v = new SelectSharedParamView(vm);
			if (v.ShowDialog() == true)
			{
				mocpSharedParameterClassObject = model.SelectedParameter;
				RaisePropertyChanged(nameof(MOCPSharedParameterText));
				//Always save, even if value is an invalid choice
				SaveField(MOCPSharedParameterSave, mocpSharedParameterClassObject.Name);
			}
		}

		private void MOCPSharedParameterSave(PanelListItem pli, String value)
		{
			DMElementInfo Info = pli.InfoFamilyInstanceClassObject.Info;
			// Every selected device receives the same shared parameter, taken from the object
			// picked in the dialog.
			pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sMOCP_SharedParameter, mocpSharedParameterClassObject.SaveString);
			Info.SaveDuringTransaction();
		}
		#endregion MOCP

		#region OCP Rating matches on dropdown and shared parameter button. Last variable is passed in to attempt to match.
		public bool OCPTripComboBoxIsEnabled
		{
			get => true;
		}

		private string GetOCPTripFamilyDisplay(PanelListItem pli)
        {
				EquipmentSizingInfo SizingInfo = new EquipmentSizingInfo();
				SizingInfo.Get(pli.fi.Symbol);
				// A family that reads its breaker size from a shared parameter shows that
				// parameter's display as its default.
				if (SizingInfo.iBreakerSize_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
                {
					var sBreakerSize_SharedParameter = SizingInfo.sBreakerSize_SharedParameter;
					var sharedParameter = new DMSharedParameterClass(pli.fi, sBreakerSize_SharedParameter);
					return DMFamily.FamilyDefault(sharedParameter.DialogDisplay);
				}
				else if (SizingInfo.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_custom || SizingInfo.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_custom_familyDefault)
				{
					return DMFamily.FamilyDefault(SizingInfo.sxBreakerSize);
				}
				else
					return DMFamily.FamilyDefault(DMUtil.IntKeyToString(SizingInfo.iBreakerSizeMethod, FamilyOptions.iEqu_breakerSize_familyDefault, FamilyOptions.sEqu_breakerSize));
		}

		public string GetBreakerSizeFromInfo(PanelListItem pli)
        {
			bool found = false;
			string sxBreakerSize = pli.InfoFamilyInstanceClassObject.GetString(InstanceFields.sxBreakerSize);
			// Two lookups: the stored size text gives a row key, and that key gives the ampacity
			// that is returned as a string.
			int iBreakerSize = model.tblWireAmpacity.GetFieldInt("sxWireAmpacity", sxBreakerSize,
				FirstSelectedFamilyInstance.Name, ref found);
			return model.tblWireAmpacity.GetFieldInt("iAmpacity", iBreakerSize).ToString();
		}

		public List<string> OCPTripItemSource
		{
			get
			{
				// With nothing selected, the list is empty and no selection state is touched.
				if (SelectedDevices.Count == 0)
					return new List<string>();
				using (var temp = SuspendFieldSave())
				{
					List<string> list = new List<string> { };

					// The list is built in this order: the standard breaker-size options without
					// "Custom", then the shared-parameter option, then every wire ampacity from
					// the model.
					list.AddRange(FamilyOptions.sEqu_breakerSize);
					list.Remove("Custom");
					list.Add(FamilyOptions.sSharedParameter_UseParameter);
					list.AddRange(model.WireAmpacities);
					if (AllDevicesAreEquipment)
					{
						string ocpTripDefault = GetOCPTripFamilyDisplay(FirstSelectedPanelListItem);
						if (!SelectedDevices.All(x => GetOCPTripFamilyDisplay(x) == ocpTripDefault))
						{
							ocpTripDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
						}
						// The family default entry sits at index 0 only when every device is
						// equipment. Otherwise index 0 is the first standard breaker-size option.
						list.Insert(0, ocpTripDefault);
					}

					//Case A - all are using shared parameter
					bool AllUsingSharedParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iBreakerSize_SharedParameter)
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case B - any are using shared parameter
					bool AnyUsingSharedParameter = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iBreakerSize_SharedParameter)
						== FamilyOptions.iSharedParameter_UseParameter);
					//Case C - all using instance override of family default
					int iBreakerSizeOverride = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iBreakerSizeOverride);
					// Both checks compare against the first device's override code, so for a
					// non-empty selection Any is always true. The Varies branch below is reached
					// for override codes exactly when the devices' codes differ.
					bool AllUsingDefaultOverride = SelectedDevices.All(x =>
						x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iBreakerSizeOverride) == iBreakerSizeOverride);
					//Case D - any using instance override of family default
					bool AnyUsingDefaultOverride = SelectedDevices.Any(x =>
						x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iBreakerSizeOverride) == iBreakerSizeOverride);

					//If some are using the shared parameter, but not all, 
					//OR some are using override default, but others are not, 
					//set dropdown to Varies and don't save any changes made
					if ((AnyUsingSharedParameter && !AllUsingSharedParameter)
						||
						(AnyUsingDefaultOverride && !AllUsingDefaultOverride))
					{
						// Varies is put at index 0 and selected, so the dropdown shows it in place
						// of any real option.
						list.Insert(0, EditMultiUtil.Varies);
						OCPTripSelectedItem = list.First();
						OCPTripSharedParameterIsVisible = false;
						return list;
					}

					//If all using the shared parameter, we know what the value of shared parameter is
					else if (AllUsingSharedParameter)
					{
						OCPTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
						OCPTripSharedParameterIsVisible = true;
						string sBreakerSize_SharedParameter = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sBreakerSize_SharedParameter);
						if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject
							.GetString(InstanceFields.sBreakerSize_SharedParameter) == sBreakerSize_SharedParameter))
						{
							ocpTripSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sBreakerSize_SharedParameter);
							RaisePropertyChanged(nameof(OCPTripSharedParameterText));
						}
						else
						{
							ocpTripSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
							ocpTripSharedParameterClassObject.SetValueToVaries();
							RaisePropertyChanged(nameof(OCPTripSharedParameterText));
						}
						// The shared-parameter state needs no override check, so the method
						// returns here.
						return list;
					}
					//If the family has been overridden and none are from custom text value, work off of the iBreakerSizeMethod
					else if (iBreakerSizeOverride == 7 ||
						iBreakerSizeOverride == 15)
					{
						//If they are different, add the varies option
						string sxBreakerSize = GetBreakerSizeFromInfo(FirstSelectedPanelListItem);
						if (!SelectedDevices.All(x => GetBreakerSizeFromInfo(x) == sxBreakerSize))
						{
							list.Insert(0, EditMultiUtil.Varies);
							sxBreakerSize = EditMultiUtil.Varies;
						}
						OCPTripSelectedItem = sxBreakerSize;
						OCPTripSharedParameterIsVisible = false;
						return list;

					}
					//If the family uses the default in the family (use the value from family symbol type)
					else if (iBreakerSizeOverride == 14)
					{
						//Select the item that is "Use (%)", i.e. the first item
						OCPTripSelectedItem = list.First();
					}
					//Else set the selected item to the string value associated with the int
					else
					{
						// Any other override code is shown as the option text the model maps to
						// that code.
						OCPTripSelectedItem = model.iEqu_breakerSizeToString[iBreakerSizeOverride];
					}
					OCPTripSharedParameterIsVisible = false;
					return list;
				}
			}
		}

		private string ocpTripSelectedItem { get; set; }
		public string OCPTripSelectedItem
		{
			get
			{
				return ocpTripSelectedItem;
			}
			set
			{
				ocpTripSelectedItem = value;
				//Always save the value, even if it is an invalid choice, because we need to change the Apply button to enabled
				SaveField(OCPTripSave, value);

				//If the type is set to an option that is not Custom, hide the textbox
				if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					OCPTripSharedParameterIsVisible = true;
				}
				else
				{
					OCPTripSharedParameterIsVisible = false;
				}
				RaisePropertyChanged(nameof(OCPTripSelectedItem));
			}
		}
		#endregion
		#endregion
	}
}
