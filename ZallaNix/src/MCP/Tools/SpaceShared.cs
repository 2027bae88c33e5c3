using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
	/// <summary>
	/// Space serialisation and resolution. Spaces carry their quantities as built-in parameters:
	/// area, volume, the HVAC airflows and loads, the people loads, and the lighting and power loads.
	/// </summary>
	internal static class SpaceShared
	{
		/// <summary>The scalar fields of the resolved identity block that apply to every space.</summary>
		public static readonly (string Name, string Group)[] Identity = new[]
		{
			("area", "ROOM_AREA"), ("volume", "ROOM_VOLUME"),
			("spaceType", "ROOM_SPACE_TYPE_PARAM"), ("conditionType", "ROOM_CONDITION_TYPE_PARAM"),
			("occupiable", "SPACE_IS_OCCUPIABLE"), ("plenum", "SPACE_IS_PLENUM"),
			("roomName", "SPACE_ASSOC_ROOM_NAME"), ("roomNumber", "SPACE_ASSOC_ROOM_NUMBER"),
			("zone", "SPACE_ZONE_NAME")
		};

		/// <summary>The scalar fields of the HVAC block -- airflows, the loads, the loads per
		/// area, and the people loads.</summary>
		public static readonly (string Name, string Group)[] Hvac = new[]
		{
			("specifiedSupplyAirflow", "ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM"),
			("calculatedSupplyAirflow", "ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM"),
			("actualSupplyAirflow", "ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM"),
			("specifiedReturnAirflow", "ROOM_DESIGN_RETURN_AIRFLOW_PARAM"),
			("actualReturnAirflow", "ROOM_ACTUAL_RETURN_AIRFLOW_PARAM"),
			("specifiedExhaustAirflow", "ROOM_DESIGN_EXHAUST_AIRFLOW_PARAM"),
			("actualExhaustAirflow", "ROOM_ACTUAL_EXHAUST_AIRFLOW_PARAM"),
			("outdoorAirflow", "ROOM_OUTDOOR_AIRFLOW_PARAM"),
			("airChangesPerHour", "ROOM_AIR_CHANGES_PER_HOUR_PARAM"),
			("calculatedCoolingLoad", "ROOM_CALCULATED_COOLING_LOAD_PARAM"),
			("calculatedHeatingLoad", "ROOM_CALCULATED_HEATING_LOAD_PARAM"),
			("designCoolingLoad", "ROOM_DESIGN_COOLING_LOAD_PARAM"),
			("designHeatingLoad", "ROOM_DESIGN_HEATING_LOAD_PARAM"),
			("calculatedSupplyAirflowPerArea", "ROOM_CALCULATED_SUPPLY_AIRFLOW_PER_AREA_PARAM"),
			("calculatedCoolingLoadPerArea", "ROOM_CALCULATED_COOLING_LOAD_PER_AREA_PARAM"),
			("calculatedHeatingLoadPerArea", "ROOM_CALCULATED_HEATING_LOAD_PER_AREA_PARAM"),
			("designHvacLoadPerArea", "ROOM_DESIGN_MECHANICAL_LOAD_PER_AREA_PARAM"),
			("designOtherLoadPerArea", "ROOM_DESIGN_OTHER_LOAD_PER_AREA_PARAM"),
			("numberOfPeople", "ROOM_NUMBER_OF_PEOPLE_PARAM"),
			("areaPerPerson", "ROOM_AREA_PER_PERSON_PARAM"),
			("sensibleHeatGainPerPerson", "ROOM_PEOPLE_SENSIBLE_HEAT_GAIN_PER_PERSON_PARAM"),
			("latentHeatGainPerPerson", "ROOM_PEOPLE_LATENT_HEAT_GAIN_PER_PERSON_PARAM")
		};

		/// <summary>The scalar fields of the electrical block -- lighting and power.</summary>
		public static readonly (string Name, string Group)[] Electrical = new[]
		{
			("specifiedLightingLoad", "ROOM_DESIGN_LIGHTING_LOAD_PARAM"),
			("specifiedLightingLoadPerArea", "ROOM_DESIGN_LIGHTING_LOAD_PER_AREA_PARAM"),
			("actualLightingLoad", "ROOM_ACTUAL_LIGHTING_LOAD_PARAM"),
			("actualLightingLoadPerArea", "ROOM_ACTUAL_LIGHTING_LOAD_PER_AREA_PARAM"),
			("specifiedPowerLoad", "ROOM_DESIGN_POWER_LOAD_PARAM"),
			("specifiedPowerLoadPerArea", "ROOM_DESIGN_POWER_LOAD_PER_AREA_PARAM"),
			("actualPowerLoad", "ROOM_ACTUAL_POWER_LOAD_PARAM"),
			("actualPowerLoadPerArea", "ROOM_ACTUAL_POWER_LOAD_PER_AREA_PARAM"),
			("averageEstimatedIllumination", "RBS_ELEC_ROOM_AVERAGE_ILLUMINATION"),
			("lightingCalculationWorkplane", "RBS_ELEC_ROOM_LIGHTING_CALC_WORKPLANE"),
			("ceilingReflectance", "RBS_ELEC_ROOM_REFLECTIVITY_CEILING"),
			("wallReflectance", "RBS_ELEC_ROOM_REFLECTIVITY_WALLS"),
			("floorReflectance", "RBS_ELEC_ROOM_REFLECTIVITY_FLOOR"),
			("roomCavityRatio", "RBS_ELEC_ROOM_CAVITY_RATIO")
		};

		/// <summary>A space as the cheap summary shape the list tools share.</summary>
		public static JObject SpaceJson(Document doc, Space s, bool hvac, bool electrical)
		{
			// Name and number fall back to an empty string when the parameter is absent, so both
			// keys are always present.
			var o = new JObject
			{
				["spaceId"] = s.Id.GetIdValue(),
				["name"] = s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
				["number"] = s.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? ""
			};
			try
			{
				// LevelId may point at no element or at a non-level, so the cast yields null and
				// the level fields are simply omitted; any exception is swallowed so one bad level
				// never fails the list.
				var lvl = doc.GetElement(s.LevelId) as Level;
				if (lvl != null)
				{
					// Level id and name are written together or not at all.
					o["levelId"] = lvl.Id.GetIdValue();
					o["levelName"] = lvl.Name;
				}
			}
			catch { }
			// Enclosed is a placed space with a positive area -- a placed but unenclosed
			// space keeps its location but has no area.
			bool enclosed = false;
			// Area can throw on a space in a bad state, so the read is guarded; any failure leaves
			// enclosed false rather than dropping the whole summary.
			try { enclosed = s.Location != null && s.Area > 0; } catch { }
			o["enclosed"] = enclosed;
			// zoneId is only written when a zone is set, so consumers must treat it as optional
			// rather than expect a null value.
			try { if (s.Zone != null) o["zoneId"] = s.Zone.Id.GetIdValue(); } catch { }
			// Identity fields are always included; the HVAC and electrical blocks are opt-in so
			// the default summary stays cheap.
			McpUnits.Fields(s, o, Identity);
			// Each block gets its own object so its field names cannot collide with the identity
			// fields at the top level.
			if (hvac) { var h = new JObject(); McpUnits.Fields(s, h, Hvac); o["hvac"] = h; }
			if (electrical) { var e = new JObject(); McpUnits.Fields(s, e, Electrical); o["electrical"] = e; }
			return o;
		}

		/// <summary>The document's last phase. Throws in a model with no phases.</summary>
		public static Phase LastPhase(Document doc)
		{
			Phase last = null;
			// doc.Phases is walked to the end with no early exit, so the last phase yielded wins;
			// an empty collection leaves last null and reaches the throw below.
			foreach (Phase p in doc.Phases) last = p;
			if (last == null)
				throw new McpException(McpErrorCode.PhaseNotFound,
					"The document has no phases.", new JObject { ["kind"] = "NoPhase" });
			return last;
		}

		/// <summary>The document's MEP space with the given id, throwing a stable error when the
		/// element is not one.</summary>
		public static Space RequireSpace(Document doc, long id, string role)
		{
			// A missing element and an element of another type both land here and get the same
			// NotASpace error, with the description of what was found to tell them apart.
			if (!(doc.GetElement(id.MakeElementId()) is Space space))
				throw new McpException(McpErrorCode.ElementNotFound,
					$"{role} {id} is not an MEP space (got {AnnotationShared.Describe(doc, id)}). list_rooms kind='space' lists them.",
					new JObject { ["kind"] = "NotASpace", ["elementId"] = id });
			return space;
		}
	}
}
