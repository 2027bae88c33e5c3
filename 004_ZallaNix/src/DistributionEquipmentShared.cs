/*
 * Static helpers for electrical distribution equipment in a Revit document. They decide whether a
 * family instance is a panel, optionally caching the answer per element id. They order panels by
 * how they feed each other, either breadth-first downstream from one panel or source-first across
 * a whole document. They also collect a panel's assigned circuits and find its panel schedule
 * view. The nested enums and string classes hold codes and display text for connection, main and
 * feeder settings.
 */
using System;
using System.Linq;
using Lookup = System.Collections.Generic.Dictionary<string, string>;
using ParameterHolder = System.Collections.Generic.Dictionary<Autodesk.Revit.DB.Parameter, string>;
using System.Collections.Generic;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
	public static class DistributionEquipmentShared
	{
		/// <summary>
		/// This is the cache that the one-argument IsPanel overload uses, keyed by element id
		/// integer. While it is null, that overload does no caching.
		/// </summary>
		public static Dictionary<int, bool> IsPanelCache;

		public static bool IsPanel(Family family)
		{
			if (family == null)
				return false;

			Category category = family.FamilyCategory;
			// A null category or id makes the comparison false.
			return category?.Id?.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment;
		}

		/// <summary>
		/// Determines whether the specified FamilyInstance object is an electrical panel.
		/// </summary>
		/// <param name="equipmentToCheck">The equipment being evaluated.</param>
		public static bool IsPanel(FamilyInstance equipmentToCheck)
		{
			return IsPanel(equipmentToCheck, IsPanelCache);
		}

		/// <summary>
		/// Determines whether the specified FamilyInstance object is an electrical panel.
		/// </summary>
		/// <param name="equipmentToCheck">The equipment being evaluated.</param>
		public static bool IsPanel(FamilyInstance equipmentToCheck, Dictionary<int, bool> cache)
		{
			// A cached answer returns before any parameter lookups. Every path below adds exactly
			// one entry with Add, and that only happens after this lookup has missed.
			if (cache != null && cache.TryGetValue(equipmentToCheck.Id.GetIntValue(), out bool isPanel))
			{
				return isPanel;
			}

			// Anything whose family category is not electrical equipment is not a panel.
			if (equipmentToCheck.Symbol.Family.FamilyCategory.Id.GetIntValue() != (int)BuiltInCategory.OST_ElectricalEquipment)
			{
				cache?.Add(equipmentToCheck.Id.GetIntValue(), false);
				return false;
			}

			// An electrical-equipment instance without a voltage parameter is not a panel.
			Parameter voltage_param = equipmentToCheck.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
			if (voltage_param == null)
			{
				cache?.Add(equipmentToCheck.Id.GetIntValue(), false);
				return false;
			}

			// After that, the family's content part type decides the answer: only the four integer
			// values checked below count as a panel, and a missing parameter or any other value
			// gives false.
			Parameter ckt_type = equipmentToCheck.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
			if (ckt_type != null)
			{
				if (ckt_type.AsInteger() == 17)
				{
					cache?.Add(equipmentToCheck.Id.GetIntValue(), true);
					return true;
				}
				if (ckt_type.AsInteger() == 14)
				{
					cache?.Add(equipmentToCheck.Id.GetIntValue(), true);
					return true;
				}
				if (ckt_type.AsInteger() == 16)
				{
					cache?.Add(equipmentToCheck.Id.GetIntValue(), true);
					return true;
				}
				if (ckt_type.AsInteger() == 15)
				{
					cache?.Add(equipmentToCheck.Id.GetIntValue(), true);
					return true;
				}
			}

			cache?.Add(equipmentToCheck.Id.GetIntValue(), false);
			return false;
		}

		/// <summary>
		/// This walks breadth-first from the given panel. The result lists that panel first, then
		/// every panel reachable through FindDownstreamPanels, each once. The id list stops
		/// repeats, so circular connections still end.
		/// </summary>
		public static List<FamilyInstance> OrderPanels(FamilyInstance panel)
		{
			List<FamilyInstance> myFinalArray = new List<FamilyInstance>();
			List<int> myElementIDs = new List<int>();
			myFinalArray.Add(panel);
			myElementIDs.Add(panel.Id.GetIntValue());

			List<FamilyInstance> myArray = DistributionEquipment.FindDownstreamPanels(panel);
			while (myArray.Count > 0)
			{
				panel = myArray[0];
				myArray.RemoveAt(0);
				if (!myElementIDs.Contains(panel.Id.GetIntValue()))
				{
					myFinalArray.Add(panel);
					myElementIDs.Add(panel.Id.GetIntValue());
					myArray.AddRange(DistributionEquipment.FindDownstreamPanels(panel));
				}
			}
			return myFinalArray;
		}

		/// <summary>
		/// This orders all panels so that each one comes after its first two upstream sources. A
		/// panel whose sources are not placed yet goes to the back of the queue and is tried again
		/// later.
		/// </summary>
		public static List<FamilyInstance> OrderPanels(Document doc)
		{
			List<FamilyInstance> ordered = new List<FamilyInstance>();
			List<int> inserted = new List<int>();

			List<FamilyInstance> unordered = DistributionEquipment.FindAllPanels(doc, false, false, false);
			Dictionary<int, int> checkTimes = new Dictionary<int, int>();
			foreach (FamilyInstance panel in unordered)
			{
				checkTimes.Add(panel.Id.GetIntValue(), 0);
			}
			// A panel may be dequeued at most count+1 times. For example, with 3 panels the fifth
			// attempt on one panel reports a loop and returns an empty list.
			int maxCheckTimes = unordered.Count;
			if (maxCheckTimes == 0) return new List<FamilyInstance>();
			maxCheckTimes += 1;

			while (unordered.Count > 0)
			{
				FamilyInstance panel = unordered[0];
				unordered.RemoveAt(0);
				List<FamilyInstance> powerSources = DistributionEquipment.FindUpstreamPanels(panel);

				FamilyInstance powerSource1 = null;
				FamilyInstance powerSource2 = null;
				if (powerSources.Count > 0)
				{
					powerSource1 = powerSources[0];
					if (powerSources.Count > 1)
					{
						powerSource2 = powerSources[1];
					}
				}

				// The attempt counter is increased by removing the entry and adding it back.
				int checkTimesForThisPanel = checkTimes[panel.Id.GetIntValue()] + 1;
				checkTimes.Remove(panel.Id.GetIntValue());
				checkTimes.Add(panel.Id.GetIntValue(), checkTimesForThisPanel);

				if (checkTimesForThisPanel > maxCheckTimes)
				{
					DMUtil.MessageBoxError("There is a loop in your equipment connections.\nCalculations will not be updated until this is fixed.");
					return new List<FamilyInstance>();
				}

				// A panel queued more than once is placed only once.
				if (inserted.Contains(panel.Id.GetIntValue()))
				{
					continue;
				}

				// Missing sources count as satisfied. Any source beyond the second is not checked.
				if ((powerSource1 == null || inserted.Contains(powerSource1.Id.GetIntValue()))
					&& (powerSource2 == null || inserted.Contains(powerSource2.Id.GetIntValue())))
				{
					ordered.Add(panel);
					inserted.Add(panel.Id.GetIntValue());
				}
				else
				{
					unordered.Add(panel);
				}
			}
			return ordered;
		}

		/// <summary>
		/// The result is empty for a null panel or one without an MEPModel.
		/// </summary>
		public static List<ElectricalSystem> GetAllCircuits(FamilyInstance panel)
		{
			List<ElectricalSystem> circuits = new List<ElectricalSystem>();
			if (panel != null)
			{
				var mepModel = panel.MEPModel;
				if (mepModel != null)
				{
					foreach (ElectricalSystem circuit in panel.MEPModel.GetAssignedElectricalSystems())
					{
						circuits.Add(circuit);
					}
				}
			}
			return circuits;
		}

		/// <summary>
		/// Finds the panel schedule for the specified panel.
		/// </summary>
		/// <param name="panel">The panel.</param>
		public static PanelScheduleView FindPanelSchedule(FamilyInstance panel)
		{
			// This scans every PanelScheduleView in the panel's document and returns the first one
			// that targets the panel, or null if none does.
			FilteredElementCollector Collector = new FilteredElementCollector(panel.Document);
			Collector.OfClass(typeof(PanelScheduleView));
			IList<Element> List = Collector.ToElements();
			foreach (PanelScheduleView schedule in List)
			{
				if (schedule.TargetId == panel.Id)
				{
					return schedule;
				}
			}
			return null;
		}

		public enum ConnectionType
		{
			Standard = 1,
			Double = 2,
			Feedthrough = 3,
		}
		/// <summary>
		/// These are the display strings for connection types. They include Circuit and Top Lugs,
		/// which have no value in ConnectionType.
		/// </summary>
		public static class ConnectionTypeDescription
		{
			public const string Circuit = "Circuit";
			public const string Standard = "Standard";
			public const string Double = "Double";
			public const string TopLugs = "Top Lugs";
			public const string Feedthrough = "Feed Through";
		}
		public static class MainTypeDescription
		{
			/// <summary>
			/// These are the display text for the main types MLO, breaker and fuse.
			/// </summary>
			public static string MLODescription { get => "Main lugs only"; }
			public static string BreakerDescription { get => "Breaker"; }
			public static string FuseDescription { get => "Fused switch"; }
		}
		public enum FeederDistanceMethod
		{
			/// <summary>
			/// These values are negative, unlike the other enums here, which start at 1.
			/// </summary>
			Custom = -2,
			Default = -1,
		}
		public enum FeederMakeup
		{
			Default = 1,
			Custom = 2,
		}
		public static class FeederMakeupDescription
		{
			public const string Custom = "Custom";
		}
		public enum MainFrame
		{
			AutomaticTripDeprecated = 1,
			DefaultAutomatic = 2,
			DefaultValue = 3,
			AutomaticBusAmps = 4,
			Value = 5,
		}
		public enum MainTrip
		{
			DefaultAutomatic = 1,
			DefaultValue = 2,
			Automatic = 3,
			Value = 4,
		}
		public enum MainType
		{
			DefaultMLO = 1,
			DefaultBreaker = 2,
			DefaultFuse = 3,
			MLO = 4,
			Breaker = 5,
			Fuse = 6,
		}
	}
}
