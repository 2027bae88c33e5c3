/*
 * Builds and saves three multi-panel edit dropdowns: a second neutral size, a second ground size,
 * and a yes/no/shared-parameter setting stored as iIG2. Each ...ItemSource getter builds its
 * option list from the current SelectedPanels. It collapses to a single disabled Varies entry when
 * the selection is mixed, and it sets the matching SelectedItem and IsEnabled properties as a side
 * effect. Each SelectedItem setter hands the value to SaveField with the group's Save method,
 * raises change notification and calls UpdateFeederSize_and_More2. The InitValue methods register
 * each panel's starting display string and Save callback with InitPanelState_Add. The Save methods
 * turn a display string back into an integer code plus wire-size string on the panel's info and
 * call SaveDuringTransaction.
 */
using Autodesk.Revit.DB;
using ZallaNix;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Neutral 2
        // SizeNeutral2
        public List<string> SizeNeutral2ItemSource
        {
            // Builds the neutral-2 option list and, as a side effect, assigns
            // SizeNeutral2SelectedItem and SizeNeutral2IsEnabled to match the selection. Three
            // early exits return a single disabled entry: none when no panel has a neutral, Varies
            // when panels disagree on having one, and Varies when
            // SelectedPanelsHaveMixedCustomFeeder2 is true. Otherwise it returns the wire sizes
            // with the fixed neutral choices in front. A family-default entry and a Varies entry
            // may be added at the very front.
            get
            {
                // The returned value is passed back to TurnOff_IgnoreSave_UpdatingField on every
                // exit path below. The selected-item assignments made while building the list
                // therefore run under the ignore state, which is then restored. Any new return
                // statement must do the same.
                bool ignoreAndTurnBackOn = TurnOn_IgnoreSave_UpdatingField();
                var itemSource = Model.WireSizesAll.Select(x => x.sName).ToList();
                // All() over an empty selection is true, so with no panels selected this branch is
                // taken and the list holds only the none entry.
                if (SelectedPanels.All(
                    x => !DistributionEquipment.HasNeutral(x.fi)))
                {
                    itemSource = new List<string>() { Display_Strings.sNeutralNone };
                    SizeNeutral2SelectedItem = Display_Strings.sNeutralNone;
                    SizeNeutral2IsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }

                // This point is reached only when at least one selected panel has a neutral. The
                // condition is true when another selected panel lacks one.
                if (SelectedPanels.Any(
                    x => !DistributionEquipment.HasNeutral(x.fi)) &&
                    SelectedPanels.Any(
                    x => DistributionEquipment.HasNeutral(x.fi)))
                {
                    itemSource = new List<string>() { EditMultiUtil.Varies };
                    SizeNeutral2SelectedItem = EditMultiUtil.Varies;
                    SizeNeutral2IsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }

                if (SelectedPanelsHaveMixedCustomFeeder2)
                {
                    itemSource = new List<string>() { EditMultiUtil.Varies };
                    SizeNeutral2SelectedItem = EditMultiUtil.Varies;
                    SizeNeutral2IsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }

                // Only the normal path enables the combo; every early return above leaves it
                // disabled.
                SizeNeutral2IsEnabled = true;
                RaisePropertyChanged("SizeNeutral2IsEnabled");
                // Each insert goes to index 0, so the second insert ends up first. For example,
                // wire sizes [A, B] become [same-as-phase, double-phase, A, B].
                itemSource.Insert(0, Display_Strings.sNeutralDoublePhase);
                itemSource.Insert(0, Display_Strings.sNeutralSameAsPhase);



                int iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");
                int iSizeNeutral2_instance;
                string sxWireSizeNeutral2_instance;
                int iSizeNeutral2_type;
                string sxWireSizeNeutral2_type;
                int iSizeNeutral2;
                string sxWireSizeNeutral2;
                // Reads the first selected panel's instance, type and combined neutral-2 values.
                // Its instance and type codes are the reference the other selected panels are
                // compared against below.
                DistributionEquipment.GetNeutral2(FirstSelectedPanelInfo, FirstSelectedFamilyInstance, out iSizeNeutral2_instance, out sxWireSizeNeutral2_instance, out iSizeNeutral2_type, out sxWireSizeNeutral2_type, out iSizeNeutral2, out sxWireSizeNeutral2);


                // Tests the distribution-equipment bit of each panel's iDeviceType. Only when
                // every panel has it is a family-default entry put in front of the list.
                bool areAllCustomFeeder = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);

                if (areAllCustomFeeder)
                {
                    foreach (PanelListItem item in SelectedPanels)
                    {
                        int iSizeNeutral2TypeSelected;
                        string sxWireSizeNeutral2TypeSelected;
                        int iSizeNeutral2Selected;
                        string sxWireSizeNeutral2Selected;

                        // For each panel only the type code is compared with the first panel's
                        // type code; the other out values are not used.
                        DistributionEquipment.GetNeutral2(item.InfoFamilyClassObject.Info, item.fi,
                            out _, out _, out iSizeNeutral2TypeSelected, out sxWireSizeNeutral2TypeSelected, out iSizeNeutral2Selected, out sxWireSizeNeutral2Selected);

                        //if the type value differs for even one
                        if (iSizeNeutral2TypeSelected != iSizeNeutral2_type)
                        {
                            // -1 matches none of the code branches below, so sSizeNeutral2Family
                            // stays Varies and the front entry becomes a family default of Varies.
                            iSizeNeutral2_type = -1;
                            break;
                        }
                    }
                    // Codes four apart give the same text. For example, 1 and 5 both give
                    // double-phase. For 3 or 7 the type's own wire-size string is used instead of
                    // a fixed label.
                    string sSizeNeutral2Family = EditMultiUtil.Varies;
                    if (iSizeNeutral2_type == 0 || iSizeNeutral2_type == 4)
                    {
                        sSizeNeutral2Family = Display_Strings.sNeutralSameAsPhase;
                    }
                    else if (iSizeNeutral2_type == 1 || iSizeNeutral2_type == 5)
                    {
                        sSizeNeutral2Family = Display_Strings.sNeutralDoublePhase;
                    }
                    else if (iSizeNeutral2_type == 2 || iSizeNeutral2_type == 6)
                    {
                        sSizeNeutral2Family = Display_Strings.sNeutralNone;
                    }
                    else if (iSizeNeutral2_type == 3 || iSizeNeutral2_type == 7)
                    {
                        sSizeNeutral2Family = sxWireSizeNeutral2_type;
                    }

                    // This is the last insert at index 0, so the family-default entry sits at the
                    // very front and is what itemSource.First() returns below.
                    itemSource.Insert(0, DMFamily.FamilyDefault(sSizeNeutral2Family));
                }

                // Same test as areAllCustomFeeder, so it is true exactly when the family-default
                // entry was inserted above.
                bool areAllBasedOnFamily = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                // True for a panel whose iSizeNeutral2 is one of the family-default codes for
                // same-as-phase, double-phase or none, or the family-default value code.
                bool areAllBasedOnInstance = SelectedPanels.All(
                    x => !(x.InfoPanelClassObject.GetInt("iSizeNeutral2") != Circuit.iSizeNeutralSameAsPhase_familyDefault
                    && x.InfoPanelClassObject.GetInt("iSizeNeutral2") != Circuit.iSizeNeutralDoublePhase_familyDefault
                    && x.InfoPanelClassObject.GetInt("iSizeNeutral2") != Circuit.iSizeNeutralNone_familyDefault)
                    || x.InfoPanelClassObject.GetInt("iSizeNeutral2") == Circuit.iSizeNeutralValue_familyDefault);

                // Compares every panel's stored iSizeNeutral2 with the first panel's instance code
                // from GetNeutral2.
                bool areTheSame = SelectedPanels.All(
                    x => x.InfoPanelClassObject.GetInt("iSizeNeutral2") == iSizeNeutral2_instance);

                // When every panel is a distribution-equipment panel using a family-default code,
                // the family-default entry at the front is selected.
                if (areAllBasedOnFamily && areAllBasedOnInstance)
                {
                    //SizeNeutral2SelectedItem = first item, default to value in family
                    SizeNeutral2SelectedItem = itemSource.First();
                }
                else if (areTheSame)
                {
                    // The instance code is paired the same way as the type code above. For 3 or 7
                    // the combined sxWireSizeNeutral2 from GetNeutral2 is shown rather than the
                    // instance string.
                    if (iSizeNeutral2_instance == 0 || iSizeNeutral2_instance == 4)
                    {
                        SizeNeutral2SelectedItem = Display_Strings.sNeutralSameAsPhase;
                    }
                    else if (iSizeNeutral2_instance == 1 || iSizeNeutral2_instance == 5)
                    {
                        SizeNeutral2SelectedItem = Display_Strings.sNeutralDoublePhase;
                    }
                    else if (iSizeNeutral2_instance == 3 || iSizeNeutral2_instance == 7)
                    {
                        SizeNeutral2SelectedItem = sxWireSizeNeutral2;
                    }
                }
                else
                {
                    //keep itemSource.First() but also add varies to the front
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    SizeNeutral2SelectedItem = EditMultiUtil.Varies;
                }
                // The ignore state is restored only after every selected-item assignment on this
                // path.
                TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                return itemSource;
            }
        }
        /// <summary>
        /// Every assignment, including those made inside the item-source getter, writes through
        /// SaveField with SizeNeutral2Save. It then raises change notification and recomputes
        /// feeder data with UpdateFeederSize_and_More2. Setting this property therefore has effects
        /// beyond storing the string.
        /// </summary>
        public string SizeNeutral2SelectedItem
        {
            get
            {
                return _sizeNeutral2SelectedItem;
            }
            set
            {
                _sizeNeutral2SelectedItem = value;
                SaveField(SizeNeutral2Save, value);
                RaisePropertyChanged("SizeNeutral2SelectedItem");
                UpdateFeederSize_and_More2();
            }
        }
        /// <summary>
        /// Registers a panel's starting neutral-2 display string with InitPanelState_Add, keyed by
        /// its family instance and paired with SizeNeutral2Save. On distribution-equipment panels,
        /// codes 4 to 7 become family-default strings. Otherwise codes 0 and 4 show same-as-phase,
        /// 1 and 5 show double-phase, and 3 and 7 show the instance wire size.
        /// </summary>
        private void SizeNeutral2InitValue(PanelListItem pli)
        {
            int iSizeNeutral2_instance;
            int iSizeNeutral2_type;
            int iSizeNeutral2 = pli.InfoPanelClassObject.GetInt("iSizeNeutral2");

            string sxWireSizeNeutral2_instance;
            string sxWireSizeNeutral2_type;
            string sxWireSizeNeutral2 = pli.InfoPanelClassObject.GetString("sxWireSizeNeutral2");

            bool IsCustomFeeder = (pli.InfoFamilyClassObject.GetInt("iDeviceType")
                        & FamilyOptions.iDevice_distributionEquipment) != 0;

            string neutral2Selected = "";
            // The custom-feeder checks run first so that codes 4 and 5 on such panels get the
            // family-default wording. On other panels the same codes fall through to the plain
            // branches further down.
            if (IsCustomFeeder && iSizeNeutral2 == 4)
            {
                neutral2Selected = DMFamily.FamilyDefault(Display_Strings.sNeutralSameAsPhase);
            }
            else if (IsCustomFeeder && iSizeNeutral2 == 5)
            {
                neutral2Selected = DMFamily.FamilyDefault(Display_Strings.sNeutralDoublePhase);
            }
            else if (IsCustomFeeder && iSizeNeutral2 == 6)
            {
                neutral2Selected = DMFamily.FamilyDefault(Display_Strings.sNeutralNone);
            }
            else if (IsCustomFeeder && iSizeNeutral2 == 7)
            {
                int iSizeNeutral2_instance_DoesNotMatter;
                string sxWireSizeNeutral2_instance_DoesNotMatter;
                int iSizeNeutral2_type_DoesNotMatter;
                string sxWireSizeNeutral2_typeDefault;
                int iSizeNeutral2_DoesNotMatter;
                string sxWireSizeNeutral2_DoesNotMatter;
                // Only the type-level wire size is used here. It is the family's value, so it is
                // wrapped as a family default.
                DistributionEquipment.GetNeutral2(
                    pli.InfoPanelClassObject.Info, pli.fi,
                    out iSizeNeutral2_instance_DoesNotMatter, out sxWireSizeNeutral2_instance_DoesNotMatter,
                    out iSizeNeutral2_type_DoesNotMatter, out sxWireSizeNeutral2_typeDefault,
                    out iSizeNeutral2_DoesNotMatter, out sxWireSizeNeutral2_DoesNotMatter);
                neutral2Selected = DMFamily.FamilyDefault(sxWireSizeNeutral2_typeDefault);
            }
            else if (iSizeNeutral2 == 0 || iSizeNeutral2 == 4)
            {
                neutral2Selected = Display_Strings.sNeutralSameAsPhase;
            }
            else if (iSizeNeutral2 == 1 || iSizeNeutral2 == 5)
            {
                neutral2Selected = Display_Strings.sNeutralDoublePhase;
            }
            else if (iSizeNeutral2 == 3 || iSizeNeutral2 == 7)
            {
                // Overwrites the locals, including iSizeNeutral2 and sxWireSizeNeutral2 read
                // earlier; neither is used after this call.
                DistributionEquipment.GetNeutral2(
                    pli.InfoPanelClassObject.Info, pli.fi,
                    out iSizeNeutral2_instance, out sxWireSizeNeutral2_instance,
                    out iSizeNeutral2_type, out sxWireSizeNeutral2_type,
                    out iSizeNeutral2, out sxWireSizeNeutral2);
                // Shows the instance wire size, not the combined sxWireSizeNeutral2 that the
                // item-source getter shows for the same codes.
                neutral2Selected = sxWireSizeNeutral2_instance;
            }
            InitPanelState_Add(pli.fi, SizeNeutral2Save, neutral2Selected);
        }
        /// <summary>
        /// Turns the chosen display string into an iSizeNeutral2 code and an sxWireSizeNeutral2
        /// string on the panel, then calls SaveDuringTransaction on the instance info.
        /// Family-default strings are unwrapped and stored as family-default codes; plain strings
        /// are stored as 0 to 3. For example, a family-default double-phase stores 5 with an empty
        /// size. A plain wire-size string stores 3 together with that string.
        /// </summary>
        private void SizeNeutral2Save(PanelListItem pli, string value)
        {
            DMElementInfo dmInfo_instance = pli.InfoPanelClassObject.Info;

            int iSizeNeutral2_instance;
            string sxWireSizeNeutral2_instance;
            int iSizeNeutral2_type;
            string sxWireSizeNeutral2_type;
            int iSizeNeutral2;
            string sxWireSizeNeutral2;
            // Only the type code and type wire size from this call are used below.
            DistributionEquipment.GetNeutral2(dmInfo_instance, pli.fi,
                out iSizeNeutral2_instance, out sxWireSizeNeutral2_instance,
                out iSizeNeutral2_type, out sxWireSizeNeutral2_type,
                out iSizeNeutral2, out sxWireSizeNeutral2);

            if (DMFamily.IsFamilyDefault(value))
            {
                value = DMFamily.RemoveFamilyDefault(value);
                // A family-default Varies copies this panel's own type code. Each panel therefore
                // keeps its own family setting even when the selected panels' family defaults
                // differ.
                if (value == EditMultiUtil.Varies)
                {
                    pli.InfoPanelClassObject.SetInt("iSizeNeutral2", iSizeNeutral2_type);
                    pli.InfoPanelClassObject.SetString("sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sNeutralNone)
                {
                    // Every non-size branch clears sxWireSizeNeutral2, so a size saved earlier
                    // does not linger once a fixed choice is made.
                    pli.InfoPanelClassObject.SetInt("iSizeNeutral2", Circuit.iSizeNeutralNone_familyDefault);
                    pli.InfoPanelClassObject.SetString("sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sNeutralSameAsPhase)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 4);
                    pli.InfoPanelClassObject.SetString("sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sNeutralDoublePhase)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 5);
                    pli.InfoPanelClassObject.SetString("sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else
                {
                    // Any other family-default string is treated as a wire size. The type's size
                    // from GetNeutral2 is stored, not the text passed in.
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 7);
                    pli.InfoPanelClassObject.SetString("sxWireSizeNeutral2", sxWireSizeNeutral2_type);
                    dmInfo_instance.SaveDuringTransaction();
                }
            }
            else
            {
                // Plain choices map to 0, 1 and 2. Any other string, including Varies, falls to
                // the last branch and is stored as a literal wire size with code 3.
                if (value == Display_Strings.sNeutralNone)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 2);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sNeutralSameAsPhase)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 0);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sNeutralDoublePhase)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 1);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeNeutral2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeNeutral2", 3);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeNeutral2", value);
                    dmInfo_instance.SaveDuringTransaction();
                }
            }
        }
        #endregion
        #region Ground 2
        //SizeGround2
        private bool _sizeGround2IsEnabled { get; set; }
        /// <summary>
        /// Raises change notification on every set, even when the value does not change.
        /// </summary>
        public bool SizeGround2IsEnabled
        {
            get => _sizeGround2IsEnabled;
            set
            {
                _sizeGround2IsEnabled = value;
                RaisePropertyChanged("SizeGround2IsEnabled");
            }
        }
        /// <summary>
        /// Reads the family's type-level ground setting for the panel's symbol and turns it into
        /// display text. Codes 4, 0, 1 and 2 give fixed literal strings; any other code returns the
        /// type's stored ground-size string. SizeGround2ItemSource compares these strings across
        /// panels to decide whether the family default varies.
        /// </summary>
        private string GetGroundSizeFamilyDefault(PanelListItem pli)
        {
            var info = pli.fi.GetFamilyInfo();
            // The integer stored under the symbol's type name is used as the type key for both
            // field reads below.
            var type = info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iSizeGround = info.GetInt(type, DistributionEquipmentField.iGround);
            if (iSizeGround == 4)
            {
                return "Size automatically";
            }
            if (iSizeGround == 0)
            {
                return "NEC 250.122 Equipment";
            }
            if (iSizeGround == 1)
            {
                return "NEC 250.102 Service";
            }
            if (iSizeGround == 2)
            {
                return "None";
            }
            return info.GetString(type, DistributionEquipmentField.sGroundSize);
        }
        /// <summary>
        /// Builds the ground-2 option list and, like the neutral list, assigns
        /// SizeGround2SelectedItem and SizeGround2IsEnabled as a side effect. A mixed custom-feeder
        /// selection yields a single disabled Varies entry. Otherwise the list is the four fixed
        /// ground choices followed by the wire sizes, optionally preceded by a family-default entry
        /// and Varies.
        /// </summary>
        public List<string> SizeGround2ItemSource
        {
            get
            {
                // Every return path below passes this value back to
                // TurnOff_IgnoreSave_UpdatingField.
                bool ignoreAndTurnBackOn = TurnOn_IgnoreSave_UpdatingField();
                if (SelectedPanelsHaveMixedCustomFeeder2)
                {
                    var itemSource = new List<string>() { EditMultiUtil.Varies };
                    SizeGround2SelectedItem = EditMultiUtil.Varies;
                    SizeGround2IsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }
                else
                {
                    SizeGround2IsEnabled = true;
                    var itemSource = Model.WireSizesAll.Select(x => x.sName).ToList();
                    // Each insert goes to index 0, so the final order is automatic, equipment,
                    // service, none, then the wire sizes.
                    itemSource.Insert(0, Display_Strings.sGroundNone);
                    itemSource.Insert(0, Display_Strings.sGroundService);
                    itemSource.Insert(0, Display_Strings.sGroundEquipment);
                    itemSource.Insert(0, Display_Strings.sGroundAutomatic);
                    // With nothing selected the plain list is returned and SizeGround2SelectedItem
                    // is left unchanged.
                    if (FirstSelectedPanelListItem == null)
                    {
                        TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                        return itemSource;
                    }
                    var iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");

                    int iSizeGround2_instance;
                    string sxWireSizeGround2_instance;
                    int iSizeGround2_type;
                    string sxWireSizeGround2_type;
                    int iSizeGround2;
                    string sxWireSizeGround2;

                    // The first selected panel's instance code is the reference for areTheSame
                    // below, and its combined size is what a wire-size code shows.
                    DistributionEquipment.GetGround2(FirstSelectedPanelInfo, FirstSelectedFamilyInstance,
                                         out iSizeGround2_instance, out sxWireSizeGround2_instance,
                                         out iSizeGround2_type, out sxWireSizeGround2_type,
                                         out iSizeGround2, out sxWireSizeGround2);

                    bool areAllCustomFeeder = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);

                    if (areAllCustomFeeder)
                    {
                        // The first panel's family-default text is the reference. If any selected
                        // panel's text differs, the front entry becomes a family default of
                        // Varies.
                        string sGroundDefault = GetGroundSizeFamilyDefault(FirstSelectedPanelListItem);
                        if (!SelectedPanels.All(x => GetGroundSizeFamilyDefault(x) == sGroundDefault))
                        {
                            sGroundDefault = EditMultiUtil.Varies;
                        }
                        itemSource.Insert(0, DMFamily.FamilyDefault(sGroundDefault));
                    }

                    bool areAllBasedOnFamily = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                    // True for a panel whose iSizeGround2 is the automatic, equipment, service or
                    // none family-default code, or the value family-default code.
                    bool areAllBasedOnInstance = SelectedPanels.All(
                        x => !(x.InfoPanelClassObject.GetInt("iSizeGround2") != Circuit.iSizeGroundAutomatic_familyDefault
                        && x.InfoPanelClassObject.GetInt("iSizeGround2") != Circuit.iSizeGroundEquipment_familyDefault
                        && x.InfoPanelClassObject.GetInt("iSizeGround2") != Circuit.iSizeGroundService_familyDefault
                        && x.InfoPanelClassObject.GetInt("iSizeGround2") != Circuit.iSizeGroundNone_familyDefault)
                        || x.InfoPanelClassObject.GetInt("iSizeGround2") == Circuit.iSizeGroundValue_familyDefault);

                    bool areTheSame = SelectedPanels.All(
                        x => x.InfoPanelClassObject.GetInt("iSizeGround2") == iSizeGround2_instance);

                    // areAllBasedOnFamily equals areAllCustomFeeder, so here itemSource.First() is
                    // the family-default entry inserted above.
                    if (areAllBasedOnFamily && areAllBasedOnInstance)
                    {
                        //SizeGround2SelectedItem = first item, default to value in family
                        SizeGround2SelectedItem = itemSource.First();
                    }
                    else if (areTheSame)
                    {
                        // Codes pair as 4/5, 0/6, 1/7, 2/8 and 3/9, with both codes of a pair
                        // sharing one display string. For 3 or 9 the combined size from GetGround2
                        // is shown.
                        if (iSizeGround2_instance == 4 || iSizeGround2_instance == 5)
                        {
                            SizeGround2SelectedItem = Display_Strings.sGroundAutomatic;
                        }
                        else if (iSizeGround2_instance == 0 || iSizeGround2_instance == 6)
                        {
                            SizeGround2SelectedItem = Display_Strings.sGroundEquipment;
                        }
                        else if (iSizeGround2_instance == 1 || iSizeGround2_instance == 7)
                        {
                            SizeGround2SelectedItem = Display_Strings.sGroundService;
                        }
                        else if (iSizeGround2_instance == 2 || iSizeGround2_instance == 8)
                        {
                            SizeGround2SelectedItem = Display_Strings.sGroundNone;
                        }
                        else if (iSizeGround2_instance == 3 || iSizeGround2_instance == 9)
                        {
                            SizeGround2SelectedItem = sxWireSizeGround2;
                        }
                    }
                    else
                    {
                        //keep itemSource.First() but also add varies to the front
                        itemSource.Insert(0, EditMultiUtil.Varies);
                        SizeGround2SelectedItem = EditMultiUtil.Varies;
                    }
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }
            }
        }
        /// <summary>
        /// Like the neutral setter, every assignment saves through SaveField with SizeGround2Save,
        /// raises change notification and recomputes feeder data.
        /// </summary>
        public string SizeGround2SelectedItem
        {
            get
            {
                return _sizeGround2SelectedItem;
            }
            set
            {
                _sizeGround2SelectedItem = value;
                SaveField(SizeGround2Save, value);
                RaisePropertyChanged("SizeGround2SelectedItem");
                UpdateFeederSize_and_More2();
            }
        }
        /// <summary>
        /// Hidden whenever SelectedPanelsHaveCustomFeeder2 is true; the same test drives
        /// IG2IsVisible.
        /// </summary>
        public bool SizeGround2IsVisible => !SelectedPanelsHaveCustomFeeder2;

        /// <summary>
        /// Registers a panel's starting ground-2 display string with InitPanelState_Add. On
        /// distribution-equipment panels, codes 5 to 9 become family-default strings. Otherwise the
        /// pairs 4/5, 0/6, 1/7, 2/8 and 3/9 map to plain strings, with 3 or 9 showing the instance
        /// wire size. The checks run in that order, so the family wording wins for custom feeders.
        /// </summary>
        private void SizeGround2InitValue(PanelListItem pli)
        {
            int iSizeGround2_instance;
            int iSizeGround2_type;
            int iSizeGround2 = pli.InfoPanelClassObject.GetInt("iSizeGround2");

            string sxWireSizeGround2_instance;
            string sxWireSizeGround2_type;
            string sxWireSizeGround2 = pli.InfoPanelClassObject.GetString("sxWireSizeGround2");

            bool IsCustomFeeder = (pli.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0;

            string ground2Selected = "";

            if (IsCustomFeeder && iSizeGround2 == 5)
            {
                ground2Selected = DMFamily.FamilyDefault(Display_Strings.sGroundAutomatic);
            }
            else if (IsCustomFeeder && iSizeGround2 == 6)
            {
                ground2Selected = DMFamily.FamilyDefault(Display_Strings.sGroundEquipment);
            }
            else if (IsCustomFeeder && iSizeGround2 == 7)
            {
                ground2Selected = DMFamily.FamilyDefault(Display_Strings.sGroundService);
            }
            else if (IsCustomFeeder && iSizeGround2 == 8)
            {
                ground2Selected = DMFamily.FamilyDefault(Display_Strings.sGroundNone);
            }
            else if (IsCustomFeeder && iSizeGround2 == 9)
            {
                int iSizeGround2_instance_DoesNotMatter;
                string sxWireSizeGround2_instance_DoesNotMatter;
                int iSizeGround2_type_DoesNotMatter;
                string sxWireSizeGround2_typeDefault;
                int iSizeGround2_DoesNotMatter;
                string sxWireSizeGround2_DoesNotMatter;
                // Only the type-level wire size from this call is used; it is wrapped as a family
                // default.
                DistributionEquipment.GetGround2(
                    pli.InfoPanelClassObject.Info, pli.fi,
                    out iSizeGround2_instance_DoesNotMatter, out sxWireSizeGround2_instance_DoesNotMatter,
                    out iSizeGround2_type_DoesNotMatter, out sxWireSizeGround2_typeDefault,
                    out iSizeGround2_DoesNotMatter, out sxWireSizeGround2_DoesNotMatter);
                ground2Selected = DMFamily.FamilyDefault(sxWireSizeGround2_typeDefault);
            }
            else if (iSizeGround2 == 4 || iSizeGround2 == 5)
            {
                ground2Selected = Display_Strings.sGroundAutomatic;
            }
            else if (iSizeGround2 == 0 || iSizeGround2 == 6)
            {
                ground2Selected = Display_Strings.sGroundEquipment;
            }
            else if (iSizeGround2 == 1 || iSizeGround2 == 7)
            {
                ground2Selected = Display_Strings.sGroundService;
            }
            else if (iSizeGround2 == 2 || iSizeGround2 == 8)
            {
                ground2Selected = Display_Strings.sGroundNone;
            }
            else if (iSizeGround2 == 3 || iSizeGround2 == 9)
            {
                // Overwrites iSizeGround2 and sxWireSizeGround2 read earlier; only the instance
                // size is used afterwards.
                DistributionEquipment.GetGround2(
                    pli.InfoPanelClassObject.Info, pli.fi,
                    out iSizeGround2_instance, out sxWireSizeGround2_instance,
                    out iSizeGround2_type, out sxWireSizeGround2_type,
                    out iSizeGround2, out sxWireSizeGround2);
                ground2Selected = sxWireSizeGround2_instance;
            }
            InitPanelState_Add(pli.fi, SizeGround2Save, ground2Selected);
        }
        /// <summary>
        /// Turns the chosen display string into an iSizeGround2 code and an sxWireSizeGround2
        /// string, then calls SaveDuringTransaction on the instance info. Family-default strings
        /// store automatic through Circuit.iSizeGroundAutomatic_familyDefault, equipment as 6,
        /// service as 7, none as 8 and a size as 9. Family-default Varies copies the type code
        /// instead. Plain strings store automatic as 4, equipment 0, service 1, none 2, and
        /// anything else as a size with code 3.
        /// </summary>
        private void SizeGround2Save(PanelListItem pli, string value)
        {
            DMElementInfo dmInfo_instance = pli.InfoPanelClassObject.Info;

            int iSizeGround2_instance;
            string sxWireSizeGround2_instance;
            int iSizeGround2_type;
            string sxWireSizeGround2_type;
            int iSizeGround2;
            string sxWireSizeGround2;
            DistributionEquipment.GetGround2(dmInfo_instance, pli.fi,
                out iSizeGround2_instance, out sxWireSizeGround2_instance,
                out iSizeGround2_type, out sxWireSizeGround2_type,
                out iSizeGround2, out sxWireSizeGround2);

            if (DMFamily.IsFamilyDefault(value))
            {
                value = DMFamily.RemoveFamilyDefault(value);
                // Copying this panel's own type code keeps each panel on its own family setting
                // when the family defaults differ across the selection.
                if (value == EditMultiUtil.Varies)
                {
                    pli.InfoPanelClassObject.SetInt("iSizeGround2", iSizeGround2_type);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundAutomatic)
                {
                    pli.InfoPanelClassObject.SetInt("iSizeGround2", Circuit.iSizeGroundAutomatic_familyDefault);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundEquipment)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 6);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundService)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 7);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundNone)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 8);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else
                {
                    // The type's wire size is stored here, not the text that was chosen.
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 9);
                    pli.InfoPanelClassObject.SetString("sxWireSizeGround2", sxWireSizeGround2_type);
                    dmInfo_instance.SaveDuringTransaction();
                }
            }
            else
            {
                // These codes match the plain pairs that SizeGround2InitValue reads back. For
                // example, a plain service choice stores 1 and later displays as service again.
                if (value == Display_Strings.sGroundAutomatic)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 4);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundEquipment)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 0);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundService)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 1);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else if (value == Display_Strings.sGroundNone)
                {
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 2);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeGround2", "");
                    dmInfo_instance.SaveDuringTransaction();
                }
                else
                {
                    // Any unmatched string, Varies included, is stored verbatim as a wire size.
                    pli.InfoPanelClassObject.SetInt(
                        "iSizeGround2", 3);
                    pli.InfoPanelClassObject.SetString(
                        "sxWireSizeGround2", value);
                    dmInfo_instance.SaveDuringTransaction();
                }
            }
        }
        #endregion
        #region iG2
        //IG2
        private bool _iG2IsEnabled { get; set; }
        public bool IG2IsEnabled
        {
            get => _iG2IsEnabled;
            set
            {
                _iG2IsEnabled = value;
                RaisePropertyChanged("IG2IsEnabled");
            }
        }
        /// <summary>
        /// Builds the iso-ground option list of Yes, No and the use-shared-parameter option, and
        /// sets IG2SelectedItem, IG2IsEnabled and IG2SharedParameterIsVisible as a side effect.
        /// When every selected panel uses the shared-parameter code, the shared parameter field is
        /// filled and the method returns early. Otherwise the selection follows the same
        /// family-default, same-code or Varies rules as the size lists.
        /// </summary>
        public List<string> IG2ItemSource
        {
            get
            {
                bool ignoreAndTurnBackOn = TurnOn_IgnoreSave_UpdatingField();
                // A mixed custom-feeder selection also hides the shared parameter field, so no
                // stale parameter is shown next to Varies.
                if (SelectedPanelsHaveMixedCustomFeeder2)
                {
                    var itemSource = new List<string>() { EditMultiUtil.Varies };
                    IG2SelectedItem = EditMultiUtil.Varies;
                    IG2IsEnabled = false;
                    IG2SharedParameterIsVisible = false;
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }
                else
                {
                    IG2IsEnabled = true;
                    // The fixed options keep this order; a family-default entry and Varies are
                    // later inserted in front of them.
                    var itemSource = new List<string>() { Display_Strings.Yes, Display_Strings.No, FamilyOptions.sSharedParameter_UseParameter };
                    if (FirstSelectedPanelListItem == null)
                    {
                        IG2SharedParameterIsVisible = false;
                        TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                        return itemSource;
                    }
                    var iDeviceType = FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType");

                    int iIG2_instance;
                    int iIG2_type;
                    bool iIG2;
                    // The first selected panel's instance and type codes are the reference for the
                    // comparisons below.
                    DistributionEquipment.GetIG2(FirstSelectedPanelInfo, FirstSelectedFamilyInstance,
                                         out iIG2_instance, out iIG2_type,
                                         out iIG2);

                    bool areAllCustomFeeder = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);

                    if (areAllCustomFeeder)
                    {
                        // The first panel's family-default text, computed from its type code, is
                        // the reference. The loop stops at the first panel whose text differs and
                        // uses Varies instead.
                        string sSharedParameter_or_Yes_or_No_Default = GetIG2FamilyDefault(FirstSelectedPanelListItem, iIG2_type);
                        foreach (PanelListItem pli in SelectedPanels)
                        {
                            int iIGustom2_instance;
                            int iIGustom2_type;
                            bool iIGustom2;
                            DistributionEquipment.GetIG2(pli.InfoFamilyClassObject.Info, pli.fi,
                                                 out iIGustom2_instance, out iIGustom2_type,
                                                 out iIGustom2);
                            if (GetIG2FamilyDefault(pli, iIGustom2_type) != sSharedParameter_or_Yes_or_No_Default)
                            {
                                sSharedParameter_or_Yes_or_No_Default = EditMultiUtil.Varies;
                                break;
                            }
                        }
                        itemSource.Insert(0, DMFamily.FamilyDefault(sSharedParameter_or_Yes_or_No_Default));
                    }

                    bool areAllBasedOnFamily = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0);
                    // True only when every panel's iIG2 is the yes or no family-default code.
                    bool areAllBasedOnInstance = SelectedPanels.All(
                        x => x.InfoPanelClassObject.GetInt("iIG2") == Circuit.iIsoGroundYes_familyDefault
                        || x.InfoPanelClassObject.GetInt("iIG2") == Circuit.iIsoGroundNo_familyDefault);

                    bool areTheSame = SelectedPanels.All(
                        x => x.InfoPanelClassObject.GetInt("iIG2") == iIG2_instance);

                    // This is checked before the other flags are used. When every panel uses the
                    // shared-parameter code, the method returns without consulting
                    // areAllBasedOnFamily, areAllBasedOnInstance or areTheSame.
                    bool itIsThisSharedParameter = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iIG2") == Circuit.iIsoGround_SharedParameter);

                    if (itIsThisSharedParameter)
                    {
                        IG2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        IG2SharedParameterIsVisible = true;
                        var ig2sharedparametername = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(
                            PanelFields.sIG2_SharedParameter);
                        // A real DMSharedParameterClass is built from the first panel's instance
                        // only when all panels name the same parameter. Otherwise a placeholder
                        // named Varies, with its value set to varies, is shown. Either way
                        // IG2SharedParameterText is refreshed.
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(
                            PanelFields.sIG2_SharedParameter) == ig2sharedparametername))
                        {
                            ig2SharedParameterClassObject = new DMSharedParameterClass(
                                FirstSelectedPanelListItem.fi, ig2sharedparametername);
                            RaisePropertyChanged("IG2SharedParameterText");
                        }
                        else
                        {
                            var tempSharedParameterClass = new DMSharedParameterClass();
                            tempSharedParameterClass.Name = EditMultiUtil.Varies;
                            tempSharedParameterClass.SetValueToVaries();
                            ig2SharedParameterClassObject = tempSharedParameterClass;
                            RaisePropertyChanged("IG2SharedParameterText");
                        }

                        TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                        return itemSource;
                    }
                    // Hidden before the remaining branches because none of them selects the
                    // shared-parameter option.
                    IG2SharedParameterIsVisible = false;
                    if (areAllBasedOnFamily && areAllBasedOnInstance)
                    {
                        IG2SelectedItem = itemSource.First();
                    }
                    else if (areTheSame)
                    {
                        // Codes 3 and 1 show Yes. Any other shared code, including the no codes,
                        // shows No.
                        if (iIG2_instance == 3 ||
                            iIG2_instance == 1)
                        {
                            IG2SelectedItem = Display_Strings.Yes;
                        }
                        else
                        {
                            IG2SelectedItem = Display_Strings.No;
                        }
                    }
                    else
                    {
                        //keep itemSource.First() but also add varies to the front
                        itemSource.Insert(0, EditMultiUtil.Varies);
                        IG2SelectedItem = EditMultiUtil.Varies;
                    }
                    TurnOff_IgnoreSave_UpdatingField(ignoreAndTurnBackOn);
                    return itemSource;
                }
            }
        }
        /// <summary>
        /// Besides saving through SaveField with IG2Save and recomputing feeder data, this setter
        /// shows the shared parameter field only for the exact use-shared-parameter option. Varies,
        /// Yes, No and family-default strings all hide it.
        /// </summary>
        public string IG2SelectedItem
        {
            get
            {
                return _iG2SelectedItem;
            }
            set
            {
                _iG2SelectedItem = value;
                SaveField(IG2Save, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    IG2SharedParameterIsVisible = true;
                }
                else
                {
                    IG2SharedParameterIsVisible = false;
                }
                RaisePropertyChanged("IG2SelectedItem");
                UpdateFeederSize_and_More2();
            }
        }
        public bool IG2IsVisible => !SelectedPanelsHaveCustomFeeder2;
        /// <summary>
        /// Registers a panel's starting iso-ground display string with InitPanelState_Add and
        /// IG2Save. The shared-parameter code is checked before the custom-feeder test, so it
        /// applies to every panel type. Family-default yes or no codes get family-default wording
        /// only on distribution-equipment panels and otherwise fall through to plain Yes or No.
        /// </summary>
        private void IG2InitValue(PanelListItem pli)
        {
            int iIG2 = pli.InfoPanelClassObject.GetInt("iIG2");
            bool IsCustomFeeder = (pli.InfoFamilyClassObject.GetInt("iDeviceType") & FamilyOptions.iDevice_distributionEquipment) != 0;
            string selected = "";
            if (iIG2 == Circuit.iIsoGround_SharedParameter)
            {
                selected = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (IsCustomFeeder && iIG2 == Circuit.iIsoGroundYes_familyDefault)
            {
                selected = DMFamily.FamilyDefault(Display_Strings.Yes);
            }
            else if (IsCustomFeeder && iIG2 == Circuit.iIsoGroundNo_familyDefault)
            {
                selected = DMFamily.FamilyDefault(Display_Strings.No);
            }
            else if (iIG2 == Circuit.iIsoGroundYes || iIG2 == Circuit.iIsoGroundYes_familyDefault)
            {
                selected = Display_Strings.Yes;
            }
            else if (iIG2 == Circuit.iIsoGroundNo || iIG2 == Circuit.iIsoGroundNo_familyDefault)
            {
                selected = Display_Strings.No;
            }
            // The string recorded here is what this panel's state starts from, paired with IG2Save
            // as its save callback.
            InitPanelState_Add(pli.fi, IG2Save, selected);
        }
        #endregion
    }
}
