/*
 * Builds the tool manifest as a list of Newtonsoft JObject entries, one per tool, and supplies the
 * schema helpers those entries share. BuildList starts an empty list and passes it to four Add
 * methods in a fixed sequence, so manifest order follows those calls and then the list.Add calls
 * inside each. AddToolsAtoD, defined here, adds every entry from add_panel_slot through
 * draw_wires. Each input schema is built from the inside out: a literal JObject of properties goes
 * through helpers such as NamedLength, SizeArgs, DrawTarget, ColorFilterProps or wireProps, which
 * write keys into that same object and return it, and then through Args, which puts
 * revitInstanceId first. In this file the only static field is DrawShared, which repeats the
 * property names DrawTarget writes.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Every tool entry, in manifest order (alphabetical by name). A fresh list on each call,
        /// since Build edits the entries it returns.
        /// </summary>
        private static List<JObject> BuildList()
        {
            // Each call builds its own list, and every entry is created inside the Add calls that
            // follow, so entries from two calls never share JObjects even when one caller edits
            // what it gets back.
            var list = new List<JObject>();
            // The order of these four calls sets where each group sits in the manifest.
            // AddEditTools runs between the A–D group and AddToolsEtoL, so its entries come after
            // draw_wires and before whatever the E–L group adds. Swapping two calls reorders the
            // manifest and raises no error.
            AddToolsAtoD(list);
            AddEditTools(list);
            AddToolsEtoL(list);
            AddToolsMtoZ(list);
            return list;
        }

        /// <summary>An input schema with the revitInstanceId every routed tool takes, first.</summary>
        private static JObject Args(JObject properties, params string[] required)
        {
            // AddFirst changes the caller's own object and puts revitInstanceId ahead of every
            // property already in it, so that key is listed first in each routed schema. The
            // required names go to Schema unchanged, and revitInstanceId is not added to them.
            // JObject throws when a property with that name already exists, so a caller's literal
            // must not declare revitInstanceId itself.
            properties.AddFirst(new JProperty("revitInstanceId", Int(PidDesc)));
            return Schema(properties, required);
        }

        /// <summary>The project `document` argument.</summary>
        private static JObject Doc() => Str(DocDesc);

        /// <summary>A length read as stem (document unit, or a string with its unit), stemFeet or stemMeters.</summary>
        private static JObject NamedLength(JObject props, string stem, string what)
        {
            // Example from create_revision_clouds: stem "margin" gives margin (a number or a
            // string with its unit), marginFeet and marginMeters, and each description begins with
            // the caller's text. The indexer adds missing keys at the end of the caller's object
            // and replaces keys that are already there. No key is made required, so whether any
            // length must be given is decided by the caller's own required list.
            props[stem] = NumOrStr(what + " In the document's length unit (ft or m), or a string with its unit. Or pass " + stem + "Feet / " + stem + "Meters.");
            props[stem + "Feet"] = Num(what + " In feet.");
            props[stem + "Meters"] = Num(what + " In meters.");
            return props;
        }

        /// <summary>A size read as stemInches, stemMm or stem (the document's size unit, or a string with its unit); one of them.</summary>
        private static JObject SizeArgs(JObject props, string stem, string what)
        {
            // The key order is the reverse of NamedLength: the unit-suffixed keys come first and
            // the bare stem comes last. Example from connect_runs: stem bendRadius gives
            // bendRadiusInches, bendRadiusMm, then bendRadius. The rule to pass one of the three
            // appears only in the last key's description, and none of them is required.
            props[stem + "Inches"] = Num(what + " In inches.");
            props[stem + "Mm"] = Num(what + " In millimetres.");
            props[stem] = NumOrStr(what + " In the document's size unit, or a string with its unit (\"150 mm\", \"3/4 in\"). Pass one of " + stem + "Inches / " + stem + "Mm / " + stem + ".");
            return props;
        }

        /// <summary>
        /// Each array item is an XyzSchema object. Minimum counts such as "at least 2" for
        /// polylines or "at least 3" for polygons reach this helper only as description text from
        /// the caller.
        /// </summary>
        private static JObject Points(string description) => ArrObj(XyzSchema(), description);

        /// <summary>
        /// Appends one entry per tool, in the literal order of the Add calls below. Entry takes a
        /// name, a description, two flags and the input schema, and later arguments are given by
        /// position. OpEntry takes shared base properties and then one Op per operation. The
        /// describe_*, async_status and check_graphic_family entries pass true, false as the flag
        /// pair. close_project, close_revit and delete_elements pass false, true. The rest pass
        /// false, false.
        /// </summary>
        private static void AddToolsAtoD(List<JObject> list)
        {
            // Required names are panelId, slot and kind. ocpTrip is optional, and its spare-only
            // rule lives only in its description, so the schema itself places no limit on it when
            // kind is "space". The kind enum has two values and no default argument, so a caller
            // must name one.
            list.Add(Entry("add_panel_slot",
                "Put a SPARE or a SPACE on a panel's schedule at a given slot number (the panel-schedule slot, resolved through the schedule view and checked against the cell before and after). A spare may get its OCP trip in the same call. Error kinds: NotAPanel, SlotNotFound, SlotOccupied, CreateFailed.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("The panel (electrical equipment) ElementId."),
                    ["slot"] = Int("The panel-schedule slot number to fill (list_panel_slots shows the free ones)."),
                    ["kind"] = StrEnum("What to put there.", new[] { "spare", "space" }),
                    ["ocpTrip"] = NumOrStr("Spare only: its OCP trip rating in amps (a non-negative number).")
                }, "panelId", "slot", "kind")));

            // Offers both document and familyDocument, and neither is required; only text and
            // point are. point reuses XyzSchema and attaches its description through WithDesc,
            // while list-shaped point arguments elsewhere in this method go through Points. viewId
            // and typeId fall back to the active view and the default text type, per their
            // descriptions.
            list.Add(Entry("add_text_note",
                "Place a text note at a point in a view (viewId, or the active view), with the given TextNoteType (typeId) or the document's default. Works in a project or a family document. A view that cannot take text fails with RevitApiFailed and nothing is created.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["text"] = Str("The note's text (non-empty)."),
                    ["point"] = WithDesc(XyzSchema(), "Where the note goes, {x, y, z?} in the document's length unit."),
                    ["viewId"] = Int("The view to place it in. Default: the active view."),
                    ["typeId"] = Int("A TextNoteType id. Default: the document's default text type.")
                }, "text", "point")));

            // Built with OpEntry instead of Entry. The third argument holds properties shared by
            // every op, and after it come the Op values for dimension and alignment, each with its
            // own schema from OpSchema. DrawShared names the same three keys as that shared object
            // (document, familyDocument, viewId), so adding or renaming a shared key means
            // changing both places. Only the dimension op passes a trailing example call string.
            // Rules such as "equal needs 3+ references" are stated only in descriptions. Each
            // dimension requires references, and each alignment requires reference and target.
            list.Add(OpEntry("annotate",
                "Dimension and align references in a family or project view (the Family Editor's dimension and Align-and-lock). References are tokens: a reference plane or line id (\"123\"), a line end (\"123:start\" / \"123:end\"), a nested instance's named reference (\"123:<name>\"), a plane name, or a \"stable:…\" token — describe_family_graphics lists them. Every item of a call is in one transaction. With a family open, pass familyDocument (or document for a project view).",
                false, false,
                new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc), ["viewId"] = Int("The view to draw in. Default: the active view (a family's drawing view).") },
                Op("dimension", "Dimension two or more references along a direction; optionally EQ, locked, or labelled with a Length family parameter (Revit then drives it to the measured distance; the per-type changes are reported in labelParameterChanges).",
                    OpSchema(DrawShared, new JObject
                    {
                        ["dimensions"] = ArrObj(Schema(new JObject
                        {
                            ["references"] = Arr("string", "Two or more reference tokens, parallel to each other."),
                            ["direction"] = StrEnum("Which way to measure: horizontal (along x), vertical (along y), or auto (from the first reference plane / whole line).", new[] { "horizontal", "vertical", "auto" }),
                            ["at"] = WithDesc(XyzSchema(), "A point the dimension line passes through. Default the origin."),
                            ["dimensionType"] = Str("A linear dimension type by name."),
                            ["equal"] = Bool("Make the segments equal (EQ); needs 3+ references."),
                            ["locked"] = Bool("Lock the dimension."),
                            ["label"] = Str("Family documents: a Length family parameter to label a single-segment dimension with.")
                        }, "references"), "The dimensions to create.")
                    }, "dimensions"),
                    "{\"op\":\"dimension\",\"dimensions\":[{\"references\":[\"Left\",\"Right\"],\"label\":\"Width\"}]}"),
                Op("alignment", "Align-and-lock a target reference to a reference (both tokens). By default the target is moved into line first; errors say when a lock or labelled dimension already holds it.",
                    OpSchema(DrawShared, new JObject
                    {
                        ["alignments"] = ArrObj(Schema(new JObject
                        {
                            ["reference"] = Str("The reference to lock to (a reference plane or whole line when the target is to be moved)."),
                            ["target"] = Str("The reference that is locked to it, on another element."),
                            ["moveTarget"] = Bool("Move the target into line before locking. Default true.")
                        }, "reference", "target"), "The locks to create.")
                    }, "alignments"))));

            // Takes only reset, with no document and no required names, so Args gets an empty
            // required array and the schema requires nothing. The description lists the detached
            // jobs whose state this tool reports.
            list.Add(Entry("async_status",
                "The state of the background job (generate_one_line, generate_riser and recalculate run detached and report here): state running|idle, operation, op, elapsedSeconds while running, and lastResult of the last finished run. Answers without waiting for Revit's main thread, so it works while a calculation holds it.",
                true, false, Args(new JObject
                {
                    ["reset"] = Bool("Force-clear a job stuck as running before the status is read. Default false.")
                })));

            // Uses familyDocument with FamilyDocDesc, not the FamilyDocOnGenericDesc text the
            // drawing tools use, and declares no project document. The third StrEnum argument,
            // "auto", is one of the three listed values and matches the default named in the
            // description.
            list.Add(Entry("check_graphic_family",
                "Check the open family for use as a DorleRa diagram graphic without changing it: a DEVICE graphic (a detail item whose connection-point detail items the product reads) or a WIRE graphic (a detail item placed per feeder segment and stretched by its segment-length parameter). Reports a verdict with errors/warnings and the fix for each; fix_graphic_family repairs what it can.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["kind"] = StrEnum("What the family is meant to be. Default auto (detected from the family).", new[] { "auto", "device", "wire" }, "auto")
                })));

            // Passes false, true as the flag pair and then the number 180 in the trailing numeric
            // slot. No required names are given, so document is optional in the schema. save is
            // the only other argument.
            list.Add(Entry("close_project",
                "Close an open project document that is NOT the active one (the active document is refused: switch views first, or close_revit). Unsaved changes are discarded unless save=true, which saves in place first (refused for a never-saved or read-only document). Family documents: manage_families op close.",
                false, true, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["save"] = Bool("Save in place before closing. Default false (discard changes).")
                }), 180));

            // The only entry in this group that fills every trailing slot: 120 in the numeric
            // slot, null where the describe entries pass their DescribeOut output schema, and
            // ToolGate.Dangerous last. The null is there only to reach the gate argument by
            // position.
            list.Add(Entry("close_revit",
                "Exit Revit (posts the Exit command; it runs after this reply). With save=true every saved, writable project is saved in place first, best effort. Revit still prompts in its UI for any document with unsaved changes.",
                false, true, Args(new JObject
                {
                    ["save"] = Bool("Save each open project in place first. Default false.")
                }), 120, null, ToolGate.Dangerous));

            // The literal goes through ColorFilterProps before Args, so parameter, categories and
            // values are appended after filterNamePrefix. The required name "parameter" is written
            // by that helper, not by this literal. Without the helper, the schema would require a
            // property it never declares.
            list.Add(Entry("color_by_parameter",
                "Colour elements by the values of a parameter: one rule-based view filter per value (an existing filter of the same name is reused), each with its own colour override, applied to the chosen views. Each filter matches only its own value, so the result reads as a legend. At most 64 values (pick with `values`).",
                false, false, Args(ColorFilterProps(new JObject
                {
                    ["document"] = Doc(),
                    ["viewIds"] = Arr("integer", "The views (or view templates) to apply the filters to. Default: the active view."),
                    ["colors"] = Dict("Optional {value label: colour}, colour \"#RRGGBB\" or \"r,g,b\". Values without one take the palette colour for their position."),
                    ["fill"] = Bool("Solid surface/cut fill in the colour as well as line colour. Default true."),
                    ["replace"] = Bool("Remove this parameter's earlier colour filters from the views first. Default true."),
                    ["filterNamePrefix"] = Str("Prefix for the filter names.")
                }), "parameter")));

            // SizeArgs wraps the literal before Args, so the properties are listed as
            // revitInstanceId, document, elementId, targetId, bendRadiusInches, bendRadiusMm,
            // bendRadius. Only elementId and targetId are required. None of the bend radius keys
            // is required, which fits the cable tray case the description says ignores the radius.
            list.Add(Entry("connect_runs",
                "Connect a conduit or cable tray run (elementId) to another element (targetId): a fitting, equipment or another run, through their open connectors. Conduit runs are then swept to bendRadius where a bend is made; for a cable tray a bend radius is ignored (its type's elbow decides).",
                false, false, Args(SizeArgs(new JObject
                {
                    ["document"] = Doc(),
                    ["elementId"] = Int("The conduit or cable tray run to connect."),
                    ["targetId"] = Int("The element to connect it to.")
                }, "bendRadius", "Conduit only: the sweep's bend radius."), "elementId", "targetId")));

            // DrawTarget appends document, familyDocument and viewId after the call-level
            // lineStyle and visibleParameter, and Args then puts revitInstanceId first. The shape
            // object lists no required names, so which fields make up a polyline, circle, arc or
            // three-point arc is stated only in the description. lineStyle and visibleParameter
            // are declared both per shape and per call, and the per-shape descriptions say they
            // override the call's.
            list.Add(Entry("create_detail_lines",
                "Draw detail lines in a view of a project or an open family: a polyline (`points`, `closed` repeats the first point), a full circle (`center` + `radius`), an arc (add startAngleDegrees / endAngleDegrees, from +X counter-clockwise), or a three-point arc (`start` + `end` + `through`). Each returned id is a reference token for annotate ops dimension / alignment (\"<id>:start\" / \"<id>:end\" name its ends). One transaction for all shapes.",
                false, false, Args(DrawTarget(new JObject
                {
                    ["shapes"] = ArrObj(Schema(new JObject
                    {
                        ["points"] = Points("Polyline vertices, at least 2."),
                        ["closed"] = Bool("Close the polyline back to its first point."),
                        ["center"] = WithDesc(XyzSchema(), "Circle or arc centre."),
                        ["radius"] = NumOrStr("Circle or arc radius, in the document's length unit or a string with its unit."),
                        ["startAngleDegrees"] = Num("Arc start angle (with endAngleDegrees); omit both for a full circle."),
                        ["endAngleDegrees"] = Num("Arc end angle; an end below the start crosses 360."),
                        ["start"] = WithDesc(XyzSchema(), "Three-point arc: start."),
                        ["end"] = WithDesc(XyzSchema(), "Three-point arc: end."),
                        ["through"] = WithDesc(XyzSchema(), "Three-point arc: a point on the arc."),
                        ["lineStyle"] = Str("This shape's line style (overrides the call's)."),
                        ["visibleParameter"] = Str("This shape's visibility parameter (overrides the call's).")
                    }), "The shapes to draw."),
                    ["lineStyle"] = Str("Line style for every shape, by name (or id); an unknown one errors with the available list."),
                    ["visibleParameter"] = Str("Family documents: a Yes/No family parameter that switches the lines on and off.")
                }), "shapes")));

            // Adds a third level of nesting: a loop may hold a segments array whose items reuse
            // bare XyzSchema objects for start and end, with no description. The shape enum lists
            // line, arc and circle without a default argument, and its description says the kind
            // follows from the fields given. loops is the one required name. The masking flag is
            // still declared although the description says it is refused.
            list.Add(Entry("create_filled_region",
                "Create a filled region in a view of a project or an open family: one or more closed loops (an inner loop is a hole), each given as `points` (polygon corners, closed for you), `center` + `radius` (a circle) or `segments` (lines and arcs end to end, as describe_family_graphics reports a loop). Masking regions are refused in this Revit version (kind NotSupportedInThisRevit).",
                false, false, Args(DrawTarget(new JObject
                {
                    ["loops"] = ArrObj(Schema(new JObject
                    {
                        ["points"] = Points("Polygon corners, at least 3."),
                        ["center"] = WithDesc(XyzSchema(), "Circle centre."),
                        ["radius"] = NumOrStr("Circle radius, in the document's length unit or a string with its unit."),
                        ["segments"] = ArrObj(Schema(new JObject
                        {
                            ["shape"] = StrEnum("Segment kind; default from the fields given.", new[] { "line", "arc", "circle" }),
                            ["start"] = XyzSchema(), ["end"] = XyzSchema(),
                            ["through"] = WithDesc(XyzSchema(), "Arc: a point on the arc."),
                            ["center"] = WithDesc(XyzSchema(), "Circle: centre (a circle is a whole loop)."),
                            ["radius"] = NumOrStr("Circle: radius.")
                        }), "Lines and arcs end to end, closing the loop.")
                    }), "The boundary loops."),
                    ["fillType"] = Str("The filled region type by name. Default: the document's default."),
                    ["masking"] = Bool("A masking region instead (refused in this Revit version)."),
                    ["lineStyle"] = Str("The boundary line style."),
                    ["visibleParameter"] = Str("Family documents: a Yes/No family parameter that switches the region on and off.")
                }), "loops")));

            // Each grid requires start and end; a through point turns that entry into an arc grid,
            // per the description. The 200-per-call cap, the 0.1 ft minimum spacing and the
            // NameInUse failure appear only in description text, not as schema limits.
            list.Add(Entry("create_grids",
                "Create grid lines (at most 200 per call): straight from start to end, or an arc through `through`. Every entry is checked before anything is written; a name in use (or repeated) fails with NameInUse.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["grids"] = ArrObj(Schema(new JObject
                    {
                        ["start"] = WithDesc(XyzSchema(), "Start point (document length unit)."),
                        ["end"] = WithDesc(XyzSchema(), "End point, at least 0.1 ft from start."),
                        ["through"] = WithDesc(XyzSchema(), "Makes an arc grid through this point."),
                        ["name"] = Str("Grid name. Default: Revit's next name."),
                        ["bottomElevation"] = NumOrStr("Bottom of the grid's extent (document length unit)."),
                        ["topElevation"] = NumOrStr("Top of the grid's extent.")
                    }, "start", "end"), "The grids to create.")
                }, "grids")));

            // planViews is written out by hand as an array schema whose items are a string enum of
            // floorPlan and ceilingPlan. The same inline form appears for the sections and include
            // arguments further down. Each level requires only elevation. An empty array is
            // described as meaning no plan views, so an empty list and a missing key mean
            // different things.
            list.Add(Entry("create_levels",
                "Add levels (building storeys) at the given elevations, at most 100 per call, each with a floor plan and a ceiling plan unless planViews says otherwise. All entries are checked first; a name already used (or repeated) fails with NameInUse and nothing is created.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["levels"] = ArrObj(Schema(new JObject
                    {
                        ["elevation"] = NumOrStr("Elevation in the document's length unit (ft or m), or a string with its unit."),
                        ["name"] = Str("Level name. Default: Revit's next name."),
                        ["planViews"] = new JObject { ["type"] = "array", ["description"] = "Plan views to create for it. Default both; [] for none.", ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray("floorPlan", "ceilingPlan") } },
                        ["isBuildingStory"] = Bool("Set the level's Building Story flag.")
                    }, "elevation"), "The levels to create.")
                }, "levels")));

            // Requires symbolId and levelId. The panel-setup fields are all optional and, per the
            // description, apply only when the family is electrical equipment.
            list.Add(Entry("create_panel",
                "Place a new instance of a loaded family on a level. For an Electrical Equipment family it is set up as a DorleRa panel: panel name, distribution system(s) and max single-pole breakers (default: the most common value among the family's existing instances). Any other family is placed as-is. Find symbols with list_family_symbols and systems with list_distribution_systems; edit the result with set_electrical_panel.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["symbolId"] = Int("The FamilySymbol (type) to place."),
                    ["levelId"] = Int("The level to place it on (required: there is no default level)."),
                    ["panelName"] = Str("Panel name."),
                    ["distributionSystemId"] = Int("Distribution system type id (list_distribution_systems)."),
                    ["secondaryDistributionSystemId"] = Int("Secondary distribution system, for a transformer."),
                    ["maxSinglePoleBreakers"] = Int("Max #1 pole breakers (schedule size), at least 1.")
                }, "symbolId", "levelId")));

            // Declares no document argument, because the tool works from a template and a save
            // path; only savePath is required. The trailing 300 fills the numeric slot, as 180 and
            // 120 do for the two close tools.
            list.Add(Entry("create_project",
                "Create a project from a project template (.rte: an absolute path or a file name found under Revit's templates folder; default: Revit's default template) and save it at savePath. Never overwrites an existing file. By default the new project is reopened as the active document; activate:false leaves it open in the background.",
                false, false, Args(new JObject
                {
                    ["savePath"] = Str("Absolute path of the new .rvt."),
                    ["template"] = Str("Project template: absolute path, or a file name under the templates folder."),
                    ["activate"] = Bool("Make it the active document. Default true.")
                }, "savePath"), 300));

            // Plane objects list no required names: x, y and the from/to pair are alternatives
            // described only in text, and rangeFrom/rangeTo apply only with x or y. Like the other
            // drawing tools, the properties go through DrawTarget, so the document, familyDocument
            // and viewId keys follow planes.
            list.Add(Entry("create_reference_plane",
                "Create reference planes in a family (or a project view): `x` (a vertical plane at that x), `y` (a horizontal plane at that y) — each spanning rangeFrom..rangeTo, default the extent of the existing planes — or `from` + `to`. Each may be named, given an Is Reference value, or made to define the origin. Ids and names are reference tokens for annotate ops dimension / alignment.",
                false, false, Args(DrawTarget(new JObject
                {
                    ["planes"] = ArrObj(Schema(new JObject
                    {
                        ["x"] = NumOrStr("A vertical plane at this x."),
                        ["y"] = NumOrStr("A horizontal plane at this y."),
                        ["from"] = WithDesc(XyzSchema(), "One end (with to)."),
                        ["to"] = WithDesc(XyzSchema(), "The other end."),
                        ["rangeFrom"] = NumOrStr("With x / y: where the plane starts along its length."),
                        ["rangeTo"] = NumOrStr("With x / y: where it ends."),
                        ["name"] = Str("Plane name."),
                        ["isReference"] = Str("Is Reference label as Revit shows it, e.g. \"Strong Reference\", \"Weak Reference\", \"Not a Reference\", \"Left\", \"Center (Left/Right)\"."),
                        ["definesOrigin"] = Bool("Set Defines Origin.")
                    }), "The planes to create.")
                }), "planes")));

            // NamedLength runs on each cloud object and adds margin, marginFeet and marginMeters
            // after aroundElementIds; Schema then wraps that object with no required names.
            // revisionId is declared twice, once at the top level as the default for every cloud
            // and once per cloud. The rule that a cloud needs exactly one of region, points or
            // aroundElementIds lives only in the array description.
            list.Add(Entry("create_revision_clouds",
                "Draw revision clouds (at most 100 per call), each in its view's plane around a rectangle (`region`), a polygon (`points`) or some elements (`aroundElementIds`, with a margin: default a quarter inch on paper). Each goes on a revision that is not issued — by default the latest one. 3D views and schedules take no clouds. Each result lists the sheets the view is on.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["revisionId"] = Int("Default revision for every cloud. Default: the latest unissued revision."),
                    ["clouds"] = ArrObj(Schema(NamedLength(new JObject
                    {
                        ["viewId"] = Int("The view (or sheet) to draw in. Default: the active view."),
                        ["revisionId"] = Int("This cloud's revision."),
                        ["region"] = BoundingBoxSchema("Two opposite corners of a rectangle."),
                        ["points"] = Points("Polygon outline, at least 3 points."),
                        ["aroundElementIds"] = Arr("integer", "Draw around these elements' extents in the view.")
                    }, "margin", "aroundElementIds only: space around the elements.")), "The clouds: each needs exactly one of region, points, aroundElementIds.")
                }, "clouds")));

            // A filter item requires field and value. comparison lists twelve operators, and the
            // text gives equals as the default without passing a default argument. maxResults uses
            // IntOrAll, like the other row-limit arguments here, so its description allows a
            // number or "all". The eight-filter cap is stated only in text.
            list.Add(Entry("create_schedule",
                "Create a schedule for a category. With no `fields`, the category's takeoff fields are added, rows are grouped (not itemized), the non-total fields sort and the usual totals are summed; with `fields`, exactly those, itemized. Unknown field / sort / total / filter names are refused with the available list (list_schedule_fields shows them). Returns the new schedule and its first rows (maxResults, default 50).",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["category"] = Str("The category: BuiltInCategory name or category name (e.g. OST_Conduit, Lighting Fixtures)."),
                    ["name"] = Str("Schedule name. A name in use fails with DuplicateViewName."),
                    ["fields"] = Arr("string", "Field names, in column order."),
                    ["sortBy"] = Arr("string", "Fields to sort/group by (added hidden when not shown)."),
                    ["itemize"] = Bool("One row per element. Default: true when fields are given, else false."),
                    ["totalFields"] = Arr("string", "Fields to total."),
                    ["showGrandTotal"] = Bool("Show the grand total row. Default true."),
                    ["filters"] = ArrObj(Schema(new JObject
                    {
                        ["field"] = Str("Field to filter on (added hidden when not shown)."),
                        ["comparison"] = StrEnum("Default equals.", new[] { "equals", "notEquals", "contains", "notContains", "beginsWith", "notBeginsWith", "endsWith", "notEndsWith", "greaterThan", "greaterThanOrEqual", "lessThan", "lessThanOrEqual" }),
                        ["value"] = Str("Value to compare with.")
                    }, "field", "value"), "At most 8 filters."),
                    ["areaScheme"] = Str("Area schedules: the area scheme (name or id)."),
                    ["maxResults"] = IntOrAll("Rows of the new schedule to return. Default 50; \"all\" for every row.")
                }, "category")));

            // titleBlockTypeId appears both at the top level and inside each sheet, and 0 is
            // described as "none" at both levels. The sheet item has no required names, so even an
            // empty object fits the schema; the description says a missing number takes Revit's
            // next one.
            list.Add(Entry("create_sheets",
                "Add drawing sheets (at most 200 per call) in one transaction, each with a number, name and title block type (per sheet, or titleBlockTypeId for all; default the project's default title block — when there is none the sheets come back without one and a note says how to add one). A title block id that is not loaded is an error. Numbers in use are refused.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sheets"] = ArrObj(Schema(new JObject
                    {
                        ["number"] = Str("Sheet number. Default: Revit's next number."),
                        ["name"] = Str("Sheet name."),
                        ["titleBlockTypeId"] = Int("This sheet's title block type; 0 for none.")
                    }), "The sheets to create."),
                    ["titleBlockTypeId"] = Int("Title block type for every sheet without its own; 0 for none.")
                }, "sheets")));

            // Passes no required names. levelId is described as required for enclosedRegions, but
            // that depends on mode and the schema does not express it. The third StrEnum argument
            // sets fromRooms as the default mode. Several arguments apply only to one mode, and
            // this is marked only by their description prefixes.
            list.Add(Entry("create_spaces",
                "Create MEP spaces. mode 'fromRooms' (default): a space on every room of this model or of a linked model (linkInstanceId; roomIds narrows), on the host level at the room's elevation, named and numbered like the room; a room that already has a space at its point is skipped and reported. mode 'enclosedRegions': spaces in every region the walls enclose on levelId. Each new space reports whether it is enclosed (walls in a link must be Room Bounding, or separation lines drawn).",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["mode"] = StrEnum("How to find where spaces go.", new[] { "fromRooms", "enclosedRegions" }, "fromRooms"),
                    ["levelId"] = Int("Only this level (required for enclosedRegions)."),
                    ["linkInstanceId"] = Int("fromRooms: take the rooms of this linked model (list_links)."),
                    ["roomIds"] = Arr("integer", "fromRooms: only these rooms (ids in the document the rooms come from)."),
                    ["viewId"] = Int("enclosedRegions: the plan view to place them from."),
                    ["phaseId"] = Int("Phase for the new spaces. Default: the last phase."),
                    ["copyNameAndNumber"] = Bool("fromRooms: copy each room's name and number. Default true.")
                })));

            // Requires viewId and name. assign is optional and described as defaulting to false.
            list.Add(Entry("create_view_template",
                "Create a view template from an existing view (View.CreateViewTemplate) and name it; assign:true also applies it to that view.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("The view to take the template from."),
                    ["name"] = Str("The template's name."),
                    ["assign"] = Bool("Apply the new template to the source view. Default false.")
                }, "viewId", "name")));

            // Shares ColorFilterProps with color_by_parameter, so both tools take the same
            // parameter, categories and values arguments. Both require parameter only because that
            // helper writes it. The 64-value cap is stated in text for both.
            list.Add(Entry("create_views_by_value",
                "Duplicate a view once per value of a parameter: each copy gets a filter that hides every other value, so it shows only its own (optionally coloured). Copies are named '<namePrefix> - <value>'; a name already used is left as it is. A view template that controls filters is detached from the copies. At most 64 values (pick with `values`).",
                false, false, Args(ColorFilterProps(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("The view to duplicate (plan, section, elevation or 3D). Default: the active view."),
                    ["namePrefix"] = Str("Name stem of the copies. Default: the source view's name."),
                    ["color"] = Bool("Also colour each copy's elements. Default false.")
                }), "parameter")));

            // The third entry here with the false, true flag pair. elementIds is the only required
            // name, and familyDocument is offered alongside document, so the same call covers a
            // project or an open family.
            list.Add(Entry("delete_elements",
                "Delete elements (in a project or an open family) in one undo entry; Revit also deletes what depends on them, so deletedCount can exceed the request. Ids that do not exist are reported, not fatal. Circuits left with no loads stay as spares in their panel slots (reported as orphanedCircuits) unless deleteOrphanedCircuits:true deletes them too.",
                false, true, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["elementIds"] = Arr("integer", "The elements to delete."),
                    ["deleteOrphanedCircuits"] = Bool("Also delete circuits the delete leaves empty. Default false.")
                }, "elementIds")));

            // Panels and devices each have a single-id form and a list form, and nothing is
            // required, so the choice among them is left to the tool. detail takes "standard" as
            // its default through the third StrEnum argument. leafId, search and maxResults are
            // described as applying only to "edit".
            list.Add(Entry("describe_breaker_curve",
                "Read the breaker curve (manufacturer breaker and trip-unit settings) of a panel's main / feeder breakers or of a device's own breaker. detail:'edit' adds the breaker catalog that fits (narrowed by leafId, search, maxResults) and each setting's options. set_breaker_curve writes it.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("A panel: its main / feeder breakers."),
                    ["panelIds"] = Arr("integer", "Several panels."),
                    ["instanceId"] = Int("A device: its own breaker."),
                    ["instanceIds"] = Arr("integer", "Several devices."),
                    ["position"] = StrEnum("Panels only: which breaker. Default all of them.", new[] { "main", "feeder1", "feeder2" }),
                    ["detail"] = StrEnum("'edit' adds the catalog and setting options.", new[] { "standard", "edit" }, "standard"),
                    ["leafId"] = Int("detail 'edit': show this catalog leaf."),
                    ["search"] = Str("detail 'edit': words to narrow the catalog (manufacturer, series, name)."),
                    ["maxResults"] = IntOrAll("detail 'edit': catalog entries to list. Default 50.")
                })));

            // The description builds DescribePanelToolName into its text, so renaming that
            // constant also changes this sentence. DescribeArgs supplies circuitId, circuitIds and
            // the detail and field arguments. The 0 fills the numeric slot so DescribeOut can
            // follow by position. DescribeOut gets the same collection key "circuits" and id key
            // "circuitId" that DescribeArgs got, and the two must match.
            list.Add(Entry("describe_circuit",
                "Describe circuits as their editable field set (the Edit Circuits dialog): one circuitId or several circuitIds, with the tier, projection and shape arguments every describe_* takes. Feeder circuits are reported apart (they belong to the downstream panel: " + DescribePanelToolName + "); spares and spaces show only their own fields. set_circuit writes them.",
                true, false, Args(DescribeArgs("circuit", "circuits", "circuitId", "describe_circuit", "the circuit's wiring, protection and load fields")),
                0, DescribeOut(new JObject
                {
                    ["circuitId"] = OutInt(), ["circuitNumber"] = OutStr(), ["connectedToPanel"] = OutBool(),
                    ["panelId"] = OutNullable(OutInt()), ["panelName"] = OutNullable(OutStr()),
                    ["isSpare"] = OutBool(), ["circuitType"] = OutStr()
                }, "circuits", "circuitId")));

            // sections is an inline array of string enums with six values and no required names,
            // so leaving it out is described as returning every section.
            list.Add(Entry("describe_electrical_settings",
                "Read the project's electrical settings: general (phase names, default rating, load calculation method…), voltages, distribution systems, load classifications, demand factors and circuit naming schemes. edit_mep_settings changes them.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sections"] = new JObject { ["type"] = "array", ["description"] = "Sections to return. Default all.", ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray("general", "voltages", "distribution_systems", "load_classifications", "demand_factors", "circuit_naming") } }
                })));

            // The inline include enum has seven sections. The description says the ids and names
            // this tool reports are the reference tokens the annotate ops and create_detail_lines
            // refer to.
            list.Add(Entry("describe_family_graphics",
                "Dump every placed graphic of an open family document: reference planes, detail / model curves, filled regions, nested instances, dimensions, alignments and text, with ids, geometry, parameter bindings and owner view. Ids and names here are the reference tokens the annotate ops take.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["include"] = new JObject { ["type"] = "array", ["description"] = "Sections to return. Default all.", ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray("planes", "lines", "fills", "instances", "dimensions", "alignments", "text") } },
                    ["viewId"] = Int("Only what is drawn in this view of the family.")
                })));

            // Builds the detail, fieldKeys, fieldShape, includeDefaults and maxResults arguments
            // from the same helpers DescribeArgs uses, but by hand, because this tool picks family
            // types by name (familyType or familyTypes) in a familyDocument instead of by
            // ElementId. Two StrEnum arguments carry defaults, "standard" and "all".
            list.Add(Entry("describe_family_type",
                "Describe family types of an open family document: DorleRa's per-type fields (as set_family_type takes them) and the type's real Revit parameters with their values, plus the family's type list. familyType (default the current type) or familyTypes.",
                true, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["familyType"] = Str("A family type by name. Default: the family's current type."),
                    ["familyTypes"] = Arr("string", "Several family types by name."),
                    ["includeDorleRa"] = Bool("Include DorleRa's per-type fields. Default true."),
                    ["includeParameters"] = Bool("Include the Revit parameter table. Default true."),
                    ["parameterDetail"] = StrEnum("Parameter table detail.", new[] { "standard", "complete" }, "standard"),
                    ["parameterKind"] = StrEnum("Which parameters.", new[] { "all", "userCreated", "builtIn", "shared", "family" }, "all"),
                    ["parameterNameFilter"] = Str("Only parameters whose name contains this."),
                    ["detail"] = DetailArg("the main per-type fields"),
                    ["fieldKeys"] = FieldKeysArg("describe_family_type"),
                    ["fieldShape"] = FieldShapeArg(),
                    ["includeDefaults"] = IncludeDefaultsArg(),
                    ["maxResults"] = DescribeMaxResultsArg("family type")
                })));

            // Follows the describe_circuit pattern: DescribeArgs with instanceId and instanceIds,
            // then 0 and DescribeOut with the matching "instances" and "instanceId" keys. The
            // description joins both DescribePanelToolName and InstanceBreakerCurveHint into its
            // text.
            list.Add(Entry("describe_instance",
                "Describe devices (any family instance carrying electrical data) as their editable field set (the Edit Instance dialog): one instanceId or several instanceIds. Panels are " + DescribePanelToolName + "'s. set_instance writes the fields." + InstanceBreakerCurveHint,
                true, false, Args(DescribeArgs("device", "instances", "instanceId", "describe_instance", "the device's load, circuit and one-line fields")),
                0, DescribeOut(new JObject
                {
                    ["instanceId"] = OutInt(), ["name"] = OutStr(), ["familyName"] = OutStr(), ["typeName"] = OutStr(), ["category"] = OutStr(),
                    ["singleLineGraphics"] = GraphicsOut("The device's one-line graphics (detail above standard).")
                }, "instances", "instanceId")));

            // The tool name comes from the DescribePanelToolName constant, and the same constant
            // goes to DescribeArgs as the tool argument. The name that reaches FieldKeysArg
            // therefore always equals the registered name, and the other descriptions that quote
            // the constant stay in step.
            list.Add(Entry(DescribePanelToolName,
                "Describe panels / transformers as their editable field set (the Edit Panel dialog): one panelId or several panelIds, with slot summary, utilization and (above standard) the one-line graphics. set_electrical_panel writes the fields.",
                true, false, Args(DescribeArgs("panel", "panels", "panelId", DescribePanelToolName, "the panel's main identity, feed, bus, main and schedule fields")),
                0, DescribeOut(new JObject
                {
                    ["panelId"] = OutInt(), ["panelName"] = OutStr(), ["isTransformer"] = OutBool(),
                    ["slotSummary"] = SlotSummaryOut(),
                    ["singleLineGraphics"] = GraphicsOut("The panel's one-line graphics (detail above standard).")
                }, "panels", "panelId")));

            // viewId is the only required name. maxResults is described as defaulting to 500
            // symbols, and otherContentDetail takes "regions" as its default through the third
            // StrEnum argument.
            list.Add(Entry("describe_one_line_view",
                "Read a one-line diagram drafting view: its symbols (model element, graphic, insertion point, box with labels, feeder circuits in/out, label ids), feeder segments, symbols whose model element is gone, the extents, and the other content on the view (regions or items). Use it before drawing to find a clear location, or to find what to edit.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewId"] = Int("The one-line drafting view (list_views viewType 'DraftingView')."),
                    ["includeFeeders"] = Bool("List the feeder segments. Default true."),
                    ["includeOtherContent"] = Bool("Report non-diagram content on the view. Default true."),
                    ["otherContentDetail"] = StrEnum("How other content is reported.", new[] { "regions", "items" }, "regions"),
                    ["includeConnections"] = Bool("Each symbol's model connections. Default false."),
                    ["maxResults"] = IntOrAll("Symbols to list. Default 500.")
                }, "viewId")));

            // Nothing is required. The description ties the detailed sections and
            // includeAvailableFields to templateIds; without them only the per-template summary is
            // described.
            list.Add(Entry("describe_panel_schedule_templates",
                "Describe the document's panel schedule templates: a summary of every template, or with templateIds the requested sections' rows and cells, optionally borders and the fields each section can show, and the parameters that are never written.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["templateIds"] = Arr("integer", "Templates to describe in detail."),
                    ["sections"] = Arr("string", "Sections to detail (header, body, summary, footer). Default all."),
                    ["includeBorders"] = Bool("Include cell borders. Default false."),
                    ["includeAvailableFields"] = Bool("Include the fields each section can show (needs templateIds). Default false.")
                })));

            // The inline sections enum has seven values, but the description gives a default of
            // only the first three. disciplines, categories, categoryType and includeSubcategories
            // are marked as applying to one section by their description prefixes only.
            list.Add(Entry("describe_project_settings",
                "Read project-wide settings: Project Information, units format, global parameters (the default), and on request object styles, line styles, line patterns and text types.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sections"] = new JObject { ["type"] = "array", ["description"] = "Sections to return. Default project_info, units, global_parameters.", ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray("project_info", "units", "global_parameters", "object_styles", "line_styles", "line_patterns", "text_types") } },
                    ["disciplines"] = Arr("string", "units: unit disciplines to list (default Common; 'all' for every one)."),
                    ["categories"] = Arr("string", "object_styles: only these categories (then subcategories are included by default)."),
                    ["categoryType"] = StrEnum("object_styles: which categories.", new[] { "model", "annotation", "analytical" }, "model"),
                    ["includeSubcategories"] = Bool("object_styles: include subcategories."),
                    ["maxResults"] = IntOrAll("Rows per list section. Default 300.")
                })));

            // sheetIds is capped at 50 by the description alone. With no ids, the text says the
            // active view is used only when it is a sheet.
            list.Add(Entry("describe_sheet",
                "Describe sheets (sheetIds, at most 50; default the active sheet): its title block, the viewports and schedules placed on it (placementId, view, position, type), its revisions, additional and current revision; plus the title block and viewport type catalogues.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["sheetIds"] = Arr("integer", "The sheets. Default: the active view when it is a sheet."),
                    ["includeTypes"] = Bool("Include the title block and viewport type lists. Default true.")
                })));

            // Filters by ids, level or name are optional and can be combined. include takes "all"
            // as its default through the third StrEnum argument, and maxResults defaults to 100
            // per its text.
            list.Add(Entry("describe_spaces",
                "Describe MEP spaces with their HVAC and / or electrical data (include), filtered by ids, level or name.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["spaceIds"] = Arr("integer", "Only these spaces."),
                    ["levelId"] = Int("Only spaces on this level."),
                    ["nameFilter"] = Str("Only spaces whose name contains this."),
                    ["include"] = StrEnum("Which data.", new[] { "all", "hvac", "electrical", "summary" }, "all"),
                    ["maxResults"] = IntOrAll("Spaces to return. Default 100.")
                })));

            // The 50-view cap and the active-view default come from the description.
            // includeGraphics adds hidden categories and filters and is described as off by
            // default.
            list.Add(Entry("describe_view",
                "Describe views (viewIds, at most 50; default the active view): view family type, template, scale, detail level, display style, discipline, phase and phase filter, crop, scope box, view range, underlay, section box, the sheet it is placed on and its dependent views; includeGraphics adds its hidden categories and filters.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["viewIds"] = Arr("integer", "The views. Default: the active view."),
                    ["includeGraphics"] = Bool("Include hidden categories and view filters. Default false.")
                })));

            // elementIds is optional and capped at 500 in its description. Without it, the tool is
            // described as reporting only the project-level worksharing state and worksets.
            list.Add(Entry("describe_worksharing",
                "Worksharing state of the project: whether it is workshared, the central model path, the user worksets (open, editable, owner, active), and for elementIds each one's workset, owner, checkout status, whether you can edit it and whether it is up to date with central.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "Elements to report ownership of (at most 500).")
                })));

            // Requires elementIds. fromElementIds narrows which joins are broken, and domain takes
            // "all" as its default through the third StrEnum argument.
            list.Add(Entry("disconnect_connectors",
                "Disconnect the joined connectors of elements (conduit, cable tray and their fittings / equipment), optionally only the joins to fromElementIds. Reports exactly the joins it broke.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "The elements whose connectors to disconnect."),
                    ["fromElementIds"] = Arr("integer", "Only joins to these elements."),
                    ["domain"] = StrEnum("Which connector domain.", new[] { "all", "conduit" }, "all")
                }, "elementIds")));

            // Requires ids and order. The order enum has four values and no default argument, and
            // the description pairs each value with its Revit command name.
            list.Add(Entry("draw_order",
                "Change the 2D draw order of detail elements (lines, filled / masking regions, detail components, text) in their view: Bring to Front, Send to Back, Bring Forward, Send Backward.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["ids"] = Arr("integer", "The detail elements to reorder."),
                    ["order"] = StrEnum("front (Bring to Front), back (Send to Back), forward, backward.", new[] { "front", "back", "forward", "backward" }),
                    ["viewId"] = Int("The view they are in. Default: each element's own view.")
                }, "ids", "order")));

            // A local function, so only the draw_wires ops in this method use it. It writes
            // document, viewId, wireTypeId and wiringType into the object it is given and returns
            // that same object, so each op builds its own fresh literal; a shared literal would
            // carry one op's keys into another.
            JObject wireProps(JObject p)
            {
                p["document"] = Doc();
                p["viewId"] = Int("The floor or ceiling plan to draw in. Default: the active view.");
                p["wireTypeId"] = Int("Wire type. Default: a suitable one.");
                p["wiringType"] = StrEnum("Wire shape.", new[] { "arc", "chamfer" }, "arc");
                return p;
            }
            // Passes an empty shared-properties object, so every argument is per op, and wireProps
            // adds the wire keys to each. For homerun, wireProps runs before NamedLength, giving
            // the key order circuitId, deviceId, endPoint, replaceExisting, document, viewId,
            // wireTypeId, wiringType, length, lengthFeet, lengthMeters. homerun lists no required
            // names; between_devices requires deviceIds and circuits requires circuitIds.
            list.Add(OpEntry("draw_wires",
                "Draw electrical wires in a floor or ceiling plan view. Each op is one transaction group, rolled back on failure.",
                false, false, new JObject(),
                Op("between_devices", "Wires between consecutive devices (A→B, B→C…). With circuitId every device must be on it; without, a wire between devices on different circuits carries both.",
                    Schema(wireProps(new JObject
                    {
                        ["deviceIds"] = Arr("integer", "Two or more devices, in wiring order."),
                        ["circuitId"] = Int("The circuit the wires belong to."),
                        ["allowWireNetworkMerge"] = Bool(MergeArgDesc)
                    }), "deviceIds")),
                Op("homerun", "A homerun wire from a circuit's device (the one nearest the panel, or deviceId) toward its panel: to endPoint, or a given length, or by default half a paper inch at the view scale (1–10 ft).",
                    Schema(NamedLength(wireProps(new JObject
                    {
                        ["circuitId"] = Int("The circuit (its device nearest the panel is used)."),
                        ["deviceId"] = Int("The device to start from."),
                        ["endPoint"] = WithDesc(XyzSchema(), "Where the homerun ends."),
                        ["replaceExisting"] = Bool("Replace the circuit's existing homerun. Default false.")
                    }), "length", "Homerun length instead of endPoint."))),
                Op("circuits", "The whole wiring of existing circuits in one shot (Revit's Circuit.NewWires). Their own wires in the view are replaced with replaceExisting; wires shared with other circuits are kept and reported.",
                    Schema(wireProps(new JObject
                    {
                        ["circuitIds"] = Arr("integer", "The circuits to wire."),
                        ["replaceExisting"] = Bool("Replace the circuits' existing wires in the view. Default false."),
                        ["allowWireNetworkMerge"] = Bool(MergeArgDesc)
                    }), "circuitIds"))));
        }

        /// <summary>The selector, tier, projection and shape arguments of a describe_* tool.</summary>
        private static JObject DescribeArgs(string noun, string collectionKey, string singular, string tool, string standardClause) => new JObject
        {
            ["document"] = Doc(),
            [singular] = Int("ElementId of the " + noun + " to describe."),
            [singular + "s"] = IdsArg(noun, collectionKey, singular),
            ["detail"] = DetailArg(standardClause),
            ["fieldKeys"] = FieldKeysArg(tool),
            ["fieldShape"] = FieldShapeArg(),
            ["includeDefaults"] = IncludeDefaultsArg(),
            ["maxResults"] = DescribeMaxResultsArg(noun)
        };

        /// <summary>
        /// Names the three base properties of annotate's shared object and goes to OpSchema for
        /// both of its ops. The strings match the keys DrawTarget writes, so a rename in one place
        /// needs the same rename here.
        /// </summary>
        private static readonly string[] DrawShared = { "document", "familyDocument", "viewId" };

        /// <summary>Where the drawing tools draw: a project `document` or an open `familyDocument`, and a view.</summary>
        private static JObject DrawTarget(JObject props)
        {
            // Each indexer assignment appends the key when it is absent and replaces its value in
            // place when present. A caller's own document, familyDocument or viewId definition
            // would therefore be overwritten, so all the drawing tools end up with the same three
            // descriptions.
            props["document"] = Doc();
            props["familyDocument"] = Str(FamilyDocOnGenericDesc);
            props["viewId"] = Int("The view to draw in. Default: the active view (a family's drawing view).");
            return props;
        }

        /// <summary>The parameter/categories/values arguments of the tools that build one filter per value.</summary>
        private static JObject ColorFilterProps(JObject props)
        {
            // The same overwrite rule applies: a caller's literal cannot supply its own parameter,
            // categories or values, because these assignments replace them. Both callers list
            // parameter as required, and that holds only because this line writes it.
            props["parameter"] = Str("The parameter whose values are grouped (e.g. 'System Name', 'System Type', 'Panel').");
            props["categories"] = Arr("string", "Categories to include (BuiltInCategory names or category names). Default: electrical equipment, fixtures, devices and lighting, conduit and cable tray with their fittings; categories that lack the parameter are dropped and reported.");
            props["values"] = Arr("string", "Only these values (labels as shown, or the raw value). Default every value in scope.");
            return props;
        }
    }
}
