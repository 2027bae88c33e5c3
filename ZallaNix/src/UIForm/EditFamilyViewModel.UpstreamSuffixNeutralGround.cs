/*
 * Backs the upstream prefix, upstream suffix, neutral and ground settings of an edit dialog for
 * one or more selected family types. Each setting pairs a pulldown with either a text box or a
 * shared-parameter picker. The item-source getters read every selected type, collapse matching
 * values to one entry or to EditMultiUtil.Varies, and set the visibility flags. Setters hand a
 * per-type save method to SaveField; each save writes into infoFamily, calls SaveDuringTransaction
 * and then sets infoFamily to null. IgnoreSave_UpdatingField is raised while the item sources fill
 * in, and the focus setters return early while it is set.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
	public partial class EditFamilyViewModel : ViewModelBase
	{
		/// <summary>
		/// The setter calls SaveField before switching visibility. Only the use-parameter option
		/// shows the picker. Every other value, Varies included, shows the text box and requests
		/// focus.
		/// </summary>
		public string UpstreamPrefixSelectedItem
		{
			get
			{
				return upstreamPrefixSelectedItem;
			}
			set
			{
				upstreamPrefixSelectedItem = value;
				SaveField(UpstreamPrefixSave, value);

				if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					UpstreamPrefixTextIsVisible = false;
					UpstreamPrefixSharedParameterIsVisible = true;
				}
				else
				{
					UpstreamPrefixTextIsVisible = true;
					UpstreamPrefixSharedParameterIsVisible = false;
					UpstreamPrefixTextIsEnabled = true;
					UpstreamPrefixTextIsFocused = true;
				}
				RaisePropertyChanged(nameof(UpstreamPrefixSelectedItem));
			}
		}

		/// <summary>
		/// Records the starting pulldown choice for this type under pli.type, with
		/// UpstreamPrefixSave as the callback for that state.
		/// </summary>
		void UpstreamPrefixInitValue(PanelListItem pli)
		{
			string selectedItem = GetUpstreamPrefixPulldownItemFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, UpstreamPrefixSave, selectedItem);
		}

		void UpstreamPrefixTextInitValue(PanelListItem pli)
		{
			string text = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix);
			InitFamilyTypeState_Add(pli.type, UpstreamPrefixTextSave, text);
		}

		/// <summary>
		/// A null value writes nothing. Choosing the use-parameter option also clears the stored
		/// prefix text to "". Any other non-null value stores the standard-input flag and leaves
		/// the text as it was.
		/// </summary>
		void UpstreamPrefixSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
				infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix, "");
			}
			else
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
			}
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Stores the text exactly as given; only null is skipped.
		/// </summary>
		void UpstreamPrefixTextSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix, value);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		bool upstreamPrefixSharedParameterIsVisible { get; set; }
		public bool UpstreamPrefixSharedParameterIsVisible
		{
			get
			{
				return upstreamPrefixSharedParameterIsVisible;
			}
			set
			{
				upstreamPrefixSharedParameterIsVisible = value;
				RaisePropertyChanged(nameof(UpstreamPrefixSharedParameterIsVisible));
			}
		}

		/// <summary>
		/// Backing field for UpstreamPrefixTextIsVisible.
		/// </summary>
		bool upstreamPrefixextIsVisible { get; set; }
		public bool UpstreamPrefixTextIsVisible
		{
			get
			{
				return upstreamPrefixextIsVisible;
			}
			set
			{
				upstreamPrefixextIsVisible = value;
				RaisePropertyChanged(nameof(UpstreamPrefixTextIsVisible));
			}
		}


		/// <summary>
		/// Stays null until a parameter is picked, so the display text below falls back to "" for a
		/// null object.
		/// </summary>
		DMSharedParameterClass upstreamPrefixSharedParameterClassObject { get; set; }
		public string UpstreamPrefixSharedParameterText
		{
			get
			{
				if (upstreamPrefixSharedParameterClassObject == null)
					return "";
				return upstreamPrefixSharedParameterClassObject.DialogDisplay;
			}
		}

		/// <summary>
		/// Mirrors SharedParameterButtonIsEnabled, so the prefix picker and the other picker
		/// buttons enable together.
		/// </summary>
		public bool UpstreamPrefixSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

		public ICommand UpstreamPrefixSharedParameter_Click { get; set; }
		/// <summary>
		/// The dialog is seeded with the current object's Name, so the object must be non-null
		/// before this runs. State changes only when ShowDialog returns true: the picked parameter
		/// replaces the object, the display text refreshes, and SaveField runs the save for each
		/// type.
		/// </summary>
		public void UpstreamPrefixSharedParameter(object obj)
		{
			SelectSharedParamModel selectModel = new SelectSharedParamModel(model.doc, upstreamPrefixSharedParameterClassObject.Name);
			SelectSharedParamViewModel selectViewModel = new SelectSharedParamViewModel(selectModel);
			SelectSharedParamView selectView = new SelectSharedParamView(selectViewModel);

			if (selectView.ShowDialog() == true)
			{
				upstreamPrefixSharedParameterClassObject = selectModel.SelectedParameter;
				RaisePropertyChanged(nameof(UpstreamPrefixSharedParameterText));
				SaveField(UpstreamPrefixSharedParameterSave, upstreamPrefixSharedParameterClassObject.Name);
			}
		}

		/// <summary>
		/// Ignores value and writes the object's SaveString instead, so the object must already be
		/// set when SaveField invokes this.
		/// </summary>
		void UpstreamPrefixSharedParameterSave(PanelListItem pli, string value)
		{
			infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter, upstreamPrefixSharedParameterClassObject.SaveString);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Shown only when isDistributionEquipment is true.
		/// </summary>
		public bool UpstreamSuffixIsVisible { get { return isDistributionEquipment; } }

		bool upstreamSuffixTextIsEnabled { get; set; }
		public bool UpstreamSuffixTextIsEnabled
		{
			get { return upstreamSuffixTextIsEnabled; }
			set
			{
				upstreamSuffixTextIsEnabled = value;
				RaisePropertyChanged(nameof(UpstreamSuffixTextIsEnabled));
			}
		}

		bool upstreamSuffixTextIsFocused { get; set; }
		/// <summary>
		/// Returns early while the item source is populating, so the focus requests made by
		/// UpstreamSuffixSelectedItem during population have no effect. If the new value equals the
		/// current one, the setter first flips the field and raises a change. For example, setting
		/// true while already true raises false and then true, so a binding sees a fresh change and
		/// focuses the box again.
		/// </summary>
		public bool UpstreamSuffixTextIsFocused
		{
			get { return upstreamSuffixTextIsFocused; }
			set
			{
				if (IgnoreSave_UpdatingField)
					return;

				if (upstreamSuffixTextIsFocused == value)
				{
					upstreamSuffixTextIsFocused = !value;
					RaisePropertyChanged(nameof(UpstreamSuffixTextIsFocused));
				}

				upstreamSuffixTextIsFocused = value;
				RaisePropertyChanged(nameof(UpstreamSuffixTextIsFocused));
			}
		}

		/// <summary>
		/// The suffix pulldown is always enabled, unlike the picker button.
		/// </summary>
		public bool UpstreamSuffixComboBoxIsEnabled { get { return true; } }

		/// <summary>
		/// Only the use-parameter flag maps to the use-parameter option. Every other stored int
		/// reads as standard input.
		/// </summary>
		string GetUpstreamSuffixPulldownItemFromInfo(PanelListItem pli)
		{
			if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
				return FamilyOptions.sSharedParameter_UseParameter;
			else
				return FamilyOptions.sSharedParameter_StandardInput;
		}

		string GetUpstreamSuffixFromInfo(PanelListItem pli)
		{
			return infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix);
		}

		/// <summary>
		/// An empty selection returns an empty list and touches no state. Otherwise the first
		/// selected type sets the expected choice, and any mismatch inserts Varies at index 0 and
		/// selects it. Example: with three types, two on standard input and one on a parameter, the
		/// list becomes [Varies, standard, use-parameter] and both editors stay hidden.
		/// </summary>
		public List<string> UpstreamSuffixItemSource
		{
			get
			{
				if (SelectedFamilyTypes.Count == 0)
					return new List<string>();

				IgnoreSave_UpdatingField = true;

				List<string> suffixPulldownItems = new List<string>() { FamilyOptions.sSharedParameter_StandardInput, FamilyOptions.sSharedParameter_UseParameter };

				string selectedItem = GetUpstreamSuffixPulldownItemFromInfo(FirstSelectedPanelListItem);

				if (!SelectedFamilyTypes.All(x => GetUpstreamSuffixPulldownItemFromInfo(x) == selectedItem))
				{
					selectedItem = EditMultiUtil.Varies;
					suffixPulldownItems.Insert(0, EditMultiUtil.Varies);
				}

				// Going through the public setter also calls SaveField and sets the visibility
				// flags. The two lines after it hide both editors so the branches below decide
				// what shows.
				UpstreamSuffixSelectedItem = selectedItem;
				UpstreamSuffixTextIsVisible = false;
				UpstreamSuffixSharedParameterIsVisible = false;

				if (selectedItem == EditMultiUtil.Varies)
				{
					UpstreamSuffixSelectedItem = selectedItem;
					UpstreamSuffixTextIsVisible = false;
					UpstreamSuffixSharedParameterIsVisible = false;
				}

				// The text box shows a single suffix when every selected type stores the same
				// string, and Varies otherwise.
				if (selectedItem == FamilyOptions.sSharedParameter_StandardInput)
				{
					UpstreamSuffixTextIsVisible = true;
					UpstreamSuffixSharedParameterIsVisible = false;

					string upstreamSuffix = GetUpstreamSuffixFromInfo(FirstSelectedPanelListItem);

					if (!SelectedFamilyTypes.All(x => GetUpstreamSuffixFromInfo(x) == upstreamSuffix))
					{
						upstreamSuffix = EditMultiUtil.Varies;
					}
					UpstreamSuffixText = upstreamSuffix;
				}

				// The first type's saved string is read through its own InfoFamilyClassObject,
				// while the comparison reads each type through infoFamily.
				if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
				{
					UpstreamSuffixTextIsVisible = false;
					UpstreamSuffixSharedParameterIsVisible = true;
					string upstreamSuffix_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter);
					if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter) == upstreamSuffix_SharedParameter))
					{
						// When all types agree, the shared-parameter object is built from the
						// document, the saved string and the list of every selected type.
						DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
						var typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
						pc.doc = model.doc;
						pc.savedSharedParameterString = upstreamSuffix_SharedParameter;
						pc.typeList = typeList;
						upstreamSuffixSharedParameterClassObject = new DMSharedParameterClass(pc);
						RaisePropertyChanged(nameof(UpstreamSuffixSharedParameterText));
					}
					else
					{
						// When the types differ, the picker shows a placeholder named Varies, and
						// SetValueToVaries is called on it.
						upstreamSuffixSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
						upstreamSuffixSharedParameterClassObject.SetValueToVaries();
						RaisePropertyChanged(nameof(UpstreamSuffixSharedParameterText));
					}
				}

				// Cleared before returning so that later user edits save normally.
				IgnoreSave_UpdatingField = false;

				return suffixPulldownItems;
			}
		}

		string upstreamSuffixText { get; set; }
		/// <summary>
		/// Unlike the neutral and ground text setters, this one saves before raising the change and
		/// does not strip a negative sign.
		/// </summary>
		public string UpstreamSuffixText
		{
			get
			{
				return upstreamSuffixText;
			}
			set
			{
				upstreamSuffixText = value;
				SaveField((x, y) => UpstreamSuffixTextSave(x, y), value);
				RaisePropertyChanged(nameof(UpstreamSuffixText));
			}
		}

		string upstreamSuffixSelectedItem { get; set; }
		/// <summary>
		/// Same flow as the prefix setter. While the item source populates, the focus request does
		/// nothing because the focus setter ignores it.
		/// </summary>
		public string UpstreamSuffixSelectedItem
		{
			get
			{
				return upstreamSuffixSelectedItem;
			}
			set
			{
				upstreamSuffixSelectedItem = value;
				SaveField(UpstreamSuffixSave, value);

				if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					UpstreamSuffixTextIsVisible = false;
					UpstreamSuffixSharedParameterIsVisible = true;
				}
				else
				{
					UpstreamSuffixTextIsVisible = true;
					UpstreamSuffixSharedParameterIsVisible = false;
					UpstreamSuffixTextIsEnabled = true;
					UpstreamSuffixTextIsFocused = true;
				}
				RaisePropertyChanged(nameof(UpstreamSuffixSelectedItem));
			}
		}

		/// <summary>
		/// Registers the starting suffix choice for this type under pli.type, with
		/// UpstreamSuffixSave as its callback.
		/// </summary>
		void UpstreamSuffixInitValue(PanelListItem pli)
		{
			string selectedItem = GetUpstreamSuffixPulldownItemFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, UpstreamSuffixSave, selectedItem);
		}

		/// <summary>
		/// Registers the stored suffix text for this type, with UpstreamSuffixTextSave as its
		/// callback.
		/// </summary>
		void UpstreamSuffixTextInitValue(PanelListItem pli)
		{
			string text = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix);
			InitFamilyTypeState_Add(pli.type, UpstreamSuffixTextSave, text);
		}

		/// <summary>
		/// A null value writes nothing. The use-parameter option also clears the stored suffix text
		/// to "". Any other value stores the standard-input flag.
		/// </summary>
		void UpstreamSuffixSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			if (value == FamilyOptions.sSharedParameter_UseParameter)
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
				infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix, "");
			}
			else
			{
				infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
			}
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Stores the suffix text as given; only null is skipped.
		/// </summary>
		void UpstreamSuffixTextSave(PanelListItem pli, string value)
		{
			if (value == null)
				return;

			infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix, value);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		bool upstreamSuffixSharedParameterIsVisible { get; set; }
		public bool UpstreamSuffixSharedParameterIsVisible
		{
			get
			{
				return upstreamSuffixSharedParameterIsVisible;
			}
			set
			{
				upstreamSuffixSharedParameterIsVisible = value;
				RaisePropertyChanged(nameof(UpstreamSuffixSharedParameterIsVisible));
			}
		}

		/// <summary>
		/// Backing field for UpstreamSuffixTextIsVisible.
		/// </summary>
		bool upstreamSuffixextIsVisible { get; set; }
		public bool UpstreamSuffixTextIsVisible
		{
			get
			{
				return upstreamSuffixextIsVisible;
			}
			set
			{
				upstreamSuffixextIsVisible = value;
				RaisePropertyChanged(nameof(UpstreamSuffixTextIsVisible));
			}
		}

		/// <summary>
		/// Set either by the item source, as a real or Varies object, or by the picker dialog. The
		/// display text returns "" while it is null.
		/// </summary>
		DMSharedParameterClass upstreamSuffixSharedParameterClassObject { get; set; }
		public string UpstreamSuffixSharedParameterText
		{
			get
			{
				if (upstreamSuffixSharedParameterClassObject == null)
					return "";
				return upstreamSuffixSharedParameterClassObject.DialogDisplay;
			}
		}

		public bool UpstreamSuffixSharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

		public ICommand UpstreamSuffixSharedParameter_Click { get; set; }
		/// <summary>
		/// Dereferences the object's Name to seed the dialog, so the item source or an earlier pick
		/// must have set the object first. Only a confirmed dialog replaces the object and saves
		/// it.
		/// </summary>
		public void UpstreamSuffixSharedParameter(object obj)
		{
			SelectSharedParamModel selectModel = new SelectSharedParamModel(model.doc, upstreamSuffixSharedParameterClassObject.Name);
			SelectSharedParamViewModel selectViewModel = new SelectSharedParamViewModel(selectModel);
			SelectSharedParamView selectView = new SelectSharedParamView(selectViewModel);

			if (selectView.ShowDialog() == true)
			{
				upstreamSuffixSharedParameterClassObject = selectModel.SelectedParameter;
				RaisePropertyChanged(nameof(UpstreamSuffixSharedParameterText));
				SaveField(UpstreamSuffixSharedParameterSave, upstreamSuffixSharedParameterClassObject.Name);
			}
		}

		/// <summary>
		/// Writes the object's SaveString and ignores the value argument.
		/// </summary>
		void UpstreamSuffixSharedParameterSave(PanelListItem pli, string value)
		{
			infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter, upstreamSuffixSharedParameterClassObject.SaveString);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Shown only when isDistributionEquipment is true.
		/// </summary>
		public bool NeutralIsVisible { get { return isDistributionEquipment; } }

		bool neutralTextIsEnabled { get; set; }
		public bool NeutralTextIsEnabled
		{
			get
			{
				return neutralTextIsEnabled;
			}
			set
			{
				neutralTextIsEnabled = value;
				RaisePropertyChanged(nameof(NeutralTextIsEnabled));
			}
		}

		bool neutralTextIsFocused { get; set; }
		/// <summary>
		/// Follows the same re-notify rule as the suffix focus: it is ignored during population,
		/// and an unchanged value is flipped and restored so the binding sees a change.
		/// </summary>
		public bool NeutralTextIsFocused
		{
			get { return neutralTextIsFocused; }
			set
			{
				if (IgnoreSave_UpdatingField)
					return;

				if (neutralTextIsFocused == value)
				{
					neutralTextIsFocused = !value;
					RaisePropertyChanged(nameof(NeutralTextIsFocused));
				}

				neutralTextIsFocused = value;
				RaisePropertyChanged(nameof(NeutralTextIsFocused));
			}
		}

		bool neutralTextIsVisible { get; set; }
		public bool NeutralTextIsVisible
		{
			get
			{
				return neutralTextIsVisible;
			}
			set
			{
				neutralTextIsVisible = value;
				RaisePropertyChanged(nameof(NeutralTextIsVisible));
			}
		}

		/// <summary>
		/// Stored ints 0, 1 and 2 map to the three fixed options. Any other int, such as 3 or 7,
		/// reads as Custom.
		/// </summary>
		string GetNeutralPulldownItemFromInfo(PanelListItem pli)
		{
			int iNeutralValue = infoFamily.GetInt(pli.ixFamilyType, DistributionEquipmentField.iNeutral);
			if (iNeutralValue == 0)
			{
				return "Same as phase";
			}
			else if (iNeutralValue == 1)
			{
				return "Double phase";
			}
			else if (iNeutralValue == 2)
			{
				return "None";
			}
			else
				return "Custom";
		}

		string GetNeutralFromInfo(PanelListItem pli)
		{
			string savedValue = infoFamily.GetString(pli.ixFamilyType, DistributionEquipmentField.sNeutralSize);
			return savedValue;
		}

		/// <summary>
		/// Builds the four-option list, or adds Varies in front when the selected types disagree.
		/// The size text box is enabled and shown only when every type is Custom. Its text becomes
		/// Varies when the stored sizes differ.
		/// </summary>
		public List<string> NeutralItemSource
		{
			get
			{
				if (SelectedFamilyTypes.Count == 0)
					return new List<string>();

				IgnoreSave_UpdatingField = true;

				List<string> pulldownItems = new List<string>() { "Same as phase", "Double phase", "None", "Custom" };

				string selectedItem = GetNeutralPulldownItemFromInfo(FirstSelectedPanelListItem);

				if (!SelectedFamilyTypes.All(x => GetNeutralPulldownItemFromInfo(x) == selectedItem))
				{
					selectedItem = EditMultiUtil.Varies;
					pulldownItems.Insert(0, EditMultiUtil.Varies);
				}

				NeutralSelectedItem = selectedItem;
				NeutralTextIsEnabled = false;
				NeutralTextIsVisible = false;

				if (selectedItem == "Custom")
				{
					NeutralTextIsEnabled = true;
					NeutralTextIsVisible = true;

					string neutral = GetNeutralFromInfo(FirstSelectedPanelListItem);

					if (!SelectedFamilyTypes.All(x => GetNeutralFromInfo(x) == neutral))
					{
						neutral = EditMultiUtil.Varies;
					}
					NeutralText = neutral;
				}

				IgnoreSave_UpdatingField = false;

				return pulldownItems;
			}
		}

		string neutralSelectedItem { get; set; }
		/// <summary>
		/// Visibility is set before SaveField here, which is the reverse of the suffix setter. Any
		/// value other than Custom, Varies included, disables and hides the size box.
		/// </summary>
		public string NeutralSelectedItem
		{
			get
			{
				return neutralSelectedItem;
			}
			set
			{
				neutralSelectedItem = value;
				if (value == "Custom")
				{
					NeutralTextIsEnabled = true;
					NeutralTextIsVisible = true;
					NeutralTextIsFocused = true;
				}
				else
				{
					NeutralTextIsEnabled = false;
					NeutralTextIsVisible = false;
				}
				SaveField(NeutralSave, value);
				RaisePropertyChanged(nameof(NeutralSelectedItem));
			}
		}

		/// <summary>
		/// Registers the starting neutral choice for this type, with NeutralSave as its callback.
		/// </summary>
		void NeutralInitValue(PanelListItem pli)
		{
			string selectedItem = GetNeutralPulldownItemFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, NeutralSave, selectedItem);
		}

		/// <summary>
		/// Starts at 3 and overrides it only for the three fixed labels. Custom, Varies and null
		/// therefore all store 3. Example: "None" stores 2, which GetNeutralPulldownItemFromInfo
		/// reads back as "None".
		/// </summary>
		void NeutralSave(PanelListItem pli, string value)
		{
			int iValueToSave = 3;
			if (value == "Same as phase")
			{
				iValueToSave = 0;
			}
			if (value == "Double phase")
			{
				iValueToSave = 1;
			}
			if (value == "None")
			{
				iValueToSave = 2;
			}

			infoFamily.SetInt(pli.ixFamilyType, DistributionEquipmentField.iNeutral, iValueToSave);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		string neutralText { get; set; }
		/// <summary>
		/// The value goes through DMUtil.StripNegativeSign before it is stored, so the field, the
		/// change notification and the save all use the stripped text.
		/// </summary>
		public string NeutralText
		{
			get
			{
				return neutralText;
			}
			set
			{
				value = DMUtil.StripNegativeSign(value);
				neutralText = value;
				RaisePropertyChanged(nameof(NeutralText));
				SaveField(NeutralTextSave, value);
			}
		}

		/// <summary>
		/// Registers the stored neutral size for this type, with NeutralTextSave as its callback.
		/// </summary>
		void NeutralTextInitValue(PanelListItem pli)
		{
			string text = GetNeutralFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, NeutralTextSave, text);
		}

		/// <summary>
		/// Only the empty string is skipped; any other value, null included, goes on to SetString.
		/// </summary>
		void NeutralTextSave(PanelListItem pli, string value)
		{
			if (value == "")
				return;

			infoFamily.SetString(pli.ixFamilyType, DistributionEquipmentField.sNeutralSize, value);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Shown only when isDistributionEquipment is true.
		/// </summary>
		public bool GroundIsVisible { get { return isDistributionEquipment; } }

		bool groundTextIsEnabled { get; set; }
		public bool GroundTextIsEnabled
		{
			get
			{
				return groundTextIsEnabled;
			}
			set
			{
				groundTextIsEnabled = value;
				RaisePropertyChanged(nameof(GroundTextIsEnabled));
			}
		}

		bool groundTextIsFocused { get; set; }
		/// <summary>
		/// Same re-notify rule as the other focus setters: it is ignored during population, and an
		/// unchanged value is flipped and restored.
		/// </summary>
		public bool GroundTextIsFocused
		{
			get { return groundTextIsFocused; }
			set
			{
				if (IgnoreSave_UpdatingField)
					return;

				if (groundTextIsFocused == value)
				{
					groundTextIsFocused = !value;
					RaisePropertyChanged(nameof(GroundTextIsFocused));
				}

				groundTextIsFocused = value;
				RaisePropertyChanged(nameof(GroundTextIsFocused));
			}
		}

		bool groundTextIsVisible { get; set; }
		public bool GroundTextIsVisible
		{
			get
			{
				return groundTextIsVisible;
			}
			set
			{
				groundTextIsVisible = value;
				RaisePropertyChanged(nameof(GroundTextIsVisible));
			}
		}

		/// <summary>
		/// Ground uses 4 for the automatic option, 0 to 2 for the fixed options, and treats any
		/// other int as Custom.
		/// </summary>
		string GetGroundPulldownItemFromInfo(PanelListItem pli)
		{
			int iNeutralValue = infoFamily.GetInt(pli.ixFamilyType, DistributionEquipmentField.iGround);


			if (iNeutralValue == 4)
			{
				return "Size automatically";
			}
			else if (iNeutralValue == 0)
			{
				return "NEC 250.122 Equipment";
			}
			else if (iNeutralValue == 1)
			{
				return "NEC 250.102 Service";
			}
			else if (iNeutralValue == 2)
			{
				return "None";
			}
			else
				return "Custom";
		}

		string GetGroundFromInfo(PanelListItem pli)
		{
			string savedValue = infoFamily.GetString(pli.ixFamilyType, DistributionEquipmentField.sGroundSize);
			return savedValue;
		}

		/// <summary>
		/// Same pattern as NeutralItemSource over five options: Varies is added when the types
		/// disagree. The size box shows only for Custom, with Varies when the stored sizes differ.
		/// </summary>
		public List<string> GroundItemSource
		{
			get
			{
				if (SelectedFamilyTypes.Count == 0)
					return new List<string>();

				IgnoreSave_UpdatingField = true;

				List<string> groundPulldownItems = new List<string>() { "Size automatically", "NEC 250.122 Equipment", "NEC 250.102 Service", "None", "Custom" };

				string selectedItem = GetGroundPulldownItemFromInfo(FirstSelectedPanelListItem);

				if (!SelectedFamilyTypes.All(x => GetGroundPulldownItemFromInfo(x) == selectedItem))
				{
					selectedItem = EditMultiUtil.Varies;
					groundPulldownItems.Insert(0, EditMultiUtil.Varies);
				}

				GroundSelectedItem = selectedItem;
				GroundTextIsEnabled = false;
				GroundTextIsVisible = false;

				if (selectedItem == "Custom")
				{
					GroundTextIsEnabled = true;
					GroundTextIsVisible = true;

					string ground = GetGroundFromInfo(FirstSelectedPanelListItem);

					if (!SelectedFamilyTypes.All(x => GetGroundFromInfo(x) == ground))
					{
						ground = EditMultiUtil.Varies;
					}
					GroundText = ground;
				}

				IgnoreSave_UpdatingField = false;

				return groundPulldownItems;
			}
		}

		string groundSelectedItem { get; set; }
		/// <summary>
		/// Any value other than Custom, Varies included, disables and hides the size box before the
		/// choice is saved.
		/// </summary>
		public string GroundSelectedItem
		{
			get
			{
				return groundSelectedItem;
			}
			set
			{
				groundSelectedItem = value;
				if (value == "Custom")
				{
					GroundTextIsEnabled = true;
					GroundTextIsVisible = true;
					GroundTextIsFocused = true;
				}
				else
				{
					GroundTextIsEnabled = false;
					GroundTextIsVisible = false;
				}
				SaveField(GroundSave, value);
				RaisePropertyChanged(nameof(GroundSelectedItem));
			}
		}

		/// <summary>
		/// Registers the starting ground choice for this type, with GroundSave as its callback.
		/// </summary>
		void GroundInitValue(PanelListItem pli)
		{
			string selectedItem = GetGroundPulldownItemFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, GroundSave, selectedItem);
		}

		/// <summary>
		/// Defaults to 3 for Custom and any unmatched label. Example: "Size automatically" stores
		/// 4, which GetGroundPulldownItemFromInfo reads back as the same label.
		/// </summary>
		void GroundSave(PanelListItem pli, string value)
		{
			int iValueToSave = 3;
			if (value == "Size automatically")
			{
				iValueToSave = 4;
			}
			if (value == "NEC 250.122 Equipment")
			{
				iValueToSave = 0;
			}
			if (value == "NEC 250.102 Service")
			{
				iValueToSave = 1;
			}
			if (value == "None")
			{
				iValueToSave = 2;
			}

			infoFamily.SetInt(pli.ixFamilyType, DistributionEquipmentField.iGround, iValueToSave);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		string groundText { get; set; }
		/// <summary>
		/// Strips a negative sign before storing, notifying and saving, the same as NeutralText.
		/// </summary>
		public string GroundText
		{
			get
			{
				return groundText;
			}
			set
			{
				value = DMUtil.StripNegativeSign(value);
				groundText = value;
				RaisePropertyChanged(nameof(GroundText));
				SaveField(GroundTextSave, value);
			}
		}

		/// <summary>
		/// Registers the stored ground size for this type, with GroundTextSave as its callback.
		/// </summary>
		void GroundTextInitValue(PanelListItem pli)
		{
			string text = GetGroundFromInfo(pli);
			InitFamilyTypeState_Add(pli.type, GroundTextSave, text);
		}

		/// <summary>
		/// Skips only the empty string before writing the size.
		/// </summary>
		void GroundTextSave(PanelListItem pli, string value)
		{
			if (value == "")
				return;

			infoFamily.SetString(pli.ixFamilyType, DistributionEquipmentField.sGroundSize, value);
			infoFamily.SaveDuringTransaction();
			infoFamily = null;
		}

		/// <summary>
		/// Branch-circuit devices use the branch-circuit check, and everything else uses the
		/// distribution-equipment check.
		/// </summary>
		public void CheckIfSingleLineGraphicExists()
		{
			if (isBrachCircuitDevice)
			{
				CheckIfBranchCircuitSingleLineGraphicsExists();
			}
			else
				CheckIfDistributionEquipmentSingleLineGraphicsExists();
		}
	}
}
