/*
 * Part of the panel edit view model that lets the user view and change feeder details for one or
 * several selected panels: custom conduit size, parallel runs, feeder id, and neutral and ground
 * conductor sizes. Each field follows one pattern: an InitValue method registers the panel's
 * current value with InitPanelState_Add together with a Save delegate, and the bound property
 * setter sends the user's value through SaveField with that same delegate. The Save delegates
 * write into the panel's InfoPanelClassObject and call SaveDuringTransaction. When several panels
 * disagree, getters show EditMultiUtil.Varies. The neutral and ground lists also offer a
 * family-default entry taken from the distribution equipment family.
 */
using Autodesk.Revit.DB;
using ZallaNix.UIForm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{

	public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
	{

		/// <summary>
		/// Registers the panel's stored custom conduit size string so CustomConduitSizeSave can
		/// later write a new value back for this panel.
		/// </summary>
		private void CustomConduitSizeInitValue(PanelListItem pli)
		{
			string value = pli.InfoPanelClassObject.GetString("sxCustomConduitSize");
			InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(CustomConduitSizeSave), value);
		}

		/// <summary>
		/// Writes the text as given, with no parsing or validation, and then persists the panel's
		/// element info.
		/// </summary>
		private void CustomConduitSizeSave(PanelListItem pli, string value)
		{
			DMElementInfo info = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetString("sxCustomConduitSize", value);
			info.SaveDuringTransaction();
		}
		/// <summary>
		/// Shows the first selected panel's parallel-run count, or Varies when a multi-selection
		/// holds different counts. With no selection it shows an empty string.
		/// </summary>
		public string CustomParallelRunsText
		{
			get
			{
				if (FirstSelectedPanelListItem == null)
				{
					return "";
				}
				int iCustomParallelRunsFirstSelection = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iCustomParallelRuns");
				// SinglePanel skips the comparison. Otherwise every selected panel must match the
				// first one; for example counts 2, 2, 3 give Varies.
				bool SameAsFirstSelectedPanel = SinglePanel || SelectedPanels.All((PanelListItem x) => x.InfoPanelClassObject.GetInt("iCustomParallelRuns") == iCustomParallelRunsFirstSelection);
				if (!SameAsFirstSelectedPanel)
				{
					return EditMultiUtil.Varies;
				}
				return iCustomParallelRunsFirstSelection.ToString();
			}
			set
			{
				// After saving, the feeder on the electrical system is refreshed so it reflects
				// the new run count.
				SaveField(new Action<PanelListItem, string>(CustomParallelRunsTextSave), value);
				RaisePropertyChanged("CustomParallelRunsText");
				UpdateElectricalSystemFeeder();
			}
		}

		/// <summary>
		/// The starting value is stored as text because every Save delegate in this pattern takes a
		/// string.
		/// </summary>
		private void CustomParallelRunsTextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(CustomParallelRunsTextSave), pli.InfoPanelClassObject.GetInt("iCustomParallelRuns").ToString());
		}

		private void CustomParallelRunsTextSave(PanelListItem pli, string iCustomParallelRuns)
		{
			DMElementInfo info = pli.InfoPanelClassObject.Info;
			// The text is parsed with DMUtil.atoi and its absolute value is stored, so a negative
			// result is written as its positive count.
			pli.InfoPanelClassObject.SetInt("iCustomParallelRuns", Math.Abs(DMUtil.atoi(iCustomParallelRuns)));
			info.SaveDuringTransaction();
		}
		/// <summary>
		/// Same multi-selection rule as CustomParallelRunsText, but compares the stored feeder id
		/// strings exactly, so the comparison is case-sensitive.
		/// </summary>
		public string CustomFeederIdText
		{
			get
			{
				if (FirstSelectedPanelListItem == null)
				{
					return "";
				}
				String sCustomFeederIdFirstSelection = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomFeederId");
				bool SameAsFirstSelectedPanel = SinglePanel || SelectedPanels.All((PanelListItem x) => x.InfoPanelClassObject.GetString("sCustomFeederId") == sCustomFeederIdFirstSelection);
				if (!SameAsFirstSelectedPanel)
				{
					return EditMultiUtil.Varies;
				}
				return sCustomFeederIdFirstSelection;
			}
			set
			{
				// Changing the feeder id refreshes the one-line view rather than the feeder
				// sizing.
				SaveField(new Action<PanelListItem, string>(CustomFeederIdTextSave), value);
				RaisePropertyChanged("CustomFeederIdText");
				UpdateOneLine();
			}
		}

		/// <summary>
		/// Registers the stored feeder id as this panel's starting value, paired with
		/// CustomFeederIdTextSave.
		/// </summary>
		private void CustomFeederIdTextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(CustomFeederIdTextSave), pli.InfoPanelClassObject.GetString("sCustomFeederId"));
		}

		private void CustomFeederIdTextSave(PanelListItem pli, string sCustomFeederId)
		{
			DMElementInfo info = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetString("sCustomFeederId", sCustomFeederId);
			info.SaveDuringTransaction();
		}

        /// <summary>
        /// Raises no change event itself; SizeNeutralItemSource sets it and then raises
        /// SizeNeutralIsEnabled by name.
        /// </summary>
        public bool SizeNeutralIsEnabled { get; set; }

        /// <summary>
        /// The neutral size list is hidden whenever the selected panels have a custom feeder.
        /// </summary>
        public bool SizeNeutralListVisible => !SelectedPanelsHaveCustomFeeder;

        /// <summary>
        /// Builds the neutral choices and, as a side effect, sets SizeNeutralSelectedItem and
        /// SizeNeutralIsEnabled to match the selection. Entries are added with Insert(0), so the
        /// last one added comes first. A typical result is: family default, Same as phase, Double
        /// phase, then every wire size name.
        /// </summary>
        public List<string> SizeNeutralItemSource
        {
            get
            {
                // The selected-item assignments below run through the setter, which calls
                // SaveField. Each return path releases the guard taken here, with the lock value
                // it returned.
                bool _recursive_loop_lock2 = TurnOn_IgnoreSave_UpdatingField();

                List<string> result = (from x in Model.WireSizesAll
                                       select x.sName).ToList();
                // If no selected panel has a neutral, the list is reduced to the single None entry
                // and disabled.
                if (SelectedPanels.All((PanelListItem x) => !DistributionEquipment.HasNeutral(x.fi)))
                {
                    result = new List<string> { PanelEditViewModel.Display_Strings.sNeutralNone };
                    SizeNeutralSelectedItem = PanelEditViewModel.Display_Strings.sNeutralNone;
                    SizeNeutralIsEnabled = false;
                    RaisePropertyChanged("SizeNeutralIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                    return result;
                }
                // A mix of panels with and without a neutral, or a mix of custom and non-custom
                // feeders, cannot be edited together. The list then holds only Varies and is
                // disabled.
                if ((SelectedPanels.Any((PanelListItem x) => !DistributionEquipment.HasNeutral(x.fi)) && SelectedPanels.Any((PanelListItem x) => DistributionEquipment.HasNeutral(x.fi))) || SelectedPanelsHaveMixedCustomFeeder)
                {
                    result = new List<string> { EditMultiUtil.Varies };
                    SizeNeutralSelectedItem = EditMultiUtil.Varies;
                    SizeNeutralIsEnabled = false;
                    RaisePropertyChanged("SizeNeutralIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                    return result;
                }
                SizeNeutralIsEnabled = true;
                RaisePropertyChanged("SizeNeutralIsEnabled");
                // Inserted in reverse order so that Same as phase ends up first and Double phase
                // second, ahead of the wire sizes.
                result.Insert(0, PanelEditViewModel.Display_Strings.sNeutralDoublePhase);
                result.Insert(0, PanelEditViewModel.Display_Strings.sNeutralSameAsPhase);
                int iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");
                int iSizeNeutral_instance;
                string sxWireSizeNeutral_instance;
                int iSizeNeutral_family;
                string sxWireSizeNeutral_family;
                int iIsNeutralConductor_family;
                string sxNeutralMultiplier_family;
                // The first selected panel supplies the reference instance code and the reference
                // family code. The codes of the other panels are compared against these below.
                DistributionEquipment.GetNeutral(FirstSelectedPanelInfo, FirstSelectedFamilyInstance, out iSizeNeutral_instance, out sxWireSizeNeutral_instance, out iSizeNeutral_family, out sxWireSizeNeutral_family, out iIsNeutralConductor_family, out sxNeutralMultiplier_family);
                // The family-default option is offered only when every selected panel's device
                // type has the distribution equipment bit set.
                bool SelectedPanels_IsFamilyType = SelectedPanels.All((PanelListItem x) => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                if (SelectedPanels_IsFamilyType)
                {
                    // If any panel's family neutral code differs from the first panel's, the code
                    // becomes -1. No branch below matches -1, so the family-default label stays
                    // Varies.
                    foreach (PanelListItem panel in SelectedPanels)
                    {
                        int iSizeNeutral_instance2;
                        string sxWireSizeNeutral_instance2;
                        int iSizeNeutral_family2;
                        string sxWireSizeNeutral_family2;
                        int iIsNeutralConductor_family2;
                        string sxNeutralMultiplier_family2;
                        DistributionEquipment.GetNeutral(panel.InfoFamilyClassObject.Info, panel.fi, out iSizeNeutral_instance2, out sxWireSizeNeutral_instance2, out iSizeNeutral_family2, out sxWireSizeNeutral_family2, out iIsNeutralConductor_family2, out sxNeutralMultiplier_family2);
                        if (iSizeNeutral_family2 != iSizeNeutral_family)
                        {
                            iSizeNeutral_family = -1;
                            break;
                        }
                    }
                    string familyOptionText = EditMultiUtil.Varies;
                    // Family codes are paired: 0/4 is same as phase, 1/5 is double phase, 2/6 is
                    // none, and 3/7 is an explicit size taken from the family wire size string.
                    if (iSizeNeutral_family == 0 || iSizeNeutral_family == 4)
                    {
                        familyOptionText = PanelEditViewModel.Display_Strings.sNeutralSameAsPhase;
                    }
                    else if (iSizeNeutral_family == 1 || iSizeNeutral_family == 5)
                    {
                        familyOptionText = PanelEditViewModel.Display_Strings.sNeutralDoublePhase;
                    }
                    else if (iSizeNeutral_family == 2 || iSizeNeutral_family == 6)
                    {
                        familyOptionText = PanelEditViewModel.Display_Strings.sNeutralNone;
                    }
                    else if (iSizeNeutral_family == 3 || iSizeNeutral_family == 7)
                    {
                        familyOptionText = sxWireSizeNeutral_family;
                    }

                    // The family-default entry is prepended last, so it becomes the first item in
                    // the list.
                    result.Insert(0, DMFamily.FamilyDefault(familyOptionText));
                }
                // True when each panel's stored code is one of the four family-default constants
                // (same as phase, double phase, none, or value). The negated conjunction plus the
                // final equality together express that membership test.
                bool SelectedPanels_family_all = SelectedPanels.All((PanelListItem x) => !(x.InfoPanelClassObject.GetInt("iSizeNeutral") != Circuit.iSizeNeutralSameAsPhase_familyDefault && x.InfoPanelClassObject.GetInt("iSizeNeutral") != Circuit.iSizeNeutralDoublePhase_familyDefault && x.InfoPanelClassObject.GetInt("iSizeNeutral") != Circuit.iSizeNeutralNone_familyDefault) || x.InfoPanelClassObject.GetInt("iSizeNeutral") == Circuit.iSizeNeutralValue_familyDefault);
                bool SelectedPanels_same = SelectedPanels.All((PanelListItem x) => x.InfoPanelClassObject.GetInt("iSizeNeutral") == iSizeNeutral_instance);
                // When all panels use family defaults, the selection is result.First(), which is
                // the family-default entry prepended just above.
                if (SelectedPanels_IsFamilyType && SelectedPanels_family_all)
                {
                    SizeNeutralSelectedItem = result.First();
                }
                else if (SelectedPanels_same)
                {
                    // Maps the shared instance code to its display string. Codes 2 and 6 have no
                    // branch here, so the selected item keeps its previous value.
                    if (iSizeNeutral_instance == 0 || iSizeNeutral_instance == 4)
                    {
                        SizeNeutralSelectedItem = PanelEditViewModel.Display_Strings.sNeutralSameAsPhase;
                    }
                    else if (iSizeNeutral_instance == 1 || iSizeNeutral_instance == 5)
                    {
                        SizeNeutralSelectedItem = PanelEditViewModel.Display_Strings.sNeutralDoublePhase;
                    }
                    else if (iSizeNeutral_instance == 3 || iSizeNeutral_instance == 7)
                    {
                        SizeNeutralSelectedItem = sxWireSizeNeutral_instance;
                    }
                }
                else
                {
                    // Differing instance codes add a Varies entry at the very top and select it.
                    result.Insert(0, EditMultiUtil.Varies);
                    SizeNeutralSelectedItem = EditMultiUtil.Varies;
                }
                TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                return result;
            }
        }

        /// <summary>
        /// The setter saves to every affected panel through SaveField and then recomputes the
        /// feeder size. The item source getter also assigns it while the ignore-save guard is on.
        /// </summary>
        public string SizeNeutralSelectedItem
		{
			get
			{
				return _SizeNeutralSelectedItem;
			}
			set
			{
				_SizeNeutralSelectedItem = value;
				SaveField(new Action<PanelListItem, string>(SizeNeutralSave), value);
				RaisePropertyChanged("SizeNeutralSelectedItem");
				UpdateFeederSize_and_More();
			}
		}

		/// <summary>
		/// Converts the stored neutral code into the string the list would show. For distribution
		/// equipment, codes 4 to 7 become family-default strings; otherwise 0/4, 1/5 and 3/7 map to
		/// plain choices. Any other code leaves the value empty.
		/// </summary>
		private void SizeNeutralInitValue(PanelListItem pli)
		{
			int iSizeNeutral_instance = pli.InfoPanelClassObject.GetInt("iSizeNeutral");
			string sxWireSizeNeutral_instance = pli.InfoPanelClassObject.GetString("sxWireSizeNeutral");
			// Tests the distribution equipment bit of the family's iDeviceType, the same test the
			// item source uses.
			bool IsFamilyType = (pli.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0;
			string initValue = "";
			if (IsFamilyType && iSizeNeutral_instance == 4)
			{
				initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sNeutralSameAsPhase);
			}
			else if (IsFamilyType && iSizeNeutral_instance == 5)
			{
				initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sNeutralDoublePhase);
			}
			else if (IsFamilyType && iSizeNeutral_instance == 6)
			{
				initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sNeutralNone);
			}
			else if (IsFamilyType && iSizeNeutral_instance == 7)
			{
				// For family code 7 the label comes from the family's wire size string, not from
				// the instance's own string.
				DistributionEquipment.GetNeutral(pli.InfoPanelClassObject.Info, pli.fi, out var _, out var _, out var iSizeNeutral_family, out var sxWireSizeNeutral_family, out var iIsNeutralConductor_family, out var sxNeutralMultiplier_family);
				initValue = DMFamily.FamilyDefault(sxWireSizeNeutral_family);
			}
			else if (iSizeNeutral_instance == 0 || iSizeNeutral_instance == 4)
			{
				initValue = PanelEditViewModel.Display_Strings.sNeutralSameAsPhase;
			}
			else if (iSizeNeutral_instance == 1 || iSizeNeutral_instance == 5)
			{
				initValue = PanelEditViewModel.Display_Strings.sNeutralDoublePhase;
			}
			else if (iSizeNeutral_instance == 3 || iSizeNeutral_instance == 7)
			{
				// The explicit size is read from the sxWireSizeNeutral_instance out value of
				// GetNeutral, not from the local string read above.
				DistributionEquipment.GetNeutral(pli.InfoPanelClassObject.Info, pli.fi, out var _, out var sxWireSizeNeutral_instance2, out var iSizeNeutral_family2, out var sxWireSizeNeutral_family2, out var iIsNeutralConductor_family2, out var sxNeutralMultiplier_family2);
				initValue = sxWireSizeNeutral_instance2;
			}
			InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(SizeNeutralSave), initValue);
		}

		/// <summary>
		/// Turns a display string back into the stored neutral code and wire size string.
		/// Family-default strings store the _familyDefault constants; plain strings store the
		/// instance constants.
		/// </summary>
		private void SizeNeutralSave(PanelListItem pli, string value)
		{
			DMElementInfo info = pli.InfoPanelClassObject.Info;
			// The family neutral code and the family wire size are needed by two of the
			// family-default branches below.
			DistributionEquipment.GetNeutral(info, pli.fi, out var iSizeNeutral_instance, out var sxWireSizeNeutral_instance, out var iSizeNeutral_family, out var sxWireSizeNeutral_family, out var iIsNeutralConductor_family, out var sxNeutralMultiplier_family);
			if (DMFamily.IsFamilyDefault(value))
			{
				value = DMFamily.RemoveFamilyDefault(value);
				// A family-default Varies writes the first-computed family code back for this
				// panel and clears the explicit size.
				if (value == EditMultiUtil.Varies)
				{
					pli.InfoPanelClassObject.SetInt("iSizeNeutral", iSizeNeutral_family);
					pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sNeutralNone)
				{
					pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralNone_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sNeutralSameAsPhase)
				{
					pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralSameAsPhase_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sNeutralDoublePhase)
				{
					pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralDoublePhase_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
					info.SaveDuringTransaction();
				}
				else
				{
					// Any other family-default label is treated as an explicit family size. It
					// stores the family's wire size string, not the label text.
					pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralValue_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", sxWireSizeNeutral_family);
					info.SaveDuringTransaction();
				}
			}
			else if (value == PanelEditViewModel.Display_Strings.sNeutralNone)
			{
				pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralNone);
				pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
				info.SaveDuringTransaction();
			}
			else if (value == PanelEditViewModel.Display_Strings.sNeutralSameAsPhase)
			{
				pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralSameAsPhase);
				pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
				info.SaveDuringTransaction();
			}
			else if (value == PanelEditViewModel.Display_Strings.sNeutralDoublePhase)
			{
				pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralDoublePhase);
				pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", "");
				info.SaveDuringTransaction();
			}
			else
			{
				// Any string that is not a known keyword is taken as a wire size name and stored
				// verbatim.
				pli.InfoPanelClassObject.SetInt("iSizeNeutral", Circuit.iSizeNeutralValue);
				pli.InfoPanelClassObject.SetString("sxWireSizeNeutral", value);
				info.SaveDuringTransaction();
			}
		}

        /// <summary>
        /// Like SizeNeutralIsEnabled, it is set and then announced by name from
        /// SizeGroundItemSource.
        /// </summary>
        public bool SizeGroundIsEnabled { get; set; }

        /// <summary>
        /// Builds the ground choices and sets SizeGroundSelectedItem and SizeGroundIsEnabled. It
        /// uses the same ignore-save guard and Insert(0) ordering as the neutral list.
        /// </summary>
        public List<string> SizeGroundItemSource
        {
            get
            {
                bool _recursive_loop_lock2 = TurnOn_IgnoreSave_UpdatingField();

                // A mix of custom and non-custom feeders disables the list and shows only Varies.
                if (SelectedPanelsHaveMixedCustomFeeder)
                {
                    List<string> list = new List<string> { EditMultiUtil.Varies };
                    SizeGroundSelectedItem = EditMultiUtil.Varies;
                    SizeGroundIsEnabled = false;
                    RaisePropertyChanged("SizeGroundIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                    return list;
                }
                SizeGroundIsEnabled = true;
                RaisePropertyChanged("SizeGroundIsEnabled");
                List<string> result = (from x in Model.WireSizesAll
                                       select x.sName).ToList();
                // After these four inserts the order is Automatic, Equipment, Service, None, then
                // the wire sizes.
                result.Insert(0, PanelEditViewModel.Display_Strings.sGroundNone);
                result.Insert(0, PanelEditViewModel.Display_Strings.sGroundService);
                result.Insert(0, PanelEditViewModel.Display_Strings.sGroundEquipment);
                result.Insert(0, PanelEditViewModel.Display_Strings.sGroundAutomatic);
                // With no selection, the plain list is returned without touching the selected
                // item.
                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                    return result;
                }
                int iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");
                int iSizeGround_instance;
                string sxWireSizeGround_instance;
                int iSizeGround_family;
                string sxWireSizeGround_family;
                int iIsGround_family;
                string sxGroundMultiplier_family;
                DistributionEquipment.GetGround(FirstSelectedPanelInfo, FirstSelectedFamilyInstance, out iSizeGround_instance, out sxWireSizeGround_instance, out iSizeGround_family, out sxWireSizeGround_family, out iIsGround_family, out sxGroundMultiplier_family);
                // For distribution equipment, the family-default text is compared across all
                // panels through GetGroundSizeFamilyDefault. Any difference turns the prepended
                // entry into the family-default form of Varies.
                if (SelectedPanels.All((PanelListItem x) => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0))
                {
                    string familyDefaultText = GetGroundSizeFamilyDefault(FirstSelectedPanelListItem);
                    if (!SelectedPanels.All((PanelListItem x) => GetGroundSizeFamilyDefault(x) == familyDefaultText))
                    {
                        familyDefaultText = EditMultiUtil.Varies;
                    }
                    result.Insert(0, DMFamily.FamilyDefault(familyDefaultText));
                }
                bool SelectedPanels_IsFamilyType = SelectedPanels.All((PanelListItem x) => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                // True when each panel's iSizeGround is one of the five family-default ground
                // constants, using the same membership idiom as the neutral check.
                bool SelectedPanels_family_all = SelectedPanels.All((PanelListItem x) => !(x.InfoPanelClassObject.GetInt("iSizeGround") != Circuit.iSizeGroundAutomatic_familyDefault && x.InfoPanelClassObject.GetInt("iSizeGround") != Circuit.iSizeGroundEquipment_familyDefault && x.InfoPanelClassObject.GetInt("iSizeGround") != Circuit.iSizeGroundService_familyDefault && x.InfoPanelClassObject.GetInt("iSizeGround") != Circuit.iSizeGroundNone_familyDefault) || x.InfoPanelClassObject.GetInt("iSizeGround") == Circuit.iSizeGroundValue_familyDefault);
                bool SelectedPanels_same = SelectedPanels.All((PanelListItem x) => x.InfoPanelClassObject.GetInt("iSizeGround") == iSizeGround_instance);
                if (SelectedPanels_IsFamilyType && SelectedPanels_family_all)
                {
                    SizeGroundSelectedItem = result.First();
                }
                else if (SelectedPanels_same)
                {
                    // Ground codes are paired: 4/5 automatic, 0/6 equipment, 1/7 service, 2/8
                    // none, and 3/9 explicit size.
                    if (iSizeGround_instance == 4 || iSizeGround_instance == 5)
                    {
                        SizeGroundSelectedItem = PanelEditViewModel.Display_Strings.sGroundAutomatic;
                    }
                    else if (iSizeGround_instance == 0 || iSizeGround_instance == 6)
                    {
                        SizeGroundSelectedItem = PanelEditViewModel.Display_Strings.sGroundEquipment;
                    }
                    else if (iSizeGround_instance == 1 || iSizeGround_instance == 7)
                    {
                        SizeGroundSelectedItem = PanelEditViewModel.Display_Strings.sGroundService;
                    }
                    else if (iSizeGround_instance == 2 || iSizeGround_instance == 8)
                    {
                        SizeGroundSelectedItem = PanelEditViewModel.Display_Strings.sGroundNone;
                    }
                    else if (iSizeGround_instance == 3 || iSizeGround_instance == 9)
                    {
                        SizeGroundSelectedItem = sxWireSizeGround_instance;
                    }
                }
                else
                {
                    // Differing instance codes put Varies at the top of the list and select it.
                    result.Insert(0, EditMultiUtil.Varies);
                    SizeGroundSelectedItem = EditMultiUtil.Varies;
                }
                TurnOff_IgnoreSave_UpdatingField(_recursive_loop_lock2);
                return result;
            }
        }

        /// <summary>
        /// Setting it saves through SizeGroundSave for each affected panel and then refreshes the
        /// feeder size.
        /// </summary>
        public string SizeGroundSelectedItem
        {
            get
            {
                return _SizeGroundSelectedItem;
            }
            set
            {
                _SizeGroundSelectedItem = value;
                SaveField(new Action<PanelListItem, string>(SizeGroundSave), value);
                RaisePropertyChanged("SizeGroundSelectedItem");
                UpdateFeederSize_and_More();
            }
        }

        /// <summary>
        /// The ground list is hidden under the same custom-feeder condition as the neutral list.
        /// </summary>
        public bool SizeGroundListVisible => !SelectedPanelsHaveCustomFeeder;

        /// <summary>
        /// For distribution equipment, codes 5 to 9 produce family-default strings. Otherwise the
        /// paired codes map to plain choices, and any unmatched code registers an empty string.
        /// </summary>
        private void SizeGroundInitValue(PanelListItem pli)
        {
            int iSizeGround_instance = pli.InfoPanelClassObject.GetInt("iSizeGround");
            string sxWireSizeGround_instance = pli.InfoPanelClassObject.GetString("sxWireSizeGround");
            bool IsFamilyType = (pli.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0;
            string initValue = "";
            // Code 4 is not in this family-default chain, so it falls through to the plain
            // Automatic label.
            if (IsFamilyType && iSizeGround_instance == 5)
            {
                initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sGroundAutomatic);
            }
            else if (IsFamilyType && iSizeGround_instance == 6)
            {
                initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sGroundEquipment);
            }
            else if (IsFamilyType && iSizeGround_instance == 7)
            {
                initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sGroundService);
            }
            else if (IsFamilyType && iSizeGround_instance == 8)
            {
                initValue = DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sGroundNone);
            }
            else if (IsFamilyType && iSizeGround_instance == 9)
            {
                DistributionEquipment.GetGround(pli.InfoPanelClassObject.Info, pli.fi, out var _, out var _, out var iSizeGround_family, out var sxWireSizeGround_family, out var iIsGround_family, out var sxGroundMultiplier_family);
                initValue = DMFamily.FamilyDefault(sxWireSizeGround_family);
            }
            else if (iSizeGround_instance == 4 || iSizeGround_instance == 5)
            {
                initValue = PanelEditViewModel.Display_Strings.sGroundAutomatic;
            }
            else if (iSizeGround_instance == 0 || iSizeGround_instance == 6)
            {
                initValue = PanelEditViewModel.Display_Strings.sGroundEquipment;
            }
            else if (iSizeGround_instance == 1 || iSizeGround_instance == 7)
            {
                initValue = PanelEditViewModel.Display_Strings.sGroundService;
            }
            else if (iSizeGround_instance == 2 || iSizeGround_instance == 8)
            {
                initValue = PanelEditViewModel.Display_Strings.sGroundNone;
            }
            else if (iSizeGround_instance == 3 || iSizeGround_instance == 9)
            {
                DistributionEquipment.GetGround(pli.InfoPanelClassObject.Info, pli.fi, out var _, out var sxWireSizeGround_instance2, out var iSizeGround_family2, out var sxWireSizeGround_family2, out var iIsGround_family2, out var sxGroundMultiplier_family2);
                initValue = sxWireSizeGround_instance2;
            }
            InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(SizeGroundSave), initValue);
        }

        /// <summary>
        /// The reverse of SizeGroundInitValue: it maps each display string to a ground code
        /// constant and clears or sets sxWireSizeGround.
        /// </summary>
        private void SizeGroundSave(PanelListItem pli, string value)
		{
			DMElementInfo info = pli.InfoPanelClassObject.Info;
			// Only the family code and the family wire size are kept; the other out values are
			// discarded.
			DistributionEquipment.GetGround(info, pli.fi, out var _, out var _, out var iSizeGround_family, out var sxWireSizeGround_family, out var _, out var _);
			if (DMFamily.IsFamilyDefault(value))
			{
				value = DMFamily.RemoveFamilyDefault(value);
				// A family-default Varies copies the family ground code onto this panel and clears
				// the explicit size.
				if (value == EditMultiUtil.Varies)
				{
					pli.InfoPanelClassObject.SetInt("iSizeGround", iSizeGround_family);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sGroundAutomatic)
				{
					pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundAutomatic_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sGroundEquipment)
				{
					pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundEquipment_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sGroundService)
				{
					pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundService_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
					info.SaveDuringTransaction();
				}
				else if (value == PanelEditViewModel.Display_Strings.sGroundNone)
				{
					pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundNone_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
					info.SaveDuringTransaction();
				}
				else
				{
					// An unrecognised family-default label stores the family's wire size string
					// under the value family-default code.
					pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundValue_familyDefault);
					pli.InfoPanelClassObject.SetString("sxWireSizeGround", sxWireSizeGround_family);
					info.SaveDuringTransaction();
				}
			}
			else if (value == PanelEditViewModel.Display_Strings.sGroundAutomatic)
			{
				pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundAutomatic);
				pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
				info.SaveDuringTransaction();
			}
			else if (value == PanelEditViewModel.Display_Strings.sGroundEquipment)
			{
				pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundEquipment);
				pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
				info.SaveDuringTransaction();
			}
			else if (value == PanelEditViewModel.Display_Strings.sGroundService)
			{
				pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundService);
				pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
				info.SaveDuringTransaction();
			}
			else if (value == PanelEditViewModel.Display_Strings.sGroundNone)
			{
				pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundNone);
				pli.InfoPanelClassObject.SetString("sxWireSizeGround", "");
				info.SaveDuringTransaction();
			}
			else
			{
				// A plain string that matches no keyword is stored as the explicit ground wire
				// size.
				pli.InfoPanelClassObject.SetInt("iSizeGround", Circuit.iSizeGroundValue);
				pli.InfoPanelClassObject.SetString("sxWireSizeGround", value);
				info.SaveDuringTransaction();
			}
		}

		private bool iGIsEnabled { get; set; }

		/// <summary>
		/// Unlike the neutral and ground flags, this setter raises its own change notification.
		/// </summary>
		public bool IGIsEnabled
		{
			get
			{
				return iGIsEnabled;
			}
			set
			{
				iGIsEnabled = value;
				RaisePropertyChanged("IGIsEnabled");
			}
		}

		/// <summary>
		/// Looks up this family type's IG setting by the symbol's type name. Setting 3 means a
		/// shared parameter supplies the value; its display text is returned when it can be built.
		/// </summary>
		private string GetIGFamilyDefault(PanelListItem pli)
		{
			DMElementInfo family_info = ElementInfo.GetFamilyInfo(pli.fi);
			int family_it = family_info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
			int iIG_family = family_info.GetInt(family_it, ElementInfo.FamilyFields.device_iIG);
			if (iIG_family == 3)
			{
				string sIG_SharedParameter = family_info.GetString(family_it, ElementInfo.FamilyFields.device_sIG_SharedParameter);
				// Any exception while reading the shared parameter is swallowed, and the method
				// falls back to the Yes/No result from ResolveDeviceIGFromFamily.
				try
				{
					return new DMSharedParameterClass(pli.fi, sIG_SharedParameter).DialogDisplay;
				}
				catch
				{
				}
			}
			// These are literal strings, whereas GetIG2FamilyDefault returns the Display_Strings
			// values.
			if (Circuit.ResolveDeviceIGFromFamily(family_info, pli.fi))
			{
				return "Yes";
			}
			return "No";
		}

		/// <summary>
		/// Uses the same shared-parameter shortcut as GetIGFamilyDefault, but the Yes/No answer
		/// comes from the iIG2_family argument instead of the family lookup.
		/// </summary>
		private string GetIG2FamilyDefault(PanelListItem pli, int iIG2_family)
		{
			DMElementInfo family_info = ElementInfo.GetFamilyInfo(pli.fi);
			int family_it = family_info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
			int iIG_family = family_info.GetInt(family_it, ElementInfo.FamilyFields.device_iIG);
			if (iIG_family == 3)
			{
				string sIG_SharedParameter = family_info.GetString(family_it, ElementInfo.FamilyFields.device_sIG_SharedParameter);
				try
				{
					return new DMSharedParameterClass(pli.fi, sIG_SharedParameter).DialogDisplay;
				}
				catch
				{
				}
			}
			// Codes 1 and 3 give Yes, and 0 and 2 give No. Any other value, such as -1, falls
			// through to Varies.
			if (iIG2_family == 1 || iIG2_family == 3)
			{
				return ZallaNix.UIForm.PanelEditViewModel.Display_Strings.Yes;
			}
			if (iIG2_family == 0 || iIG2_family == 2)
			{
				return ZallaNix.UIForm.PanelEditViewModel.Display_Strings.No;
			}
			return EditMultiUtil.Varies;
		}
	}
}
