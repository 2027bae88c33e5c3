/*
 * Edits the motor multiplier, motor X/R, upstream description, upstream prefix and conductor
 * shared-parameter settings for the selected family types, reading each from infoFamily per type
 * and showing EditMultiUtil.Varies when the selected types disagree. Each ItemSource getter is the
 * read path: it works out the common choice, then pushes it into the SelectedItem and Text setters
 * while IgnoreSave_UpdatingField is raised. User edits reach SaveField with a per-field save
 * method that writes the value into infoFamily for one type, calls SaveDuringTransaction and then
 * clears infoFamily. The InitValue methods hand each type's stored value and its save method to
 * InitFamilyTypeState_Add. Shared-parameter buttons open a selection dialog and store the chosen
 * parameter's SaveString.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZallaNix.UIForm;

public partial class EditFamilyViewModel : ViewModelBase
{
	/// <summary>
	/// Parameter chosen for the conductor wire size field. Its DialogDisplay feeds the displayed
	/// text and its SaveString is what gets stored.
	/// </summary>
	private DMSharedParameterClass conductorSharedParameterClassObject { get; set; }

	/// <summary>
	/// Returns an empty string while no parameter object exists, so the binding never receives
	/// null.
	/// </summary>
	public string ConductorSharedParameterText
	{
		get
		{
			if (conductorSharedParameterClassObject == null)
			{
				return "";
			}
			return conductorSharedParameterClassObject.DialogDisplay;
		}
	}

	public bool ConductorSharedParameterIsEnabled => SharedParameterButtonIsEnabled;

	public ICommand ConductorSharedParameter_Click { get; set; }

	/// <summary>
	/// Opens the shared-parameter picker, pre-selecting the current parameter by Name. It expects
	/// conductorSharedParameterClassObject to be set already, because Name is read before the
	/// dialog opens.
	/// </summary>
	public void ConductorSharedParameter(object obj)
	{
		SelectSharedParamModel selectSharedParamModel = new SelectSharedParamModel(model.doc, conductorSharedParameterClassObject.Name);
		SelectSharedParamViewModel selectSharedParamViewModel = new SelectSharedParamViewModel(selectSharedParamModel);
		SelectSharedParamView selectSharedParamView = new SelectSharedParamView(selectSharedParamViewModel);
		// ShowDialog returns a nullable bool. A null result counts as false, the same as a cancel,
		// so nothing changes.
		if (selectSharedParamView.ShowDialog().GetValueOrDefault())
		{
			// The object must be replaced before SaveField runs, because the save method writes
			// the object's SaveString and ignores the value it is passed.
			conductorSharedParameterClassObject = selectSharedParamModel.SelectedParameter;
			RaisePropertyChanged("ConductorSharedParameterText");
			SaveField(ConductorSharedParameterSave, conductorSharedParameterClassObject.Name);
		}
	}

	/// <summary>
	/// The value argument is unused. The stored string comes from
	/// conductorSharedParameterClassObject.SaveString.
	/// </summary>
	private void ConductorSharedParameterSave(PanelListItem pli, string value)
	{
		infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter, conductorSharedParameterClassObject.SaveString);
		infoFamily.SaveDuringTransaction();
		infoFamily = null;
	}

	/// <summary>
	/// The motor multiplier controls are shown only for branch circuit equipment, as given by
	/// isBrachCircuitEquipment.
	/// </summary>
	public bool MotorMultiplierIsVisible => isBrachCircuitEquipment;

	private bool motorMultiplierTextIsEnabled { get; set; }

	public bool MotorMultiplierTextIsEnabled
	{
		get
		{
			return motorMultiplierTextIsEnabled;
		}
		set
		{
			motorMultiplierTextIsEnabled = value;
			RaisePropertyChanged("MotorMultiplierTextIsEnabled");
		}
	}

	private bool motorMultiplierTextIsFocused { get; set; }

	/// <summary>
	/// The setter always raises a change notification, even when the value is already the same, so
	/// a bound control can be refocused.
	/// </summary>
	public bool MotorMultiplierTextIsFocused
	{
		get
		{
			return motorMultiplierTextIsFocused;
		}
		set
		{
			// Focus requests are dropped while an ItemSource getter is refreshing fields. This
			// stops the SelectedItem setter's focus call from moving focus during a refresh.
			if (IgnoreSave_UpdatingField)
			{
				return;
			}
			// A request matching the current value is sent as two changes. For example, true while
			// already true first becomes false and then true, raising two notifications.
			if (motorMultiplierTextIsFocused == value)
			{
				motorMultiplierTextIsFocused = !value;
				RaisePropertyChanged("MotorMultiplierTextIsFocused");
			}
			motorMultiplierTextIsFocused = value;
			RaisePropertyChanged("MotorMultiplierTextIsFocused");
		}
	}

	/// <summary>
	/// A stored flag of 0 maps to Default. Any nonzero value maps to Custom.
	/// </summary>
	private string GetMotorMultiplierPulldownItemFromInfo(PanelListItem pli)
	{
		int @int = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_motorMultiplier);
		if (@int == 0)
		{
			return "Default";
		}
		return "Custom";
	}

	/// <summary>
	/// The custom multiplier is formatted with up to two decimals, so 1.256 reads as "1.26" and 4.0
	/// as "4".
	/// </summary>
	private string GetMotorMultiplierFromInfo(PanelListItem pli)
	{
		return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dEqu_customMotorMultiplier).ToString("0.##");
	}

	/// <summary>
	/// Rebuilds the pulldown from stored data and, as a side effect, sets the selected item, the
	/// text enablement and the text for the current selection. With no family types selected, it
	/// returns an empty list and touches nothing.
	/// </summary>
	public List<string> MotorMultiplierItemSource
	{
		get
		{
			if (SelectedFamilyTypes.Count == 0)
			{
				return new List<string>();
			}
			// The flag stays raised until the end of the getter, while it drives setters that call
			// SaveField and while focus setters must ignore requests.
			IgnoreSave_UpdatingField = true;
			// The options are copied into a new list, so inserting Varies does not alter
			// FamilyOptions.sDefaultCustom.
			List<string> list = new List<string>(FamilyOptions.sDefaultCustom);
			string text = GetMotorMultiplierPulldownItemFromInfo(FirstSelectedPanelListItem);
			// If any selected type maps to a different pulldown item than the first, Varies is
			// inserted at the top of the list and selected.
			if (!SelectedFamilyTypes.All((PanelListItem x) => GetMotorMultiplierPulldownItemFromInfo(x) == text))
			{
				text = EditMultiUtil.Varies;
				list.Insert(0, EditMultiUtil.Varies);
			}
			// This runs the SelectedItem setter, which adjusts enablement and calls SaveField with
			// the chosen text.
			MotorMultiplierSelectedItem = text;
			MotorMultiplierTextIsEnabled = false;
			if (text == EditMultiUtil.Varies)
			{
				MotorMultiplierText = EditMultiUtil.Varies;
			}
			if (text == "Default")
			{
				// For Default, the built-in multiplier 4 is shown as "4" in the disabled text box.
				MotorMultiplierText = 4.0.ToString("0.##");
			}
			if (text == "Custom")
			{
				MotorMultiplierTextIsEnabled = true;
				string motorMultiplier = GetMotorMultiplierFromInfo(FirstSelectedPanelListItem);
				// Types are compared by their formatted strings. For example, 1.001 and 1.004 both
				// give "1" and count as equal, while 1.2 and 1.25 differ, so the text shows
				// Varies.
				if (!SelectedFamilyTypes.All((PanelListItem x) => GetMotorMultiplierFromInfo(x) == motorMultiplier))
				{
					motorMultiplier = EditMultiUtil.Varies;
				}
				MotorMultiplierText = motorMultiplier;
			}
			IgnoreSave_UpdatingField = false;
			return list;
		}
	}

	private string motorMultiplierSelectedItem { get; set; }

	/// <summary>
	/// Enablement follows the choice: Default and Varies lock the text box, and any other value
	/// unlocks and focuses it. SaveField is called before the change notification.
	/// </summary>
	public string MotorMultiplierSelectedItem
	{
		get
		{
			return motorMultiplierSelectedItem;
		}
		set
		{
			motorMultiplierSelectedItem = value;
			if (value == "Default")
			{
				MotorMultiplierTextIsEnabled = false;
			}
			else if (value == EditMultiUtil.Varies)
			{
				MotorMultiplierTextIsEnabled = false;
			}
			else
			{
				MotorMultiplierTextIsEnabled = true;
				// During an ItemSource refresh, this focus request is ignored by the focus
				// setter's guard.
				MotorMultiplierTextIsFocused = true;
			}
			SaveField(MotorMultiplierSave, value);
			RaisePropertyChanged("MotorMultiplierSelectedItem");
		}
	}

	/// <summary>
	/// Records the type's stored pulldown choice together with MotorMultiplierSave through
	/// InitFamilyTypeState_Add.
	/// </summary>
	private void MotorMultiplierInitValue(PanelListItem pli)
	{
		string motorMultiplierPulldownItemFromInfo = GetMotorMultiplierPulldownItemFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, MotorMultiplierSave, motorMultiplierPulldownItemFromInfo);
	}

	private void MotorMultiplierSave(PanelListItem pli, string value)
	{
		// Default stores 0 and any other value stores 1. This matches the reading rule, where
		// nonzero is Custom.
		int data = ((value == "Default") ? 0 : 1);
		infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_motorMultiplier, data);
		infoFamily.SaveDuringTransaction();
		infoFamily = null;
	}

	private string motorMulitplierText { get; set; }

	public string MotorMultiplierText
	{
		get
		{
			return motorMulitplierText;
		}
		set
		{
			// Input is passed through StripToPositiveNumber before it is stored, shown and saved,
			// so all three use the same cleaned string.
			value = DMUtil.StripToPositiveNumber(value);
			motorMulitplierText = value;
			RaisePropertyChanged("MotorMultiplierText");
			SaveField(MotorMultiplierTextSave, value);
		}
	}

	private void MotorMultiplierTextInitValue(PanelListItem pli)
	{
		string motorMultiplierFromInfo = GetMotorMultiplierFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, MotorMultiplierTextSave, motorMultiplierFromInfo);
	}

	private void MotorMultiplierTextSave(PanelListItem pli, string value)
	{
		// An empty string writes nothing, which keeps the previously stored custom value.
		// Otherwise the text is parsed with DMUtil.atof.
		if (!(value == ""))
		{
			infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dEqu_customMotorMultiplier, DMUtil.atof(value));
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}
	}

	/// <summary>
	/// The motor X/R controls follow the same pattern as the motor multiplier. They are also shown
	/// only for branch circuit equipment and use their own fields.
	/// </summary>
	public bool MotorXRIsVisible => isBrachCircuitEquipment;

	private bool motorXRTextIsEnabled { get; set; }

	public bool MotorXRTextIsEnabled
	{
		get
		{
			return motorXRTextIsEnabled;
		}
		set
		{
			motorXRTextIsEnabled = value;
			RaisePropertyChanged("MotorXRTextIsEnabled");
		}
	}

	private bool motorXRTextIsFocused { get; set; }

	/// <summary>
	/// This behaves the same as MotorMultiplierTextIsFocused: requests are ignored during refresh,
	/// and a same-value request is sent as a flip and back.
	/// </summary>
	public bool MotorXRTextIsFocused
	{
		get
		{
			return motorXRTextIsFocused;
		}
		set
		{
			if (IgnoreSave_UpdatingField)
			{
				return;
			}
			if (motorXRTextIsFocused == value)
			{
				motorXRTextIsFocused = !value;
				RaisePropertyChanged("MotorXRTextIsFocused");
			}
			motorXRTextIsFocused = value;
			RaisePropertyChanged("MotorXRTextIsFocused");
		}
	}

	private string GetMotorXRPulldownItemFromInfo(PanelListItem pli)
	{
		int @int = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_motorXR);
		if (@int == 0)
		{
			return "Default";
		}
		return "Custom";
	}

	private string GetMotorXRFromInfo(PanelListItem pli)
	{
		return infoFamily.GetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dEqu_customMotorXR).ToString("0.##");
	}

	/// <summary>
	/// This mirrors MotorMultiplierItemSource, except that the default X/R shown is 5.
	/// </summary>
	public List<string> MotorXRItemSource
	{
		get
		{
			if (SelectedFamilyTypes.Count == 0)
			{
				return new List<string>();
			}
			IgnoreSave_UpdatingField = true;
			List<string> list = new List<string>(FamilyOptions.sDefaultCustom);
			string text = GetMotorXRPulldownItemFromInfo(FirstSelectedPanelListItem);
			if (!SelectedFamilyTypes.All((PanelListItem x) => GetMotorXRPulldownItemFromInfo(x) == text))
			{
				text = EditMultiUtil.Varies;
				list.Insert(0, EditMultiUtil.Varies);
			}
			MotorXRSelectedItem = text;
			MotorXRTextIsEnabled = false;
			if (text == EditMultiUtil.Varies)
			{
				MotorXRText = EditMultiUtil.Varies;
			}
			if (text == "Default")
			{
				// For Default, the built-in X/R of 5 is shown as "5".
				MotorXRText = 5.0.ToString("0.##");
			}
			if (text == "Custom")
			{
				MotorXRTextIsEnabled = true;
				string motorXR = GetMotorXRFromInfo(FirstSelectedPanelListItem);
				// Custom X/R values are compared to two decimals through their formatted strings,
				// as the multiplier values are.
				if (!SelectedFamilyTypes.All((PanelListItem x) => GetMotorXRFromInfo(x) == motorXR))
				{
					motorXR = EditMultiUtil.Varies;
				}
				MotorXRText = motorXR;
			}
			IgnoreSave_UpdatingField = false;
			return list;
		}
	}

	private string motorXRSelectedItem { get; set; }

	public string MotorXRSelectedItem
	{
		get
		{
			return motorXRSelectedItem;
		}
		set
		{
			motorXRSelectedItem = value;
			if (value == "Default")
			{
				MotorXRTextIsEnabled = false;
			}
			else if (value == EditMultiUtil.Varies)
			{
				MotorXRTextIsEnabled = false;
			}
			else
			{
				MotorXRTextIsEnabled = true;
				MotorXRTextIsFocused = true;
			}
			SaveField(MotorXRSave, value);
			RaisePropertyChanged("MotorXRSelectedItem");
		}
	}

	private void MotorXRInitValue(PanelListItem pli)
	{
		string motorXRPulldownItemFromInfo = GetMotorXRPulldownItemFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, MotorXRSave, motorXRPulldownItemFromInfo);
	}

	private void MotorXRSave(PanelListItem pli, string value)
	{
		// Default stores 0 and any other value stores 1, matching GetMotorXRPulldownItemFromInfo.
		int data = ((value == "Default") ? 0 : 1);
		infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iEqu_motorXR, data);
		infoFamily.SaveDuringTransaction();
		infoFamily = null;
	}

	private string motorXRText { get; set; }

	public string MotorXRText
	{
		get
		{
			return motorXRText;
		}
		set
		{
			value = DMUtil.StripToPositiveNumber(value);
			motorXRText = value;
			RaisePropertyChanged("MotorXRText");
			SaveField(MotorXRTextSave, value);
		}
	}

	private void MotorXRTextInitValue(PanelListItem pli)
	{
		string motorXRFromInfo = GetMotorXRFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, MotorXRTextSave, motorXRFromInfo);
	}

	private void MotorXRTextSave(PanelListItem pli, string value)
	{
		// Empty text leaves the stored custom X/R unchanged.
		if (!(value == ""))
		{
			infoFamily.SetDouble(pli.ixFamilyType, ElementInfo.FamilyFields.dEqu_customMotorXR, DMUtil.atof(value));
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}
	}

	/// <summary>
	/// The upstream description controls are shown only for distribution equipment.
	/// </summary>
	public bool UpstreamDescriptionIsVisible => isDistributionEquipment;

	private bool upstreamDescriptionTextIsEnabled { get; set; }

	public bool UpstreamDescriptionTextIsEnabled
	{
		get
		{
			return upstreamDescriptionTextIsEnabled;
		}
		set
		{
			upstreamDescriptionTextIsEnabled = value;
			RaisePropertyChanged("UpstreamDescriptionTextIsEnabled");
		}
	}

	private bool upstreamDescriptionTextIsFocused { get; set; }

	public bool UpstreamDescriptionTextIsFocused
	{
		get
		{
			return upstreamDescriptionTextIsFocused;
		}
		set
		{
			if (IgnoreSave_UpdatingField)
			{
				return;
			}
			if (upstreamDescriptionTextIsFocused == value)
			{
				upstreamDescriptionTextIsFocused = !value;
				RaisePropertyChanged("UpstreamDescriptionTextIsFocused");
			}
			upstreamDescriptionTextIsFocused = value;
			RaisePropertyChanged("UpstreamDescriptionTextIsFocused");
		}
	}

	/// <summary>
	/// The combo box is always enabled.
	/// </summary>
	public bool UpstreamDescriptionComboBoxIsEnabled => true;

	/// <summary>
	/// This is the label of the pulldown option used when neither the shared-parameter flag nor the
	/// custom flag is set.
	/// </summary>
	private string sEquipmentName => "Equipment name";

	/// <summary>
	/// The shared-parameter flag is checked first, so it takes priority over the custom flag. For
	/// example, a type with both flags set reads as the shared-parameter option.
	/// </summary>
	private string GetUpstreamDescriptionPulldownItemFromInfo(PanelListItem pli)
	{
		if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
		{
			return FamilyOptions.sSharedParameter_UseParameter;
		}
		if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription) == 1)
		{
			return "Custom";
		}
		return sEquipmentName;
	}

	private string GetUpstreamDescriptionFromInfo(PanelListItem pli)
	{
		return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription);
	}

	/// <summary>
	/// Builds the three-option pulldown, resolves the common choice across the selected types, and
	/// sets which of the text box or the shared-parameter button is visible.
	/// </summary>
	public List<string> UpstreamDescriptionItemSource
	{
		get
		{
			if (SelectedFamilyTypes.Count == 0)
			{
				return new List<string>();
			}
			IgnoreSave_UpdatingField = true;
			// Any Varies entry is inserted at index 0, ahead of these three options.
			List<string> list = new List<string> { sEquipmentName, "Custom", FamilyOptions.sSharedParameter_UseParameter };
			string text = GetUpstreamDescriptionPulldownItemFromInfo(FirstSelectedPanelListItem);
			if (!SelectedFamilyTypes.All((PanelListItem x) => GetUpstreamDescriptionPulldownItemFromInfo(x) == text))
			{
				text = EditMultiUtil.Varies;
				list.Insert(0, EditMultiUtil.Varies);
			}
			UpstreamDescriptionSelectedItem = text;
			UpstreamDescriptionTextIsVisible = false;
			UpstreamDescriptionSharedParameterIsVisible = false;
			if (text == EditMultiUtil.Varies)
			{
				UpstreamDescriptionSelectedItem = text;
				UpstreamDescriptionTextIsVisible = false;
				UpstreamDescriptionSharedParameterIsVisible = false;
			}
			if (text == sEquipmentName)
			{
				UpstreamDescriptionSelectedItem = text;
				UpstreamDescriptionTextIsVisible = false;
				UpstreamDescriptionSharedParameterIsVisible = false;
			}
			if (text == "Custom")
			{
				UpstreamDescriptionTextIsVisible = true;
				UpstreamDescriptionSharedParameterIsVisible = false;
				// Custom text is compared as an exact string across the selected types. If any
				// differ, the text box shows Varies.
				string upstreamDescription = GetUpstreamDescriptionFromInfo(FirstSelectedPanelListItem);
				if (!SelectedFamilyTypes.All((PanelListItem x) => GetUpstreamDescriptionFromInfo(x) == upstreamDescription))
				{
					upstreamDescription = EditMultiUtil.Varies;
				}
				UpstreamDescriptionText = upstreamDescription;
			}
			if (text == FamilyOptions.sSharedParameter_UseParameter)
			{
				UpstreamDescriptionTextIsVisible = false;
				UpstreamDescriptionSharedParameterIsVisible = true;
				// The first type's parameter string is read through its own InfoFamilyClassObject,
				// while the other types are read through infoFamily.
				string upstreamDescription_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter);
				if (SelectedFamilyTypes.All((PanelListItem x) => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter) == upstreamDescription_SharedParameter))
				{
					// When all types agree, a parameter object is built from the document, the
					// saved string and the full list of selected types.
					DMSharedParameterClass.ParameterClass parameterClass = new DMSharedParameterClass.ParameterClass();
					List<FamilyType> typeList = SelectedFamilyTypes.Select((PanelListItem x) => x.type).ToList();
					parameterClass.doc = model.doc;
					parameterClass.savedSharedParameterString = upstreamDescription_SharedParameter;
					parameterClass.typeList = typeList;
					upstreamDescriptionSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
					RaisePropertyChanged("UpstreamDescriptionSharedParameterText");
				}
				else
				{
					// When the types disagree, a placeholder named Varies is made and put into its
					// Varies state with SetValueToVaries, so the button text shows the mixed
					// state.
					DMSharedParameterClass dMSharedParameterClass = new DMSharedParameterClass();
					dMSharedParameterClass.Name = EditMultiUtil.Varies;
					dMSharedParameterClass.SetValueToVaries();
					upstreamDescriptionSharedParameterClassObject = dMSharedParameterClass;
					RaisePropertyChanged("UpstreamDescriptionSharedParameterText");
				}
			}
			IgnoreSave_UpdatingField = false;
			return list;
		}
	}

	private string upstreamDescriptionText { get; set; }

	/// <summary>
	/// The raw value is saved without stripping. Empty strings pass through, and only null is
	/// skipped by UpstreamDescriptionTextSave.
	/// </summary>
	public string UpstreamDescriptionText
	{
		get
		{
			return upstreamDescriptionText;
		}
		set
		{
			upstreamDescriptionText = value;
			SaveField(UpstreamDescriptionTextSave, value);
			RaisePropertyChanged("UpstreamDescriptionText");
		}
	}

	private string upstreamDescriptionSelectedItem { get; set; }

	/// <summary>
	/// The choice is saved first, and then the visibility of the text box and the parameter button
	/// is switched to match it.
	/// </summary>
	public string UpstreamDescriptionSelectedItem
	{
		get
		{
			return upstreamDescriptionSelectedItem;
		}
		set
		{
			upstreamDescriptionSelectedItem = value;
			SaveField(UpstreamDescriptionSave, value);
			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				UpstreamDescriptionTextIsVisible = false;
				UpstreamDescriptionSharedParameterIsVisible = true;
			}
			else if (value == "Custom")
			{
				UpstreamDescriptionTextIsVisible = true;
				UpstreamDescriptionSharedParameterIsVisible = false;
				UpstreamDescriptionTextIsEnabled = true;
				// Only the Custom choice enables and focuses the text box. The focus request is
				// ignored during an ItemSource refresh.
				UpstreamDescriptionTextIsFocused = true;
			}
			else
			{
				UpstreamDescriptionTextIsVisible = false;
				UpstreamDescriptionSharedParameterIsVisible = false;
			}
			RaisePropertyChanged("UpstreamDescriptionSelectedItem");
		}
	}

	private void UpstreamDescriptionInitValue(PanelListItem pli)
	{
		string upstreamDescriptionPulldownItemFromInfo = GetUpstreamDescriptionPulldownItemFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, UpstreamDescriptionSave, upstreamDescriptionPulldownItemFromInfo);
	}

	private void UpstreamDescriptionTextInitValue(PanelListItem pli)
	{
		string upstreamDescriptionFromInfo = GetUpstreamDescriptionFromInfo(pli);
		InitFamilyTypeState_Add(pli.type, UpstreamDescriptionTextSave, upstreamDescriptionFromInfo);
	}

	/// <summary>
	/// Both integer flags are written on every branch, so the precedence in
	/// GetUpstreamDescriptionPulldownItemFromInfo reads back the same choice. A null value writes
	/// nothing.
	/// </summary>
	private void UpstreamDescriptionSave(PanelListItem pli, string value)
	{
		if (value != null)
		{
			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				// Choosing the shared parameter clears the custom flag but keeps the stored custom
				// text.
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription, 0);
			}
			else if (value == "Custom")
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription, 1);
				// Choosing Custom resets the shared-parameter flag to standard input, so the
				// custom flag is what decides the reading.
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
			}
			else
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription, 0);
				// Choosing the equipment-name option also erases the stored custom description.
				infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription, "");
			}
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}
	}

	/// <summary>
	/// Stores the description text for one type. Null is skipped, but an empty string is written.
	/// </summary>
	private void UpstreamDescriptionTextSave(PanelListItem pli, string value)
	{
		if (value != null)
		{
			infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription, value);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}
	}

	private bool upstreamDescriptionSharedParameterIsVisible { get; set; }

	public bool UpstreamDescriptionSharedParameterIsVisible
	{
		get
		{
			return upstreamDescriptionSharedParameterIsVisible;
		}
		set
		{
			upstreamDescriptionSharedParameterIsVisible = value;
			RaisePropertyChanged("UpstreamDescriptionSharedParameterIsVisible");
		}
	}

	/// <summary>
	/// Backing field for UpstreamDescriptionTextIsVisible.
	/// </summary>
	private bool upstreamDescriptionextIsVisible { get; set; }

	public bool UpstreamDescriptionTextIsVisible
	{
		get
		{
			return upstreamDescriptionextIsVisible;
		}
		set
		{
			upstreamDescriptionextIsVisible = value;
			RaisePropertyChanged("UpstreamDescriptionTextIsVisible");
		}
	}

	private DMSharedParameterClass upstreamDescriptionSharedParameterClassObject { get; set; }

	/// <summary>
	/// Returns an empty string while no parameter object exists. The object is set by the
	/// ItemSource getter or by the picker.
	/// </summary>
	public string UpstreamDescriptionSharedParameterText
	{
		get
		{
			if (upstreamDescriptionSharedParameterClassObject == null)
			{
				return "";
			}
			return upstreamDescriptionSharedParameterClassObject.DialogDisplay;
		}
	}

	public bool UpstreamDescriptionSharedParameterIsEnabled => SharedParameterButtonIsEnabled;

	public ICommand UpstreamDescriptionSharedParameter_Click { get; set; }

	/// <summary>
	/// Opens the picker pre-selected with the current parameter's Name. The parameter object must
	/// already exist, which happens once the ItemSource getter has taken the shared-parameter
	/// branch.
	/// </summary>
	public void UpstreamDescriptionSharedParameter(object obj)
	{
		SelectSharedParamModel selectSharedParamModel = new SelectSharedParamModel(model.doc, upstreamDescriptionSharedParameterClassObject.Name);
		SelectSharedParamViewModel selectSharedParamViewModel = new SelectSharedParamViewModel(selectSharedParamModel);
		SelectSharedParamView selectSharedParamView = new SelectSharedParamView(selectSharedParamViewModel);
		if (selectSharedParamView.ShowDialog().GetValueOrDefault())
		{
			upstreamDescriptionSharedParameterClassObject = selectSharedParamModel.SelectedParameter;
			RaisePropertyChanged("UpstreamDescriptionSharedParameterText");
			// SaveField receives the Name, but UpstreamDescriptionSharedParameterSave writes the
			// object's SaveString instead.
			SaveField(UpstreamDescriptionSharedParameterSave, upstreamDescriptionSharedParameterClassObject.Name);
		}
	}

	/// <summary>
	/// The value argument is unused. The stored string is taken from
	/// upstreamDescriptionSharedParameterClassObject.
	/// </summary>
	private void UpstreamDescriptionSharedParameterSave(PanelListItem pli, string value)
	{
		infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter, upstreamDescriptionSharedParameterClassObject.SaveString);
		infoFamily.SaveDuringTransaction();
		infoFamily = null;
	}

	/// <summary>
	/// The upstream prefix controls are shown only for distribution equipment.
	/// </summary>
	public bool UpstreamPrefixIsVisible => isDistributionEquipment;

	private bool upstreamPrefixTextIsEnabled { get; set; }

	public bool UpstreamPrefixTextIsEnabled
	{
		get
		{
			return upstreamPrefixTextIsEnabled;
		}
		set
		{
			upstreamPrefixTextIsEnabled = value;
			RaisePropertyChanged("UpstreamPrefixTextIsEnabled");
		}
	}

	private bool upstreamPrefixTextIsFocused { get; set; }

	public bool UpstreamPrefixTextIsFocused
	{
		get
		{
			return upstreamPrefixTextIsFocused;
		}
		set
		{
			if (IgnoreSave_UpdatingField)
			{
				return;
			}
			if (upstreamPrefixTextIsFocused == value)
			{
				upstreamPrefixTextIsFocused = !value;
				RaisePropertyChanged("UpstreamPrefixTextIsFocused");
			}
			upstreamPrefixTextIsFocused = value;
			RaisePropertyChanged("UpstreamPrefixTextIsFocused");
		}
	}

	public bool UpstreamPrefixComboBoxIsEnabled => true;

	/// <summary>
	/// Only two states exist here. A matching shared-parameter flag reads as the parameter option,
	/// and anything else reads as standard input.
	/// </summary>
	private string GetUpstreamPrefixPulldownItemFromInfo(PanelListItem pli)
	{
		if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
		{
			return FamilyOptions.sSharedParameter_UseParameter;
		}
		return FamilyOptions.sSharedParameter_StandardInput;
	}

	private string GetUpstreamPrefixFromInfo(PanelListItem pli)
	{
		return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix);
	}

	/// <summary>
	/// This follows the upstream description pattern, but with two options. Standard input shows
	/// the prefix text, compared as exact strings.
	/// </summary>
	public List<string> UpstreamPrefixItemSource
	{
		get
		{
			if (SelectedFamilyTypes.Count == 0)
			{
				return new List<string>();
			}
			IgnoreSave_UpdatingField = true;
			// Standard input comes first, so a Varies entry inserted at index 0 precedes both
			// options.
			List<string> list = new List<string>
			{
				FamilyOptions.sSharedParameter_StandardInput,
				FamilyOptions.sSharedParameter_UseParameter
			};
			string text = GetUpstreamPrefixPulldownItemFromInfo(FirstSelectedPanelListItem);
			if (!SelectedFamilyTypes.All((PanelListItem x) => GetUpstreamPrefixPulldownItemFromInfo(x) == text))
			{
				text = EditMultiUtil.Varies;
				list.Insert(0, EditMultiUtil.Varies);
			}
			UpstreamPrefixSelectedItem = text;
			UpstreamPrefixTextIsVisible = false;
			UpstreamPrefixSharedParameterIsVisible = false;
			if (text == EditMultiUtil.Varies)
			{
				UpstreamPrefixSelectedItem = text;
				UpstreamPrefixTextIsVisible = false;
				UpstreamPrefixSharedParameterIsVisible = false;
			}
			if (text == FamilyOptions.sSharedParameter_StandardInput)
			{
				UpstreamPrefixTextIsVisible = true;
				UpstreamPrefixSharedParameterIsVisible = false;
				// If the selected types hold different prefix strings, the text box shows Varies.
				string upstreamPrefix = GetUpstreamPrefixFromInfo(FirstSelectedPanelListItem);
				if (!SelectedFamilyTypes.All((PanelListItem x) => GetUpstreamPrefixFromInfo(x) == upstreamPrefix))
				{
					upstreamPrefix = EditMultiUtil.Varies;
				}
				UpstreamPrefixText = upstreamPrefix;
			}
			if (text == FamilyOptions.sSharedParameter_UseParameter)
			{
				UpstreamPrefixTextIsVisible = false;
				UpstreamPrefixSharedParameterIsVisible = true;
				// The first type's saved parameter string is compared with each selected type's
				// string. Only full agreement builds a real parameter object; otherwise a Varies
				// placeholder is used.
				string upstreamPrefix_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter);
				if (SelectedFamilyTypes.All((PanelListItem x) => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter) == upstreamPrefix_SharedParameter))
				{
					DMSharedParameterClass.ParameterClass parameterClass = new DMSharedParameterClass.ParameterClass();
					List<FamilyType> typeList = SelectedFamilyTypes.Select((PanelListItem x) => x.type).ToList();
					parameterClass.doc = model.doc;
					parameterClass.savedSharedParameterString = upstreamPrefix_SharedParameter;
					parameterClass.typeList = typeList;
					upstreamPrefixSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
					RaisePropertyChanged("UpstreamPrefixSharedParameterText");
				}
				else
				{
					DMSharedParameterClass dMSharedParameterClass = new DMSharedParameterClass();
					dMSharedParameterClass.Name = EditMultiUtil.Varies;
					dMSharedParameterClass.SetValueToVaries();
					upstreamPrefixSharedParameterClassObject = dMSharedParameterClass;
					RaisePropertyChanged("UpstreamPrefixSharedParameterText");
				}
			}
			IgnoreSave_UpdatingField = false;
			return list;
		}
	}

	private string upstreamPrefixText { get; set; }

	/// <summary>
	/// The value is stored and saved unchanged, with no stripping, before the change notification
	/// is raised.
	/// </summary>
	public string UpstreamPrefixText
	{
		get
		{
			return upstreamPrefixText;
		}
		set
		{
			upstreamPrefixText = value;
			SaveField(UpstreamPrefixTextSave, value);
			RaisePropertyChanged("UpstreamPrefixText");
		}
	}

	/// <summary>
	/// Backing field for the upstream prefix pulldown choice.
	/// </summary>
	private string upstreamPrefixSelectedItem { get; set; }
}
