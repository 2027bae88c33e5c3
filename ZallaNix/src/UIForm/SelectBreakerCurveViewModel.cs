/*
 * Backs a WPF dialog in which the user picks a breaker time-current curve for one or several Revit
 * panels or devices, then writes the chosen settings into each item's stored element info. A
 * constructor reads voltage, trip and pole count from the first or only item and builds a
 * SelectBreakerCurveModel. It then restores the saved choice level by level: manufacturer group,
 * group tree, leaf, and finally the long-time, short-time, IxT and instantaneous settings. Choices
 * cascade through property setters: a top group rebuilds the group tree, a tree group filters the
 * leaves, and a leaf refills every setting list from its base, adjustable and trip rows. When
 * several items disagree, a Varies row is added and selected at that level, and the SetInCode and
 * IgnoreChanges flags steer the setters during these cascades. SaveAndClose turns the selection
 * into one BreakerCurveSelection and writes it to every item in a single transaction.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Electrical;
using Exception = System.Exception;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Each notifying property raises PropertyChanged with its own name as a literal string, so
    /// renaming a bound property also means changing the string passed to RaisePropertyChanged, or
    /// the view stops updating.
    /// </summary>
    public class SelectBreakerCurveViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields for the selection properties. The side effects live in the property
        /// setters, so assigning one of these fields directly skips both the cascade to the lower
        /// levels and the change notification.
        /// </summary>
        private SelectBreakerCurveModel.BreakerGroup _selectedBreakerGroup1;
        private SelectBreakerCurveModel.BreakerGroup _selectedBreakerGroup2;
        private SelectBreakerCurveModel.BreakerLeaf _seleectedBreakerLeaf;
        private SelectBreakerCurveModel.LTDelay _selectedLTDelay;
        private string _LTDelayIncrement;
        private SelectBreakerCurveModel.STPickup _selectedSTPickup;
        private string _STPickupIncrement;
        private SelectBreakerCurveModel.STDelay _selectedSTDelay;
        private string _STDelayIncrement;
        private SelectBreakerCurveModel.IxT _selectedIxT;
        private SelectBreakerCurveModel.BreakerInst _selectedBreakerInst;
        private string _BreakerInstIncrement;
        /// <summary>
        /// Backs IsEnabledIxT, the only section flag with its own field; the other sections keep
        /// their state in their Label, Increment and List properties.
        /// </summary>
        private Boolean isEnabledixT;

        private Boolean isEnabledOK;

        /// <summary>
        /// Handed to the search dialog in SearchBreaker; one instance lives for the life of this
        /// view model.
        /// </summary>
        private DmBreakerDbHelper DmBreakerDb = new DmBreakerDbHelper(true);

        /// <summary>
        /// Voltage and trip the curve model was built from; iTrip also feeds the Trip label. Both
        /// are set only in the constructors.
        /// </summary>
        private int iVoltage;
        private int iTrip;

        /// <summary>
        /// Builds the dialog for several items at once. Voltage, trip, poles and the curve model
        /// come from the first item only, so they describe the rest only when the items match,
        /// which is what AreAmpsAndVoltageTheSame tests. Every stored setting is then compared
        /// across all items, and each level where they differ gets a Varies row that is selected in
        /// place of a stored value.
        /// </summary>
        public SelectBreakerCurveViewModel(Document doc, List<FamilyInstance> fiList,
            TimeCurrentCurve tcc, int trip = -1, Boolean bFeeder = false, int iFeederNum = 1)
        {
            // The OK command and DoubleClickSaveandClose both end in SaveAndClose, which is the
            // only place the document is written.
            OkayButton = new RelayCommand(SaveAndClose);
            Doc = doc;
            EquipmnetList = fiList;
            IsFeeder = bFeeder;
            FeederNum = iFeederNum;
            IsEnabledOK = true;
            BreakerGroup2 = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>();
            BreakerLeafList = new ObservableCollection<SelectBreakerCurveModel.BreakerLeaf>();
            // The handler is static and shared by every dialog instance, so each new dialog
            // replaces it with one bound to itself. SaveAndClose clears it on a successful save.
            SelectBreakerCurveViewModelTreeItem.BreakerGroup2TreeSelectionChanged = () =>
                SelectedBreakerGroup2 = SelectBreakerCurveViewModelTreeItem.SelectedBreakerGroup.InfoBreakerGroup;
            // fiList must not be empty, since First throws on an empty list. Panel status is taken
            // from this first item and then used for every item when choosing the info loader
            // below.
            EquipmentFamilyInstance = fiList.First();
            Boolean bIsPanel = DistributionEquipment.IsPanel(EquipmentFamilyInstance);
            DMElementInfo info = ElementInfo.GetElementInfoReadOnly(EquipmentFamilyInstance);
            iVoltage = bIsPanel
                ? Convert.ToInt32(DistributionEquipment.GetVoltageLineToLine(EquipmentFamilyInstance))
                : Convert.ToInt32(Circuit.DeviceVoltage(EquipmentFamilyInstance));
            // A negative trip, the default -1, means none was passed, so one is looked up: for a
            // panel, the OCP trip of feeder iFeederNum when bFeeder is set, else its main
            // disconnect trip; for any other equipment, its breaker size.
            if (trip < 0)
            {
                bool bCalculated = true;
                if (bIsPanel)
                {
                    trip = bFeeder ? DistributionEquipment.GetFeederOCPTrip(EquipmentFamilyInstance,
                           iFeederNum, ref bCalculated)
                           : DistributionEquipment.GetMainDisconnectTrip(EquipmentFamilyInstance, ref bCalculated);
                }
                else
                {
                    trip = Device.GetBreakerSize(EquipmentFamilyInstance, ref bCalculated);
                }
            }

            iTrip = trip;
            // The loop leaves iPoles at the pole count of the last feeder returned, or at 0 when
            // the equipment has no feeders.
            int iPoles = 0;
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(EquipmentFamilyInstance);
            foreach (ElectricalSystem eleSys in feeders)
            {
                iPoles = eleSys.PolesNumber;
            }
            // tcc is passed to the model by reference and is later read back as CurveModel.tcc for
            // the inst range row. When the model is not ready the constructor stops here, leaving
            // every selection, EquipmentInfo and EquipmentInfoDict unset.
            CurveModel = new SelectBreakerCurveModel(iVoltage, trip, iPoles, ref tcc);
            if (!CurveModel.IsReady)
                return;

            // BreakerGroup1 is sorted by name, so this picks the first manufacturer group by name.
            // SetInCode makes the setter only rebuild the group tree and select its first group,
            // with no Varies rows added or removed. With no groups at all, OK stays disabled.
            if (BreakerGroup1.Count > 0)
            {
                SetInCode = true;
                SelectedBreakerGroup1 = BreakerGroup1.First();
                SetInCode = false;
            }
            else
            {
                IsEnabledOK = false;
            }

            int ixBreakerLeaf = -1;
            // EquipmentInfo is the dictionary's first entry and is the value every comparison
            // below measures the other items against.
            EquipmentInfoDict = new Dictionary<FamilyInstance, DMElementInfo>();
            foreach (var equipment in EquipmnetList)
            {
                if (bIsPanel)
                {
                    EquipmentInfoDict[equipment] = ElementInfo.GetPanelInfo(equipment);
                }
                else
                {
                    EquipmentInfoDict[equipment] = ElementInfo.GetFamilyInstanceInfo(equipment);
                }
            }
            EquipmentInfo = EquipmentInfoDict.First().Value;
            // Keys are a base name plus AttSuffix, so for the second feeder this reads
            // ixBreakerLeafOCP2, for any other feeder ixBreakerLeafOCP, and for a main disconnect
            // or device plain ixBreakerLeaf.
            ixBreakerLeaf = EquipmentInfo.GetInt("ixBreakerLeaf" + AttSuffix);
            // The items store different leaves, so a Varies leaf is built. Its group and base are
            // copied from the first item when all items agree on them; where they don't, that
            // field becomes VariesIndex too and a matching Varies row is added to the model at
            // that level. Every item's stored leaf must exist in BreakerLeafList for these lookups
            // to return a value.
            if (!EquipmentInfoDict.All(x => x.Value.GetInt("ixBreakerLeaf" + AttSuffix) == ixBreakerLeaf))
            {
                SelectBreakerCurveModel.BreakerLeaf variesBreakerLeaf = new SelectBreakerCurveModel.BreakerLeaf();
                variesBreakerLeaf.Index = SelectBreakerCurveModel.VariesIndex;
                variesBreakerLeaf.sName = EditMultiUtil.Varies;
                variesBreakerLeaf.ixBreakerGroup = GetixBreakerGroupFromLeafInfo(EquipmentInfoDict.First().Value);
                // The items sit in different tree groups, so a Varies group2 row is made. It hangs
                // under the first item's manufacturer group when all items share it; otherwise
                // under a new Varies manufacturer row indexed VariesIndex - 1, one below the
                // group2 row's VariesIndex, so the two placeholders never share an index while the
                // child still points at its parent.
                if (!EquipmentInfoDict.All(x => GetixBreakerGroupFromLeafInfo(x.Value) == variesBreakerLeaf.ixBreakerGroup))
                {
                    variesBreakerLeaf.ixBreakerGroup = SelectBreakerCurveModel.VariesIndex;
                    SelectBreakerCurveModel.BreakerGroup varies2 = new SelectBreakerCurveModel.BreakerGroup();
                    SelectBreakerCurveModel.BreakerGroup group1 =
                        GetBreakerGroup1FromInfo(this.EquipmentInfo);
                    varies2.ixBreakerGroupAbove = group1.ixBreakerGroup;
                    if (
                        !EquipmentInfoDict.All(
                            x => GetBreakerGroup1FromInfo(x.Value) == group1))
                    {
                        SelectBreakerCurveModel.BreakerGroup varies3 = new SelectBreakerCurveModel.BreakerGroup();
                        varies2.ixBreakerGroupAbove = SelectBreakerCurveModel.VariesIndex - 1;
                        varies3.ixBreakerGroup = SelectBreakerCurveModel.VariesIndex - 1;
                        varies3.sName = EditMultiUtil.Varies;
                        CurveModel.BreakerGroup1List.Insert(0, varies3);
                        BreakerGroup1.Insert(0, varies3);
                    }
                    varies2.ixBreakerGroup = SelectBreakerCurveModel.VariesIndex;
                    varies2.sName = EditMultiUtil.Varies;
                    CurveModel.BreakerGroup2List.Insert(0, varies2);
                    // The Varies group2 row is added both to the model list, where later group
                    // lookups and tree rebuilds see it, and to the top of the tree currently
                    // shown.
                    AddVariesToBreakerGroup2(varies2);
                }
                variesBreakerLeaf.ixBreakerBase = GetixBreakerBaseFromLeafInfo(EquipmentInfoDict.First().Value);
                // Same agreement test for the breaker base. The Varies base row has bAdjustable
                // false, so the bAdjustable checks below and in BuildSelection treat it as a fixed
                // breaker and skip the long-time and short-time settings.
                if (
                    !EquipmentInfoDict.All(
                        x => GetixBreakerBaseFromLeafInfo(x.Value) == variesBreakerLeaf.ixBreakerBase))
                {
                    variesBreakerLeaf.ixBreakerBase = SelectBreakerCurveModel.VariesIndex;
                    SelectBreakerCurveModel.BreakerBase varies5 = new SelectBreakerCurveModel.BreakerBase();
                    varies5.ixBreakerBase = SelectBreakerCurveModel.VariesIndex;
                    varies5.iPolesBits = 30;
                    varies5.bAdjustable = false;
                    CurveModel.BreakerBaseList.Insert(0, varies5);
                }
                // The Varies leaf goes at the front of the model's leaf list, so it is listed
                // first in any group filter it passes.
                CurveModel.BreakerLeafList.Insert(0, variesBreakerLeaf);
                // From here the restore step looks up a leaf whose ixBreakerLeaf is -999 instead
                // of the first item's stored leaf; the group filter in SelectedBreakerGroup2 also
                // lets through leaves whose group is -999.
                ixBreakerLeaf = -999;
            }
            // Restore runs only when the leaf index is found in the model; otherwise the defaults
            // chosen above stay. The loop climbs ixBreakerGroupAbove from the leaf's group until
            // it reaches an index that is not a group2 row, and that index names the manufacturer
            // group. Example: the leaf is in group 12, group 12's parent is 7, 7's parent is 3,
            // and 3 is not in BreakerGroup2List, so group 3 becomes group1.
            if (CurveModel.BreakerLeafList.Exists(x => x.ixBreakerLeaf == ixBreakerLeaf))
            {
                int bg2 = CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf).ixBreakerGroup;
                int bg1_index = bg2;
                while (CurveModel.BreakerGroup2List.Exists(x => x.ixBreakerGroup == bg1_index))
                {
                    SelectBreakerCurveModel.BreakerGroup temp = CurveModel.BreakerGroup2List.Find(y => y.ixBreakerGroup == bg1_index);
                    bg1_index = temp.ixBreakerGroupAbove;
                }
                // Both groups are set with SetInCode so no Varies leaf rows are added or removed.
                // The group1 setter rebuilds the tree and selects its first group; the group2
                // assignment then replaces that with the stored group and refilters
                // BreakerLeafList.
                SetInCode = true;
                SelectedBreakerGroup1 = CurveModel.BreakerGroup1List.Find(x => x.ixBreakerGroup == bg1_index);
                SelectedBreakerGroup2 = CurveModel.BreakerGroup2List.Find(x => x.ixBreakerGroup == bg2);
                SetInCode = false;

                // Marks the stored group's tree item selected and records it as the tree's current
                // item. Setting the leaf next refills every setting list with its defaults, which
                // the steps below then overwrite from the saved info; done the other way round,
                // the refill would erase the restored values.
                SetSelectedBreakerGroup2(BreakerGroup2);
                SelectedBreakerLeaf = CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf);
                // SelectedBreakerBase was set by the leaf setter just above. Long-time, short-time
                // and IxT settings are restored only for adjustable bases; instantaneous is
                // restored for every breaker further down.
                if (SelectedBreakerBase.bAdjustable)
                {
                    // A range setting is restored as the text of the stored double. Values are
                    // compared across items by their ToString form, so, for example, stored values
                    // 4 and 6 make the box show Varies, which BuildSelection then leaves out of
                    // the selection.
                    if (IsLTDelayIncremental)
                    {
                        string incrementValue = EquipmentInfo.GetDouble("dLTDelay" + AttSuffix).ToString();
                        if (!EquipmentInfoDict.All(x => x.Value.GetDouble("dLTDelay" + AttSuffix).ToString() == incrementValue))
                        {
                            incrementValue = EditMultiUtil.Varies;
                        }
                        LTDelayIncrement = incrementValue;
                    }
                    else if (EquipmentInfo.GetInt("ixLTDelay" + AttSuffix) > 0)
                    {
                        SelectBreakerCurveModel.LTDelay ltDelay = GetLTDelayFromInfo(EquipmentInfo);
                        // The items hold different LT delay rows, so a Varies row with index
                        // VariesIndex is placed at the top of the visible list and selected.
                        if (!EquipmentInfoDict.All(x => GetLTDelayFromInfo(x.Value) == ltDelay))
                        {
                            SelectBreakerCurveModel.LTDelay item = new SelectBreakerCurveModel.LTDelay();
                            item.ixLTDelay = SelectBreakerCurveModel.VariesIndex;
                            item.sName = EditMultiUtil.Varies;
                            this.LTDelayList.Insert(0, item);
                            ltDelay = item;
                        }
                        SelectedLTDelay = ltDelay;
                    }
                    if (IsSTPickupIncremental)
                    {
                        string incrementValue = EquipmentInfo.GetDouble("dSTPickup" + AttSuffix).ToString();
                        if (!EquipmentInfoDict.All(x => x.Value.GetDouble("dSTPickup" + AttSuffix).ToString() == incrementValue))
                        {
                            incrementValue = EditMultiUtil.Varies;
                        }
                        STPickupIncrement = incrementValue;
                    }
                    else
                    {
                        // Unlike LT delay, a list-type ST pickup is restored without an index
                        // check; a stored index missing from the current group gives null, and the
                        // setter then selects the first row.
                        SelectBreakerCurveModel.STPickup stpickup = GetSTPickupFromInfo(EquipmentInfo);
                        if (!EquipmentInfoDict.All(x => GetSTPickupFromInfo(x.Value) == stpickup))
                        {
                            SelectBreakerCurveModel.STPickup item = new SelectBreakerCurveModel.STPickup();
                            item.ixSTPickup = SelectBreakerCurveModel.VariesIndex;
                            item.sName = EditMultiUtil.Varies;
                            STPickupList.Insert(0, item);
                            stpickup = item;
                        }
                        SelectedSTPickup = stpickup;
                    }
                    // IxT is restored only while the section is enabled. A stored row index
                    // missing from IxTList falls back to the list's first row, which expects
                    // IxTList to hold at least one row.
                    if (IsEnabledIxT)
                    {
                        int iIxTRowIndex = EquipmentInfo.GetInt("iIxT" + AttSuffix);
                        if (!EquipmentInfoDict.All(x => x.Value.GetInt("iIxT" + AttSuffix) == iIxTRowIndex))
                        {
                            SelectBreakerCurveModel.IxT item = new SelectBreakerCurveModel.IxT();
                            item.Index = SelectBreakerCurveModel.VariesIndex;
                            item.DisplayValue = EditMultiUtil.Varies;
                            IxTList.Insert(0, item);
                            iIxTRowIndex = SelectBreakerCurveModel.VariesIndex;
                        }
                        if (IxTList.ToList().Exists(x => x.Index == iIxTRowIndex))
                        {
                            SelectedIxT = IxTList.ToList().Find(x => x.Index == iIxTRowIndex);
                        }
                        else
                        {
                            SelectedIxT = IxTList.First();
                        }
                    }

                    // The ST delay mode comes from iSTDelayType, set by PopulateSTDelayList, not
                    // from an enable flag. A stored row missing from the group gives null, and the
                    // setter then substitutes a "None" placeholder rather than the first row.
                    if (IsSTDelayIncremental)
                    {
                        string incrementValue = EquipmentInfo.GetDouble("dSTDelay" + AttSuffix).ToString();
                        if (!EquipmentInfoDict.All(x => x.Value.GetDouble("dSTDelay" + AttSuffix).ToString() == incrementValue))
                        {
                            incrementValue = EditMultiUtil.Varies;
                        }
                        STDelayIncrement = incrementValue;
                    }
                    else
                    {
                        SelectBreakerCurveModel.STDelay stdelay = GetSTDelayFromInfo(EquipmentInfo);
                        if (!EquipmentInfoDict.All(x => GetSTDelayFromInfo(x.Value) == stdelay))
                        {
                            SelectBreakerCurveModel.STDelay item = new SelectBreakerCurveModel.STDelay();
                            item.ixSTDelay = SelectBreakerCurveModel.VariesIndex;
                            item.sName = EditMultiUtil.Varies;
                            STDelayList.Insert(0, item);
                            stdelay = item;
                        }
                        SelectedSTDelay = stdelay;
                    }
                }
                // Instantaneous settings are restored for fixed and adjustable breakers alike.
                // Range values are compared and shown as absolute values, because BuildSelection
                // stores amp-based ranges negated: a stored -600 shows as 600.
                if (IsBreakerInstIncremental)
                {
                    string incrementValue = Math.Abs(EquipmentInfo.GetDouble("dBreakerInst" + AttSuffix)).ToString();
                    if (!EquipmentInfoDict.All(x => Math.Abs(x.Value.GetDouble("dBreakerInst" + AttSuffix)).ToString() == incrementValue))
                    {
                        incrementValue = EditMultiUtil.Varies;
                    }
                    BreakerInstIncrement = incrementValue;
                }
                else
                {
                    // The list comes from the trip row found by the leaf setter. An empty list
                    // leaves no inst row selected and disables OK; otherwise each item's row is
                    // looked up with the first row as fallback, and differing rows give a selected
                    // Varies row.
                    List<SelectBreakerCurveModel.BreakerInst> instList =
                        CurveModel.BreakerInstListFromGroup(SelectedBreakerTrip.ixBreakerInstGroup);
                    if (instList.Count > 0)
                    {
                        SelectBreakerCurveModel.BreakerInst inst = GetBreakerInstFromInfo(EquipmentInfo, instList);
                        if (!EquipmentInfoDict.All(x => GetBreakerInstFromInfo(x.Value, instList) == inst))
                        {
                            SelectBreakerCurveModel.BreakerInst item = new SelectBreakerCurveModel.BreakerInst();
                            item.ixBreakerInst = SelectBreakerCurveModel.VariesIndex;
                            item.sName = EditMultiUtil.Varies;
                            BreakerInstList.Insert(0, item);
                            inst = item;
                        }
                        SelectedBreakerInst = inst;
                        IsEnabledOK = true;
                    }
                    else
                    {
                        SelectedBreakerInst = null;
                        IsEnabledOK = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the row of instList whose index matches the item's stored ixBreakerInst, or the
        /// first row when none matches; instList must not be empty.
        /// </summary>
        private SelectBreakerCurveModel.BreakerInst GetBreakerInstFromInfo(DMElementInfo info,
            List<SelectBreakerCurveModel.BreakerInst> instList)
        {
            SelectBreakerCurveModel.BreakerInst instSelected =
                instList.Find(x => x.ixBreakerInst == info.GetInt("ixBreakerInst" + AttSuffix));
            if (instSelected == null)
            {
                instSelected = instList.First();
            }
            return instSelected;
        }

        /// <summary>
        /// Climbs ixBreakerGroupAbove from the item's leaf group the same way the constructor does
        /// and returns the group1 row at the top, or null when that index is not in
        /// BreakerGroup1List. Used to test whether all items share one manufacturer group.
        /// </summary>
        private SelectBreakerCurveModel.BreakerGroup GetBreakerGroup1FromInfo(DMElementInfo info)
        {
            int bg2 = GetixBreakerGroupFromLeafInfo(info);
            int bg1_index = bg2;
            while (CurveModel.BreakerGroup2List.Exists(x => x.ixBreakerGroup == bg1_index))
            {
                SelectBreakerCurveModel.BreakerGroup temp = CurveModel.BreakerGroup2List.Find(y => y.ixBreakerGroup == bg1_index);
                bg1_index = temp.ixBreakerGroupAbove;
            }
            return CurveModel.BreakerGroup1List.Find(x => x.ixBreakerGroup == bg1_index);
        }

        /// <summary>
        /// Searches only the list of the currently selected ST delay group, so it relies on the
        /// leaf setter having set SelectedSTDelayGroup; a stored index outside that group gives
        /// null.
        /// </summary>
        private SelectBreakerCurveModel.STDelay GetSTDelayFromInfo(DMElementInfo info)
        {
            return CurveModel.STDelayListFromGroup(SelectedSTDelayGroup.ixSTDelayGroup)
                .Find(x => x.ixSTDelay == info.GetInt("ixSTDelay" + AttSuffix));
        }

        /// <summary>
        /// Same lookup for ST pickup, limited to SelectedSTPickupGroup's list.
        /// </summary>
        private SelectBreakerCurveModel.STPickup GetSTPickupFromInfo(DMElementInfo info)
        {
            return CurveModel.STPickupListFromGroup(SelectedSTPickupGroup.ixSTPickupGroup)
                .Find(x => x.ixSTPickup == info.GetInt("ixSTPickup" + AttSuffix));
        }

        /// <summary>
        /// Same lookup for LT delay, limited to SelectedLTDelayGroup's list.
        /// </summary>
        private SelectBreakerCurveModel.LTDelay GetLTDelayFromInfo(DMElementInfo info)
        {
            return CurveModel.LTDelayListFromGroup(SelectedLTDelayGroup.ixLTDelayGroup)
                .Find(x => x.ixLTDelay == info.GetInt("ixLTDelay" + AttSuffix));
        }

        /// <summary>
        /// Maps an item's stored leaf to that leaf's tree group. The stored leaf must be in
        /// BreakerLeafList, since Find returns null for a missing one and reading its field would
        /// then throw.
        /// </summary>
        private int GetixBreakerGroupFromLeafInfo(DMElementInfo info)
        {
            int ixBreakerLeaf = info.GetInt("ixBreakerLeaf" + AttSuffix);
            return CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf).ixBreakerGroup;
        }

        /// <summary>
        /// Maps an item's stored leaf to its breaker base, with the same requirement that the leaf
        /// is in BreakerLeafList.
        /// </summary>
        private int GetixBreakerBaseFromLeafInfo(DMElementInfo info)
        {
            int ixBreakerLeaf = info.GetInt("ixBreakerLeaf" + AttSuffix);
            return CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf).ixBreakerBase;
        }

        /// <summary>
        /// Builds the dialog for a single item with the same steps as the list constructor but
        /// without any Varies comparisons. EquipmentInfoDict stays null here; SaveAndClose fills it
        /// from EquipmentInfo before writing.
        /// </summary>
        public SelectBreakerCurveViewModel(Document doc, FamilyInstance fi, TimeCurrentCurve tcc, int trip = -1,
            Boolean bFeeder = false, int iFeederNum = 1)
        {
            OkayButton = new RelayCommand(SaveAndClose);
            Doc = doc;
            EquipmentFamilyInstance = fi;
            IsFeeder = bFeeder;
            FeederNum = iFeederNum;
            IsEnabledOK = true;
            BreakerGroup2 = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>();
            BreakerLeafList = new ObservableCollection<SelectBreakerCurveModel.BreakerLeaf>();
            SelectBreakerCurveViewModelTreeItem.BreakerGroup2TreeSelectionChanged = () =>
                SelectedBreakerGroup2 = SelectBreakerCurveViewModelTreeItem.SelectedBreakerGroup.InfoBreakerGroup;
            Boolean bIsPanel = DistributionEquipment.IsPanel(EquipmentFamilyInstance);
            DMElementInfo info = ElementInfo.GetElementInfoReadOnly(EquipmentFamilyInstance);
            iVoltage = bIsPanel
                ? Convert.ToInt32(DistributionEquipment.GetVoltageLineToLine(EquipmentFamilyInstance))
                : Convert.ToInt32(Circuit.DeviceVoltage(EquipmentFamilyInstance));
            if (trip < 0)
            {
                bool bCalculated = true;
                if (bIsPanel)
                {
                    trip = bFeeder ? DistributionEquipment.GetFeederOCPTrip(EquipmentFamilyInstance,
                           iFeederNum, ref bCalculated)
                           : DistributionEquipment.GetMainDisconnectTrip(EquipmentFamilyInstance, ref bCalculated);
                }
                else
                {
                    trip = Device.GetBreakerSize(EquipmentFamilyInstance, ref bCalculated);
                }
            }

            iTrip = trip;
            int iPoles = 0;
            List<ElectricalSystem> feeders =
                DistributionEquipment.FindFeeders(EquipmentFamilyInstance);
            foreach (ElectricalSystem eleSys in feeders)
            {
                iPoles = eleSys.PolesNumber;
            }
            CurveModel = new SelectBreakerCurveModel(iVoltage, trip, iPoles, ref tcc);
            if (!CurveModel.IsReady)
                return;

            if (BreakerGroup1.Count > 0)
            {
                SetInCode = true;
                SelectedBreakerGroup1 = BreakerGroup1.First();
                SetInCode = false;
            }
            else
            {
                IsEnabledOK = false;
            }

            int ixBreakerLeaf = -1;
            // The info loader is chosen from the panel status, as in the list constructor;
            // EquipmentInfo is the only info this dialog edits.
            if (bIsPanel)
            {
                EquipmentInfo = ElementInfo.GetPanelInfo(EquipmentFamilyInstance);
            }
            else
            {
                EquipmentInfo = ElementInfo.GetFamilyInstanceInfo(EquipmentFamilyInstance);
            }
            ixBreakerLeaf = EquipmentInfo.GetInt("ixBreakerLeaf" + AttSuffix);
            if (CurveModel.BreakerLeafList.Exists(x => x.ixBreakerLeaf == ixBreakerLeaf))
            {
                int bg2 = CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf).ixBreakerGroup;
                int bg1_index = bg2;
                while (CurveModel.BreakerGroup2List.Exists(x => x.ixBreakerGroup == bg1_index))
                {
                    SelectBreakerCurveModel.BreakerGroup temp = CurveModel.BreakerGroup2List.Find(y => y.ixBreakerGroup == bg1_index);
                    bg1_index = temp.ixBreakerGroupAbove;
                }

                SetInCode = true;
                SelectedBreakerGroup1 = CurveModel.BreakerGroup1List.Find(x => x.ixBreakerGroup == bg1_index);
                SelectedBreakerGroup2 = CurveModel.BreakerGroup2List.Find(x => x.ixBreakerGroup == bg2);
                SetInCode = false;

                SetSelectedBreakerGroup2(BreakerGroup2);
                SelectedBreakerLeaf = CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == ixBreakerLeaf);
                // Each setting here is looked up directly from the saved info. A missing list row
                // leaves null, which the LT delay and ST pickup setters replace with the first row
                // and the ST delay setter with a "None" placeholder.
                if (SelectedBreakerBase.bAdjustable)
                {
                    if (IsLTDelayIncremental)
                    {
                        LTDelayIncrement = EquipmentInfo.GetDouble("dLTDelay" + AttSuffix).ToString();
                    }
                    else if (EquipmentInfo.GetInt("ixLTDelay" + AttSuffix) > 0)
                    {
                        SelectedLTDelay = CurveModel.LTDelayListFromGroup(SelectedLTDelayGroup.ixLTDelayGroup)
                            .Find(
                                x => x.ixLTDelay == EquipmentInfo.GetInt("ixLTDelay" + AttSuffix));
                    }
                    if (IsSTPickupIncremental)
                    {
                        STPickupIncrement = EquipmentInfo.GetDouble("dSTPickup" + AttSuffix).ToString();
                    }
                    else
                    {
                        SelectedSTPickup =
                            CurveModel.STPickupListFromGroup(SelectedSTPickupGroup.ixSTPickupGroup)
                                .Find(
                                    x => x.ixSTPickup == EquipmentInfo.GetInt("ixSTPickup" + AttSuffix));
                    }
                    if (IsEnabledIxT)
                    {
                        int iIxTRowIndex = EquipmentInfo.GetInt("iIxT" + AttSuffix);
                        if (IxTList.ToList().Exists(x => x.Index == iIxTRowIndex))
                        {
                            SelectedIxT = IxTList.ToList().Find(x => x.Index == iIxTRowIndex);
                        }
                        else
                        {
                            SelectedIxT = IxTList.First();
                        }
                    }

                    if (IsSTDelayIncremental)
                    {
                        STDelayIncrement = EquipmentInfo.GetDouble("dSTDelay" + AttSuffix).ToString();
                    }
                    else
                    {
                        SelectedSTDelay =
                            CurveModel.STDelayListFromGroup(SelectedSTDelayGroup.ixSTDelayGroup)
                                .Find(
                                    x => x.ixSTDelay == EquipmentInfo.GetInt("ixSTDelay" + AttSuffix));
                    }
                }
                if (IsBreakerInstIncremental)
                {
                    // Shown as an absolute value because BuildSelection stores amp-based inst
                    // ranges negated.
                    BreakerInstIncrement = Math.Abs(EquipmentInfo.GetDouble("dBreakerInst" + AttSuffix)).ToString();
                }
                else
                {
                    List<SelectBreakerCurveModel.BreakerInst> instList =
                        CurveModel.BreakerInstListFromGroup(SelectedBreakerTrip.ixBreakerInstGroup);
                    if (instList.Count > 0)
                    {
                        // The stored inst row is looked up in the trip's list; when it is missing,
                        // the first row is used instead.
                        SelectedBreakerInst = instList
                            .Find(x => x.ixBreakerInst == EquipmentInfo.GetInt("ixBreakerInst" + AttSuffix));
                        if (SelectedBreakerInst == null)
                        {
                            SelectedBreakerInst = instList.ElementAt(0);
                        }
                        IsEnabledOK = true;
                    }
                    else
                    {
                        SelectedBreakerInst = null;
                        IsEnabledOK = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when every amp value equals the first and every item's voltage, found
        /// as in the constructors, equals the first item's; otherwise it shows one message naming
        /// what differs and returns false. Both lists must be non-empty. Example: three devices at
        /// 208 V with amps 20, 20 and 30 give the "Ampacities are different" message.
        /// </summary>
        public static Boolean AreAmpsAndVoltageTheSame(List<FamilyInstance> fiList, List<int> ampsList)
        {
            int iAmp = ampsList.First();
            Boolean bAmpsAreSame = ampsList.All(x => x == iAmp);
            int iVoltage = GetFamilyInstanceVoltage(fiList.First());
            Boolean bVoltagesAreSame = fiList.All(x => GetFamilyInstanceVoltage(x) == iVoltage);
            // The non-short-circuit & evaluates both operands, but both are booleans already
            // computed, so this behaves like &&.
            if (bAmpsAreSame & bVoltagesAreSame)
                return true;
            if (!bVoltagesAreSame & !bAmpsAreSame)
            {
                DMUtil.MessageBox("Cannot set breakers for the selected devices.\n" +
                                  "\nVoltages and ampacities are different.");
                return false;
            }
            if (!bVoltagesAreSame)
            {
                DMUtil.MessageBox("Cannot set breakers for the selected devices.\n" +
                                  "\nVoltages are different.");
                return false;
            }
            if (!bAmpsAreSame)
            {
                DMUtil.MessageBox("Cannot set breakers for the selected devices.\n" +
                                  "\nAmpacities are different.");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Line-to-line voltage for panels and device voltage for anything else, converted to int:
        /// the same rule the constructors use for iVoltage.
        /// </summary>
        private static int GetFamilyInstanceVoltage(FamilyInstance fi)
        {
            bool bIsPanel = DistributionEquipment.IsPanel(fi);
            return bIsPanel
                ? Convert.ToInt32(DistributionEquipment.GetVoltageLineToLine(fi))
                : Convert.ToInt32(Circuit.DeviceVoltage(fi));
        }
        /// <summary>
        /// Suffix appended to every info key. Examples: feeder 2 gives "OCP2"; feeder 1, or any
        /// other number, gives "OCP"; a main disconnect or device gets no suffix, so the base key
        /// is used as is.
        /// </summary>
        private string AttSuffix
        {
            get
            {
                return IsFeeder ? (FeederNum == 2 ? "OCP2" : "OCP") : "";
            }
        }

        /// <summary>
        /// Fixed by the constructor; they decide AttSuffix and the Name text and are passed to
        /// UpdateEquipmentParameters on save.
        /// </summary>
        private Boolean IsFeeder { get; set; }
        private int FeederNum { get; set; }
        /// <summary>
        /// Set by the view; it must be set before OK is used, since SaveAndClose calls it on every
        /// path except a non-numeric setting.
        /// </summary>
        public Action CloseAction { get; set; }

        public ICommand OkayButton { get; set; }
        public ICommand Test { get; set; }

        private ICommand _searchBreakerCommand;

        /// <summary>
        /// Created on first read and reused afterwards; the command parameter is ignored.
        /// </summary>
        public ICommand SearchBreakerCommand
        {
            get
            {
                if (_searchBreakerCommand == null)
                    _searchBreakerCommand = new RelayCommand(p => SearchBreaker());
                return _searchBreakerCommand;
            }
        }
        /// <summary>
        /// Opens the search dialog modally and, when it closes with a true result and a breaker
        /// chosen, jumps to that breaker: manufacturer group first with SetInCode set, then the
        /// matching tree item found at any depth, then its leaf. If the manufacturer is not among
        /// BreakerGroup1, nothing changes.
        /// </summary>
        public void SearchBreaker()
        {
            BreakerCurveSearchView user2 = new BreakerCurveSearchView(DmBreakerDb, CurveModel);
            bool? nullable = user2.ShowDialog();
            // GetValueOrDefault treats a null result, like false, as a cancel.
            if (nullable.GetValueOrDefault())
            {
                BreakerCurveSearchViewModel data = user2.DataContext as BreakerCurveSearchViewModel;
                if (data.SelectedBreaker != null)
                {
                    int bg1_index = data.SelectedBreaker.IxBreakerGroupManufacturer;
                    int bg2_index = data.SelectedBreaker.IxBreakerGroup;
                    int lf_index = data.SelectedBreaker.IxBreakerLeaf;
                    SelectBreakerCurveModel.BreakerGroup bg1_selected =
                        BreakerGroup1.FirstOrDefault(x => x.ixBreakerGroup == bg1_index);

                    if (bg1_selected != null)
                    {
                        SetInCode = true;
                        SelectedBreakerGroup1 = bg1_selected;
                        SelectBreakerCurveViewModelTreeItem temp_item = FindItemByGroup(BreakerGroup2, bg2_index);
                        if (temp_item != null)
                        {
                            // Group2 is assigned while SetInCode is still set, so no Varies leaf
                            // rows change; SetSelectedBreakerGroup2 then records the tree item,
                            // and the leaf is set last so its settings are the ones shown.
                            temp_item.IsSelected = true;
                            SelectedBreakerGroup2 = temp_item.InfoBreakerGroup;
                            SetInCode = false;
                            SetSelectedBreakerGroup2(BreakerGroup2);
                            SelectedBreakerLeaf = CurveModel.BreakerLeafList.Find(x => x.ixBreakerLeaf == lf_index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of the tree for the first item whose group index is ixGroup2; a
        /// parent is checked before its children, and null is returned when nothing matches.
        /// </summary>
        public SelectBreakerCurveViewModelTreeItem FindItemByGroup(ObservableCollection<SelectBreakerCurveViewModelTreeItem> items, int ixGroup2)
        {
            foreach (SelectBreakerCurveViewModelTreeItem item in items)
            {
                if (item.InfoBreakerGroup.ixBreakerGroup == ixGroup2)
                {
                    return item;
                }
                if (item.BreakerGroupLeaves != null && item.BreakerGroupLeaves.Count > 0)
                {
                    SelectBreakerCurveViewModelTreeItem subItem =
                        FindItemByGroup(item.BreakerGroupLeaves, ixGroup2);
                    if (subItem != null)
                        return subItem;
                }
            }
            return null;
        }

        /// <summary>
        /// The single item's info, or the first entry of EquipmentInfoDict in the multi-item
        /// dialog, used there as the reference value.
        /// </summary>
        private DMElementInfo EquipmentInfo { get; set; }
        /// <summary>
        /// One entry per item being edited; set by the list constructor, or by SaveAndClose for a
        /// single item, and every entry is written on save.
        /// </summary>
        private Dictionary<FamilyInstance, DMElementInfo> EquipmentInfoDict { get; set; }

        /// <summary>
        /// Leaves of the selected tree group. The group setters assign a new collection each time
        /// and then raise the change, so a reference held to an old collection stops reflecting the
        /// selection.
        /// </summary>
        public ObservableCollection<SelectBreakerCurveModel.BreakerLeaf> BreakerLeafList { get; set; }

        /// <summary>
        /// The items passed to the list constructor; after construction only their info in
        /// EquipmentInfoDict is used.
        /// </summary>
        private List<FamilyInstance> EquipmnetList { get; set; }
        /// <summary>
        /// The first or only item; its panel status, name and family feed the Name label.
        /// </summary>
        private FamilyInstance EquipmentFamilyInstance { get; set; }

        /// <summary>
        /// Example: iTrip 225 gives "Trip: 225"; when the constructor looked the trip up, the
        /// looked-up value is shown.
        /// </summary>
        public string Trip
        {
            get { return "Trip: " + iTrip.ToString(); }
        }

        /// <summary>
        /// Builds the heading: "Unknown" without an item; for a panel its name plus ", Feeder", ",
        /// Feeder N" when FeederNum is above 1, or ", Main Disconnect"; for other equipment the
        /// device description; then the family name in parentheses. Example: panel LP-1, feeder 2,
        /// family Panelboard gives "LP-1, Feeder 2 (Panelboard)" before WPFUtil.ToWPFLabel is
        /// applied.
        /// </summary>
        public string Name
        {
            get
            {
                string sName = "Unknown";
                if (EquipmentFamilyInstance != null)
                {
                    if (DistributionEquipment.IsPanel(EquipmentFamilyInstance))
                    {
                        sName = EquipmentFamilyInstance.Name;
                        if (IsFeeder)
                        {
                            sName = sName + ", Feeder";
                            if (FeederNum > 1) sName = sName + " " + FeederNum.ToString();
                        }
                        else
                        {
                            sName = sName + ", Main Disconnect";
                        }
                    }
                    else
                    {
                        sName = Circuit.GetDeviceDescription(EquipmentFamilyInstance);
                    }
                    sName = sName + " (" + EquipmentFamilyInstance.Symbol.FamilyName + ")";
                }
                return WPFUtil.ToWPFLabel(sName);
            }
        }

        private Document Doc { get; set; }

        public SelectBreakerCurveModel CurveModel { get; set; }

        /// <summary>
        /// Each read builds a new collection from CurveModel.BreakerGroup1List sorted by sName; the
        /// model list is the source of the rows shown.
        /// </summary>
        public ObservableCollection<SelectBreakerCurveModel.BreakerGroup> BreakerGroup1
        {
            get
            {
                return
                    new ObservableCollection<SelectBreakerCurveModel.BreakerGroup>(CurveModel.BreakerGroup1List.OrderBy
                        (o => o.sName));
            }
        }

        /// <summary>
        /// A null value falls back to the list's first row, or to null when the list is empty, so
        /// lookups that miss still leave a selection. Notifies on every assignment.
        /// </summary>
        public SelectBreakerCurveModel.LTDelay SelectedLTDelay
        {
            get { return _selectedLTDelay; }
            set
            {
                if (value != null)
                {
                    _selectedLTDelay = value;
                }
                else
                {
                    if (LTDelayList.Count > 0)
                    {
                        _selectedLTDelay = LTDelayList.First();
                    }
                    else
                    {
                        _selectedLTDelay = null;
                    }
                }
                RaisePropertyChanged("SelectedLTDelay");
            }
        }
        /// <summary>
        /// Text of the LT delay range box; empty for list and none types, Varies when the items
        /// differ.
        /// </summary>
        public string LTDelayIncrement
        {
            get { return _LTDelayIncrement; }
            set
            {
                _LTDelayIncrement = value;
                RaisePropertyChanged("LTDelayIncrement");
            }
        }

        /// <summary>
        /// Same null fallback as SelectedLTDelay, using STPickupList.
        /// </summary>
        public SelectBreakerCurveModel.STPickup SelectedSTPickup
        {
            get { return _selectedSTPickup; }
            set
            {
                if (value != null)
                {
                    _selectedSTPickup = value;
                }
                else
                {
                    if (STPickupList.Count > 0)
                    {
                        _selectedSTPickup = STPickupList.First();
                    }
                    else
                    {
                        _selectedSTPickup = null;
                    }
                }
                RaisePropertyChanged("SelectedSTPickup");
            }
        }
        public string STPickupIncrement
        {
            get { return _STPickupIncrement; }
            set
            {
                _STPickupIncrement = value;
                RaisePropertyChanged("STPickupIncrement");
            }
        }

        /// <summary>
        /// A null value is replaced by a new ST delay row whose DisplayValue is "None", so after
        /// any assignment the selection is never null and BuildSelection can read its ixSTDelay.
        /// </summary>
        public SelectBreakerCurveModel.STDelay SelectedSTDelay
        {
            get { return _selectedSTDelay; }
            set
            {
                if (value != null)
                {
                    _selectedSTDelay = value;
                }
                else
                {
                    _selectedSTDelay = new SelectBreakerCurveModel.STDelay();
                    _selectedSTDelay.DisplayValue = "None";
                }
                RaisePropertyChanged("SelectedSTDelay");
            }
        }
        public string STDelayIncrement
        {
            get { return _STDelayIncrement; }
            set
            {
                _STDelayIncrement = value;
                RaisePropertyChanged("STDelayIncrement");
            }
        }

        /// <summary>
        /// Set by PopulateIxTList, the Varies branch of the leaf setter and the constructors;
        /// BuildSelection reads its Index for adjustable breakers.
        /// </summary>
        public SelectBreakerCurveModel.IxT SelectedIxT
        {
            get { return _selectedIxT; }
            set
            {
                _selectedIxT = value;
                RaisePropertyChanged("SelectedIxT");
            }
        }

        /// <summary>
        /// Null when the trip's inst list is empty; BuildSelection reads it only in list mode.
        /// </summary>
        public SelectBreakerCurveModel.BreakerInst SelectedBreakerInst
        {
            get { return _selectedBreakerInst; }
            set
            {
                _selectedBreakerInst = value;
                RaisePropertyChanged("SelectedBreakerInst");
            }
        }
        public string BreakerInstIncrement
        {
            get { return _BreakerInstIncrement; }
            set
            {
                _BreakerInstIncrement = value;
                RaisePropertyChanged("BreakerInstIncrement");
            }
        }

        /// <summary>
        /// While true, the group setters skip their Varies handling: SelectedBreakerGroup1 just
        /// rebuilds the tree, and SelectedBreakerGroup2 neither adds nor removes a Varies leaf.
        /// Code sets it around selections it makes itself and must clear it afterwards.
        /// </summary>
        private Boolean SetInCode { get; set; }


        /// <summary>
        /// Rebuilds the group tree for the chosen manufacturer group, then selects the tree's first
        /// group, which filters the leaves and selects the first leaf, which in turn refills every
        /// setting list. IgnoreChanges is raised for the rebuild so stray SelectedBreakerGroup2
        /// assignments are dropped until the new tree is in place. The chosen group must have at
        /// least one child, since the first tree item is selected unconditionally.
        /// </summary>
        public SelectBreakerCurveModel.BreakerGroup SelectedBreakerGroup1
        {
            get { return _selectedBreakerGroup1; }
            set
            {
                _selectedBreakerGroup1 = value;
                IgnoreChanges = true;
                if (!SetInCode)
                {
                    // The user picked the Varies manufacturer: the tree is reduced to one new
                    // Varies group under it, and the leaf list to a single Varies leaf, reusing
                    // one already in the model. Selecting that leaf turns every setting list into
                    // a lone Varies row. This branch returns early, so the SelectedBreakerGroup1
                    // notification at the end is not raised.
                    if (value.sName == EditMultiUtil.Varies)
                    {
                        SelectBreakerCurveModel.BreakerGroup newGroup = new SelectBreakerCurveModel.BreakerGroup();
                        newGroup.ixBreakerGroup = SelectBreakerCurveModel.VariesIndex;
                        newGroup.ixBreakerGroupAbove = _selectedBreakerGroup1.ixBreakerGroup;
                        newGroup.sName = EditMultiUtil.Varies;
                        CurveModel.BreakerGroup2List.Insert(0, newGroup);
                        SelectBreakerCurveViewModelTreeItem newItem = new SelectBreakerCurveViewModelTreeItem();
                        newItem.InfoBreakerGroup = newGroup;
                        BreakerGroup2 = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>
                        {
                            newItem
                        };
                        // IgnoreChanges is cleared before SelectedBreakerGroup2 is set so the
                        // assignment is not dropped; with SetInCode off, the group2 setter sees
                        // the Varies name and makes sure a Varies leaf exists.
                        IgnoreChanges = false;
                        SelectedBreakerGroup2 = newGroup;
                        RaisePropertyChanged("BreakerGroup2");
                        RaisePropertyChanged("SelectedBreakerGroup2");

                        SelectBreakerCurveModel.BreakerLeaf newBreakerLeaf = new SelectBreakerCurveModel.BreakerLeaf();
                        if (!CurveModel.BreakerLeafList.Exists(x => x.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex))
                        {
                            newBreakerLeaf = new SelectBreakerCurveModel.BreakerLeaf();
                            newBreakerLeaf.ixBreakerLeaf = SelectBreakerCurveModel.VariesIndex;
                            newBreakerLeaf.sName = EditMultiUtil.Varies;
                            newBreakerLeaf.ixBreakerGroup = _selectedBreakerGroup2.ixBreakerGroup;
                            CurveModel.BreakerLeafList.Insert(0, newBreakerLeaf);
                        }
                        else
                        {
                            newBreakerLeaf = CurveModel.BreakerLeafList.First(x => x.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex);
                        }
                        BreakerLeafList = new ObservableCollection<SelectBreakerCurveModel.BreakerLeaf>
                        {
                            newBreakerLeaf
                        };
                        SelectedBreakerLeaf = newBreakerLeaf;
                        RaisePropertyChanged("BreakerLeafList");
                        RaisePropertyChanged("SelectedBreakerLeaf");

                        return;
                    }
                    else if (CurveModel.BreakerGroup2List.Exists(x => x.ixBreakerGroup == SelectBreakerCurveModel.VariesIndex))
                    {
                        CurveModel.BreakerGroup2List.Remove(
                            CurveModel.BreakerGroup2List.First(x => x.ixBreakerGroup == SelectBreakerCurveModel.VariesIndex));
                    }
                    BreakerGroup2 = BreakerGroup2ListFromBreakerGroup1(value.ixBreakerGroup);
                }
                else
                {
                    BreakerGroup2 = BreakerGroup2ListFromBreakerGroup1(value.ixBreakerGroup);
                }
                RaisePropertyChanged("SelectedBreakerGroup1");
                RaisePropertyChanged("BreakerGroup2");
                IgnoreChanges = false;
                // With IgnoreChanges cleared, the first tree item is marked selected and its group
                // assigned, which filters the leaves and selects the first leaf.
                BreakerGroup2.First().IsSelected = true;
                SelectedBreakerGroup2 = BreakerGroup2.First().InfoBreakerGroup;
                RaisePropertyChanged("SelectedBreakerGroup2");
            }
        }

        /// <summary>
        /// True only inside SelectedBreakerGroup1 while the tree is rebuilt; SelectedBreakerGroup2
        /// returns without storing anything while it is set.
        /// </summary>
        private Boolean IgnoreChanges { get; set; }

        /// <summary>
        /// Tree of group2 items under the selected manufacturer, replaced as a whole by
        /// SelectedBreakerGroup1 and patched in place by AddVariesToBreakerGroup2.
        /// </summary>
        public ObservableCollection<SelectBreakerCurveViewModelTreeItem> BreakerGroup2 { get; set; }

        /// <summary>
        /// Filters the leaves to the chosen group and selects the first, which cascades into the
        /// setting lists. Without SetInCode, a Varies group gets a Varies leaf added to the model
        /// if none exists, and a real group removes any Varies leaf so it no longer shows among the
        /// real leaves.
        /// </summary>
        public SelectBreakerCurveModel.BreakerGroup SelectedBreakerGroup2
        {
            get { return _selectedBreakerGroup2; }
            set
            {
                if (IgnoreChanges)
                    return;
                _selectedBreakerGroup2 = value;
                if (!SetInCode)
                {
                    if (value.sName == EditMultiUtil.Varies)
                    {
                        if (!CurveModel.BreakerLeafList.Exists(x => x.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex))
                        {
                            SelectBreakerCurveModel.BreakerLeaf newBreakerLeaf = new SelectBreakerCurveModel.BreakerLeaf();
                            newBreakerLeaf.Index = SelectBreakerCurveModel.VariesIndex;
                            newBreakerLeaf.sName = EditMultiUtil.Varies;
                            newBreakerLeaf.ixBreakerGroup = _selectedBreakerGroup2.ixBreakerGroup;
                            CurveModel.BreakerLeafList.Insert(0, newBreakerLeaf);
                        }
                    }
                    else
                    {
                        if (CurveModel.BreakerLeafList.Exists(x => x.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex))
                        {
                            CurveModel.BreakerLeafList.Remove(
                                CurveModel.BreakerLeafList.First(x => x.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex));
                        }
                    }
                }

                // Keeps leaves of the selected group plus any leaf whose group is -999, in model
                // order. Example: with group 12 selected, leaves in group 12 and in group -999 are
                // kept and all others dropped.
                var varies = new ObservableCollection<SelectBreakerCurveModel.BreakerLeaf>();
                foreach (var breakerLeaf in CurveModel.BreakerLeafList)
                {
                    if (breakerLeaf.ixBreakerGroup == this.SelectedBreakerGroup2.ixBreakerGroup || 
                        breakerLeaf.ixBreakerGroup == -999)
                    {
                        varies.Add(breakerLeaf);
                    }
                }
                BreakerLeafList = varies;

                RaisePropertyChanged("BreakerLeafList");
                // With leaves to choose from, every section is enabled before the first leaf is
                // selected, since the leaf setter's populate calls pick range or list mode only
                // after a section is on. With none, every section is disabled, which clears their
                // lists, and OK is turned off; the previous leaf stays selected.
                if (varies.Count > 0)
                {
                    IsEnabledLTDelay = true;
                    IsEnabledBreakerInst = true;
                    IsEnabledSTDelay = true;
                    IsEnabledSTPickup = true;
                    IsEnabledIxT = true;
                    SelectedBreakerLeaf = BreakerLeafList.First();
                    IsEnabledOK = true;
                }
                else
                {
                    IsEnabledLTDelay = false;
                    IsEnabledBreakerInst = false;
                    IsEnabledSTDelay = false;
                    IsEnabledSTPickup = false;
                    IsEnabledIxT = false;
                    IsEnabledOK = false;
                }
            }
        }

        /// <summary>
        /// Resolves the leaf's base and refills every setting list. A Varies leaf gets one Varies
        /// row in each list; an adjustable base looks up its adjustable row, then the LT delay, ST
        /// pickup, IxT and ST delay groups and the trip row, populating each list in that order; a
        /// fixed base disables the long-time, short-time and IxT sections and fills only the inst
        /// list from its trip row.
        /// </summary>
        public SelectBreakerCurveModel.BreakerLeaf SelectedBreakerLeaf
        {
            get { return _seleectedBreakerLeaf; }
            set
            {
                _seleectedBreakerLeaf = value;
                RaisePropertyChanged("SelectedBreakerLeaf");
                if (value != null)
                {
                    SelectedBreakerBase =
                        CurveModel.BreakerBaseList.Find(x => x.ixBreakerBase == value.ixBreakerBase);

                    // Each list is replaced by a new collection holding one Varies row, which is
                    // selected; the enable flags and SelectedBreakerTrip are left as they were.
                    if (value.ixBreakerLeaf == SelectBreakerCurveModel.VariesIndex)
                    {
                        LTDelayList = new ObservableCollection<SelectBreakerCurveModel.LTDelay>();
                        SelectBreakerCurveModel.LTDelay newLTDelay = new SelectBreakerCurveModel.LTDelay();
                        newLTDelay.sName = EditMultiUtil.Varies;
                        LTDelayList.Add(newLTDelay);
                        SelectedLTDelay = newLTDelay;
                        RaisePropertyChanged("LTDelayList");
                        RaisePropertyChanged("SelectedLTDelay");

                        STPickupList = new ObservableCollection<SelectBreakerCurveModel.STPickup>();
                        SelectBreakerCurveModel.STPickup newSTPickup = new SelectBreakerCurveModel.STPickup();
                        newSTPickup.sName = EditMultiUtil.Varies;
                        STPickupList.Add(newSTPickup);
                        SelectedSTPickup = newSTPickup;
                        RaisePropertyChanged("STPickupList");
                        RaisePropertyChanged("SelectedSTPickup");

                        IxTList = new ObservableCollection<SelectBreakerCurveModel.IxT>();
                        SelectBreakerCurveModel.IxT newIxT = new SelectBreakerCurveModel.IxT();
                        newIxT.DisplayValue = EditMultiUtil.Varies;
                        IxTList.Add(newIxT);
                        SelectedIxT = newIxT;
                        RaisePropertyChanged("IxTList");
                        RaisePropertyChanged("SelectedIxT");

                        STDelayList = new ObservableCollection<SelectBreakerCurveModel.STDelay>();
                        SelectBreakerCurveModel.STDelay newSTDelay = new SelectBreakerCurveModel.STDelay();
                        newSTDelay.sName = EditMultiUtil.Varies;
                        STDelayList.Add(newSTDelay);
                        SelectedSTDelay = newSTDelay;
                        RaisePropertyChanged("STDelayList");
                        RaisePropertyChanged("SelectedSTDelay");

                        BreakerInstList = new ObservableCollection<SelectBreakerCurveModel.BreakerInst>();
                        SelectBreakerCurveModel.BreakerInst newBreakerInst = new SelectBreakerCurveModel.BreakerInst();
                        newBreakerInst.sName = EditMultiUtil.Varies;
                        BreakerInstList.Add(newBreakerInst);
                        SelectedBreakerInst = newBreakerInst;
                        RaisePropertyChanged("BreakerInstList");
                        RaisePropertyChanged("SelectedBreakerInst");
                    }
                    else if (SelectedBreakerBase.bAdjustable)
                    {
                        IsEnabledLTDelay = true;
                        IsEnabledBreakerInst = true;
                        IsEnabledSTDelay = true;
                        IsEnabledSTPickup = true;
                        IsEnabledIxT = true;

                        // The adjustable row is the one sharing the leaf's base; each group lookup
                        // below depends on it, and each Populate call depends on the group found
                        // just before it.
                        SelectedBreakerAdjustable =
                            CurveModel.BreakerAdjustableList.Find(x => x.ixBreakerBase == value.ixBreakerBase);

                        SelectedLTDelayGroup =
                            CurveModel.LTDelayGroupList.Find(x => x.ixLTDelayGroup ==
                                                                  SelectedBreakerAdjustable.ixLTDelayGroup);
                        PopulateLTDelayList();

                        SelectedSTPickupGroup =
                            CurveModel.STPickupGroupList.Find(x => x.ixSTPickupGroup ==
                                                                   SelectedBreakerAdjustable.ixSTPickupGroup);
                        PopulateSTPickupList();

                        SelectedIxTGroup =
                            CurveModel.IxTGroupList.Find(x => x.ixIxTGroup == SelectedBreakerAdjustable.ixIxTGroup);
                        PopulateIxTList();

                        SelectedSTDelayGroup =
                            CurveModel.STDelayGroupList.Find(x => x.ixSTDelayGroup ==
                                                                  SelectedBreakerAdjustable.ixSTDelayGroup);
                        PopulateSTDelayList();

                        SelectedBreakerTrip =
                            CurveModel.BreakerTripList.Find(
                                x => x.ixBreakerBase == SelectedBreakerAdjustable.ixBreakerBase);
                        PopulateBreakerInst();
                    }
                    else
                    {
                        // SelectedBreakerAdjustable and the setting groups keep their previous
                        // values here, and the inst section's enable state is left as it was.
                        IsEnabledLTDelay = false;
                        IsEnabledSTDelay = false;
                        IsEnabledSTPickup = false;
                        IsEnabledIxT = false;
                        SelectedBreakerTrip =
                            CurveModel.BreakerTripList.Find(
                                x => x.ixBreakerBase == SelectedBreakerBase.ixBreakerBase);
                        PopulateBreakerInst();
                    }
                }
            }
        }

        /// <summary>
        /// Groups for the current adjustable breaker, set by the leaf setter; the GetXFromInfo
        /// lookups search only these groups' lists.
        /// </summary>
        private SelectBreakerCurveModel.LTDelayGroup SelectedLTDelayGroup { get; set; }
        private SelectBreakerCurveModel.STPickupGroup SelectedSTPickupGroup { get; set; }
        private SelectBreakerCurveModel.IxTGroup SelectedIxTGroup { get; set; }
        private SelectBreakerCurveModel.STDelayGroup SelectedSTDelayGroup { get; set; }

        public SelectBreakerCurveModel.BreakerAdjustable SelectedBreakerAdjustable { get; set; }

        public SelectBreakerCurveModel.BreakerBase SelectedBreakerBase { get; set; }

        public SelectBreakerCurveModel.BreakerTrip SelectedBreakerTrip { get; set; }

        /// <summary>
        /// Three flags per section drive the view: the label, the range text box and the row list.
        /// The section setter switches all three together, and the IsXIncremental setter then
        /// enables just one of box or list.
        /// </summary>
        public Boolean IsEnabledLTDelayLabel { get; set; }

        public Boolean IsEnabledLTDelayIncrement { get; set; }

        public Boolean IsEnabledLTDelayList { get; set; }

        /// <summary>
        /// Acts only when the value changes. Enabling turns on label, box and list at once;
        /// PopulateLTDelayList then narrows that to box or list. Disabling also empties the list in
        /// place.
        /// </summary>
        private Boolean IsEnabledLTDelay
        {
            set
            {
                if (IsEnabledLTDelayLabel != value)
                {
                    IsEnabledLTDelayLabel = value;
                    RaisePropertyChanged("IsEnabledLTDelayLabel");
                    IsEnabledLTDelayIncrement = value;
                    RaisePropertyChanged("IsEnabledLTDelayIncrement");
                    IsEnabledLTDelayList = value;
                    RaisePropertyChanged("IsEnabledLTDelayList");

                    if (!value && LTDelayList != null)
                    {
                        LTDelayList.Clear();
                        RaisePropertyChanged("LTDelayList");
                    }
                }
            }
        }
        /// <summary>
        /// The mode is not stored on its own: it reads the range box's enabled flag. So once the
        /// section is disabled this reads false, and right after enabling, before
        /// PopulateLTDelayList runs, it reads true.
        /// </summary>
        private Boolean IsLTDelayIncremental
        {
            get { return IsEnabledLTDelayIncrement; }
            set
            {
                IsEnabledLTDelayIncrement = value;
                RaisePropertyChanged("IsEnabledLTDelayIncrement");
                IsEnabledLTDelayList = !value;
                RaisePropertyChanged("IsEnabledLTDelayList");
            }
        }

        /// <summary>
        /// Same three-flag scheme as LT delay.
        /// </summary>
        public Boolean IsEnabledSTPickupLabel { get; set; }

        public Boolean IsEnabledSTPickupIncrement { get; set; }
        public Boolean IsEnabledSTPickupList { get; set; }

        private Boolean IsEnabledSTPickup
        {
            set
            {
                if (IsEnabledSTPickupLabel != value)
                {
                    IsEnabledSTPickupLabel = value;
                    RaisePropertyChanged("IsEnabledSTPickupLabel");
                    IsEnabledSTPickupIncrement = value;
                    RaisePropertyChanged("IsEnabledSTPickupIncrement");
                    IsEnabledSTPickupList = value;
                    RaisePropertyChanged("IsEnabledSTPickupList");

                    if (!value && STPickupList != null)
                    {
                        STPickupList.Clear();
                        RaisePropertyChanged("STPickupList");
                    }
                }
            }
        }

        /// <summary>
        /// Like IsLTDelayIncremental, this reads the range box's enabled flag.
        /// </summary>
        private Boolean IsSTPickupIncremental
        {
            get { return IsEnabledSTPickupIncrement; }
            set
            {
                IsEnabledSTPickupIncrement = value;
                RaisePropertyChanged("IsEnabledSTPickupIncrement");
                IsEnabledSTPickupList = !value;
                RaisePropertyChanged("IsEnabledSTPickupList");
            }
        }

        /// <summary>
        /// Public backing value for iSTDelayType; setting it here directly skips the flag updates.
        /// </summary>
        public int _iSTDelayType { get; set; }

        public Boolean IsEnabledSTDelayLabel { get; set; }

        public Boolean IsEnabledSTDelayIncrement { get; set; }
        public Boolean IsEnabledSTDelayList { get; set; }

        /// <summary>
        /// Same change-only behavior as IsEnabledLTDelay, for ST delay.
        /// </summary>
        private Boolean IsEnabledSTDelay
        {
            set
            {
                if (IsEnabledSTDelayLabel != value)
                {
                    IsEnabledSTDelayLabel = value;
                    RaisePropertyChanged("IsEnabledSTDelayLabel");
                    IsEnabledSTDelayIncrement = value;
                    RaisePropertyChanged("IsEnabledSTDelayIncrement");
                    IsEnabledSTDelayList = value;
                    RaisePropertyChanged("IsEnabledSTDelayList");

                    if (!value && STDelayList != null)
                    {
                        STDelayList.Clear();
                        RaisePropertyChanged("STDelayList");
                    }
                }
            }
        }

        /// <summary>
        /// Setting the type also sets the mode: range types enable the box and disable the list,
        /// and every other type, none included, does the opposite. This overrides what
        /// IsEnabledSTDelay set.
        /// </summary>
        private int iSTDelayType
        {
            get { return _iSTDelayType; }
            set
            {
                _iSTDelayType = value;
                RaisePropertyChanged("iSTDelayType");
                IsEnabledSTDelayIncrement = (
                    ZallaNix.Electrical.BreakerSettingTypes.STDelayIsRange(_iSTDelayType));
                RaisePropertyChanged("IsEnabledSTDelayIncrement");
                IsEnabledSTDelayList = !IsEnabledSTDelayIncrement;
                RaisePropertyChanged("IsEnabledSTDelayList");
                RaisePropertyChanged("IsSTDelayIncremental");
            }
        }

        /// <summary>
        /// Unlike the other sections, ST delay mode is derived from the stored type rather than the
        /// box's enabled flag, so it stays set even while the section is disabled.
        /// </summary>
        private Boolean IsSTDelayIncremental
        {
            get
            {
                return (
                    ZallaNix.Electrical.BreakerSettingTypes.STDelayIsRange(iSTDelayType));
            }
        }

        public Boolean IsEnabledBreakerInstLabel { get; set; }

        public Boolean IsEnabledBreakerInstIncrement { get; set; }
        public Boolean IsEnabledBreakerInstList { get; set; }

        /// <summary>
        /// Same change-only behavior as IsEnabledLTDelay, for the inst section.
        /// </summary>
        private Boolean IsEnabledBreakerInst
        {
            set
            {
                if (IsEnabledBreakerInstLabel != value)
                {
                    IsEnabledBreakerInstLabel = value;
                    RaisePropertyChanged("IsEnabledBreakerInstLabel");
                    IsEnabledBreakerInstIncrement = value;
                    RaisePropertyChanged("IsEnabledBreakerInstIncrement");
                    IsEnabledBreakerInstList = value;
                    RaisePropertyChanged("IsEnabledBreakerInstList");

                    if (!value && BreakerInstList != null)
                    {
                        BreakerInstList.Clear();
                        RaisePropertyChanged("BreakerInstList");
                    }
                }
            }
        }

        private Boolean IsBreakerInstIncremental
        {
            get { return IsEnabledBreakerInstIncrement; }
            set
            {
                IsEnabledBreakerInstIncrement = value;
                RaisePropertyChanged("IsEnabledBreakerInstIncrement");
                IsEnabledBreakerInstList = !value;
                RaisePropertyChanged("IsEnabledBreakerInstList");
            }
        }

        /// <summary>
        /// Acts only on a change; disabling empties IxTList in place. Its getter also gates IxT
        /// restore in the constructors.
        /// </summary>
        public Boolean IsEnabledIxT
        {
            get { return isEnabledixT; }
            set
            {
                if (isEnabledixT != value)
                {
                    isEnabledixT = value;
                    RaisePropertyChanged("IsEnabledIxT");
                    if (!value && IxTList != null)
                    {
                        IxTList.Clear();
                        RaisePropertyChanged("IxTList");
                    }
                }
            }
        }

        public ObservableCollection<SelectBreakerCurveModel.LTDelay> LTDelayList { get; set; }
        public ObservableCollection<SelectBreakerCurveModel.STPickup> STPickupList { get; set; }
        public ObservableCollection<SelectBreakerCurveModel.IxT> IxTList { get; set; }
        public ObservableCollection<SelectBreakerCurveModel.STDelay> STDelayList { get; set; }
        public ObservableCollection<SelectBreakerCurveModel.BreakerInst> BreakerInstList { get; set; }

        /// <summary>
        /// Bound to the OK button; set false when there are no manufacturer groups, no leaves in
        /// the selected group or no inst rows for the trip.
        /// </summary>
        public Boolean IsEnabledOK
        {
            get { return isEnabledOK; }
            set
            {
                isEnabledOK = value;
                RaisePropertyChanged("IsEnabledOK");
            }
        }

        /// <summary>
        /// Runs the same save path as the OK command; the command parameter is not used.
        /// </summary>
        public void DoubleClickSaveandClose()
        {
            SaveAndClose(null);
        }

        private BreakerCurveSelection BuildSelection()
        {
            BreakerCurveSelection curveSelection = new BreakerCurveSelection
            {
                ixBreakerLeaf = SelectedBreakerLeaf.ixBreakerLeaf,
                Adjustable = SelectedBreakerBase.bAdjustable
            };
            if (SelectedBreakerBase.bAdjustable)
            {
                if (IsLTDelayIncremental)
                {
                    if (LTDelayIncrement != EditMultiUtil.Varies)
                        curveSelection.LTDelay = BreakerSettingValue.FromRange(Convert.ToDouble(LTDelayIncrement), 0);
                }
                else
                {
                    if (SelectedLTDelay.ixLTDelay != SelectBreakerCurveModel.VariesIndex)
                        curveSelection.LTDelay = BreakerSettingValue.FromList(SelectedLTDelay.ixLTDelay);
                }
                if (IsSTPickupIncremental)
                {
                    if (STPickupIncrement != EditMultiUtil.Varies)
                        curveSelection.STPickup = BreakerSettingValue.FromRange(Convert.ToDouble(STPickupIncrement), 0);
                }
                else
                {
                    if (SelectedSTPickup.ixSTPickup != SelectBreakerCurveModel.VariesIndex)
                        curveSelection.STPickup = BreakerSettingValue.FromList(SelectedSTPickup.ixSTPickup);
                }

                if (IsSTDelayIncremental)
                {
                    if (STDelayIncrement != EditMultiUtil.Varies)
                        curveSelection.STDelay = BreakerSettingValue.FromRange(Convert.ToDouble(STDelayIncrement), 0);
                }
                else
                {
                    if (SelectedSTDelay.ixSTDelay != SelectBreakerCurveModel.VariesIndex)
                        curveSelection.STDelay = BreakerSettingValue.FromList(SelectedSTDelay.ixSTDelay);
                }
                // For adjustable breakers IxT is always set from the selected row; a Varies row
                // here is replaced per item in SaveAndClose.
                curveSelection.IxT = SelectedIxT.Index;
            }
            // When the trip's dInstMin is zero or negative the range is in amps, matching the "A"
            // labels from PopulateBreakerInst, and the value is stored negated. Example: dInstMin
            // -400 and a box value of 600 store -600 together with the row from InstRangeRowIndex;
            // the constructors show it back as 600.
            if (IsBreakerInstIncremental)
            {
                if (BreakerInstIncrement != EditMultiUtil.Varies)
                {
                    double iIncrement = Convert.ToDouble(BreakerInstIncrement);
                    if (SelectedBreakerTrip.dInstMin <= 0.0)
                        iIncrement = -iIncrement;
                    curveSelection.Inst = BreakerSettingValue.FromRange(iIncrement,
                        SelectBreakerCurveModel.InstRangeRowIndex(
                            CurveModel.tcc, SelectedBreakerTrip.ixBreakerInstGroup));
                }
            }
            else if (SelectedBreakerInst.ixBreakerInst > 0)
            {
                // Reached only for a list row index above zero; any other row leaves inst unset.
                curveSelection.Inst = BreakerSettingValue.FromList(SelectedBreakerInst.ixBreakerInst);
            }

            return curveSelection;
        }
        /// <summary>
        /// Closes without writing when group1, group2 or the leaf has a negative index. Otherwise,
        /// with a leaf chosen, it builds the selection once and, inside one transaction, writes it
        /// to every item's info under AttSuffix and updates that item's model parameters; the
        /// transaction commits after the last item. A setting that is not a number shows a message
        /// and keeps the dialog open with nothing written.
        /// </summary>
        public void SaveAndClose(object obj)
        {
            if (SelectedBreakerGroup1 != null && SelectedBreakerGroup1.ixBreakerGroup < 0)
            {
                CloseAction();
            }
            else if (SelectedBreakerGroup2 != null && SelectedBreakerGroup2.ixBreakerGroup < 0)
            {
                CloseAction();
            }
            else if (SelectedBreakerLeaf != null && SelectedBreakerLeaf.ixBreakerLeaf < 0)
            {
                CloseAction();
            }
            else
            {
                if (SelectedBreakerLeaf != null)
                {
                    // The single-item constructor leaves the dictionary null; here it is built
                    // from that item so both dialogs share the loop below.
                    if (EquipmentInfoDict == null)
                    {
                        EquipmentInfoDict = new Dictionary<FamilyInstance, DMElementInfo>();
                        EquipmentInfoDict[EquipmentFamilyInstance] = EquipmentInfo;
                    }
                    BreakerCurveSelection selection;
                    try
                    {
                        selection = BuildSelection();
                    }
                    catch (FormatException)
                    {
                        DMUtil.MessageBox("Each setting value must be a number.");
                        return;
                    }
                    using (Transaction trans = new Transaction(Doc, "Breaker Curve Information"))
                    {
                        trans.Start();
                        foreach (KeyValuePair<FamilyInstance, DMElementInfo> kvp in EquipmentInfoDict)
                        {
                            DMElementInfo thisInfo = kvp.Value;
                            thisInfo.SaveDuringTransaction();
                            // The same selection and suffix are written to every item, then its
                            // model parameters are updated from that info. A "Varies" I²t row keeps
                            // each item's own stored row.
                            if (selection.Adjustable && SelectedIxT.Index == SelectBreakerCurveModel.VariesIndex)
                                selection.IxT = thisInfo.GetInt("iIxT" + AttSuffix);
                            selection.WriteTo(thisInfo, AttSuffix);
                            thisInfo.SaveDuringTransaction();
                            DmBreakerOps bo = new DmBreakerOps();
                            bo.UpdateEquipmentParameters(kvp.Key, thisInfo, IsFeeder, FeederNum);
                        }
                        trans.Commit();
                    }
                    // Clearing the static handler after a successful save stops later tree
                    // selections from reaching this closed dialog.
                    SelectBreakerCurveViewModelTreeItem.BreakerGroup2TreeSelectionChanged = null;
                }
                // Also reached when no leaf is selected, which closes without writing.
                CloseAction();
            }
        }

        /// <summary>
        /// Depth-first search for the tree item whose group is the current SelectedBreakerGroup2,
        /// compared with ==; the first match is marked selected, stored as the tree's static
        /// SelectedBreakerGroup and ends the search by returning true up the recursion. Returns
        /// false when no item matches.
        /// </summary>
        private Boolean SetSelectedBreakerGroup2(ObservableCollection<SelectBreakerCurveViewModelTreeItem> treeItemList)
        {
            foreach (SelectBreakerCurveViewModelTreeItem treeItem in treeItemList)
            {
                if (treeItem.InfoBreakerGroup == SelectedBreakerGroup2)
                {
                    treeItem.IsSelected = true;
                    SelectBreakerCurveViewModelTreeItem.SelectedBreakerGroup = treeItem;
                    return true;
                }
                if (SetSelectedBreakerGroup2(treeItem.BreakerGroupLeaves))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Refills the inst list from the current trip row. List-type inst gets the group's rows
        /// with the first selected; range-type inst gets three label rows for min, max and
        /// increment, and the box starts at the minimum. With no trip row the list is left empty
        /// and the mode unchanged.
        /// </summary>
        private void PopulateBreakerInst()
        {
            if (BreakerInstList == null)
                BreakerInstList = new ObservableCollection<SelectBreakerCurveModel.BreakerInst>();
            BreakerInstList.Clear();
            if (SelectedBreakerTrip != null)
            {
                // BreakerInstList was cleared above and is replaced by a new collection in list
                // mode; the view sees the replacement after the notification at the end.
                if (ZallaNix.Electrical.BreakerSettingTypes.InstIsList(SelectedBreakerTrip.iInstType))
                {
                    BreakerInstList = new ObservableCollection<SelectBreakerCurveModel.BreakerInst>
                        (CurveModel.BreakerInstListFromGroup(SelectedBreakerTrip.ixBreakerInstGroup));
                    BreakerInstIncrement = "";
                    IsBreakerInstIncremental = false;
                    SelectedBreakerInst = BreakerInstList.First();
                }
                else
                {
                    // A positive minimum is shown as is; a minimum of zero or below marks an amp
                    // range, shown negated with an "A" suffix. Example: min -400, max -2000,
                    // increment -100 show as "Min: 400A", "Max: 2000A", "Increment: 100A", and the
                    // box starts at 400.
                    if (SelectedBreakerTrip.dInstMin > 0.0)
                    {
                        BreakerInstList.Add(
                            new SelectBreakerCurveModel.BreakerInst {sName = "Min: " + SelectedBreakerTrip.dInstMin.ToString()});
                        BreakerInstList.Add(
                            new SelectBreakerCurveModel.BreakerInst {sName = "Max: " + SelectedBreakerTrip.dInstMax.ToString()});
                        BreakerInstList.Add(new SelectBreakerCurveModel.BreakerInst
                        {
                            sName = "Increment: " + SelectedBreakerTrip.dInstIncrement.ToString()
                        });
                    }
                    else
                    {
                        BreakerInstList.Add(new SelectBreakerCurveModel.BreakerInst
                        {
                            sName = "Min: " + (-SelectedBreakerTrip.dInstMin).ToString() + "A"
                        });
                        BreakerInstList.Add(new SelectBreakerCurveModel.BreakerInst
                        {
                            sName = "Max: " + (-SelectedBreakerTrip.dInstMax).ToString() + "A"
                        });
                        BreakerInstList.Add(new SelectBreakerCurveModel.BreakerInst
                        {
                            sName = "Increment: " + (-SelectedBreakerTrip.dInstIncrement).ToString() + "A"
                        });
                    }
                    BreakerInstIncrement = Math.Abs(SelectedBreakerTrip.dInstMin).ToString();
                    IsBreakerInstIncremental = true;
                }
            }
            RaisePropertyChanged("BreakerInstList");
        }
        /// <summary>
        /// Refills the ST delay list from the current group. Setting iSTDelayType first fixes
        /// box-versus-list mode; then a list type gets the group's rows with the first selected, a
        /// range type gets min, max and increment labels with the box at the minimum, and a none
        /// type gets one "None" row. In the range case the selection is not changed.
        /// </summary>
        private void PopulateSTDelayList()
        {
            if (STDelayList == null)
                STDelayList = new ObservableCollection<SelectBreakerCurveModel.STDelay>();
            STDelayList.Clear();
            if (SelectedSTDelayGroup != null)
            {
                iSTDelayType = SelectedSTDelayGroup.iSTDelayType;
                if (ZallaNix.Electrical.BreakerSettingTypes.STDelayIsList(iSTDelayType))
                {
                    STDelayList = new ObservableCollection<SelectBreakerCurveModel.STDelay>
                        (CurveModel.STDelayListFromGroup(SelectedSTDelayGroup.ixSTDelayGroup));
                    STDelayIncrement = "";
                    SelectedSTDelay = STDelayList.First();
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.STDelayIsRange(iSTDelayType))
                {
                    STDelayList.Add(
                        new SelectBreakerCurveModel.STDelay { sName = "Min: " + SelectedSTDelayGroup.dSTDelayMin.ToString() });
                    STDelayList.Add(
                        new SelectBreakerCurveModel.STDelay { sName = "Max: " + SelectedSTDelayGroup.dSTDelayMax.ToString() });
                    STDelayList.Add(new SelectBreakerCurveModel.STDelay
                    {
                        sName = "Increment: " + SelectedSTDelayGroup.dSTDelayIncrement.ToString()
                    });
                    STDelayIncrement = SelectedSTDelayGroup.dSTDelayMin.ToString();
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.STDelayIsNone(iSTDelayType))
                {
                    STDelayList.Add(new SelectBreakerCurveModel.STDelay {sName = "None"});
                    STDelayIncrement = "";
                    SelectedSTDelay = STDelayList.First();
                }
            }
            RaisePropertyChanged("iSTDelayType");
            RaisePropertyChanged("STDelayList");
            RaisePropertyChanged("IsSTDelayIncremental");
        }

        /// <summary>
        /// Replaces IxTList with the current group's rows and selects the first; with no group the
        /// list is left empty and the selection unchanged. The group must yield at least one row,
        /// since First throws otherwise.
        /// </summary>
        private void PopulateIxTList()
        {
            if (IxTList == null)
                IxTList = new ObservableCollection<SelectBreakerCurveModel.IxT>();
            IxTList.Clear();
            if (SelectedIxTGroup != null)
            {
                IxTList = new ObservableCollection<SelectBreakerCurveModel.IxT>
                    (CurveModel.IxTListFromGroup(SelectedIxTGroup));
                SelectedIxT = IxTList.First();
            }
            RaisePropertyChanged("IxTList");
        }

        /// <summary>
        /// Refills the ST pickup list by type: list types get the group's rows, a none type gets a
        /// single "None" row with index -1, an amp range gets labels with an "A" suffix, and any
        /// other type is shown as a plain range. Range types start the box at the group's minimum.
        /// </summary>
        private void PopulateSTPickupList()
        {
            if (STPickupList == null)
                STPickupList = new ObservableCollection<SelectBreakerCurveModel.STPickup>();
            STPickupList.Clear();
            if (SelectedSTPickupGroup != null)
            {
                int iSTPickupType = SelectedSTPickupGroup.iSTPickupType;
                if (ZallaNix.Electrical.BreakerSettingTypes.STPickupIsList(iSTPickupType))
                {
                    STPickupList = new ObservableCollection<SelectBreakerCurveModel.STPickup>
                        (CurveModel.STPickupListFromGroup(SelectedSTPickupGroup.ixSTPickupGroup));
                    STPickupIncrement = "";
                    IsSTPickupIncremental = false;
                    SelectedSTPickup = STPickupList.First();
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.STPickupIsNone(iSTPickupType))
                {
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup { sName = "None", ixSTPickup = -1});
                    STPickupIncrement = "";
                    IsSTPickupIncremental = false;
                    SelectedSTPickup = STPickupList.First();
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.STPickupRangeIsAmps(iSTPickupType))
                {
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Min: " + SelectedSTPickupGroup.dSTPickupMin.ToString() + "A" });
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Max: " + SelectedSTPickupGroup.dSTPickupMax.ToString() + "A" });
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Increment: " + SelectedSTPickupGroup.dSTPickupIncrement.ToString() + "A" });
                    STPickupIncrement = SelectedSTPickupGroup.dSTPickupMin.ToString();
                    IsSTPickupIncremental = true;
                }
                else
                {
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Min: " + SelectedSTPickupGroup.dSTPickupMin.ToString() });
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Max: " + SelectedSTPickupGroup.dSTPickupMax.ToString() });
                    STPickupList.Add(new SelectBreakerCurveModel.STPickup
                    { sName = "Increment: " + SelectedSTPickupGroup.dSTPickupIncrement.ToString() });
                    STPickupIncrement = SelectedSTPickupGroup.dSTPickupMin.ToString();
                    IsSTPickupIncremental = true;
                }
            }
            RaisePropertyChanged("STPickupList");
        }
        /// <summary>
        /// Refills the LT delay list by type: list, range or none, each setting its mode. A type
        /// matching none of the three leaves the list empty and the mode as it was. The "None" row
        /// carries index -1, which the constructors' positive-index test never restores.
        /// </summary>
        private void PopulateLTDelayList()
        {
            if (LTDelayList == null)
                LTDelayList = new ObservableCollection<SelectBreakerCurveModel.LTDelay>();
            LTDelayList.Clear();
            if (SelectedLTDelayGroup != null)
            {
                int iLTDelayType = SelectedLTDelayGroup.iLTDelayType;
                if (ZallaNix.Electrical.BreakerSettingTypes.LTDelayIsList(iLTDelayType))
                {
                    LTDelayList = new ObservableCollection<SelectBreakerCurveModel.LTDelay>
                        (CurveModel.LTDelayListFromGroup(SelectedLTDelayGroup.ixLTDelayGroup));
                    LTDelayIncrement = "";
                    IsLTDelayIncremental = false;
                    SelectedLTDelay = LTDelayList.First();
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.LTDelayIsRange(iLTDelayType))
                {
                    LTDelayList.Add(new SelectBreakerCurveModel.LTDelay
                        { sName = "Min: " + SelectedLTDelayGroup.dLTDelayMin.ToString() });
                    LTDelayList.Add(new SelectBreakerCurveModel.LTDelay
                        { sName = "Max: " + SelectedLTDelayGroup.dLTDelayMax.ToString() });
                    LTDelayList.Add(new SelectBreakerCurveModel.LTDelay
                        { sName = "Increment: " + SelectedLTDelayGroup.dLTDelayIncrement.ToString() });
                    LTDelayIncrement = SelectedLTDelayGroup.dLTDelayMin.ToString();
                    IsLTDelayIncremental = true;
                }
                else if (ZallaNix.Electrical.BreakerSettingTypes.LTDelayIsNone(iLTDelayType))
                {
                    LTDelayList.Add(new SelectBreakerCurveModel.LTDelay {sName = "None", ixLTDelay = -1});
                    LTDelayIncrement = "";
                    IsLTDelayIncremental = false;
                    SelectedLTDelay = LTDelayList.First();
                }
            }
            RaisePropertyChanged("LTDelayList");
        }
        /// <summary>
        /// Builds the tree under one manufacturer group: every group2 row whose parent is that
        /// group becomes a root with its own children built below it, and the roots are sorted with
        /// DMUtil.NaturalComparer, which is disposed after the sort.
        /// </summary>
        private ObservableCollection<SelectBreakerCurveViewModelTreeItem> BreakerGroup2ListFromBreakerGroup1(
            int ixBreakerGroup)
        {
            List<SelectBreakerCurveViewModelTreeItem> tempList = new List<SelectBreakerCurveViewModelTreeItem>();
            foreach (SelectBreakerCurveModel.BreakerGroup bg2 in CurveModel.BreakerGroup2List)
            {
                if (bg2.ixBreakerGroupAbove == ixBreakerGroup)
                {
                    tempList.Add(AddToBreakerGroup2Tree(bg2));
                }
            }
            using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
            {
                tempList.Sort(nc);
            }
            return new ObservableCollection<SelectBreakerCurveViewModelTreeItem>
                (tempList);
        }

        /// <summary>
        /// Puts a Varies tree item, with no children added, at the top of the tree currently shown.
        /// </summary>
        private void AddVariesToBreakerGroup2(SelectBreakerCurveModel.BreakerGroup breakergroup)
        {
            SelectBreakerCurveViewModelTreeItem variesTreeItem = new SelectBreakerCurveViewModelTreeItem();
            variesTreeItem.InfoBreakerGroup = breakergroup;
            BreakerGroup2.Insert(0, variesTreeItem);
        }
        /// <summary>
        /// Makes an expanded tree item for one group and recursively adds every group2 row whose
        /// parent is that group, sorted the same way as the roots. The group2 links must not form a
        /// cycle, or the recursion never ends.
        /// </summary>
        private SelectBreakerCurveViewModelTreeItem AddToBreakerGroup2Tree(SelectBreakerCurveModel.BreakerGroup breakergroup)
        {
            SelectBreakerCurveViewModelTreeItem item = new SelectBreakerCurveViewModelTreeItem();
            item.InfoBreakerGroup = breakergroup;
            item.IsExpanded = true;
            List<SelectBreakerCurveViewModelTreeItem> tempList = new List<SelectBreakerCurveViewModelTreeItem>();
            foreach (SelectBreakerCurveModel.BreakerGroup bg2 in CurveModel.BreakerGroup2List)
            {
                if (bg2.ixBreakerGroupAbove == item.InfoBreakerGroup.ixBreakerGroup)
                {
                    tempList.Add(AddToBreakerGroup2Tree(bg2));
                    item.BreakerGroupLeaves.Add(AddToBreakerGroup2Tree(bg2));
                }
            }
            using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
            {
                tempList.Sort(nc);
            }
            item.BreakerGroupLeaves = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>(tempList);
            return item;
        }
    }
}
