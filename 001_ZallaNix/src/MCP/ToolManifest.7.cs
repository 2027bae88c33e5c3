using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        private static void AddToolsEtoL(List<JObject> list)
        {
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

            list.Add(Entry("find_one_line_issues",
                "Check the one-line diagrams for problems, repairing nothing: symbols whose model element was deleted, feeders whose circuit was deleted, feeders that no longer match the model; with viewId + panelId also the panels and feeders under that panel missing from that diagram.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("Only this one-line drafting view."),
                    ["panelId"] = Int("With viewId: the diagram's root panel, to find what is missing."),
                    ["maxResults"] = IntOrAll("Issues per list. Default 200.")
                })));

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

            list.Add(Entry("find_root_panels",
                "The service-entrance equipment: panels nothing else feeds (transformers excluded) — the starting points of any distribution walk (get_connected_panels).",
                true, false, Args(new JObject { ["document"] = Doc() })));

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

            list.Add(Entry("get_active_view",
                "The view the document (a project, or an open family) is showing now: id, name, type, scale, level and the like.",
                true, false, Args(new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) })));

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

            list.Add(Entry("get_family_parameter",
                "One family parameter of an open family document in full — type, group, instance / shared, formula, associated element parameters, the values it can take — and its value on every family type.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["parameter"] = Str("The parameter: name, BuiltInParameter name or GUID.")
                }, "parameter")));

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

            list.Add(Entry("get_running_revit_instances",
                "This Revit session (the one hosting this server): its processId — the revitInstanceId every other tool takes when several Revit sessions run —, whether the server is read-only, any trial-mode warning, and the active document. With several sessions the client merges one row per session.",
                true, false, Schema(new JObject())));

            list.Add(Entry("get_selection",
                "What is selected in Revit in a document (a project or an open family): the element ids and a summary row for each. Selections exist only in the active document.",
                true, false, Args(new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) })));
        }
    }
}
