/*
 * Answers questions about the electrical distribution tree of a Revit document: which equipment a
 * panel feeds, which panels feed it, which panels are roots or leaves, and how many slots a panel
 * uses. Downstream searches scan a panel's assigned electrical systems through
 * FindDownstreamOneLineDeviceOnCircuit, which accepts an element only when the circuit's base
 * equipment is the base equipment of one of that element's feeders. Upstream lookups read the base
 * equipment of each feeder. The comparison methods order panels and (panel, circuit) pairs for the
 * searches that return lists, and they share two per-element caches, one for display flags and one
 * for first-feeder start slots, which are read and filled only when they are non-null. The
 * constants at the top define selection codes and labels for main devices, connection types, trip
 * and frame settings, and feeder makeup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        /// <summary>
        /// Integer codes are grouped by name prefix, and values repeat across groups (1 is both
        /// iMainDefaultMLO and iConnectionTypeStandard), so a stored code only makes sense next to
        /// the setting it belongs to.
        /// </summary>
        public const int iMainDefaultMLO = 1;
        public const int iMainDefaultBreaker = 2;
        public const int iMainDefaultFuse = 3;
        public const int iMainMLO = 4;
        public const int iMainBreaker = 5;
        public const int iMainFuse = 6;
        public const int iConnectionTypeStandard = 1;
        public const int iConnectionTypeDouble = 2;
        public const int iConnectionTypeFeedthrough = 3;
        /// <summary>
        /// These are connection-type labels; Circuit and Top Lugs have no matching integer code
        /// among the constants above.
        /// </summary>
        public const string sConnectionTypeCircuit = "Circuit";
        public const string sConnectionTypeStandard = "Standard";
        public const string sConnectionTypeDouble = "Double";
        public const string sConnectionTypeTopLugs = "Top Lugs";
        public const string sConnectionTypeFeedthrough = "Feed Through";
        public const int iMainTripDefaultAutomatic = 1;
        public const int iMainTripDefaultValue = 2;
        public const int iMainTripAutomatic = 3;
        public const int iMainTripValue = 4;
        public const int iMainFrameAutomaticTrip_deprecated = 1;
        public const int iMainFrameDefaultAutomatic = 2;
        public const int iMainFrameDefaultValue = 3;
        public const int iMainFrameAutomaticBusAmps = 4;
        public const int iMainFrameValue = 5;
        public const int iFeederDistanceMethodCustom = -2;
        public const int iFeederDistanceMethodDefault = -1;
        public const int iFeederMakeupDefault = 1;
        public const int iFeederMakeupCustom = 2;
        public const string sFeederMakeupCustom = @"Custom";

        /// <summary>
        /// Labels for the three main-device kinds, paired by name with the MLO, Breaker and Fuse
        /// codes.
        /// </summary>
        public static string sMainMLO { get { return "Main lugs only"; } }
        public static string sMainBreaker { get { return "Breaker"; } }
        public static string sMainFuse { get { return "Fused switch"; } }

        public const double XfmrKvaTolerance = 0.00005;
        private static bool s_legacyXfmrOcpSizing;

        /// <summary>
        /// Delegates to the FamilyInstance overload through each item's fi member, so list items
        /// sort exactly as their panels do.
        /// </summary>
        public static int ComparePanelNames(PanelListItem panel1, PanelListItem panel2)
        {
            return ComparePanelNames(panel1.fi, panel2.fi);
        }

        public static int ComparePanelNames(FamilyInstance panel1, FamilyInstance panel2)
        {
            // Nulls sort first: two nulls compare equal, and a null is less than any panel.
            if (panel1 == null)
            {
                if (panel2 == null) return 0;
                else return -1;
            }
            if (panel2 == null)
            {
                return 1;
            }
            bool displayPanel1Name, displayPanel2Name;
            // The flag is computed from the panel's info only on a cache miss or when no cache
            // exists; when a cache exists the result is stored, so the next comparison of this
            // panel skips the ElementInfo lookup.
            if (comparePanelNamesDisplayCache == null || !comparePanelNamesDisplayCache.TryGetValue(panel1.Id.GetIntValue(), out displayPanel1Name))
            {
                var panel1Info = ElementInfo.GetPanelInfo(panel1);
                // A panel counts as flagged when either its bDisplayFault or its bDisplayVD
                // setting is true.
                displayPanel1Name = (panel1Info.GetBool("bDisplayFault") || panel1Info.GetBool("bDisplayVD"));
                if (comparePanelNamesDisplayCache != null)
                    comparePanelNamesDisplayCache.Add(panel1.Id.GetIntValue(), displayPanel1Name);
            }
            if (comparePanelNamesDisplayCache == null || !comparePanelNamesDisplayCache.TryGetValue(panel2.Id.GetIntValue(), out displayPanel2Name))
            {
                var panel2Info = ElementInfo.GetPanelInfo(panel2);
                displayPanel2Name = (panel2Info.GetBool("bDisplayFault") || panel2Info.GetBool("bDisplayVD"));
                if (comparePanelNamesDisplayCache != null)
                    comparePanelNamesDisplayCache.Add(panel2.Id.GetIntValue(), displayPanel2Name);
            }

            // Panels with the same flag state are ordered by name, and a mixed pair puts the
            // flagged panel first, so a sort gives all flagged panels before the rest.
            if (displayPanel1Name && displayPanel2Name ||
                (!displayPanel1Name && !displayPanel2Name))
            {
                // Equal names are separated by the start slot of the first feeder FindFeeders
                // returns, or 0 when there is none; for example, two panels named LP fed from
                // slots 3 and 7 compare as 3 against 7 and give -1.
                if (panel1.Name == panel2.Name)
                {
                    var panel1CircuitNumber = 0;
                    if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel1.Id.GetIntValue(), out panel1CircuitNumber))
                    {
                        foreach (var es in DistributionEquipment.FindFeeders(panel1))
                        {
                            panel1CircuitNumber = es.StartSlot;
                            break;
                        }
                        if (comparePanelNamesCircuitNumberCache != null)
                            comparePanelNamesCircuitNumberCache.Add(panel1.Id.GetIntValue(), panel1CircuitNumber);
                    }
                    var panel2CircuitNumber = 0;
                    if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel2.Id.GetIntValue(), out panel2CircuitNumber))
                    {
                        foreach (var es in DistributionEquipment.FindFeeders(panel2))
                        {
                            panel2CircuitNumber = es.StartSlot;
                            break;
                        }
                        if (comparePanelNamesCircuitNumberCache != null)
                            comparePanelNamesCircuitNumberCache.Add(panel2.Id.GetIntValue(), panel2CircuitNumber);
                    }
                    return panel1CircuitNumber.CompareTo(panel2CircuitNumber);
                }
                else
                {
                    return DMUtil.StringCompare(panel1.Name, panel2.Name);
                }
            }
            else
            {
                if (displayPanel1Name)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }
        public static int CompareCircuitNumber(Tuple<FamilyInstance, ElectricalSystem> pair1, Tuple<FamilyInstance, ElectricalSystem> pair2)
        {
            // Pairs with no circuit sort after every pair that has one, and among themselves fall
            // back to panel-name order.
            if (pair1.Item2 == null && pair2.Item2 == null)
            {
                return ComparePanelNames(pair1.Item1, pair2.Item1);
            }
            else if (pair1.Item2 == null)
            {
                return 1;
            }
            else if (pair2.Item2 == null)
            {
                return -1;
            }

            // With both circuits present, Circuit.Compare decides, told whether the first
            // circuit's base equipment has taps according to HasTaps.
            return Circuit.Compare(pair1.Item2, pair2.Item2, HasTaps(pair1.Item2.BaseEquipment));
        }
        public static int CompareBreakerSize(Tuple<FamilyInstance, ElectricalSystem> pair1, Tuple<FamilyInstance, ElectricalSystem> pair2)
        {
            if (pair1.Item2 == null && pair2.Item2 == null)
            {
                return ComparePanelNames(pair1.Item1, pair2.Item1);
            }
            else if (pair1.Item2 == null)
            {
                return 1;
            }
            else if (pair2.Item2 == null)
            {
                return -1;
            }

            // Ratings sort ascending, and FindDownstreamPanels reverses the result for the
            // breakerSize order, so the largest rating comes first there and the circuit-less
            // pairs, which sort last here, move to the front.
            return pair1.Item2.Rating.CompareTo(pair2.Item2.Rating);
        }
        /// <summary>
        /// Uses the same null handling and same-name slot tie-break as ComparePanelNames but
        /// ignores the fault and voltage-drop flags, so the order depends only on name and first
        /// feeder slot.
        /// </summary>
        public static int ComparePanelNamesForDisplay(FamilyInstance panel1, FamilyInstance panel2)
        {
            if (panel1 == null)
            {
                if (panel2 == null) return 0;
                else return -1;
            }
            if (panel2 == null)
            {
                return 1;
            }

            if (panel1.Name == panel2.Name)
            {
                var panel1CircuitNumber = 0;
                if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel1.Id.GetIntValue(), out panel1CircuitNumber))
                {
                    foreach (var es in DistributionEquipment.FindFeeders(panel1))
                    {
                        panel1CircuitNumber = es.StartSlot;
                        break;
                    }
                    if (comparePanelNamesCircuitNumberCache != null)
                        comparePanelNamesCircuitNumberCache.Add(panel1.Id.GetIntValue(), panel1CircuitNumber);
                }
                var panel2CircuitNumber = 0;
                if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel2.Id.GetIntValue(), out panel2CircuitNumber))
                {
                    foreach (var es in DistributionEquipment.FindFeeders(panel2))
                    {
                        panel2CircuitNumber = es.StartSlot;
                        break;
                    }
                    if (comparePanelNamesCircuitNumberCache != null)
                        comparePanelNamesCircuitNumberCache.Add(panel2.Id.GetIntValue(), panel2CircuitNumber);
                }
                return panel1CircuitNumber.CompareTo(panel2CircuitNumber);
            }
            else
            {
                return DMUtil.StringCompare(panel1.Name, panel2.Name);
            }
        }
        // Number of circuits on a panel (also known as number of max slots used by any given circuit)
        public static int NumberOfCircuits(FamilyInstance panel)
        {
            // The count starts at 1, takes the panel's number-of-circuits parameter when one is
            // present, and then grows to cover the highest slot used by any circuit the panel
            // feeds.
            var circuitCount = 1;
            var circuitsParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_CIRCUITS);
            if (circuitsParam != null && circuitsParam.HasValue)
                circuitCount = circuitsParam.AsInteger();

            if (panel != null)
            {
                var mepModel = panel.MEPModel;
                if (mepModel != null)
                {
                    foreach (var es in mepModel.GetAssignedElectricalSystems())
                    {
                        try
                        {
                            // A system that lists the panel itself among its elements is the
                            // panel's own feeder, not a circuit in it, so its slots are not
                            // counted.
                            var loadSideCircuit = true;
                            foreach (var x in Circuit.ElectricalSystem_Elements(es))
                            {
                                if (x.Id == panel.Id)
                                {
                                    loadSideCircuit = false;
                                }
                            }
                            if (loadSideCircuit)
                            {
                                var endSlot = es.StartSlot;
                                // A multi-pole circuit whose slot index has a comma advances two
                                // slots per extra pole: start 5 with 3 poles ("5,7,9") gives 5 +
                                // 2*2 = 9. Without a comma, only the start slot counts.
                                if (es.PolesNumber > 1 && es.SlotIndex.Contains(@","))
                                {
                                    endSlot += (es.PolesNumber - 1) * 2;
                                }
                                if (endSlot > circuitCount)
                                {
                                    circuitCount = endSlot;
                                }
                            }
                        }
                        // the element's Id no longer refers to a valid object
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        { }
                    }
                }
            }
            return circuitCount;
        }
        /// <summary>
        /// The result is true by default, including for a null panel or a missing type parameter;
        /// it is false only for a family whose panel type parameter is 14 and whose taps-allowed
        /// parameter is 1.
        /// </summary>
        public static bool HasTaps(FamilyInstance panel)
        {
            if (panel != null)
            {
                var tapParam = panel.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_ELEC_PANEL_TYPE);
                if (tapParam != null)
                {
                    if (tapParam.AsInteger() == 14) //14 = Lighting and appliance panels
                    {
                        var tapsAllowedParam = panel.Symbol.Family.get_Parameter(BuiltInParameter.ELEC_PANEL_DEPICTION_USES_TAPS_ALLOWED);
                        if (tapsAllowedParam != null && tapsAllowedParam.AsInteger() == 1)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        // Find end panels of a circuit starting at this panel
        public static List<FamilyInstance> FindLastPanelsDownstream(FamilyInstance startingPanel)
        {
            // Keeps each panel from the DistributionEquipmentShared.OrderPanels result that has no
            // panels downstream of it, preserving that order.
            var lastPanels = new List<FamilyInstance>();
            foreach (var sortedPanel in DistributionEquipmentShared.OrderPanels(startingPanel))
            {
                var downstreamPanels = FindDownstreamPanels(sortedPanel, SortOrder.equipmentName, false);
                // A null result from FindDownstreamPanels is treated the same as an empty list.
                if (downstreamPanels == null || !(downstreamPanels.Count > 0))
                {
                    lastPanels.Add(sortedPanel);
                }
            }
            return lastPanels;
        }
        public static List<FamilyInstance> FindEndPanelsDownstream(List<FamilyInstance> orderPanels)
        {
            // Applies the same leaf test as FindLastPanelsDownstream to a list the caller
            // supplies, keeping the caller's order.
            var lastPanels = new List<FamilyInstance>();
            foreach (var sortedPanel in orderPanels)
            {
                var downstreamPanels = FindDownstreamPanels(sortedPanel, SortOrder.equipmentName, false);
                if (downstreamPanels == null || !(downstreamPanels.Count > 0))
                {
                    lastPanels.Add(sortedPanel);
                }
            }
            return lastPanels;
        }
        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel)
        {
            // Returns the panels unsorted and without the one-line filter.
            return FindDownstreamPanels(panel, false);
        }

        public static bool IsUnusedTopLevelPanel(FamilyInstance panel)
        {
            if (panel == null) return false;
            var mepModel = panel.MEPModel;
            if (mepModel != null)
            {
                foreach (var es in mepModel.GetAssignedElectricalSystems())
                {
                    // A panel that is the base equipment of any of its assigned systems has
                    // circuits, so it counts as in use.
                    if (es.BaseEquipment != null && es.BaseEquipment.Id == panel.Id) return false;
                }
            }
            // Being fed from anywhere or feeding another panel also rules it out, so only a panel
            // with no circuits, no feeders and no downstream panels is reported as unused.
            if (FindFeeders(panel).Count > 0) return false;
            return FindDownstreamPanels(panel).Count == 0;
        }

        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel, bool bSortByName)
        {
            if (bSortByName)
            {
                return FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentNamePlusFaultAndVoltageDrop, false);
            }
            else
            {
                return FindDownstreamPanels(panel, DistributionEquipment.SortOrder.none, false);
            }
        }

        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel, DistributionEquipment.SortOrder sortOrder, bool bCheckOneLine)
        {
            // downstreamPanels keeps each device together with the circuit that reached it, which
            // the circuit-based sorts need; ids holds the element ids already collected, so no
            // device is added twice.
            var downstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
            var ids = new List<int>();
            if (panel != null)
            {
                var mepModel = panel.MEPModel;
                if (mepModel != null)
                {
                    // Each assigned system is scanned with the same filter; with bCheckOneLine
                    // set, non-panel devices marked for the one-line are admitted as well.
                    foreach (var es in mepModel.GetAssignedElectricalSystems())
                    {
                        FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref ids, bCheckOneLine);
                    }
                }
            }
            if (bCheckOneLine)
            {
                var finalIds = new List<int>();
                var finalDownstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
                // Works through the candidates as a queue. A device that can appear on the
                // one-line is kept, while a panel that cannot is replaced by the devices on its
                // own circuits, which are appended to the same list, so hidden panels are looked
                // through to the next level.
                while (downstreamPanels.Count > 0)
                {
                    var pair = downstreamPanels.ElementAt(0);
                    downstreamPanels.RemoveAt(0);
                    // Repeats are skipped by element id, so a device reached along two paths is
                    // kept once.
                    if (finalIds.Contains(pair.Item1.Id.GetIntValue()))
                    {
                        continue;
                    }
                    finalIds.Add(pair.Item1.Id.GetIntValue());
                    if (CanPanelDisplayOnSingleLine(pair.Item1))
                    {
                        finalDownstreamPanels.Add(pair);
                    }
                    else
                    {
                        // A non-panel device that cannot display is dropped with nothing put in
                        // its place.
                        if (pair.Item1 != null && IsPanel(pair.Item1))
                        {
                            MEPModel mepModel1 = pair.Item1.MEPModel;
                            if (mepModel1 != null)
                            {
                                foreach (var es in (mepModel1.GetAssignedElectricalSystems()))
                                {
                                    FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref ids, true);
                                }
                            }
                        }
                    }
                }
                downstreamPanels = finalDownstreamPanels;
            }

            List<FamilyInstance> returnList = null;
            // The none check stands apart from the else-if chain below and matches none of its
            // tests, so the unsorted list survives; any order value matching no branch leaves
            // returnList null.
            if (sortOrder == DistributionEquipment.SortOrder.none)
            {
                returnList = downstreamPanels.Select(x => x.Item1).ToList();
            }
            if (sortOrder == DistributionEquipment.SortOrder.equipmentName)
            {
                returnList = downstreamPanels.Select(x => x.Item1).ToList();
                returnList.Sort(ComparePanelNamesForDisplay);
            }
            else if (sortOrder == DistributionEquipment.SortOrder.equipmentNamePlusFaultAndVoltageDrop)
            {
                returnList = downstreamPanels.Select(x => x.Item1).ToList();
                returnList.Sort(ComparePanelNames);
            }
            else if (sortOrder == DistributionEquipment.SortOrder.circuitNumber)
            {
                // The circuit-based orders sort the pairs before taking the panels out, because
                // their comparers need the circuit as well as the panel.
                downstreamPanels.Sort(CompareCircuitNumber);
                returnList = downstreamPanels.Select(x => x.Item1).ToList();
            }
            else if (sortOrder == DistributionEquipment.SortOrder.breakerSize)
            {
                downstreamPanels.Sort(CompareBreakerSize);
                downstreamPanels.Reverse();
                returnList = downstreamPanels.Select(x => x.Item1).ToList();
            }
            return returnList;
        }
        public static FamilyInstance FindDownstreamPanelOnCircuit(ElectricalSystem es)
        {
            var downstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
            var ids = new List<int>();
            FindDownstreamPanelOnCircuit(es, ref downstreamPanels, ref ids);
            // Returns the first panel found, in the order of the circuit's elements, or null when
            // the circuit feeds no panel.
            if (downstreamPanels.Count > 0)
            {
                return downstreamPanels[0].Item1;
            }
            return null;
        }
        public static void FindDownstreamPanelOnCircuit(ElectricalSystem es, ref List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels, ref List<int> elementIds)
        {
            // Collects panels only, without the other one-line devices.
            FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref elementIds, false);
        }
        public static void FindDownstreamOneLineDeviceOnCircuit(ElectricalSystem es, ref List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels, ref List<int> elementIds, bool bAllOneLineDevices)
        {
            // A null or invalid system adds nothing instead of throwing.
            if (es == null || !es.IsValidObject)
            {
                return;
            }
            try
            {
                var parent = es.BaseEquipment;
                var parentId = parent != null ? parent.Id : null;
                foreach (var el in Circuit.ElectricalSystem_Elements(es))
                {
                    FamilyInstance fi = el as FamilyInstance;
                    // The circuit's base equipment is its source, not a load, so it is skipped.
                    if (fi != null && (fi.Id != parentId))
                    {
                        var isPanel = IsPanel(fi);
                        // An element qualifies when it is a panel, or is any device with
                        // bAllOneLineDevices set. When the circuit has base equipment, that
                        // equipment must be a direct source of the element. Its id must also be
                        // absent from elementIds, which is shared across calls so that one
                        // traversal never repeats a device.
                        if ((isPanel || bAllOneLineDevices) && (parent == null || IsUpstreamPanel(fi, parent)) && !elementIds.Contains(fi.Id.GetIntValue()))
                        {
                            var showOnOneLine = isPanel;
                            if (!showOnOneLine)
                            {
                                var panelInfo = ElementInfo.GetFamilyInstanceInfo(fi);
                                var familyInfo = ElementInfo.GetFamilyInfo(fi);
                                // A non-panel device is kept only when
                                // Circuit.ResolveShowOnOneLine returns exactly true for its
                                // instance and family info.
                                showOnOneLine = Circuit.ResolveShowOnOneLine(panelInfo, fi, familyInfo) == true;
                            }
                            if (showOnOneLine)
                            {
                                // The id is recorded together with the pair, so later calls
                                // through the shared list skip this device.
                                downstreamPanels.Add(new Tuple<FamilyInstance, ElectricalSystem>(fi, es));
                                elementIds.Add(fi.Id.GetIntValue());
                            }
                        }
                    }
                }
            }
            // the element's Id no longer refers to a valid object
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            { }
        }
        public static bool IsUpstreamPanel(FamilyInstance panel, FamilyInstance upstreamPanelToCheck)
        {
            // Returns true only when upstreamPanelToCheck is the base equipment of one of the
            // panel's own feeders; sources further up the tree are not followed.
            var upstreamPanels = FindUpstreamPanels(panel);
            foreach (var panel1 in upstreamPanels)
            {
                if (panel1.Id == upstreamPanelToCheck.Id)
                {
                    return true;
                }
            }
            return false;
        }
        public static List<FamilyInstance> FindUpstreamPanels(FamilyInstance panel)
        {
            var returnList = new List<FamilyInstance>();
            // Feeders without base equipment contribute nothing, and a panel fed twice from the
            // same source can appear twice.
            foreach (var es in FindFeeders(panel))
            {
                if (es.BaseEquipment == null)
                {
                    continue;
                }
                returnList.Add(es.BaseEquipment);
            }
            return returnList;
        }

        // Find top panels for a project (panel not a sub-panel of another)
        public static List<FamilyInstance> FindRootPanels(Document doc)
        {
            return FindRootPanels(doc, false, false);
        }

        public static List<FamilyInstance> FindRootPanels(Document doc, bool bSort, bool bForDisplay = false)
        {
            // Collects every family instance in the electrical equipment category, then keeps only
            // those IsPanel accepts.
            var fec = new FilteredElementCollector(doc);
            fec.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
            fec.OfClass(typeof(FamilyInstance));
            var returnList = new List<FamilyInstance>();
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (FamilyInstance fi in fec.ToElements())
            {
                if (IsPanel(fi))
                {
                    if (fi != null)
                    {
                        var mepModel = fi.MEPModel;
                        // A panel without an MEP model is left out of the result entirely.
                        if (mepModel != null)
                        {
                            // A panel is a root unless some system on it has a different panel as
                            // base equipment; systems the panel sources itself, or that come from
                            // non-panel equipment, do not disqualify it.
                            bool hasPanelParent = false;
                            foreach (var es in mepModel.GetElectricalSystems())
                            {
                                FamilyInstance fi2 = es.BaseEquipment;
                                if (fi2 != null)
                                {
                                    if (IsPanel(fi2) && fi2.Id != fi.Id)
                                    {
                                        hasPanelParent = true;
                                    }
                                }

                            }
                            if (!hasPanelParent)
                            {
                                returnList.Add(fi);
                            }
                        }
                    }
                }
            }
            // Sorting happens only when bSort is set: bForDisplay picks the name-and-slot order,
            // and otherwise flagged panels come first.
            if (bSort && bForDisplay) returnList.Sort(ComparePanelNamesForDisplay);
            if (bSort && !bForDisplay) returnList.Sort(ComparePanelNames);
            return returnList;
        }
        // Find panels or pass-through devices for a project
        public static List<FamilyInstance> FindAllPanels(Document doc, bool bSort = false, bool bForDisplay = false, bool bFilterOneLine = false)
        {
            var fec = new FilteredElementCollector(doc);
            fec.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
            fec.OfClass(typeof(FamilyInstance));
            var returnList = new List<FamilyInstance>();
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (FamilyInstance fi in fec.ToElements())
            {
                if (IsPanel(fi))
                {
                    // With bFilterOneLine set, only the panels CanPanelDisplayOnSingleLine accepts
                    // are returned; unlike FindRootPanels, there is no test for a parent panel
                    // here.
                    if (!bFilterOneLine)
                    {
                        returnList.Add(fi);
                    }
                    else
                    {
                        if (CanPanelDisplayOnSingleLine(fi))
                        {
                            returnList.Add(fi);
                        }
                    }
                }
            }
            if (bSort && bForDisplay) returnList.Sort(ComparePanelNamesForDisplay);
            if (bSort && !bForDisplay) returnList.Sort(ComparePanelNames);
            return returnList;
        }
    }
}
