/*
 * Registers the manifest entries for the tools named from elements_in_room to list_wires,
 * appending one JObject per tool to a list the caller supplies. Each entry comes from Entry, which
 * takes a tool name, a description string, two flags and a parameter schema built from small
 * builders such as Doc, Int, Str, Arr, StrEnum and IntOrAll. A few entries also pass a trailing
 * number, and one passes an output schema. Two local functions build the property sets that
 * related tools share, and a loop emits the one-line and riser generators from a single template.
 * The Add calls run in ordinal order of tool name, so the order of the list follows the order of
 * the code.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Only appends and never clears, so calling it twice on the same list adds every tool name
        /// a second time. A null list fails on the first Add. The description strings name other
        /// tools (list_rooms, list_links, find_root_panels, insert_family_instance and more) as
        /// plain text. Renaming a tool leaves those references unchanged unless they are edited by
        /// hand.
        /// </summary>
        private static void AddToolsEtoL(List<JObject> list)
        {
            // In the first flag pair, the first flag is true for each tool whose description only
            // reads or promises that nothing changes. That includes the rolled-back
            // find_above_below and flex_family. It is false for tools that write files, elements
            // or graphics. The second flag is false for every entry in this method. roomId is the
            // only name passed to Args after the property object.
            list.Add(Entry("elements_in_room",
                "The elements inside a room or MEP space (this model's, or a linked model's with linkInstanceId): family instances by default, or every model element with includeAllElements, sorted by category and name.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["roomId"] = Int("The room or space (list_rooms)."),
                    ["linkInstanceId"] = Int("The room is in this linked model (list_links)."),
                    ["categories"] = Arr("string", "Only these categories (BuiltInCategory or category names)."),
                    ["includeAllElements"] = Bool("Every model element, not only family instances. Default false."),
                    ["maxResults"] = IntOrAll("Elements to list. Default 50.")
                }, "roomId")));

            // The trailing 600 is an extra Entry argument that only some tools pass, and it is the
            // largest one here. Neither sheetIds nor viewIds is passed to Args as a name. The
            // rules that combine and fileName apply to PDF and dwgSetupName to DWG are stated only
            // in the description strings, not in the schema.
            list.Add(Entry("export_sheets",
                "Export sheets and views (at most 500) to PDF or DWG files and return each file's absolute path. PDF: one file per view, or one combined file; DWG: one file per view, optionally with a named export setup. Default folder: Documents/Revit Exports/<project>. failures lists exports that produced no file.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sheetIds"] = Arr("integer", "Sheets to export."),
                    ["viewIds"] = Arr("integer", "Views to export."),
                    ["format"] = StrEnum("File format.", new[] { "pdf", "dwg" }, "pdf"),
                    ["combine"] = Bool("PDF: one file for the whole set. Default false."),
                    ["fileName"] = Str("PDF: file name (combined) or name stem. Default: the document title."),
                    ["colorDepth"] = StrEnum("PDF colours.", new[] { "color", "grayscale", "blackLine" }, "color"),
                    ["dwgSetupName"] = Str("DWG: a named export setup."),
                    ["folder"] = Str("Output folder (absolute path).")
                }), 600));

            // NamedLength receives the whole property object together with the name
            // heightAboveLevel and its description, and Args gets its result. As the descriptions
            // state, heightAboveLevel is measured from levelId and overrides point.z. point is the
            // only name passed after it.
            list.Add(Entry("find_above_below",
                "What a vertical ray from a point hits above and / or below it, in this model and its loaded links, nearest first. Runs in a rolled-back transaction, so nothing is changed.",
                true, false, Args(NamedLength(new JObject
                {
                    ["document"] = Doc(),
                    ["point"] = WithDesc(XyzSchema(), "The point (document length unit)."),
                    ["levelId"] = Int("Level the point's height is measured from (with heightAboveLevel)."),
                    ["direction"] = StrEnum("Which way to look.", new[] { "both", "up", "down" }, "both"),
                    ["includeLinks"] = Bool("Also hit elements in loaded links. Default true."),
                    ["viewId"] = Int("A 3D view: search only what it shows."),
                    ["categories"] = Arr("string", "Only these BuiltInCategory names."),
                    ["maxHits"] = Int("Hits per direction. Default 10.")
                }, "heightAboveLevel", "Height of the point above levelId (overrides point.z)."), "point")));

            // Both clash sets come from separate ClashSetSchema calls, so setA and setB have the
            // same shape. The clearance can arrive in either of two units, inches or millimetres.
            // The description names inches as the default field and clearanceMm as the
            // alternative. The trailing number is 180.
            list.Add(Entry("find_clashes",
                "Find collisions between two sets of elements (each: categories and / or elementIds, in the host and / or links). Candidates are prefiltered by bounding box and confirmed by solid intersection; an optional clearance widens the test; elements connected to or hosting each other are ignored by default. Nothing is changed.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["setA"] = ClashSetSchema(),
                    ["setB"] = ClashSetSchema(),
                    ["clearanceInches"] = Num("Also report pairs closer than this, inches (or clearanceMm). Default 0."),
                    ["clearanceMm"] = Num("Clearance in millimetres."),
                    ["ignoreConnected"] = Bool("Ignore pairs joined by connectors or hosting. Default true."),
                    ["boundingBox"] = BoundingBoxSchema("Only look inside this box."),
                    ["maxElements"] = Int("Most elements per set. Default 3000."),
                    ["maxResults"] = IntOrAll("Clashes to list. Default 100.")
                }, "setA", "setB"), 180));

            // No names follow the property object. That panelId only counts together with viewId
            // is a description-level rule, not part of the schema.
            list.Add(Entry("find_one_line_issues",
                "Check the one-line diagrams for problems, repairing nothing: symbols whose model element was deleted, feeders whose circuit was deleted, feeders that no longer match the model; with viewId + panelId also the panels and feeders under that panel missing from that diagram.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("Only this one-line drafting view."),
                    ["panelId"] = Int("With viewId: the diagram's root panel, to find what is missing."),
                    ["maxResults"] = IntOrAll("Issues per list. Default 200.")
                })));

            // domain offers only all and conduit, with all as the default third argument of
            // StrEnum. The 1 ft near-miss distance appears only in the description; no argument
            // here sets it.
            list.Add(Entry("find_open_connectors",
                "Open ends: service connectors (conduit, cable tray and their fittings, optionally equipment) joined to nothing, plus near-miss pairs — open ends within 1 ft of each other, probably meant to connect.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "Only these elements. Default: the whole model (or levelId)."),
                    ["levelId"] = Int("Only elements on this level."),
                    ["domain"] = StrEnum("Which connector domain.", new[] { "all", "conduit" }, "all"),
                    ["includeEquipment"] = Bool("Also report open connectors on equipment and devices. Default false."),
                    ["maxResults"] = IntOrAll("Open ends to list. Default 100.")
                })));

            // The only argument is the document, so the tool's scope is always the whole document.
            list.Add(Entry("find_root_panels",
                "The service-entrance equipment: panels nothing else feeds (transformers excluded) — the starting points of any distribution walk (get_connected_panels).",
                true, false, Args(new JObject { ["document"] = Doc() })));

            // fixes is written as a literal JSON Schema array whose items carry an enum of four
            // fix names. None of the Arr calls in this method express such an enum. Giving
            // addParameters implies the parameters fix, according to its own description. The
            // trailing number is 120.
            list.Add(Entry("fix_graphic_family",
                "Repair what check_graphic_family reports in the open graphic family: add the parameters the product reads by name, move geometry-driving instance parameters into Dimensions / Graphics, clean type names that differ from a standard name only by spacing or case, and retype, replace or add connection points. Each fix in its own transaction in one group; dryRun reports the check as it would be after and rolls back.",
                false, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["kind"] = StrEnum("What the family is. Default auto.", new[] { "auto", "device", "wire" }, "auto"),
                    ["fixes"] = new JObject { ["type"] = "array", ["description"] = "Which fixes. Default all.", ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray("parameters", "parameterGroups", "typeNames", "connectionPoints") } },
                    ["addParameters"] = Arr("string", "Optional catalog parameters to add as well (implies the parameters fix)."),
                    ["upstreamType"] = Str("connectionPoints: the incoming-feed type to add where one is missing. Default the feed from above."),
                    ["upstreamPoint"] = WithDesc(XyzSchema(), "connectionPoints: where the incoming feed goes. Default: derived from the visible graphics."),
                    ["dryRun"] = Bool("Report and roll back. Default false.")
                }), 120));

            // The items of segmentLengths use a JSON Schema type array of number and string. Under
            // that union a client may send a list such as [4, "1200 mm"], mixing plain numbers in
            // the document unit with strings carrying a unit. The trailing number is 300.
            list.Add(Entry("flex_family",
                "Flex an open graphic family through every state its switches allow — family types × Segment Vertical × existing × segment lengths (at most 200 combinations) — in a transaction group that is rolled back, and report per state which connection points sit off the visible graphics, whether the graphics reach the segment line, whether anything is visible, and what Revit warned. The family is left exactly as it was.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["kind"] = StrEnum("What the family is. Default auto.", new[] { "auto", "device", "wire" }, "auto"),
                    ["familyTypes"] = Arr("string", "Only these family types. Default all."),
                    ["cycleVertical"] = Bool("Cycle Segment Vertical. Default true."),
                    ["cycleExisting"] = Bool("Cycle the existing switch. Default true."),
                    ["segmentLengths"] = new JObject { ["type"] = "array", ["description"] = "Wire graphics: segment lengths to try (document length unit, or strings with a unit).", ["items"] = new JObject { ["type"] = new JArray("number", "string") } }
                }), 300));

            // The loop runs twice. The true pass adds generate_one_line and the false pass adds
            // generate_riser. Each pass builds a fresh property object from the same initializer,
            // so any change to this schema applies to both tools. Their descriptions differ only
            // in the diagram name spliced into the text. panelId and viewId are passed after the
            // object in both.
            foreach (bool oneLine in new[] { true, false })
                list.Add(Entry(oneLine ? "generate_one_line" : "generate_riser",
                    "Draw the " + (oneLine ? "one-line diagram" : "riser diagram") + " of a panel and everything downstream on a drafting view, with the configured graphics (set_single_line_graphics). Runs detached: the reply only acknowledges the start ({status:'started'}); poll async_status for lastResult (created ids, extents, graphicIssues). Refused unless the project is the active document and the view is at 1:12 (see ignoreScaleWarning).",
                    false, false, Args(new JObject
                    {
                        ["document"] = Doc(),
                        ["panelId"] = Int("The starting panel / distribution equipment."),
                        ["viewId"] = Int("The drafting view to draw on (list_views viewType 'DraftingView')."),
                        ["location"] = WithDesc(XyzSchema(), "Insertion point of the diagram. Default (0,0) (reported as locationAssumed)."),
                        ["dryRun"] = Bool(GenerateDryRunDesc),
                        ["ignoreScaleWarning"] = Bool(ScaleOverrideDesc)
                    }, "panelId", "viewId")));

            // Pairs document with familyDocument described by FamilyDocOnGenericDesc.
            // get_selection, get_element_data, the insert_family_instance tools,
            // list_family_symbols, list_open_views and list_views use the same pairing.
            list.Add(Entry("get_active_view",
                "The view the document (a project, or an open family) is showing now: id, name, type, scale, level and the like.",
                true, false, Args(new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) })));

            // direction is the one StrEnum here called without a default value, and it is also
            // passed after the object. This matches the description, which calls direction
            // required. The description gives the reason: walking downstream from a root panel
            // covers the whole system. maxDepth 0 is documented as unlimited.
            list.Add(Entry("get_connected_panels",
                "The distribution graph around one panel: the panels that feed it (upstream, to the root), everything it feeds (downstream, recursively), or both. direction is required on purpose: downstream of a root panel is the whole system.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("The panel (find_root_panels gives the roots)."),
                    ["direction"] = StrEnum("Which way to walk.", new[] { "upstream", "downstream", "both" }),
                    ["maxDepth"] = Int("Levels to walk. Default 0 = unlimited."),
                    ["maxResults"] = IntOrAll("Panels to list per direction. Default 200.")
                }, "panelId", "direction")));

            // The description asks for elementIds or a scope (categories, systemId, levelId). That
            // either-or rule is not expressed in the schema, because no names follow the property
            // object.
            list.Add(Entry("get_connectors",
                "The connection layer of elements: each connector (id, domain, origin, direction, flow, its system or circuit with the panel feeding it, the load source, and what it is joined to), so a caller can follow conduit → fitting → equipment or device → circuit. Give elementIds, or a scope (categories, systemId, levelId). Runs in a rolled-back transaction group; nothing persists.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "The elements."),
                    ["connectorIds"] = Arr("integer", "Only these connectors of them."),
                    ["categories"] = Arr("string", "Scope: BuiltInCategory names (e.g. OST_ConduitFitting)."),
                    ["systemId"] = Int("Scope: the elements of this MEP system or circuit."),
                    ["levelId"] = Int("Narrows categories / systemId to a level."),
                    ["openOnly"] = Bool("Only connectors joined to nothing. Default false."),
                    ["maxResults"] = IntOrAll("Elements to report. Default 100.")
                })));

            // linkInstanceId switches which model the elementIds are read from. elementIds is the
            // only name passed after the object.
            list.Add(Entry("get_element_data",
                "Read elements (of a project, an open family, or a linked model with linkInstanceId): basic info, class, bounding box, parameters (key, specific or all) and electrical connectors, per outputOptions. Several elements also get a summary by category and type.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["elementIds"] = Arr("integer", "The elements."),
                    ["linkInstanceId"] = Int("The ids are in this linked model (list_links)."),
                    ["outputOptions"] = WithDesc(OutputOptionsSchema(), "What to include.")
                }, "elementIds")));

            // maxDistance is built with NumOrStr rather than Num, so it may arrive as a number or
            // a string. The faceId this tool returns is the value that insert_family_instance
            // takes as hostFaceId.
            list.Add(Entry("get_face_references",
                "The referenceable faces of an element (in this model or a loaded link), each with a stable faceId to host on (insert_family_instance hostFaceId), its normal, area, plane, bounding box and material; with nearPoint, sorted by distance to it. Read-only.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementId"] = Int("The element (in the link when linkInstanceId is set)."),
                    ["linkInstanceId"] = Int("The element is in this linked model."),
                    ["verticalOnly"] = Bool("Only vertical faces (walls' sides). Default false."),
                    ["nearPoint"] = WithDesc(XyzSchema(), "Sort by distance from this point (host coordinates)."),
                    ["maxDistance"] = NumOrStr("With nearPoint: only faces within this distance.")
                }, "elementId")));

            // Unlike most tools, this one has no document key. Its familyDocument uses
            // FamilyDocDesc, the same description the family-only tools fix_graphic_family,
            // flex_family and list_family_connectors use.
            list.Add(Entry("get_family_parameter",
                "One family parameter of an open family document in full — type, group, instance / shared, formula, associated element parameters, the values it can take — and its value on every family type.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["parameter"] = Str("The parameter: name, BuiltInParameter name or GUID.")
                }, "parameter")));

            // level takes a level name, not an id. Going by its description, a level at elevation
            // 10 ft gives a search point at z = 11 ft, whatever point.z was. The phaseId belongs
            // to whichever document is searched, either the host or the link.
            list.Add(Entry("get_room_at_point",
                "The room (or MEP space) enclosing a point, in this model or a linked one; found:false when nothing encloses it (with a note when the model has no rooms — they are often in the architect's link).",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["point"] = WithDesc(XyzSchema(), "The point in host coordinates."),
                    ["kind"] = StrEnum("What to look for.", new[] { "room", "space" }, "room"),
                    ["level"] = Str("A level name: its elevation + 1 ft replaces point.z."),
                    ["linkInstanceId"] = Int("Look in this linked model."),
                    ["phaseId"] = Int("The phase (of the document searched).")
                }, "point")));

            // The boundaryLocation values are PascalCase, unlike the lower-case enums elsewhere.
            // They spell the names of Revit's SpatialElementBoundaryLocation values. Finish is the
            // default, and mergeCollinear defaults to true.
            list.Add(Entry("get_room_boundary",
                "The boundary segments of a room or space, each with its bounding element (also in a linked model) and the direction into the room; end-to-end straight runs of one element are merged by default.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["roomId"] = Int("The room or space (list_rooms or get_room_at_point)."),
                    ["boundaryLocation"] = StrEnum("Which wall line bounds it.", new[] { "Finish", "Center", "CoreBoundary", "CoreCenter" }, "Finish"),
                    ["detail"] = StrEnum("'complete' adds direction, bounding-element names and the wall location line.", new[] { "standard", "complete" }, "standard"),
                    ["mergeCollinear"] = Bool("Merge straight runs of one element. Default true."),
                    ["wallsOnly"] = Bool("Only segments bounded by walls. Default false.")
                }, "roomId")));

            // This is the only entry built with Schema on an empty object instead of Args, and it
            // takes no document key.
            list.Add(Entry("get_running_revit_instances",
                "This Revit session (the one hosting this server): its processId — the revitInstanceId every other tool takes when several Revit sessions run —, whether the server is read-only, any trial-mode warning, and the active document. With several sessions the client merges one row per session.",
                true, false, Schema(new JObject())));

            // Per its description, a selection exists only in the active document, so naming
            // another document here cannot return that document's selection.
            list.Add(Entry("get_selection",
                "What is selected in Revit in a document (a project or an open family): the element ids and a summary row for each. Selections exist only in the active document.",
                true, false, Args(new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) })));

            // Writes the shared run properties into the object it is given and returns what
            // NamedLength makes of it. Both callers pass a new JObject, so the two conduit and
            // tray entries do not share one property object. The JObject indexer overwrites
            // existing keys, so a typeKey equal to one of the fixed names would replace that
            // property. The two callers use cableTrayTypeId and conduitTypeId, which do not clash.
            JObject runProps(JObject p, string typeKey, string typeDesc)
            {
                p["document"] = Doc();
                p["points"] = Points("Run vertices {x,y,z?} in the document's length unit; with start / end elements the run begins and ends on their connectors.");
                p["startElementId"] = Int("Start on this element's open connector.");
                p["endElementId"] = Int("End on this element's open connector.");
                // The key and description of the type property differ per caller, while the other
                // run properties are identical for trays and conduits.
                p[typeKey] = Int(typeDesc);
                p["levelId"] = Int("Reference level. Default: the level at the run's start height.");
                // offsetFromLevel goes through NamedLength, the same way heightAboveLevel does for
                // find_above_below.
                return NamedLength(p, "offsetFromLevel", "Height of the run above the level (overrides the points' z).");
            }
            // The SizeArgs calls nest, so the inner call adds width and the outer one adds height
            // to what runProps returned. Newtonsoft's JObject keeps insertion order, so the run
            // properties come first, then width, then height. The same holds for diameter and
            // bendRadius in insert_conduits.
            list.Add(Entry("insert_cable_trays",
                "Draw a cable tray run through points (at least 2 corners in all, counting start / end element connectors), joined by its type's fittings, optionally sized (width / height per run).",
                false, false, Args(SizeArgs(SizeArgs(runProps(new JObject(), "cableTrayTypeId", "Cable tray type. Default: the first one (list_cable_tray_types)."), "width", "Tray width."), "height", "Tray height."))));

            // diameter is described as a trade size matched to the conduit type's standard sizes,
            // so a requested value is not used as given but snapped to that table per the
            // description.
            list.Add(Entry("insert_conduits",
                "Draw a conduit run through points (at least 2 corners in all, counting start / end element connectors), joined by its type's fittings, at a diameter matched to the type's standard sizes.",
                false, false, Args(SizeArgs(SizeArgs(runProps(new JObject(), "conduitTypeId", "Conduit type. Default: the first one (list_conduit_types)."), "diameter", "Trade size (matched to the type's standard)."), "bendRadius", "Bend radius of the fittings."))));

            // The InsertParamCheck constant is appended to the description text. request uses
            // InsertRequestSchema, the same schema each element of the batch tool's requests array
            // uses, so a change to it affects both tools.
            list.Add(Entry("insert_family_instance",
                "Place one family instance (FamilySymbol) at a point: on a level, on a host element or one of its faces (also in a linked model), on a work plane, or in a family document. Parameters can be set in the same step; the whole placement is one undo entry and rolls back on any failure. " + InsertParamCheck,
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["request"] = WithDesc(InsertRequestSchema(), "The placement.")
                }, "request")));

            // The 500-placement limit and the stopOnError behaviour are stated in the description
            // only. ArrObj does not receive a maximum count. The trailing number is 180, the same
            // as find_clashes.
            list.Add(Entry("insert_family_instances_batch",
                "Place SEVERAL family instances (at most 500) in one transaction group, each exactly as insert_family_instance places one; results come back per request. stopOnError (default true) rolls the whole batch back on the first failure; false keeps the ones that succeed.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["requests"] = ArrObj(InsertRequestSchema(), "The placements."),
                    ["stopOnError"] = Bool("Roll everything back on the first failure. Default true.")
                }, "requests"), 180));

            // viewId and location are passed after the object. The rule that exactly one of
            // panelId and instanceId must be given is only in the description. ignoreScaleWarning
            // shares ScaleOverrideDesc with the two diagram generators.
            list.Add(Entry("insert_link",
                "Place a one-line link symbol for a panel or device (exactly one of panelId / instanceId) at a location on a drafting view, with its feeders drawn unless drawFeeders is false.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("The panel."),
                    ["instanceId"] = Int("The device."),
                    ["viewId"] = Int("The drafting view."),
                    ["location"] = WithDesc(XyzSchema(), "Where the symbol goes."),
                    ["graphic"] = Str("The link graphic. Default: the configured one."),
                    ["graphicType"] = Str("Its family type."),
                    ["drawFeeders"] = Bool("Draw its feeders. Default true."),
                    ["ignoreScaleWarning"] = Bool(ScaleOverrideDesc)
                }, "viewId", "location")));

            // at, grids and point are three alternative inputs, and none is passed as a name after
            // the object. The Arr call for grids states exactly two only in its text. Per the
            // description, an ambiguous at such as a back-to-back 'BF' is reported as
            // GridPairAmbiguous with the candidate pairs.
            list.Add(Entry("intersect_grids",
                "Where two grid lines cross: `at` (two grid names with a separator or back-to-back, like 'C-4' or 'BF'), an explicit `grids` pair, or a `point` (the nearest crossing and nearest grids, with distances). An ambiguous `at` errors with the candidates (GridPairAmbiguous).",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["at"] = Str("Two grid names, e.g. 'C-4'."),
                    ["grids"] = Arr("string", "Exactly two grid names."),
                    ["point"] = WithDesc(XyzSchema(), "Find the crossing nearest this point."),
                    ["levelId"] = Int("Give the crossing this level's elevation."),
                    ["linkInstanceId"] = Int("Use the grids of this linked model.")
                })));

            // The type list is sorted by name, and the description says the default type is
            // flagged. insert_cable_trays falls back to the first type when cableTrayTypeId is
            // absent.
            list.Add(Entry("list_cable_tray_types",
                "The project's cable tray types (sorted by name: shape, fittings, bend radius multiplier, which is the default) and its cable tray sizes.",
                true, false, Args(new JObject { ["document"] = Doc() })));

            // group narrows the table to one group. Per the description, the table itself is
            // changed only through edit_wire_settings op conduit_sizes.
            list.Add(Entry("list_conduit_sizes",
                "The product's conduit size table: groups and their sizes (name, internal area, Revit trade size, standard). edit_wire_settings op conduit_sizes changes it.",
                true, false, Args(new JObject { ["document"] = Doc(), ["group"] = Str("Only this group.") })));

            // standardSizes defaults to false, which leaves each standard's size list out of the
            // reply.
            list.Add(Entry("list_conduit_types",
                "The project's conduit types (fittings, standard) and conduit standards; standardSizes adds each standard's sizes.",
                true, false, Args(new JObject { ["document"] = Doc(), ["standardSizes"] = Bool("Include every standard's sizes. Default false.") })));

            // panelId and instanceId filter by curves on a graph, while viewId filters by the view
            // the graph is drawn on.
            list.Add(Entry("list_coordination_graphs",
                "The selective-coordination graphs in the project (graphId, view, curves), optionally only on a view or containing a panel or device.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("Only graphs on this view."),
                    ["panelId"] = Int("Only graphs with this panel's curves."),
                    ["instanceId"] = Int("Only graphs with this device's curve."),
                    ["maxResults"] = IntOrAll("Graphs to list. Default 50.")
                })));

            // The SetPanelToolName constant is spliced into the description, so that tool's name
            // is tracked there automatically, unlike the literal create_panel beside it.
            list.Add(Entry("list_distribution_systems",
                "Every distribution system type in the project (the pick-list behind create_panel's and " + SetPanelToolName + "'s distribution system): id, name, phase, wires, line-to-line and line-to-ground voltages.",
                true, false, Args(new JObject { ["document"] = Doc() })));

            // Built with Args on an empty object, so it has no document key either. Compare
            // get_running_revit_instances, which uses Schema.
            list.Add(Entry("list_documents",
                "The documents open in this Revit session: title, path, whether each is a family (with its owner family and types), linked, active or workshared, its unit system and length unit, and for a configured project how long the last whole-project calculation took and when.",
                true, false, Args(new JObject())));

            // The FamilyConnectorLinkHint constant is appended. A connectorCount of 0 is meant as
            // a reported result, not an error, per the description.
            list.Add(Entry("list_family_connectors",
                "The connectors of an open family document and — the point — which family parameter each connector field is linked to (associatedFamilyParameter), so you can see before editing whether a placed device's results are driven by a family parameter. connectorCount 0 is itself a finding: no connector, no load. " + FamilyConnectorLinkHint,
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["connectorIds"] = Arr("integer", "Only these connectors."),
                    ["allParameters"] = Bool("Every connector parameter, not only the linkable ones. Default false.")
                })));

            // detail offers families, ids and standard, with standard as the default. The
            // description calls families the cheapest overview.
            list.Add(Entry("list_family_symbols",
                "The family types (FamilySymbols) loaded in a project or open family, filtered by category, family name and type name; detail 'families' gives one row per family with its type count (the cheapest overview), 'ids' only ids and names.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["category"] = Str("A BuiltInCategory name, e.g. OST_LightingFixtures."),
                    ["familyNameFilter"] = Str("Family name contains this."),
                    ["typeNameFilter"] = Str("Type name contains this."),
                    ["detail"] = StrEnum("Row detail.", new[] { "families", "ids", "standard" }, "standard"),
                    ["maxResults"] = IntOrAll("Rows to list. Default 50.")
                })));

            // graphic accepts either a graphic name or a file to detail.
            list.Add(Entry("list_feeder_graphics",
                "The feeder graphic catalog (OCP devices, feeder IDs and other segment graphics) by group, as edit_feeder_graphics and edit_one_line op insert_circuit take them; graphic adds that graphic's types and details.",
                true, false, Args(new JObject { ["document"] = Doc(), ["graphic"] = Str("A graphic to detail (name or file).") })));

            // The default maxResults of 200 is higher than most list tools here, which default to
            // 50.
            list.Add(Entry("list_grids",
                "The grids of the project or of a linked model: name, segments (line or arc: start, end, direction / center) and bottom / top elevation.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["linkInstanceId"] = Int("List a linked model's grids."),
                    ["nameFilter"] = Str("Name contains this."),
                    ["maxResults"] = IntOrAll("Grids to list. Default 200.")
                })));

            // Per the description, level ids read from a link cannot be used by the placement
            // tools, which need host level ids.
            list.Add(Entry("list_levels",
                "The levels of the project (or of a linked model): id, name, elevation (in the document's length unit, and formatted), building story. Placement tools need HOST level ids, so with linkInstanceId this is for reading only.",
                true, false, Args(new JObject { ["document"] = Doc(), ["linkInstanceId"] = Int("List a linked model's levels.") })));

            // kind defaults to all, and includeImports defaults to true, so both linked and
            // imported CAD appear unless turned off.
            list.Add(Entry("list_links",
                "What the project is built on: Revit links (type, path, loaded / status, attachment, room bounding, and each instance's transform, workset, pinned) and linked / imported CAD files (owner view, view-specific).",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["kind"] = StrEnum("Which links.", new[] { "all", "revit", "cad" }, "all"),
                    ["includeImports"] = Bool("Include imported (not linked) CAD. Default true.")
                })));

            // The optional document and familyDocument only narrow the list; without them, every
            // document's open views are listed.
            list.Add(Entry("list_open_views",
                "The views open in Revit's windows, per document (or only the document / familyDocument given), with the active one marked.",
                true, false, Args(new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) })));

            // includeUnscheduledPanels adds the panels that have no schedule to the reply.
            list.Add(Entry("list_panel_schedules",
                "The panel schedules drawn in the project: which panel, on which view, with which template; optionally the panels that have none.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("Only schedules on this view."),
                    ["panelIds"] = Arr("integer", "Only these panels."),
                    ["includeUnscheduledPanels"] = Bool("Also list panels without a schedule. Default false.")
                })));

            // The only entry here with an output schema. It passes 0 in the trailing-number
            // position so that the WithOut argument can follow. The slots array is built from Out
            // with slot and state named after its object. OutArr's note records that the array is
            // absent when includeSlots is false.
            list.Add(Entry("list_panel_slots",
                "A panel's slot map: which slots are free and which hold a circuit, spare or space (with its circuit, poles and load), plus the slot summary. This is the read side of edit_circuits op move and add_panel_slot.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("The panel."),
                    ["includeSlots"] = Bool("List every slot. Default true."),
                    ["freeOnly"] = Bool("List only free slots. Default false.")
                }, "panelId"),
                0, WithOut(SlotSummaryOut(), new JObject
                {
                    ["panelId"] = OutInt(), ["panelName"] = OutStr(),
                    ["slots"] = OutArr(Out(new JObject
                    {
                        ["slot"] = OutInt(), ["state"] = OutStr(), ["circuitId"] = OutInt(), ["circuitNumber"] = OutStr(),
                        ["poles"] = OutInt(), ["isStartSlot"] = OutBool(), ["loadName"] = OutStr()
                    }, "slot", "state"), "Present unless includeSlots is false.")
                })));

            // Takes only the document; the phases come back in project order.
            list.Add(Entry("list_phases",
                "Every phase of the document in project order: id, name and sequence.",
                true, false, Args(new JObject { ["document"] = Doc() })));

            // bindingType has no default, like direction in get_connected_panels, so omitting it
            // leaves both bindings in the list.
            list.Add(Entry("list_project_parameters",
                "The parameters defined and bound in the project: name, kind (shared or project), parameter type, binding (instance / type), group, categories, GUID.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["nameFilter"] = Str("Name contains this."),
                    ["category"] = Str("Only parameters bound to this category."),
                    ["bindingType"] = StrEnum("Only this binding.", new[] { "Instance", "Type" }),
                    ["detail"] = StrEnum("Row detail.", new[] { "standard", "complete" }, "standard"),
                    ["maxResults"] = IntOrAll("Parameters to list. Default 50.")
                })));

            // kind defaults to all. includeUnplaced is off by default, so unplaced and unbounded
            // rooms and spaces are left out unless asked for.
            list.Add(Entry("list_rooms",
                "Rooms and / or MEP spaces of the project or of a linked model (rooms are often in the architect's link — the warnings name it when the host has none), sorted by name.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["kind"] = StrEnum("Which.", new[] { "all", "room", "space" }, "all"),
                    ["levelId"] = Int("Only this level."),
                    ["linkInstanceId"] = Int("List a linked model's rooms."),
                    ["nameFilter"] = Str("Name or number contains this."),
                    ["includeUnplaced"] = Bool("Include unplaced / unbounded ones. Default false."),
                    ["detail"] = StrEnum("Row detail.", new[] { "ids", "standard", "complete" }, "standard"),
                    ["maxResults"] = IntOrAll("Rows to list. Default 50.")
                })));

            // Either a category for a new schedule or an existing scheduleId supplies the field
            // list. No name follows the object, so the schema does not choose between them.
            list.Add(Entry("list_schedule_fields",
                "The fields a new schedule of a category (category), or an existing schedule (scheduleId), can show — for create_schedule.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["category"] = Str("The category (BuiltInCategory or category name)."),
                    ["scheduleId"] = Int("An existing schedule."),
                    ["nameFilter"] = Str("Field name contains this.")
                })));

            // Has no document key. familyDocument here only adds an alreadyInFamily mark rather
            // than choosing the document to read.
            list.Add(Entry("list_shared_parameters",
                "The definitions in the shared-parameter file (the session's, or sharedParameterFile): groups, names, types, GUIDs.",
                true, false, Args(new JObject
                {
                    ["sharedParameterGroup"] = Str("Only this group."),
                    ["nameFilter"] = Str("Name contains this."),
                    ["sharedParameterFile"] = Str(SharedFileArgDesc),
                    ["familyDocument"] = Str("Also report whether each definition is already in this open family (alreadyInFamily)."),
                    ["detail"] = StrEnum("Row detail.", new[] { "standard", "complete" }, "standard"),
                    ["maxResults"] = IntOrAll("Definitions to list. Default 50.")
                })));

            // Writes the properties shared by the two single-line graphic listings into the object
            // it is given and returns that same object. Keys already in the object survive unless
            // they share one of these six names.
            JObject graphicTarget(JObject p)
            {
                p["document"] = Doc();
                p["panelId"] = Int("A panel.");
                p["instanceId"] = Int("A device.");
                // The shared FamilyDocDesc is prefixed so the text states that the family document
                // applies only when neither panelId nor instanceId is given.
                p["familyDocument"] = Str("With neither panelId nor instanceId: " + FamilyDocDesc);
                p["familyType"] = Str("Family document: the family type.");
                p["slot"] = Str("The graphics slot (the `slot` of a describe_* singleLineGraphics row).");
                return p;
            }
            // slot is the only name passed after the object here.
            list.Add(Entry("list_single_line_graphics",
                "The graphics a one-line graphics slot can take, for a panel, a device, or (with neither) an open family document's type.",
                true, false, Args(graphicTarget(new JObject()), "slot")));

            // The object is seeded with graphic before graphicTarget adds its keys, so graphic is
            // kept and stays first in property order. Both slot and graphic are passed after the
            // object.
            list.Add(Entry("list_single_line_types",
                "The family types of one graphic in a one-line graphics slot, for a panel, a device or an open family document.",
                true, false, Args(graphicTarget(new JObject { ["graphic"] = Str("The graphic (list_single_line_graphics).") }), "slot", "graphic")));

            // voltageVolts is an integer filter; without it the table lists every voltage.
            list.Add(Entry("list_transformer_ocp_sizes",
                "The product's transformer OCP size table: per voltage, the kVA sizes with single- and three-phase OCP amps.",
                true, false, Args(new JObject { ["document"] = Doc(), ["voltageVolts"] = Int("Only this voltage.") })));

            // The includeElementCount default depends on whether filterIds was given. It is on
            // with filterIds and otherwise not on by default, per the description.
            list.Add(Entry("list_view_filters",
                "View filter definitions (rules or selection) and where they are used (per view: visibility, enabled, overrides); element counts on request.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["filterIds"] = Arr("integer", "Only these filters."),
                    ["nameContains"] = Str("Name contains this."),
                    ["includeUsage"] = Bool("Which views use each filter. Default true."),
                    ["includeElementCount"] = Bool("Count the elements each filter catches. Default true with filterIds."),
                    ["includeElementIds"] = Bool("Selection filters: list their element ids. Default false."),
                    ["maxResults"] = IntOrAll("Filters to list. Default 100.")
                })));

            // viewType is a free string naming a Revit ViewType, not a StrEnum, so the schema
            // accepts any value. onSheet is three-way: true, false, or absent for no filter.
            list.Add(Entry("list_views",
                "Views of a project or open family, filtered by type, name, template and sheet placement.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["viewType"] = Str("A Revit ViewType name: FloorPlan, CeilingPlan, Section, Elevation, ThreeD, DraftingView, DrawingSheet, Schedule…"),
                    ["nameFilter"] = Str("Name contains this."),
                    ["includeTemplates"] = Bool("Include view templates. Default false."),
                    ["onSheet"] = Bool("true: only views placed on a sheet; false: only views on none."),
                    ["detail"] = StrEnum("'ids' gives {id, name, viewType, isActive}; 'standard' adds isTemplate, canBePrinted, scale, sheet number and level.", new[] { "ids", "standard" }, "standard"),
                    ["maxResults"] = IntOrAll("Views to list. Default 50.")
                })));

            // maxPerGroup caps the elements listed within each group, while maxResults caps the
            // number of groups.
            list.Add(Entry("list_warnings",
                "Revit's warnings (failure messages) in the project, grouped by message, each with its severity and the elements it names (category, name, level); filter by elements or text.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "Only warnings about these elements."),
                    ["textFilter"] = Str("Only warnings whose text contains this."),
                    ["maxPerGroup"] = Int("Elements listed per warning group. Default 20."),
                    ["maxResults"] = IntOrAll("Warning groups to list. Default 50.")
                })));

            // detail complete covers every sizing option. sizingOptionId picks one option, and by
            // default the active one is shown.
            list.Add(Entry("list_wire_ampacities",
                "The product's wire ampacity table: per breaker trip the wire rows (wire size, ampacity, temperature rating, grounds, conduit group) and which row is the standard for branch circuits, equipment and feeders per sizing option. detail 'options' lists only the sizing options, 'ids' only ids.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sizingOptionId"] = Int("The sizing option whose standards to show. Default: the active one."),
                    ["breakerAmps"] = Int("Only this breaker trip."),
                    ["detail"] = StrEnum("Row detail; 'complete' covers every sizing option.", new[] { "options", "ids", "standard", "complete" }, "standard")
                })));

            // group narrows the table to one group, as in list_conduit_sizes.
            list.Add(Entry("list_wire_sizes",
                "The product's wire size table: groups and their sizes (name, area with insulation, conductor area).",
                true, false, Args(new JObject { ["document"] = Doc(), ["group"] = Str("Only this group.") })));

            // The description requires at least one of circuitIds, viewId and deviceId and says
            // they combine. No name follows the object, so the schema itself does not enforce
            // this.
            list.Add(Entry("list_wires",
                "Electrical wires by circuit, view and / or device (at least one; they combine): per circuit its wires, homeruns and wires shared with other circuits, and the views they are in.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["circuitIds"] = Arr("integer", "Wires of these circuits."),
                    ["viewId"] = Int("Wires in this view."),
                    ["deviceId"] = Int("Wires at this device."),
                    ["detail"] = StrEnum("Row detail.", new[] { "summary", "complete" }, "summary")
                })));
        }
    }
}
