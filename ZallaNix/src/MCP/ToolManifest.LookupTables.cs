/*
 * Provides the JSON Schema fragments that describe tool arguments, and a set of per-tool lookup
 * tables keyed by tool name. The schema factories build on one another: XyzSchema feeds the
 * bounding-box, insert-location and work-plane schemas, and ParameterAssignmentSchema is the item
 * type of the insert request's parameters array. FilterOverrideItemSchema extends the object that
 * OverrideItemSchema returns. Each lazy table walks the tool objects that BuildList yields the
 * first time its Value is read, then keeps that result, so later changes to those objects are not
 * seen. All name keys compare ordinally, so lookups are case-sensitive.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        // ---- Shared output_options schema factory -----------------------------

        /// <summary>
        /// The output_options object schema shared by the tools that can emit full
        /// element data.
        /// </summary>
        private static JObject OutputOptionsSchema() => Schema(new JObject
        {
            ["basicElementInfo"] = Bool(
                "Include name, category, family/type, level, and typeId (the element's FamilySymbol / ElementType id). Default true."),
            ["elementClass"] = Bool(
                "Include the Revit API C# class name (Wall, FamilyInstance, etc.). Default false."),
            ["boundingBox"] = Bool(
                "Include world-axis-aligned bounding box. Default false."),
            ["electricalConnectors"] = Bool(
                "Include a lean per-element electrical-connector summary " +
                "(electricalConnectors:[{connectorId, systemType, isConnected, isCircuited, circuitId, circuitNumber, " +
                "connectedToPanel, panelId, panelName, voltage}]) — the equipment's own power feed and its circuit reference; " +
                "voltage in V. Default false. Cheap (stored reads). isConnected is Revit's PHYSICAL connector join and is " +
                "normally false even on a properly circuited connector — read isCircuited for \"is it on a circuit\" and " +
                "connectedToPanel for \"is that circuit actually fed by a panel\". Intentionally omits apparentLoad/apparentCurrent " +
                "(those force a per-circuit load calc): to get them for one connector, call get_connectors with this element's " +
                "id and connectorIds:[connectorId]."),
            ["parametersOutputType"] = StrEnum(
                "Which parameters to include for each element, each as " +
                "{name, value, unit?, display?, storageType, isReadOnly, isShared}: `value` is the number in the fixed reporting " +
                "unit (`unit` — 277 with unit V; 1500 with unit VA even where the project displays \"2 kVA\"), `display` the text " +
                "Revit's Properties palette shows (for people, not arithmetic). " +
                "KeyParameters = a small category-tuned set. For electrical LOADS (lighting, mechanical equipment and the device " +
                "categories) that set is the feeding panel, circuit number, voltage and apparent load. Electrical EQUIPMENT is not " +
                "a load and has its own set — its name, bus rating (Mains), distribution system, schedule size (Max #1 Pole " +
                "Breakers), connected and demand current, and the circuit feeding it. Revit's main-disconnect parameters are absent " +
                "from it on purpose: the product keeps the main in its own fields and never writes Revit's, so those are withheld and " +
                "reported in hiddenParameters instead. For a panel's editable fields, option lists, units and loading ratio use " +
                "describe_electrical_panel — this stays the low-level Revit view. " +
                "AllParameters = every parameter shown in Revit's Properties palette (GetOrderedParameters), NOT internal/hidden ones. " +
                "For load/voltage/current pulled live from the connected circuit rather than the element's own parameters, use " +
                "get_connectors. " +
                "Every mode reads only the parameters on the id you passed: an instance id returns instance parameters, so a " +
                "parameter defined on the type (e.g. Width and Height in stock door and window families) is absent there. Families " +
                "differ — some keep dimensions on the instance, some on the type — so if a dimension is missing or 0 on the " +
                "instance, re-call with basicElementInfo.typeId in elementIds before concluding it is unset. Don't read a " +
                "dimension out of the type name; it is a free-text label that nothing keeps in step with the parameters.",
                new[] { "None", "KeyParameters", "SpecificParameters", "AllParameters" }, "None"),
            ["specificParameterNames"] = Arr("string",
                "Required (and non-empty) when parametersOutputType = SpecificParameters. " +
                "BuiltInParameter names, shared parameter GUIDs, or parameter definition names.")
        });

        /// <summary>
        /// Every call builds a new object, so each array that embeds it owns its own copy. Both
        /// name and value are required and typed as strings, even for numbers and ids. The value
        /// text either carries its own unit or is read in the reporting unit. For example, "1.5
        /// kVA" and a bare "1500" both mean 1500 VA.
        /// </summary>
        private static JObject ParameterAssignmentSchema() => Schema(new JObject
        {
            ["name"] = Str("BuiltInParameter enum name, shared parameter GUID, or parameter definition name."),
            ["value"] = Str("Value as a string. A bare number is in the parameter's REPORTING unit — the unit get_element_data " +
                "reports it in, read as set_parameter and query_model.parameterFilters read it (277 for volts, 1500 for 1500 VA, " +
                "45 for degrees, ft or m for lengths) — or give it with its unit ('1.5 kVA', '3000 mm', '10 ft'). A value that " +
                "cannot be parsed is an error (-32602 kind=ParameterValueInvalid) that rolls the placement back, rather than a " +
                "silently rescaled number. " +
                "ElementId values as a decimal string; a Yes/No parameter takes \"true\" / \"false\" (or 1 / 0). The response " +
                "echoes each assignment back as appliedParameters:[{name, requested, applied, storageType, unitApplied?}] with " +
                "`applied` read off the finished element ({value, unit, display} for a measured parameter), so a unit mistake is " +
                "visible without a separate read-back; unitApplied is the reporting unit a bare number was read in, or \"as written\".")
        }, "name", "value");

        /// <summary>
        /// Only symbolId and location are required at schema level. The other conditions the
        /// descriptions set out are stated in text only and are not enforced by this schema:
        /// levelId in a project, one height field out of three, degrees or radians but not both,
        /// and hostFaceHint omitted when hostFaceId is given. Worked height: heightAboveLevelFeet
        /// 4.0 on a level at elevation 10 gives an elevation of 14, and location.z is then not
        /// used.
        /// </summary>
        private static JObject InsertRequestSchema() => Schema(new JObject
        {
            ["symbolId"] = Int("Revit ElementId of the FamilySymbol (type) to instantiate."),
            ["location"] = WithDesc(XyzSchema(),
                "Placement point in project coordinates, in the document's length unit (ft, or m on a metric project — " +
                "list_documents.lengthUnit). x and y set the plan position. z is used as the elevation ONLY when no " +
                "heightAboveLevel argument is given; otherwise elevation = the level's elevation + that height. In a FAMILY " +
                "document: the family's own coordinates (the family document's length unit, origin = where its 'Defines Origin' " +
                "reference planes cross), z normally 0."),
            ["levelId"] = Int("Revit ElementId of the Level. REQUIRED in a project; not used in a family document. Sets the instance's level association " +
                "and is the base for the elevation when a heightAboveLevel argument is given. Also assigned to devices face-hosted onto a LINKED wall/ceiling, " +
                "which Revit otherwise leaves with no level."),
            ["viewId"] = Int("FAMILY documents only: the view to place a view-based (detail item / annotation) family in. " +
                "Default: the family's drawing view (the 'Ref. Level' plan of a detail-item family). Refused in a project."),
            ["heightAboveLevelFeet"] = Num("Optional. Mounting height above the level, in feet. Pass one of heightAboveLevelFeet / heightAboveLevelMeters / heightAboveLevel. When provided, the placement " +
                "elevation = the level's elevation + this value (overrides location.z). Use for AFF mounting heights, e.g. 4.0 = 48\" AFF."),
            ["heightAboveLevelMeters"] = Num("Optional. Mounting height above the level, in meters (e.g. 1.2). One of the three."),
            ["heightAboveLevel"] = NumOrStr("Optional. Mounting height above the level in the document's length unit (ft or m), or a string " +
                "with its unit (\"48 in\", \"1200 mm\"). One of the three."),
            ["hostElementId"] = Int("Revit ElementId of the host element. In THIS document (wall, ceiling, floor) unless hostLinkInstanceId is set, " +
                "in which case this is the wall's / ceiling's / floor's id in the LINKED document. Omit for unhosted placement. " +
                "A face-based device hosts on the face nearest `location` that the point projects onto, so the point picks the " +
                "side of a wall: put it on (or just off) the face the device belongs on. The chosen face comes back as hostFace."),
            ["hostFaceId"] = Str("Optional. A faceId from get_face_references: host on exactly that face (this document or a link — the faceId says which), with " +
                "`location` projected onto it. Skips face selection entirely; hostElementId/hostLinkInstanceId may be omitted (they " +
                "are taken from the face) and hostFaceHint must be. Face-based families only. Curtain-panel faceIds are " +
                "type-scoped and refused; host those with hostElementId and a point on the face."),
            ["hostLinkInstanceId"] = Int("Optional. ElementId of a RevitLinkInstance (in this document) when hosting onto an " +
                "element that lives in a linked model. With this set, hostElementId is the element's id within the linked document. With " +
                "hostFaceHint TopFace/BottomFace the horizontal face of that linked ceiling/floor lying over/under the point is used " +
                "(e.g. BottomFace for a ceiling-mounted device on a linked ceiling); otherwise the nearest vertical face (a linked " +
                "wall). The family must be face-based (work-plane-based) to host across a link."),
            ["hostFaceHint"] = StrEnum("Which face to host on. Needed only for FACE-based hosting on a ceiling/floor/slab (e.g. a fixture on the top " +
                "vs bottom face), in this document OR in a link (with hostLinkInstanceId). The chosen face must lie directly over/under location's x/y " +
                "(the nearest such face wins). Omit for wall hosting or level-only placement and Revit picks the face.",
                new[] { "TopFace", "BottomFace", "Auto" }, null),
            ["requireHostElementId"] = Bool("Optional, default false. When true, the placement FAILS (and is rolled back) unless the finished " +
                "instance is hosted to exactly the element given in hostElementId. Use it whenever it matters what the device is mounted on: hosting " +
                "onto a curtain wall otherwise binds the device to the panel under the point — glass, an infill, or a door — and hosting a family that can't bind at all " +
                "leaves it free-standing, both reported only as warnings. Errors carry data.kind 'HostElementMismatch' (with hostId/hostCategory/hostName " +
                "and hostIsCurtainPanelOfRequestedHost) or 'HostElementNotApplied'. " +
                "ALSO ENFORCED on the linked-host path: with hostLinkInstanceId set, the instance's host face is resolved back to its link + linked element " +
                "id and compared with what you asked for (kind 'HostElementMismatch' carries hostLinkedElementId, or 'HostElementNotApplied' when no linked host face resolves at all)."),
            ["rotationZDegrees"] = Num("Rotation in DEGREES (e.g. 90) about the host face normal for a hosted device, or about +Z for unhosted/level placement. Pass this OR rotationZRadians, not both. The instance always rotates about ITS OWN position — it is never displaced by the rotation (the tool verifies this and reports the pivot it used in appliedRotation). NOTE for a wall-hosted device the axis is the wall's face normal, so 90 spins the device flat against the wall rather than re-aiming it; to change which way a device faces, host it on the other wall/face."),
            ["rotationZRadians"] = Num("Rotation in RADIANS (e.g. 1.5708 = 90 degrees; 3.1416 = 180; 4.7124 = 270) about the host face normal, or +Z for unhosted/level placement. Pass this OR rotationZDegrees, not both. A value larger than a full turn (6.2832) is rejected as a degrees value in the wrong field."),
            ["parameters"] = ArrObj(ParameterAssignmentSchema(), "Initial parameter overrides applied immediately after creation, inside the same transaction. These are RAW Revit parameter writes, so the two parameter groups set_parameter refuses are refused here too, and for the same reason — a value written where the product does not read it is silently wrong whether the element is new or not: the product's own computed shared parameters (-32010 ManagedOutputParameter) and the stock Revit parameters whose value DorleRa owns (-32010 ProductOwnedParameter) — Revit's circuit wire/cable sizing, and in ElectroBIM Revit's main-disconnect fields (MCB Rating is INSTANCE-level on electrical equipment, so it does resolve on a brand-new panel). Either one fails the placement and rolls it back, naming the tool + field that owns the value. Everything else is written normally, including the parameters that carry product side effects (panel name, bus/mains rating, AIC, type) — but those side effects only run through set_parameter's routing, so set them with set_parameter after the insert rather than here. Every value is READ BACK after the placement has regenerated: one the family put back is written again (appliedParameters row reapplied:true), and one that still does not hold comes back as held:false with its current value and a warning. A TYPE parameter (many air terminals' and fittings' sizes are) is not set here, with a warning naming the type: place a type with that size, or set_parameter on the type to change every instance of it."),
            ["phaseId"] = Int("Revit ElementId of the Phase to set as PHASE_CREATED on the new instance."),
            ["workPlaneNormal"] = WithDesc(XyzSchema(),
                "Optional, UNHOSTED work plane-based (face-based) families only: the way the family's work plane faces, as a " +
                "direction {x,y,z} — the family's own 'up'. Omit (or {0,0,1}) to lie flat facing up as usual; " +
                "{1,0,0} STANDS IT UP on a vertical plane facing +X (a sidewall grille or register, a wall sign); " +
                "{0,0,-1} turns it over to face down. A reference plane through `location` with that normal becomes its work " +
                "plane (reported as workPlaneId, with the normal Revit applied as workPlaneNormal); rotation then turns it " +
                "about that normal. A level-based family cannot be tilted (kind NotWorkPlaneBased); a hosted placement faces " +
                "out of its host face instead.")
        }, "symbolId", "location");
        // Gate for a tool by name; absence means none.
        private static readonly Lazy<Dictionary<string, ToolGate>> _gateByName = new Lazy<Dictionary<string, ToolGate>>(() =>
        {
            // Ordinal comparison makes the lookup exact and case-sensitive, so a name that differs
            // only in case finds no gate. The default Lazy mode runs this factory once, even when
            // several threads read Value at the same moment.
            var map = new Dictionary<string, ToolGate>(StringComparer.Ordinal);
            // Each lazy table calls BuildList on its own, so the tool list is enumerated once per
            // table on that table's first use, not once overall.
            foreach (var tool in BuildList())
            {
                // Only tools that carry a _gate key get an entry. The stored number is read as an
                // int and cast to ToolGate, so 1 yields Dangerous and 0 yields an explicit None
                // entry. A later tool with the same name overwrites an earlier one.
                if (tool["_gate"] != null) map[(string)tool["name"]] = (ToolGate)(int)tool["_gate"];
            }
            // The map handed back here becomes the table's permanent Value; nothing rebuilds it
            // afterwards.
            return map;
        });

        // Read-only flag of every tool by name.
        private static readonly Lazy<Dictionary<string, bool>> _readOnlyByName = new Lazy<Dictionary<string, bool>>(() =>
        {
            // Unlike the gate table, every tool gets an entry here, so an absent name means an
            // unknown tool rather than one with a default flag.
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Enumerating inside the factory means the read-only table is not built until
            // something first asks for a flag.
            foreach (var tool in BuildList())
            {
                // The readOnly key is cast straight to bool, so a tool object without it makes the
                // table fail to build on first access. The Lazy then rethrows that same failure on
                // every later read.
                map[(string)tool["name"]] = (bool)tool["readOnly"];
            }
            return map;
        });

        // Per-tool timeout in seconds.
        // Default is 60 seconds for all other tools.
        private static readonly Lazy<Dictionary<string, double>> _timeoutByName = new Lazy<Dictionary<string, double>>(() =>
        {
            // Every tool gets a timeout here, either its own or the default, so a lookup by a
            // known name never needs a fallback of its own.
            var map = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var tool in BuildList())
            {
                // When the tool has no timeoutSeconds key, the indexer returns null and the
                // default is chosen.
                var t = tool["timeoutSeconds"];
                // The explicit cast accepts an integer JSON value as well as a fractional one: 300
                // becomes 300.0 and 12.5 stays 12.5. With duplicate names, the last tool's value
                // wins, as in the other tables.
                map[(string)tool["name"]] = t != null ? (double)t : DefaultTimeoutSeconds;
            }
            // Keys are tool names exactly as the tool objects spell them, compared ordinally.
            return map;
        });

        // Write tools that are safe to call twice with identical arguments.
        private static readonly HashSet<string> _idempotentWriteTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "set_parameter", "set_electrical_panel", "set_fire_panel", "set_circuit", "set_instance",
            "set_family_type", "edit_family.set_parameter", "set_riser_graphics", "set_breaker_curve",
            "edit_family.rename_type", "rename_type", "manage_families.rename", "edit_family.add_image",
            "manage_parameters.set_shared_file", "manage_parameters.create_shared", "manage_parameters.bind",
            "set_single_line_graphics",
            "edit_wire_settings.ampacity_standard", "edit_circuits.move", "edit_circuits.move_devices",
            "edit_circuits.add", "edit_circuits.remove", "delete_elements", "edit_panel_loads.delete",
            "edit_wire_settings.delete_ampacity", "edit_panel_loads.edit", "edit_panel_loads.reorder",
            "edit_calc_schedules.edit", "edit_calc_schedules.redraw", "edit_panel_schedules.insert",
            "edit_panel_schedules.update", "edit_wire_settings.edit_ampacity", "edit_wire_settings.wire_sizes",
            "edit_wire_settings.conduit_sizes", "edit_wire_settings.sizing_options", "edit_wire_settings.cable_types",
            "edit_wire_settings.circuit_types", "edit_riser.edit_circuit", "edit_riser.redraw_circuit",
            "edit_one_line.swap_graphic", "edit_one_line.redraw_feeders", "edit_one_line.refresh",
            "edit_one_line.match_labels", "edit_feeder_graphics.swap", "edit_feeder_graphics.move",
            "edit_one_line.insert_feeder_schedule", "edit_views.edit", "edit_views.graphics", "edit_sheets.edit",
            "edit_views.filters", "edit_views.hide_isolate", "edit_mep_settings.cable_tray_sizes",
            "edit_mep_settings.duct_sizes", "edit_mep_settings.electrical_general", "edit_project_settings.project_info",
            "edit_project_settings.units", "edit_project_settings.object_style", "edit_project_settings.line_style",
            "edit_project_settings.line_pattern", "edit_project_settings.text_type",
            "recalculate",
            "manage_families.load_file", "manage_families.load_into_project", "set_workset",
            "manage_links.link", "manage_links.reload", "manage_links.reload_from", "manage_links.unload",
            "open_project", "manage_families.open_from_disk", "manage_families.open_from_project",
            "save_project", "close_project",
            "manage_families.close", "close_revit"
        };

        /// <summary>
        /// Maps a lower-case word to the spelling it takes in a title, for example kva to kVA, ids
        /// to IDs and 3d to 3D. Keys are matched ordinally, so only the exact lower-case form is
        /// found; "Kva" or "KVA" has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> _titleCasing = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mcp"] = "MCP", ["ocp"] = "OCP", ["aic"] = "AIC", ["kva"] = "kVA", ["ig"] = "IG",
            ["revit"] = "Revit", ["rvt"] = "RVT", ["id"] = "ID", ["ids"] = "IDs", ["url"] = "URL", ["xyz"] = "XYZ", ["3d"] = "3D"
        };

        // Sub-operations of every tool that declares them, by tool name.
        private static readonly Lazy<Dictionary<string, List<JObject>>> _opsByName = new Lazy<Dictionary<string, List<JObject>>>(() =>
        {
            // Only tools that declare an _ops array appear, so an absent name means the tool has
            // no sub-operations.
            var map = new Dictionary<string, List<JObject>>(StringComparer.Ordinal);
            foreach (var tool in BuildList())
            {
                // The as-cast drops a _ops value that is not a JSON array instead of throwing, so
                // such a tool is treated as having no sub-operations.
                var ops = tool["_ops"] as JArray;
                if (ops != null)
                {
                    // Copying into a List detaches the table from the JArray container, but each
                    // JObject entry is the same instance that the tool object holds.
                    var list = new List<JObject>();
                    foreach (var op in ops)
                    {
                        // Every entry must be a JSON object. A string or number in the array makes
                        // this cast throw, and the table then fails to build.
                        list.Add((JObject)op);
                    }
                    // An empty _ops array still produces an entry, holding an empty list.
                    map[(string)tool["name"]] = list;
                }
            }
            // Once built, the map is shared by every reader, so callers that change a returned
            // list change it for all later lookups.
            return map;
        });

        /// <summary>
        /// Only x and y are required, so a point may omit z; the bounding-box corners rely on this
        /// and are described as {x, y, z?}. Each call returns new objects, so every place that
        /// attaches its own description to an xyz schema works on its own instance.
        /// </summary>
        internal static JObject XyzSchema() => Schema(new JObject
        {
            ["x"] = new JObject { ["type"] = "number" },
            ["y"] = new JObject { ["type"] = "number" },
            ["z"] = new JObject { ["type"] = "number" }
        }, "x", "y");

        /// <summary>
        /// Both corners are required. The caller's what text describes the whole box object, and
        /// each corner keeps its own description.
        /// </summary>
        internal static JObject BoundingBoxSchema(string what) => WithDesc(Schema(new JObject
        {
            ["minXYZ"] = WithDesc(XyzSchema(), "One corner {x, y, z?}, in the document's length unit (ft or m)."),
            ["maxXYZ"] = WithDesc(XyzSchema(), "The opposite corner.")
        }, "minXYZ", "maxXYZ"), what);

        // Fields every graphic-override tool takes, whatever element it overrides. lineColor
        // and fillColor accept "#RRGGBB" or "r,g,b".
        internal static JObject OverrideItemSchema(string targetKey, JObject target) => Schema(new JObject
        {
            [targetKey] = target,
            ["lineColor"] = Str("\"#RRGGBB\" or \"r,g,b\"."),
            ["lineWeight"] = Int("1..16."),
            ["fillColor"] = Str("Solid fill colour for surfaces and cut faces, \"#RRGGBB\" or \"r,g,b\"."),
            ["halftone"] = Bool("Halftone on / off."),
            ["transparency"] = Int("Surface transparency 0..100."),
            ["reset"] = Bool("Start from no overrides. Alone, clears this target's overrides.")
        }, targetKey);

        /// <summary>
        /// Reuses the generic override fields with filterId as the required target, then adds two
        /// switches that only a filter override has.
        /// </summary>
        internal static JObject FilterOverrideItemSchema()
        {
            // filterId is typed as an integer id and passed as the target key, so it is the one
            // field the base item marks as required.
            var schema = OverrideItemSchema("filterId", Int("The view filter."));
            // The cast relies on OverrideItemSchema keeping its fields under a properties key.
            // Adding to that object after it is built is how the extra fields join the base ones.
            var props = (JObject)schema["properties"];
            // visible and enabled are added after the required names were fixed, so both stay
            // optional and filterId remains the only required field.
            props["visible"] = Bool("Show (true) or hide (false) the elements the filter catches.");
            // Because enabled and visible are separate keys, a filter can be left switched on but
            // hidden, or switched off while its visibility setting is kept.
            props["enabled"] = Bool("Turn the filter on or off in the view (off: it stays in the list but does nothing).");
            return schema;
        }

        /// <summary>
        /// This schema is built directly rather than through the object-schema helper, because the
        /// value is a scalar. The type array lets a client send either a number or a string. The
        /// description begins with what, so ValueOrNoneSchema("Frame") reads "Frame: a list
        /// option's label (or id), ...".
        /// </summary>
        internal static JObject ValueOrNoneSchema(string what) => new JObject
        {
            ["type"] = new JArray("number", "string"),
            ["description"] = what + ": a list option's label (or id), a number in the range on its increment, or 'None'. "
                + "Omit to keep (same breaker) or default (new breaker)."
        };

        /// <summary>
        /// The numeric values matter because the gate table casts the stored _gate int straight to
        /// this enum. A number with no named member still casts without error and yields an unnamed
        /// ToolGate value.
        /// </summary>
        internal enum ToolGate
        {
            /// <summary>
            /// Zero is also the enum's default, so a ToolGate left unassigned reads as None.
            /// </summary>
            None = 0,
            /// <summary>
            /// A tool object marks this gate with the number 1 under its _gate key.
            /// </summary>
            Dangerous = 1
        }
    }
}
