using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ZallaNix
{
    public static class DistributionEquipmentShared
    {
        /// <summary>
        /// Dictionary of Id's and whether they were a panel or not. Used to speed up getting all the panels.
        /// </summary>
        public static Dictionary<int, bool> IsPanelCache;

        // This allows families that are using panel conventions, but don't have the required parameters to be included. 10/8/2014
        public static bool IsPanel(Family family)
        {
            // Any family of the electrical equipment category counts, without checking voltage or
            // part type.
            if (family == null) return false;

            return (family.FamilyCategory?.Id?.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment);
        }


        /// <summary>
        /// Is the equipment a distribution panel type equipment?
        /// 
        /// Panels must be electrical equipment with a voltage parameter and a part type of
        /// panelboard, transformer, switchboard or other panel
        /// </summary>
        /// <param name="equipmentToCheck">The piece of equipment to check</param>
        /// <returns>True if the equipment is a panel</returns>
        /// <remarks>12/27/2012 - First Version</remarks>
        /// <remarks>10/8/2014 - Changed to allow panels that don't have any of the required parameters</remarks>
        public static bool IsPanel(this FamilyInstance equipmentToCheck)
        {
            return IsPanel(equipmentToCheck, IsPanelCache);
        }


        /// <summary>
        /// Is the equipment a distribution panel type equipment?
        /// 
        /// Panels must be electrical equipment with a voltage parameter and a part type of
        /// panelboard, transformer, switchboard or other panel
        /// </summary>
        /// <param name="equipmentToCheck">The piece of equipment to check</param>
        /// <param name="cache">Cache of results by element id, may be null</param>
        /// <returns>True if the equipment is a panel</returns>
        /// <remarks>12/27/2012 - First Version</remarks>
        /// <remarks>10/8/2014 - Changed to allow panels that don't have any of the required parameters</remarks>
        /// <seealso cref="DistributionEquipment.FindAllPanels(Document, bool, bool, bool)"/>
        public static bool IsPanel(FamilyInstance equipmentToCheck, Dictionary<int, bool> cache)
        {
            bool exists;
            // Checks the cache before anything else, so a cached result is returned even if the
            // element's parameters have changed since.
            if (cache != null && cache.TryGetValue(equipmentToCheck!.Id.GetIntValue(), out exists))
            {
                return exists;
            }

            // Every exit below records its result, so each id is added once; Add would throw if
            // the same id were added again to a shared cache.
            if (!(equipmentToCheck!.Symbol.Family!.FamilyCategory!.Id.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment))
            {
                cache?.Add(equipmentToCheck!.Id.GetIntValue(), false);
                return false;
            }

            // Equipment without a voltage parameter is never treated as a panel, whatever its part
            // type.
            Parameter volPar = equipmentToCheck.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
            if (volPar == null)
            {
                cache?.Add(equipmentToCheck!.Id.GetIntValue(), false);
                return false;
            }

            Parameter tablePar = equipmentToCheck.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            // Only the four panel part types count; a missing part type parameter or any other
            // value gives false.
            if (tablePar != null)
            {
                if (tablePar.AsInteger() == (int)PartType.OtherPanel)
                {
                    cache?.Add(equipmentToCheck!.Id.GetIntValue(), true);
                    return true;
                }
                else if (tablePar.AsInteger() == (int)PartType.Panelboard)
                {
                    cache?.Add(equipmentToCheck!.Id.GetIntValue(), true);
                    return true;
                }
                else if (tablePar.AsInteger() == (int)PartType.Switchboard)
                {
                    cache?.Add(equipmentToCheck!.Id.GetIntValue(), true);
                    return true;
                }
                else if (tablePar.AsInteger() == (int)PartType.Transformer)
                {
                    cache?.Add(equipmentToCheck!.Id.GetIntValue(), true);
                    return true;
                }
            }

            cache?.Add(equipmentToCheck!.Id.GetIntValue(), false);
            return false;
        }


        /// <summary>
        /// Order the panels by layers from the incoming panel
        /// 
        /// It repeatedly calls FindDownstreamPanels and adds all the panels returned to a list that it orders.
        /// </summary>
        /// <param name="panel">The distribution panel where to start from</param>
        /// <returns>Return the list of ordered panels</returns>
        /// <remarks>12/27/2012 - First Version</remarks>
        /// <seealso cref="DistributionEquipment.FindUpstreamPanels(FamilyInstance)"/>
        /// <seealso cref="DistributionEquipment.FindDownstreamPanels(FamilyInstance)"/>
        public static List<FamilyInstance> OrderPanels(this FamilyInstance panel)
        {
            List<FamilyInstance> orderPanels = new List<FamilyInstance>();
            // Ids already placed; a panel reached along two paths or through a connection loop is
            // only added the first time.
            List<int> idList = new List<int>();                               // Panel id list - to make sure panels don't get duplicated

            orderPanels.Add(panel);
            idList.Add(panel.Id.GetIntValue());  // Panel is first in the list - so add it

            List<FamilyInstance> downStreamPanels = DistributionEquipment.FindDownstreamPanels(panel);

            // Go inward, find all the nested downstream panels - use breadth first for consistency of ordering panels listed in service equipment
            while (downStreamPanels.Count > 0)
            {
                panel = downStreamPanels[0];
                downStreamPanels.RemoveAt(0);

                // Check that the panel was not added before - otherwise there is a loop
                if (!idList.Contains(panel.Id.GetIntValue()))
                {
                    orderPanels.Add(panel);
                    idList.Add(panel.Id.GetIntValue());

                    downStreamPanels.AddRange(DistributionEquipment.FindDownstreamPanels(panel));
                }
            }

            return orderPanels;
        }


        /// <summary>
        /// Order the panels by layers from the service panel
        /// 
        /// This method loops through all the panels and orders them.  The logic:
        /// 
        ///   1. Suppose we have panels A inside panel B which is inside panel C and the service equipment is panel D
        ///         ie. service equipment(D) --> panel(C) --> panel(B) --> panel(A)
        /// 
        ///   2. Taking the list of panels A, B, C, D from .FindAllPanels function, we process one panel at a time
        ///   3. We find the panel upline using .FindUpstreamPanels function
        ///   4. A panel is added to the list only once its upline panels are already in the list,
        ///      otherwise it is put back at the end of the panels to process
        /// 
        /// </summary>
        /// <param name="doc">Document</param>
        /// <returns>Return the list of ordered panels</returns>
        /// <remarks>12/27/2012 - First Version</remarks>
        /// <seealso cref="DistributionEquipment.FindUpstreamPanels(FamilyInstance)"/>
        /// <seealso cref="DistributionEquipment.FindAllPanels(Document, bool, bool, bool)"/>
        public static List<FamilyInstance> OrderPanels(this Document doc)
        {
            List<FamilyInstance> orderPanels = new List<FamilyInstance>();

            List<int> orderedIDs = new List<int>();
            List<FamilyInstance> allPanels = DistributionEquipment.FindAllPanels(doc, false, false, false);

            Dictionary<int, int> checkDictionary = new Dictionary<int, int>();
            foreach (FamilyInstance panel in allPanels) { checkDictionary.Add(panel.Id.GetIntValue(), 0); }

            // Each panel may be taken from the queue at most panel count + 1 times; with five
            // panels, a sixth requeue of any one of them is treated as a connection loop.
            int maxIterations = allPanels.Count; // Assume the max number of iterations we need
            // With no panels, returns at once and does not report a loop.
            if (maxIterations == 0) return new List<FamilyInstance>();        // We don't have any.
            maxIterations += 1; // Add one. That should cover us everytime.

            while (allPanels.Count > 0)
            {
                FamilyInstance panel = allPanels[0];
                allPanels.RemoveAt(0);

                List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(panel);

                FamilyInstance upstreamPanel = null, upstreamPanel2 = null;
                // Only the first two upstream panels are considered; any further upstream panels
                // are not required to be ordered first.
                if (upstreamPanels.Count > 0)
                {
                    upstreamPanel = upstreamPanels[0];
                    if (upstreamPanels.Count > 1) { upstreamPanel2 = upstreamPanels[1]; }
                }


                // Counts how many times this panel has been taken from the queue; the counter
                // keeps rising across requeues.
                int checkIterations = checkDictionary[panel.Id.GetIntValue()] + 1;
                checkDictionary.Remove(panel.Id.GetIntValue());
                checkDictionary.Add(panel.Id.GetIntValue(), checkIterations);
                if (checkIterations > maxIterations)
                {
                    DMUtil.MessageBoxError("There is a loop in your equipment connections.\nCalculations will not be updated until this is fixed.");
                    // On a loop, returns an empty list rather than a partial order.
                    return new List<FamilyInstance>(); // There is a loop in the equipment.
                }

                if (orderedIDs.Contains(panel.Id.GetIntValue()))
                {
                    // Panel already in the list. Skip it.
                }
                else if ((upstreamPanel == null || orderedIDs.Contains(upstreamPanel.Id.GetIntValue())) && (upstreamPanel2 == null || orderedIDs.Contains(upstreamPanel2.Id.GetIntValue())))
                {
                    orderPanels.Add(panel);
                    orderedIDs.Add(panel.Id.GetIntValue());
                }
                else
                {
                    // Requeued at the end to retry once its upstream panels have been placed.
                    allPanels.Add(panel);
                }
            }
            return orderPanels;
        }


        /// <summary>
        /// Find all the circuits assigned to a distribution panel and put them into a list of electrical systems
        /// </summary>
        /// <param name="panel">The panel</param>
        /// <returns>Return the list of electrical systems/circuits</returns>
        /// <remarks>12/27/2012 - First Version</remarks>
        /// <example>
        /// <code>
        /// This example found all the circuit assigned to a panel called selectedPanel and use a ForEach loop to select all the circuits assigned to the panel
        ///
        /// List&lt;ElectricalSystem&gt; panelCircuits = GetAllCircuits(selectedPanel);
        /// foreach (ElectricalSystem circuit in panelCircuits)
        /// { 
        ///     // Do something with the circuit
        /// }
        /// </code>
        /// </example>
        public static List<ElectricalSystem> GetAllCircuits(FamilyInstance panel)
        {
            // Returns an empty list, never null, when the panel or its MEP model is null.
            List<ElectricalSystem> panelCircuits = new List<ElectricalSystem>();

            if (panel != null)
            {
                MEPModel systems = panel.MEPModel;
                if (systems != null)
                {
                    foreach (ElectricalSystem circuit in systems.GetAssignedElectricalSystems())
                    {
                        panelCircuits.Add(circuit);
                    }
                }
            }

            return panelCircuits;

        }


        /// <summary>
        /// Find the panel schedule of a given equipment
        /// </summary>
        /// <param name="panel">The equipment</param>
        /// <returns>Return the equipment's panel schedule of a given equipment</returns>
        public static PanelScheduleView FindPanelSchedule(FamilyInstance panel)
        {
            // Scans every panel schedule view in the document; the first whose target is this
            // element wins, and null means it has no schedule.
            FilteredElementCollector schedules = new FilteredElementCollector(panel!.Document);
            schedules.OfClass(typeof(PanelScheduleView));
            var schedules_To_Elements = schedules.ToElements();

            foreach (PanelScheduleView sched in schedules_To_Elements)
            {
                if (sched.TargetId == panel!.Id)
                {
                    return sched;
                }
            }

            return null;
        }


        public static class ConnectionTypeDescription
        {
            public const string Circuit = "Circuit";
            public const string Standard = "Standard";
            public const string Double = "Double";
            public const string TopLugs = "Top Lugs";
            public const string Feedthrough = "Feed Through";
        }

        public enum ConnectionType
        {
            Standard = 1,
            Double = 2,
            Feedthrough = 3
        }


        public enum FeederDistanceMethod
        {
            /// <summary>
            /// Negative values, so these two choices are kept apart from any zero or positive value
            /// stored in the same field.
            /// </summary>
            Custom = -2,

            /// <summary>
            /// Defaults are loaded from the settings XML file
            /// </summary>
            Default = -1
        }

        public enum FeederMakeup
        {
            Default = 1,
            Custom = 2
        }

        public static class FeederMakeupDescription
        {
            public const string Custom = "Custom";
        }

        public enum MainType
        {
            /// <summary>
            /// The Default values come before the explicit MLO, Breaker and Fuse values.
            /// </summary>
            DefaultMLO = 1,
            DefaultBreaker = 2,
            DefaultFuse = 3,
            MLO = 4,
            Breaker = 5,
            Fuse = 6
        }

        public enum MainFrame
        {
            AutomaticTripDeprecated = 1,
            DefaultAutomatic = 2,
            DefaultValue = 3,
            AutomaticBusAmps = 4,
            Value = 5
        }

        public enum MainTrip
        {
            DefaultAutomatic = 1,
            DefaultValue = 2,
            Automatic = 3,
            Value = 4
        }

        public static class MainTypeDescription
        {
            public static string MLODescription { get { return "Main lugs only"; } }
            public static string BreakerDescription { get { return "Breaker"; } }
            public static string FuseDescription { get { return "Fused switch"; } }
        }
    }
}
