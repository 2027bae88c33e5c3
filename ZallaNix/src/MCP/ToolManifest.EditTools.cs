/*
 * Builds the JSON argument schemas for the editing tools and appends them to a tool list.
 * AddEditTools adds one entry per tool. Most go through OpEntry with a shared-argument object and
 * a set of ops; three go through Entry with a single Args object. Most op schemas come from
 * OpSchema, which first gives the tool's shared argument names an empty schema on the op and then
 * hands the properties and required names to Schema. Helpers such as AnyValue, GraphCurvesArg,
 * AmpacityFields, SizeList, FittingsArg and ConduitSizeRow build property schemas that several ops
 * reuse. State kept across calls is limited to the two shared-name arrays, which are only read.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>A value that may be written as a number, a string (with its unit) or a Yes/No.</summary>
        private static JObject AnyValue(string description) => new JObject
        {
            ["type"] = new JArray("string", "number", "boolean"),
            ["description"] = description
        };

        /// <summary>
        /// An op's schema that also accepts the tool's shared arguments: OpTool checks each op's
        /// fields against its own schema, and OpEntry points these entries at the tool's schema.
        /// </summary>
        private static JObject OpSchema(string[] shared, JObject props, params string[] required)
        {
            // An empty JSON Schema object places no constraint on a value, so a shared argument
            // such as document passes an op's own check with any type, while its real type stays
            // in the tool's shared object. The name is only declared here, not required. It
            // becomes required only when the caller also lists it in required, as every
            // edit_feeder_graphics op does for segmentId. The loop writes by indexer into the
            // caller's props, so a property of the same name already there would be replaced by
            // the empty schema.
            foreach (string name in shared) props[name] = new JObject();
            // By this point the shared names are in props. For example, the add op of
            // edit_circuits ends up with document, circuitId, elementIds and
            // allowWireNetworkMerge, of which only circuitId and elementIds are passed as
            // required. Ops called with no required names, such as redraw, refresh or
            // electrical_general, pass an empty required list, so any combination of their fields
            // is left for the tool to judge.
            return Schema(props, required);
        }

        /// <summary>
        /// Shared-name list for ops of tools whose shared object holds only document. Tools with a
        /// second shared argument pass an inline array instead: edit_feeder_graphics adds
        /// segmentId, edit_panel_schedules adds viewId, and the hide_isolate op of edit_views adds
        /// familyDocument. The names an op passes are meant to match the keys of its tool's shared
        /// object, so a tool that gains a shared argument needs its ops' arrays changed with it.
        /// </summary>
        private static readonly string[] DocShared = { "document" };
        /// <summary>
        /// Shared-name list for edit_family and edit_family_geometry, whose shared object carries
        /// familyDocument in place of document. Using it gives each of their ops an empty
        /// familyDocument entry rather than a document one, in line with the Str(FamilyDocDesc)
        /// argument those tools declare.
        /// </summary>
        private static readonly string[] FamShared = { "familyDocument" };

        /// <summary>One curve of a coordination graph: a panel's breaker or a device's own.</summary>
        private static JObject GraphCurvesArg(string description) => ArrObj(Schema(new JObject
        {
            ["panelId"] = Int("A panel: its main or a feeder OCP."),
            ["position"] = StrEnum("Panels: which breaker.", new[] { "main", "feeder1", "feeder2" }),
            ["instanceId"] = Int("A device: its own breaker.")
        }), description);

        /// <summary>
        /// Appends sixteen edit_* tool entries to list in the order written: alphabetical from
        /// edit_circuits to edit_wire_settings, with edit_text_notes last. Nothing already in list
        /// is read or removed. Thirteen go through OpEntry, with a name, a description, two flags,
        /// the tool's shared-argument object and its ops. edit_lines, edit_panel_schedule_template
        /// and edit_text_notes go through Entry with one Args object instead of ops. A few schema
        /// pieces are built as locals between entries: settingAction, styleRow and box are used
        /// several times below, connectorFace once.
        /// </summary>
        private static void AddEditTools(List<JObject> list)
        {
            // edit_circuits has five ops on circuits, each sharing only document. Only create is
            // given an example call: elementIds [1234,1235] with panelId 987, though elementIds
            // alone satisfies its required list. Required lists stay minimal. move requires only
            // circuitId, so a call with neither panelId nor slot still passes the schema. In
            // move_devices, the choice between targetCircuitId and createNew is stated in text,
            // not enforced. MergeArgDesc words allowWireNetworkMerge the same way in create, add
            // and move_devices; remove has no such flag. CreateCircuitRatingNote is appended to
            // the tool's description.
            list.Add(OpEntry("edit_circuits",
                "Create circuits and change which devices and panel slot they are on. Each op is one transaction group that rolls back whole on any failure. " + CreateCircuitRatingNote,
                false, false,
                new JObject { ["document"] = Doc() },
                Op("create", "A new circuit over the devices (Revit's ElectricalSystem.Create), optionally assigned to a panel in the same transaction. Errors: NoConnector, BadSystemType, InvalidPanel, WireNetworkMerge.",
                    OpSchema(DocShared, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The devices to circuit."),
                        ["panelId"] = Int("The panel to assign the circuit to."),
                        ["systemType"] = Str("ElectricalSystemType: PowerCircuit, FireAlarm, Data, Security, NurseCall, Communication, Controls or Telephone. Default: the type the devices share."),
                        ["allowWireNetworkMerge"] = Bool(MergeArgDesc)
                    }, "elementIds"),
                    "{\"op\":\"create\",\"elementIds\":[1234,1235],\"panelId\":987}"),
                Op("add", "Add devices to an existing circuit (no panel change). Errors: NotACircuit, NoConnector, AddFailed (system type mismatch), WireNetworkMerge.",
                    OpSchema(DocShared, new JObject
                    {
                        ["circuitId"] = Int("The circuit."),
                        ["elementIds"] = Arr("integer", "The devices to add."),
                        ["allowWireNetworkMerge"] = Bool(MergeArgDesc)
                    }, "circuitId", "elementIds")),
                Op("remove", "Remove devices from a circuit; they stay in the model, un-circuited. Ids not on the circuit are reported (notOnCircuitElementIds); NothingToRemove when none is.",
                    OpSchema(DocShared, new JObject
                    {
                        ["circuitId"] = Int("The circuit."),
                        ["elementIds"] = Arr("integer", "The devices to remove.")
                    }, "circuitId", "elementIds")),
                Op("move", "Move a circuit to another panel (panelId) and/or to another slot of its panel's schedule (slot). A move that would displace other circuits is rolled back and the occupied slot reported, unless swapIfOccupied. expectCircuitNumber / expectPanelId refuse the move when the model changed since you read it.",
                    OpSchema(DocShared, new JObject
                    {
                        ["circuitId"] = Int("The circuit."),
                        ["panelId"] = Int("The panel to move it to."),
                        ["slot"] = Int("The schedule slot to move it to (list_panel_slots)."),
                        ["swapIfOccupied"] = Bool("Allow displacing the circuits in the way. Default false."),
                        ["expectCircuitNumber"] = Str("Refuse unless the circuit is still numbered this."),
                        ["expectPanelId"] = Int("Refuse unless the circuit is still fed from this panel.")
                    }, "circuitId")),
                Op("move_devices", "Move one or more devices onto ONE destination circuit in one transaction: an existing one (targetCircuitId) or a new one made from them (createNew, with panelId / systemType).",
                    OpSchema(DocShared, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The devices to move."),
                        ["targetCircuitId"] = Int("The circuit to move them onto."),
                        ["createNew"] = Bool("Make a new circuit from them instead."),
                        ["panelId"] = Int("createNew: the panel for the new circuit."),
                        ["systemType"] = Str("createNew: the ElectricalSystemType of the new circuit."),
                        ["allowWireNetworkMerge"] = Bool(MergeArgDesc)
                    }, "elementIds"))));

            // edit_coordination_graphs offers insert, edit, delete and redraw, all on document.
            // GraphCurvesArg builds the curves array for insert and edit, making its curve
            // properties anew on each call. In a curve item, panelId (with position main, feeder1
            // or feeder2) or instanceId picks the breaker, and the item schema requires none of
            // the three. insert requires curves and location; viewId is optional because the
            // active drafting view may serve. redraw's exactly-one-of rule among graphId, panelId,
            // instanceId and all appears only in its description, since its OpSchema call passes
            // no required names.
            list.Add(OpEntry("edit_coordination_graphs",
                "Selective-coordination graphs: breaker time-current curves drawn on a drafting view. A curve is a panel's main / feeder OCP ({panelId, position?}) or a device's own breaker ({instanceId}); select the breakers with set_breaker_curve. Graph ids change on every redraw (list_coordination_graphs lists them).",
                false, true, new JObject { ["document"] = Doc() },
                Op("insert", "Draw a new graph on a drafting view (viewId, or the active view when it is a drafting view).",
                    OpSchema(DocShared, new JObject
                    {
                        ["curves"] = GraphCurvesArg("The curves, in drawing order."),
                        ["location"] = WithDesc(XyzSchema(), "Where the graph goes on the view."),
                        ["viewId"] = Int("The drafting view."),
                        ["title"] = Str("Title."), ["subtitle"] = Str("Subtitle."), ["note"] = Str("Note.")
                    }, "curves", "location")),
                Op("edit", "Change a graph's curves, title, subtitle, note or location; what is not given is kept.",
                    OpSchema(DocShared, new JObject
                    {
                        ["graphId"] = Int("The graph (list_coordination_graphs)."),
                        ["curves"] = GraphCurvesArg("The new curve set."),
                        ["title"] = Str("Title."), ["subtitle"] = Str("Subtitle."), ["note"] = Str("Note."),
                        ["location"] = WithDesc(XyzSchema(), "New location.")
                    }, "graphId")),
                Op("delete", "Delete one graph.",
                    OpSchema(DocShared, new JObject { ["graphId"] = Int("The graph (list_coordination_graphs).") }, "graphId")),
                Op("redraw", "Redraw graphs from live breaker data: exactly one of graphId, panelId / instanceId (every graph it is on) or all:true.",
                    OpSchema(DocShared, new JObject
                    {
                        ["graphId"] = Int("That graph."),
                        ["panelId"] = Int("Every graph this panel is on."),
                        ["instanceId"] = Int("Every graph this device is on."),
                        ["all"] = Bool("Every graph in the project.")
                    }))));

            // edit_family has nine ops on an open family document, all using FamShared. In
            // set_parameter, formula is typed string or null, so an explicit null passes the
            // schema and is documented as clearing the formula. value uses AnyValue, so 1500,
            // "1500 VA" and true are all accepted; the example sets Load to "1500 VA" on every
            // type. Only parameter is required there, leaving the choice among familyType,
            // familyTypes, edits and applyToAllTypes to the description. Each edits item requires
            // familyType and value. add_parameter lists no required names, and name is described
            // as unused for a shared parameter.
            list.Add(OpEntry("edit_family",
                "Edit the parameters and types of an open family document (FamilyManager), each op one undo entry. New and renamed things reach a project with manage_families op load_into_project.",
                false, true, new JObject { ["familyDocument"] = Str(FamilyDocDesc) },
                Op("set_parameter", "Set a family parameter's value on family types — familyType (default the current type), familyTypes (same value), edits (a value per type) or applyToAllTypes — or set / clear its formula. Values are read in the unit get_family_parameter reports (or with their unit); a formula-driven parameter refuses a value until the formula is cleared.",
                    OpSchema(FamShared, new JObject
                    {
                        ["parameter"] = Str("The family parameter: name, BuiltInParameter name or GUID."),
                        ["value"] = AnyValue("The value: a number in the parameter's reporting unit, a value with its unit, text, a Yes/No, or for a Family Type parameter a nested type name."),
                        ["formula"] = new JObject { ["type"] = new JArray("string", "null"), ["description"] = "The formula that drives the parameter (all types); null clears it." },
                        ["familyType"] = Str("One family type. Default: the current type."),
                        ["familyTypes"] = Arr("string", "Several family types, same value."),
                        ["applyToAllTypes"] = Bool("Every family type."),
                        ["edits"] = ArrObj(Schema(new JObject
                        {
                            ["familyType"] = Str("The family type."),
                            ["value"] = AnyValue("Its value.")
                        }, "familyType", "value"), "A value per family type.")
                    }, "parameter"),
                    "{\"op\":\"set_parameter\",\"parameter\":\"Load\",\"value\":\"1500 VA\",\"applyToAllTypes\":true}"),
                Op("add_parameter", "Add a family parameter: a family-local one (name + parameterType), a Family Type parameter selecting a nested family (name + familyTypeCategory), or a shared one loaded from the shared-parameter file (sharedParameterName). It starts with no value: set one with op set_parameter.",
                    OpSchema(FamShared, new JObject
                    {
                        ["name"] = Str("The new parameter's name (not for a shared parameter)."),
                        ["parameterType"] = Str("A Revit parameter type: 'Length', 'Text', 'Yes/No', 'Number', 'Electrical Potential'…"),
                        ["familyTypeCategory"] = Str("A BuiltInCategory name, for a Family Type parameter."),
                        ["sharedParameterName"] = Str("A shared parameter by name or GUID."),
                        ["sharedParameterGroup"] = Str("The shared-parameter file group to look in."),
                        ["sharedParameterFile"] = Str(SharedFileArgDesc),
                        ["group"] = Str("The Properties group it shows under (label or id). Default: General."),
                        ["isInstance"] = Bool("An instance parameter. Default false (type).")
                    })),
                Op("rename_parameter", "Rename a family parameter; formulas that used the old name are listed with whether each now shows the new one.",
                    OpSchema(FamShared, new JObject
                    {
                        ["parameter"] = Str("The parameter's current name."),
                        ["newName"] = Str("The new name.")
                    }, "parameter", "newName")),
                Op("delete_parameter", "Remove a family parameter. Built-in parameters are refused; a removal Revit rejects is rolled back (kind ParameterNotRemovable).",
                    OpSchema(FamShared, new JObject { ["parameter"] = Str("The parameter's name.") }, "parameter")),
                Op("associate_parameter", "Link an element's parameter in the family (typically a connector's, e.g. RBS_ELEC_APPARENT_LOAD) to a family parameter, or unlink it. " + FamilyConnectorLinkHint,
                    OpSchema(FamShared, new JObject
                    {
                        ["elementId"] = Int("The element in the family (list_family_connectors gives connector ids)."),
                        ["elementParameter"] = Str("The element's parameter, by name or BuiltInParameter."),
                        ["familyParameter"] = Str("The family parameter to link it to."),
                        ["unlink"] = Bool("Remove the link instead.")
                    }, "elementId", "elementParameter")),
                Op("create_type", "Create a family type, seeded with the values (and DorleRa settings) of copyFrom, else the current type.",
                    OpSchema(FamShared, new JObject
                    {
                        ["name"] = Str("The new type's name (unique)."),
                        ["copyFrom"] = Str("The family type to copy values from.")
                    }, "name")),
                Op("rename_type", "Rename a family type.",
                    OpSchema(FamShared, new JObject
                    {
                        ["familyType"] = Str("The type to rename."),
                        ["newName"] = Str("The new name.")
                    }, "familyType", "newName")),
                Op("delete_type", "Delete a family type (not the last one).",
                    OpSchema(FamShared, new JObject { ["familyType"] = Str("The type to delete.") }, "familyType")),
                Op("add_image", "Import a picture into the family (.bmp .jpg .jpeg .png .tif .tiff) and optionally make it the Type Image of familyType, familyTypes or every type. An image already imported from the same file is reloaded; nothing unchanged is committed.",
                    OpSchema(FamShared, new JObject
                    {
                        ["filePath"] = Str("The image file."),
                        ["familyType"] = Str("Give this type the image as its Type Image."),
                        ["familyTypes"] = Arr("string", "Give these types the image."),
                        ["applyToAllTypes"] = Bool("Give every type the image.")
                    }, "filePath"))));

            // Placement fields for one connector of the connector op: which solid, which face (by
            // outward normal, with point choosing among faces of that normal) and where on the
            // face. The connector op merges it with ConnectorSettingsProps() into each connectors
            // item, which requires elementId, faceNormal and domain. domain offers five values:
            // piping, duct, electrical, conduit and cableTray. edit_connector does not reuse it
            // and adds only systemType and shape to the settings. A connector's solid, face and
            // point therefore cannot be given there, in line with its text that position cannot
            // change.
            var connectorFace = new JObject
            {
                ["elementId"] = Int("The solid whose face takes the connector."),
                ["faceNormal"] = WithDesc(XyzSchema(), "Outward normal of that face (within about 2.6°)."),
                ["point"] = WithDesc(XyzSchema(), "Picks the face nearest this point. Default: the largest face with that normal."),
                ["at"] = WithDesc(XyzSchema(), "Put the connector here on the face (a disc is added for an off-centre connector). Default: the face's centre, or its circle's."),
                ["domain"] = StrEnum("The connector's domain.", new[] { "piping", "duct", "electrical", "conduit", "cableTray" }),
                ["systemType"] = Str("Pipe / duct / electrical system type (PipeSystemType, DuctSystemType or ElectricalSystemType name)."),
                ["shape"] = StrEnum("Duct connector shape. Default round on a circle, else rectangular.", new[] { "round", "rectangular", "oval" })
            };
            // edit_family_geometry has six ops on familyDocument. extrusion, like
            // edit_model_geometry's solid op, gets its per-solid fields from ShapeProps, with
            // isSolid as its extra field (name there) and true as the second argument (false
            // there). parametric_box requires width, depth and height; each is NumOrStr, so 2.5 in
            // the document unit or "30 in" both pass, and the parameter names default to Width,
            // Depth and Height. clearance_zone requires elementId, side and depth. edit_extrusion
            // requires only elementId, so faceNormal with distance, or start and end, are
            // alternatives the schema leaves open.
            list.Add(OpEntry("edit_family_geometry",
                "Family Editor geometry in an open family document: fixed extrusions, a parametric box locked to reference planes, clearance zones beside a solid, connectors on faces, and later edits to connectors and extrusions. Each op returns the ids it made (solids list their faces with outward normals, for op connector).",
                false, false, new JObject { ["familyDocument"] = Str(FamilyDocDesc) },
                Op("extrusion", "Fixed-size extrusions (box, cylinder or prism each); each solid is its own step, rolled back alone when it fails.",
                    OpSchema(FamShared, new JObject
                    {
                        ["solids"] = ArrObj(Schema(ShapeProps(new JObject { ["isSolid"] = Bool("false makes a void. Default true.") }, true)), "The solids.")
                    }, "solids")),
                Op("parametric_box", "A box whose width, depth and height are family parameters (created, or reused when they exist), its faces locked to reference planes with labelled dimensions, so it flexes with the types.",
                    OpSchema(FamShared, new JObject
                    {
                        ["width"] = NumOrStr("Width (x), document length unit or a string with its unit."),
                        ["depth"] = NumOrStr("Depth (y)."),
                        ["height"] = NumOrStr("Height (z)."),
                        ["bottom"] = NumOrStr("z of the underside. Default 0."),
                        ["widthParameter"] = Str("Default 'Width'."),
                        ["depthParameter"] = Str("Default 'Depth'."),
                        ["heightParameter"] = Str("Default 'Height'."),
                        ["instanceParameters"] = Bool("Create them as instance parameters. Default false (type)."),
                        ["name"] = Str("Name stem of the planes. Default 'Box'."),
                        ["subcategory"] = Str("A subcategory of the family's category."),
                        ["material"] = Str("A material by name, already in the family."),
                        ["visibleParameter"] = Str("A Yes/No family parameter that switches it on and off.")
                    }, "width", "depth", "height")),
                Op("clearance_zone", "A clearance (working space) solid beside an extrusion, its depth a family parameter, on its own subcategory and switched by a Yes/No parameter (defaults '<Side> Clearance', 'Clearance', 'Show Clearance').",
                    OpSchema(FamShared, new JObject
                    {
                        ["elementId"] = Int("The extrusion the zone goes beside."),
                        ["side"] = StrEnum("Which side.", new[] { "front", "back", "left", "right", "top" }),
                        ["depth"] = NumOrStr("How far it reaches out."),
                        ["height"] = NumOrStr("Fixed height (not for top). Default: follows the solid."),
                        ["depthParameter"] = Str("Depth parameter name."),
                        ["subcategory"] = Str("Subcategory name."),
                        ["visibleParameter"] = Str("Visibility parameter name."),
                        ["material"] = Str("Material by name.")
                    }, "elementId", "side", "depth")),
                Op("connector", "Add connectors on solid faces (pipe, duct, electrical, conduit, cable tray), sized, typed and linked to parameters as in the fields below. " + FamilyConnectorLinkHint,
                    OpSchema(FamShared, new JObject
                    {
                        ["connectors"] = ArrObj(Schema(Merged(ConnectorSettingsProps(), connectorFace), "elementId", "faceNormal", "domain"), "The connectors.")
                    }, "connectors")),
                Op("edit_connector", "Change a connector's settings (size, flow, system, electrical data, primary, links to parameters), or remove it. Where it sits cannot be changed: remove it and add another.",
                    OpSchema(FamShared, Merged(ConnectorSettingsProps(), new JObject
                    {
                        ["connectorId"] = Int("The connector (list_family_connectors)."),
                        ["remove"] = Bool("Delete the connector (no other change with it)."),
                        ["systemType"] = Str("System type name."),
                        ["shape"] = StrEnum("Duct shape.", new[] { "round", "rectangular", "oval" })
                    }), "connectorId")),
                Op("edit_extrusion", "Change an extrusion: push one face (faceNormal + distance), or set its start / end along its direction.",
                    OpSchema(FamShared, new JObject
                    {
                        ["elementId"] = Int("The extrusion."),
                        ["faceNormal"] = WithDesc(XyzSchema(), "The face to push, by outward normal."),
                        ["distance"] = NumOrStr("How far to push it out (negative pulls in)."),
                        ["start"] = NumOrStr("New extrusion start."),
                        ["end"] = NumOrStr("New extrusion end.")
                    }, "elementId"))));

            // edit_feeder_graphics has five ops on a graphic, addressed through one feeder
            // segment. Its shared object holds both document and segmentId, so each op passes the
            // inline array { document, segmentId } to OpSchema and lists segmentId as required.
            // The op schema's segmentId is therefore the empty schema, while its integer type
            // lives in the shared object. remove and flip pass an empty props object, so their op
            // schema is just those two names. add also requires graphic and distance; its mode,
            // replace or add, matters only when the segment already carries a graphic.
            list.Add(OpEntry("edit_feeder_graphics",
                "Edit the graphics that draw a feeder on a one-line, addressed by one of its segments (describe_one_line_view feeders[].segments[].segmentId). Distances run from the feeder's upstream end. The model-driven graphics (OCP device, feeder ID) are set_single_line_graphics's: replacing, removing or swapping them here is refused; moving and flipping them works.",
                false, true, new JObject { ["document"] = Doc(), ["segmentId"] = Int("A segment of the feeder.") },
                Op("add", "Put a graphic (list_feeder_graphics) on the feeder at a distance; on a segment that already carries one, mode says whether to replace it or add beside it.",
                    OpSchema(new[] { "document", "segmentId" }, new JObject
                    {
                        ["graphic"] = Str("The graphic (list_feeder_graphics)."),
                        ["graphicType"] = Str("Its family type. Default: the graphic's default."),
                        ["distance"] = NumOrStr("Where along the feeder, from its upstream end (document length unit)."),
                        ["mode"] = StrEnum("On a segment that has a graphic.", new[] { "replace", "add" })
                    }, "segmentId", "graphic", "distance")),
                Op("remove", "Remove the segment's graphic (the feeder line stays).",
                    OpSchema(new[] { "document", "segmentId" }, new JObject(), "segmentId")),
                Op("move", "Move the segment's graphic to another distance along the feeder.",
                    OpSchema(new[] { "document", "segmentId" }, new JObject { ["distance"] = NumOrStr("New distance from the feeder's upstream end.") }, "segmentId", "distance")),
                Op("flip", "Mirror the segment's graphic; the flipped segment is a NEW element (use the returned segmentId).",
                    OpSchema(new[] { "document", "segmentId" }, new JObject(), "segmentId")),
                Op("swap", "Put another graphic family or type on a segment that has a graphic, at the same place.",
                    OpSchema(new[] { "document", "segmentId" }, new JObject
                    {
                        ["graphic"] = Str("The new graphic."),
                        ["graphicType"] = Str("The new family type.")
                    }, "segmentId"))));

            // edit_lines is a plain Entry whose arguments are document, familyDocument and an
            // edits array. edits is required, and each item requires only lineId. Which other keys
            // apply depends on the line: start, end and through shape a line or arc, center and
            // radius a circle, and detailLevels applies only in a family. The item schema does not
            // tie any of these to a line kind, and all of them are optional. Both document
            // arguments sit side by side because the tool works on project and family documents.
            list.Add(Entry("edit_lines",
                "Reshape and restyle EXISTING detail lines in place (project or family): move / resize a line or arc (start, end, through) or a circle (center, radius), change its line style, and in a family its per-detail-level visibility. Each edit rolls back alone when it fails.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["edits"] = ArrObj(Schema(new JObject
                    {
                        ["lineId"] = Int("The detail line."),
                        ["start"] = WithDesc(XyzSchema(), "New start point (line or arc)."),
                        ["end"] = WithDesc(XyzSchema(), "New end point (line or arc)."),
                        ["through"] = WithDesc(XyzSchema(), "Arc: a new point on the arc."),
                        ["center"] = WithDesc(XyzSchema(), "Circle: new centre."),
                        ["radius"] = NumOrStr("Circle: new radius."),
                        ["lineStyle"] = Str("New line style by name."),
                        ["detailLevels"] = Arr("string", "Family only: the detail levels it shows at — any of coarse, medium, fine (at least one).")
                    }, "lineId"), "One entry per line.")
                }, "edits")));

            // One action enum (create, edit or delete) used by the voltage, distribution_system,
            // load_classification, demand_factor and circuit_naming ops. Each use takes
            // settingAction.DeepClone(), so every op owns a separate copy, and a later change to
            // one op's action schema leaves the others as they are. global_parameter and the
            // wire-settings ops have different action sets and build their own StrEnum.
            var settingAction = StrEnum("What to do.", new[] { "create", "edit", "delete" });
            // edit_mep_settings has ten ops on document. Lengths come in three forms: a NumOrStr
            // in the document unit or with its unit, and Num alternatives in inches and
            // millimetres, as with circuitPathOffset, circuitPathOffsetInches and
            // circuitPathOffsetMm. The schema does not stop a call from giving more than one.
            // lineToLine and lineToGround are typed string or integer, so a voltage name, an id or
            // 'none' passes; demandFactor takes a name or an id the same way. demand_factor rows
            // require only factor. conduit_type and cable_tray_type pass different slot lists to
            // FittingsArg: five slots for conduit, seven for cable tray.
            list.Add(OpEntry("edit_mep_settings",
                "Change the project's electrical and conduit / cable tray settings (Revit's Electrical Settings and MEP type settings). The create/edit/delete ops find their item by id or by name; describe_electrical_settings and list_conduit_types / list_cable_tray_types show the current values. Each reports before and after.",
                false, true, new JObject { ["document"] = Doc() },
                Op("electrical_general", "General electrical settings: phase names, default circuit rating, circuit path offset, circuit sequence, load calculation method, default circuit naming scheme.",
                    OpSchema(DocShared, new JObject
                    {
                        ["circuitPathOffset"] = NumOrStr("Circuit path offset, in the document's length unit or a string with its unit (or circuitPathOffsetInches / circuitPathOffsetMm)."),
                        ["circuitPathOffsetInches"] = Num("Circuit path offset in inches."),
                        ["circuitPathOffsetMm"] = Num("Circuit path offset in millimetres."),
                        ["phaseNameA"] = Str("Phase A label."), ["phaseNameB"] = Str("Phase B label."), ["phaseNameC"] = Str("Phase C label."),
                        ["circuitRatingAmps"] = Num("Default circuit rating in amps."),
                        ["circuitSequence"] = Str("Revit CircuitSequence name (e.g. Numerical, GroupByPhase, OddThenEven)."),
                        ["loadCalculationMethod"] = Str("Revit CircuitLoadCalculationMethod name."),
                        ["defaultCircuitNamingSchemeId"] = Int("The default circuit naming scheme.")
                    })),
                Op("voltage", "Create, edit or delete a voltage definition (name, volts, min / max; create defaults to ±10%). One in use cannot be deleted.",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = settingAction.DeepClone(),
                        ["voltageId"] = Int("The voltage definition (or name)."),
                        ["name"] = Str("Its name (e.g. \"277\")."),
                        ["newName"] = Str("edit: rename it."),
                        ["volts"] = Num("Nominal volts."), ["minVolts"] = Num("Minimum volts."), ["maxVolts"] = Num("Maximum volts.")
                    }, "action")),
                Op("distribution_system", "Create, edit or delete a distribution system type: name, phase, configuration, wires and the line-to-line / line-to-ground voltages ('none' clears one).",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = settingAction.DeepClone(),
                        ["distributionSystemId"] = Int("The distribution system (or name)."),
                        ["name"] = Str("Its name."),
                        ["newName"] = Str("edit: rename it."),
                        ["phase"] = Str("single (1) or three (3)."),
                        ["configuration"] = Str("Revit ElectricalPhaseConfiguration name: Wye or Delta."),
                        ["wires"] = Int("Number of wires."),
                        ["lineToLine"] = new JObject { ["type"] = new JArray("string", "integer"), ["description"] = "Line-to-line voltage: a voltage definition's name or id, or 'none'." },
                        ["lineToGround"] = new JObject { ["type"] = new JArray("string", "integer"), ["description"] = "Line-to-ground voltage: name or id, or 'none'." }
                    }, "action")),
                Op("load_classification", "Create, edit or delete a load classification: name, abbreviation, demand factor.",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = settingAction.DeepClone(),
                        ["loadClassificationId"] = Int("The load classification (or name)."),
                        ["name"] = Str("Its name."),
                        ["newName"] = Str("edit: rename it."),
                        ["abbreviation"] = Str("Abbreviation."),
                        ["demandFactor"] = new JObject { ["type"] = new JArray("string", "integer"), ["description"] = "The demand factor it uses, by name or id." }
                    }, "action")),
                Op("demand_factor", "Create, edit or delete a demand factor definition. values follow Revit's rule: one row for Constant; quantity (minQuantity / maxQuantity) or load (minVA / maxVA) ranges for the others, each with a factor (1 = 100%).",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = settingAction.DeepClone(),
                        ["demandFactorId"] = Int("The demand factor (or name)."),
                        ["name"] = Str("Its name."),
                        ["newName"] = Str("edit: rename it."),
                        ["rule"] = Str("Revit ElectricalDemandFactorRule name (Constant, QuantityTable, QuantityTablePerPortion, LoadTable, LoadTablePerPortion)."),
                        ["values"] = ArrObj(Schema(new JObject
                        {
                            ["factor"] = Num("The factor (1 = 100%)."),
                            ["minQuantity"] = Num("Quantity rules: range start."), ["maxQuantity"] = Num("Quantity rules: range end."),
                            ["minVA"] = Num("Load rules: range start, VA."), ["maxVA"] = Num("Load rules: range end, VA.")
                        }, "factor"), "The table rows."),
                        ["additionalLoadVA"] = Num("Additional load in VA.")
                    }, "action")),
                Op("circuit_naming", "Create, edit or delete a circuit naming scheme (how new circuits are named): a sequence of parts, each a circuit parameter with optional prefix, suffix and separator. The default scheme cannot be deleted.",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = settingAction.DeepClone(),
                        ["circuitNamingSchemeId"] = Int("The scheme (or name)."),
                        ["name"] = Str("Its name."),
                        ["newName"] = Str("edit: rename it."),
                        ["parts"] = ArrObj(Schema(new JObject
                        {
                            ["parameter"] = Str("A circuit parameter, by name or BuiltInParameter."),
                            ["prefix"] = Str("Prefix."), ["suffix"] = Str("Suffix."), ["separator"] = Str("Separator.")
                        }, "parameter"), "The name's parts, in order."),
                        ["makeDefault"] = Bool("Make it the project's default scheme.")
                    }, "action")),
                Op("conduit_type", "Edit a conduit type (conduitTypeId) or make one from a copy (duplicateFromTypeId + name): its name, fittings and conduit standard.",
                    OpSchema(DocShared, new JObject
                    {
                        ["conduitTypeId"] = Int("The type to edit."),
                        ["duplicateFromTypeId"] = Int("Make a new type from a copy of this one."),
                        ["name"] = Str("New name (required with duplicateFromTypeId)."),
                        ["fittings"] = FittingsArg("bend, tee, cross, transition, union"),
                        ["standard"] = Str("Its conduit standard (list_conduit_types standards).")
                    })),
                Op("conduit_standard", "Create a conduit standard from an existing one, add sizes to it (trade size, inner and outer diameter, min bend radius), remove sizes, or delete it.",
                    OpSchema(DocShared, new JObject
                    {
                        ["standard"] = Str("The conduit standard's name."),
                        ["createFromStandard"] = Str("Create `standard` as a copy of this one."),
                        ["deleteStandard"] = Bool("Delete the standard (nothing else with it)."),
                        ["add"] = ArrObj(ConduitSizeRow(), "Sizes to add, in the document's size unit (or addInches / addMm)."),
                        ["addInches"] = ArrObj(ConduitSizeRow(), "Sizes to add, in inches."),
                        ["addMm"] = ArrObj(ConduitSizeRow(), "Sizes to add, in millimetres."),
                        ["remove"] = SizeList("Trade sizes to remove, in the document's size unit or strings with a unit."),
                        ["removeInches"] = Arr("number", "Trade sizes to remove, in inches."),
                        ["removeMm"] = Arr("number", "Trade sizes to remove, in millimetres.")
                    }, "standard")),
                Op("cable_tray_type", "Edit a cable tray type (cableTrayTypeId) or make one from a copy (duplicateFromTypeId + name): its name, fittings and bend radius multiplier.",
                    OpSchema(DocShared, new JObject
                    {
                        ["cableTrayTypeId"] = Int("The type to edit."),
                        ["duplicateFromTypeId"] = Int("Make a new type from a copy of this one."),
                        ["name"] = Str("New name (required with duplicateFromTypeId)."),
                        ["fittings"] = FittingsArg("horizontalBend, verticalInsideBend, verticalOutsideBend, tee, cross, transition, union"),
                        ["bendRadiusMultiplier"] = Num("Bend radius multiplier.")
                    })),
                Op("cable_tray_sizes", "Add and remove the project's cable tray sizes (by nominal size); reports what was added, removed, already present or not found.",
                    OpSchema(DocShared, new JObject
                    {
                        ["add"] = SizeList("Nominal sizes to add, in the document's size unit or strings with a unit."),
                        ["addInches"] = Arr("number", "Nominal sizes to add, in inches."),
                        ["addMm"] = Arr("number", "Nominal sizes to add, in millimetres."),
                        ["remove"] = SizeList("Nominal sizes to remove."),
                        ["removeInches"] = Arr("number", "Nominal sizes to remove, in inches."),
                        ["removeMm"] = Arr("number", "Nominal sizes to remove, in millimetres."),
                        ["usedInSizeLists"] = Bool("Added sizes appear in size lists. Default true."),
                        ["usedInSizing"] = Bool("Added sizes are used in sizing. Default true.")
                    }))));

            // edit_model_geometry has four ops on document. solid and pad go through OpSchema with
            // DocShared. sleeve and opening are built with Schema over PenetrationScope instead,
            // so these calls add neither OpSchema's empty document entry nor a required list. The
            // sleeve description gives its size rule: a 2 in run with the default 1/2 in clearance
            // gives 2 + 2 × 0.5 = 3 in, which roundUpToInches 2 raises to 4 in. Its length is the
            // crossing plus twice extend. pad defaults to 4 in thick with a 6 in margin, and
            // ignoreSubcategories [] drops the default Clearance exclusion.
            list.Add(OpEntry("edit_model_geometry",
                "Model geometry in a project: DirectShape solids, housekeeping pads under equipment, and sleeves or openings where pipes, ducts, conduits and cable trays cross walls, floors or roofs (also in loaded links). Each thing made carries a Comments note saying what it is for.",
                false, false, new JObject { ["document"] = Doc() },
                Op("solid", "Fixed masses as DirectShapes (box, cylinder or prism each) of a model category (default Generic Models): no type or parameters; something that must flex or carry connectors belongs in a family.",
                    OpSchema(DocShared, new JObject
                    {
                        ["solids"] = ArrObj(Schema(ShapeProps(new JObject { ["name"] = Str("The DirectShape's name.") }, false)), "The solids."),
                        ["category"] = Str("BuiltInCategory of a model category, e.g. OST_GenericModel, OST_MechanicalEquipment.")
                    }, "solids")),
                Op("pad", "A concrete pad (a floor of one shared pad type) under each piece of equipment, sized from its solids plus a margin (solids on a subcategory containing 'Clearance' are left out by default); the equipment is raised onto the pad unless raiseEquipment is false.",
                    OpSchema(DocShared, new JObject
                    {
                        ["equipmentIds"] = Arr("integer", "The equipment to pad."),
                        ["thicknessInches"] = Num("Pad thickness in inches (default 4 in), or thicknessMm."),
                        ["thicknessMm"] = Num("Pad thickness in millimetres."),
                        ["marginInches"] = Num("Margin around the equipment in inches (default 6 in), or marginMm."),
                        ["marginMm"] = Num("Margin in millimetres."),
                        ["raiseEquipment"] = Bool("Raise the equipment by the pad's thickness. Default true."),
                        ["ignoreSubcategories"] = Arr("string", "Solids on subcategories containing these are left out of the footprint. Default ['Clearance']; [] ignores nothing."),
                        ["floorTypeId"] = Int("Use this floor type for the pads. Default: a pad type of the thickness, made when missing.")
                    }, "equipmentIds")),
                Op("sleeve", "A sleeve around each round run where it crosses a host: a DirectShape, or an instance of a sleeve family type (familyTypeId, sized through its diameter / length parameters). Diameter: run size + 2 × clearance, rounded up to roundUpTo; length: the crossing + 2 × extend.",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Gap between run and sleeve, inches (default 1/2 in), or clearanceMm."),
                        ["clearanceMm"] = Num("Gap in millimetres."),
                        ["extendInches"] = Num("How far the sleeve sticks out each side, inches (default 0), or extendMm."),
                        ["extendMm"] = Num("Extension in millimetres."),
                        ["roundUpToInches"] = Num("Round the sleeve diameter up to a multiple of this, inches, or roundUpToMm."),
                        ["roundUpToMm"] = Num("Rounding step in millimetres."),
                        ["familyTypeId"] = Int("A sleeve family type to place instead of a DirectShape."),
                        ["diameterParameter"] = Str("The sleeve family's diameter parameter. Default 'Diameter'."),
                        ["lengthParameter"] = Str("The sleeve family's length parameter. Default 'Length'."),
                        ["category"] = Str("DirectShape sleeves: their category. Default OST_GenericModel.")
                    }))),
                Op("opening", "An opening cut in the host around each crossing run (run size + 2 × clearance).",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Gap around the run, inches (default 1 in), or clearanceMm."),
                        ["clearanceMm"] = Num("Gap in millimetres.")
                    })))));

            // edit_one_line has thirteen ops on document, addressing items by symbolId, segmentId,
            // circuitId or labelId. reroute_feeder's path is typed array or string with point
            // items, so it takes "auto" or a list of {x,y} points; it requires circuitId, viewId
            // and path, and connectionNumber 2 picks the second feed of double-fed equipment.
            // refresh passes no required names, so panelId versus instanceId is a choice stated
            // only in text. The same goes for offset versus location in move_equipment and
            // move_label. insert_circuit requires viewId and points, and the points description
            // asks for at least two.
            list.Add(OpEntry("edit_one_line",
                "Edit a one-line diagram drawn on a drafting view: its symbols (symbolId), feeders (any segmentId, or circuitId) and labels — describe_one_line_view gives the ids. Each op is one undo entry.",
                false, true, new JObject { ["document"] = Doc() },
                Op("swap_graphic", "Switch an equipment symbol's graphic (family and/or type) in place; the model element's data moves onto it. Feeders are redrawn only with redrawFeeders.",
                    OpSchema(DocShared, new JObject
                    {
                        ["symbolId"] = Int("The symbol."),
                        ["graphic"] = Str("The new graphic (list_single_line_graphics)."),
                        ["graphicType"] = Str("The new family type."),
                        ["redrawFeeders"] = Bool("Redraw its feeders. Default false.")
                    }, "symbolId")),
                Op("redraw_feeders", "Re-route a symbol's feeders from a clean drawing: its segments are deleted and the model element's circuits and feeders inserted again. Custom segment graphics, moved labels and manual routing are not kept (reroute_feeder keeps them).",
                    OpSchema(DocShared, new JObject { ["symbolId"] = Int("The symbol.") }, "symbolId")),
                Op("refresh", "Recompute the symbols drawn from an element's one-line data: a panel with (by default) its connected devices and downstream panels, or a single device.",
                    OpSchema(DocShared, new JObject
                    {
                        ["panelId"] = Int("A panel."),
                        ["instanceId"] = Int("A device."),
                        ["includeDownstream"] = Bool("Panels: also its devices and downstream panels. Default true.")
                    })),
                Op("match_labels", "Copy the label set of one symbol or segment (sourceId) onto others of the same kind on the same view.",
                    OpSchema(DocShared, new JObject
                    {
                        ["sourceId"] = Int("The item whose labels are copied."),
                        ["targetIds"] = Arr("integer", "The items that get them.")
                    }, "sourceId", "targetIds")),
                Op("insert_feeder_schedule", "Draw or rebuild the view's feeder schedule table from current data, at location or where the old table was.",
                    OpSchema(DocShared, new JObject { ["viewId"] = Int("The one-line drafting view."), ["location"] = WithDesc(XyzSchema(), "Where the table goes. Default: the old table's place.") }, "viewId")),
                Op("insert_circuit", "Draw a circuit's OCP and feeder along points (the first leg carries the OCP): a model circuit (circuitId, its graphics come from set_single_line_graphics) or a drafted one with ocpGraphic + feederIdGraphic (list_feeder_graphics, or \"None\").",
                    OpSchema(DocShared, new JObject
                    {
                        ["viewId"] = Int("The one-line drafting view."),
                        ["circuitId"] = Int("The model circuit."),
                        ["points"] = Points("At least 2 {x,y} points from the start of the circuit."),
                        ["ocpGraphic"] = Str("Drafted circuit: the OCP graphic."),
                        ["ocpGraphicType"] = Str("Its family type."),
                        ["feederIdGraphic"] = Str("Drafted circuit: the feeder ID graphic."),
                        ["feederIdGraphicType"] = Str("Its family type."),
                        ["ignoreScaleWarning"] = Bool(ScaleOverrideDesc)
                    }, "viewId", "points")),
                Op("change_link", "Point a symbol at a different model element (panelId or instanceId): the old link is cleared, upstream feeder segments move to the new element's feeder circuits and are redrawn, downstream ones are detached.",
                    OpSchema(DocShared, new JObject
                    {
                        ["symbolId"] = Int("The symbol."),
                        ["panelId"] = Int("The panel it should represent."),
                        ["instanceId"] = Int("The device it should represent.")
                    }, "symbolId")),
                Op("remove_feeder", "Delete a one-line feeder, given any of its segments. Only the drawing goes; the model circuits stay assigned.",
                    OpSchema(DocShared, new JObject { ["segmentId"] = Int("A segment of the feeder.") }, "segmentId")),
                Op("remove_symbol", "Erase a symbol from its view and the model element's link to it (the element is kept). Its feeder segments are deleted unless keepFeeders, which only clears their links.",
                    OpSchema(DocShared, new JObject
                    {
                        ["symbolId"] = Int("The symbol."),
                        ["keepFeeders"] = Bool("Keep the attached feeder segments. Default false.")
                    }, "symbolId")),
                Op("move_equipment", "Move an equipment symbol with its feeders, by offset or to a new location (in plan).",
                    OpSchema(DocShared, new JObject
                    {
                        ["symbolId"] = Int("The symbol."),
                        ["offset"] = WithDesc(XyzSchema(), "A translation {x,y}."),
                        ["location"] = WithDesc(XyzSchema(), "The new insertion point {x,y}.")
                    }, "symbolId")),
                Op("reroute_feeder", "Change how a drawn feeder runs without losing what is on it: path 'auto' (keep the ends, new route) or an explicit centerline ending at the downstream symbol's connection. Its graphics (at their distances) and labels are put back on the new route unless keepGraphics / keepLabels are false; one that no longer fits rolls everything back.",
                    OpSchema(DocShared, new JObject
                    {
                        ["viewId"] = Int("The one-line drafting view."),
                        ["circuitId"] = Int("The feeder's circuit (describe_one_line_view feeders[].circuitId)."),
                        ["connectionNumber"] = Int("1, or 2 for the second feed of double-fed equipment. Default 1."),
                        ["path"] = new JObject { ["type"] = new JArray("array", "string"), ["description"] = "\"auto\", or {x,y} points from the upstream connection to the downstream one.", ["items"] = XyzSchema() },
                        ["keepGraphics"] = Bool("Put the feeder's graphics back. Default true."),
                        ["keepLabels"] = Bool("Put its labels back. Default true.")
                    }, "circuitId", "viewId", "path")),
                Op("move_label", "Move a label (a tag on a symbol or segment) by offset or to a new head location; elbows and free leader ends move with it.",
                    OpSchema(DocShared, new JObject
                    {
                        ["labelId"] = Int("The label."),
                        ["offset"] = WithDesc(XyzSchema(), "A translation."),
                        ["location"] = WithDesc(XyzSchema(), "The new head position.")
                    }, "labelId")),
                Op("add_label", "Add a label to a symbol or segment, of a tag type (tagTypeId) or authored like an existing label (copyFromLabelId), at location.",
                    OpSchema(DocShared, new JObject
                    {
                        ["hostId"] = Int("The symbolId or segmentId to label."),
                        ["tagTypeId"] = Int("The tag type."),
                        ["copyFromLabelId"] = Int("Copy this label's type and settings."),
                        ["location"] = WithDesc(XyzSchema(), "The label head position.")
                    }, "hostId", "location"))));

            // edit_panel_schedule_template is a plain Entry: one call carries a list of
            // operations, each item requiring only op. Which other keys an op reads is given in
            // their descriptions, e.g. toRow and toColumn for setCellStyle and merge, at for the
            // insert ops. The op enum has sixteen names, and the 200-operation limit is stated
            // only in the description. parameter is typed string or integer, so a name or an id
            // passes. templateId and create are both optional; create requires name, and its
            // configuration applies to branch templates with oneColumn as the stated default.
            list.Add(Entry("edit_panel_schedule_template",
                "Change a panel schedule template (templateId), or create one (create: a copy of another, or a new branch / switchboard / data template), with a list of operations run in one transaction group: kept in full or rolled back; dryRun reports and rolls back. Schedules that use the template are redrawn unless redrawSchedules is false. describe_panel_schedule_templates shows rows, columns and fields.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["templateId"] = Int("The template to change."),
                    ["create"] = WithDesc(Schema(new JObject
                    {
                        ["name"] = Str("The new template's name."),
                        ["copyFromTemplateId"] = Int("Copy this template."),
                        ["scheduleType"] = StrEnum("A new template's type.", new[] { "branch", "switchboard", "data" }),
                        ["configuration"] = StrEnum("Branch panels: column layout. Default oneColumn.", new[] { "oneColumn", "twoColumnsCircuitsAcross", "twoColumnsCircuitsDown" })
                    }, "name"), "Create a template instead of changing one."),
                    ["operations"] = ArrObj(Schema(new JObject
                    {
                        ["op"] = StrEnum("The operation. The *BodyColumn ops change the mirror column of a two-column template too (unless mirror is false).", new[] { "rename", "setSlots", "setSectionHidden", "setCell", "setCellStyle", "insertRow", "removeRow", "insertColumn", "removeColumn", "setColumnWidth", "setRowHeight", "merge", "unmerge", "insertBodyColumn", "setBodyColumn", "removeBodyColumn" }),
                        ["section"] = StrEnum("The table section.", new[] { "header", "body", "summary", "footer" }),
                        ["row"] = Int("Row number."), ["column"] = Int("Column number."),
                        ["toRow"] = Int("Range end row (setCellStyle, merge)."), ["toColumn"] = Int("Range end column."),
                        ["at"] = Int("insertRow / insertColumn / insertBodyColumn: before this row or column. Default the end."),
                        ["text"] = Str("setCell: static text."),
                        ["parameter"] = new JObject { ["type"] = new JArray("string", "integer"), ["description"] = "setCell / body column ops: the parameter the cell or column shows, by name or id." },
                        ["clear"] = Bool("setCell: empty the cell."),
                        ["heading"] = Str("Body column heading."),
                        ["mirror"] = Bool("Body column ops on a two-column template: change the mirror column too. Default true."),
                        ["name"] = Str("rename: the new name."),
                        ["slots"] = Int("setSlots: number of slots."),
                        ["hidden"] = Bool("setSectionHidden."),
                        ["widthInches"] = Num("setColumnWidth / body columns: width on paper, inches (or widthMm)."),
                        ["widthMm"] = Num("Width on paper, mm."),
                        ["heightInches"] = Num("setRowHeight: height on paper, inches (or heightMm)."),
                        ["heightMm"] = Num("Height on paper, mm."),
                        ["style"] = WithDesc(Schema(new JObject
                        {
                            ["font"] = Str("Font name."),
                            ["textSizeInches"] = Num("Text size on paper, inches (or textSizeMm)."),
                            ["textSizeMm"] = Num("Text size on paper, mm."),
                            ["bold"] = Bool("Bold."), ["italic"] = Bool("Italic."), ["underline"] = Bool("Underline."),
                            ["horizontalAlignment"] = Str("Left, Center or Right."),
                            ["verticalAlignment"] = Str("Top, Middle or Bottom."),
                            ["borders"] = new JObject { ["type"] = "object", ["description"] = "Cell borders by side." }
                        }), "setCellStyle / setCell: the cell style.")
                    }, "op"), "The operations, in order (at most 200)."),
                    ["dryRun"] = Bool("Report what would change and roll it all back."),
                    ["redrawSchedules"] = Bool("Redraw the schedules that use the template. Default true.")
                }, "operations")));

            // edit_panel_schedules offers insert and update. As in edit_feeder_graphics, the
            // shared object has a second argument, viewId, so both ops pass { document, viewId }
            // and get an empty viewId entry. Neither op lists viewId as required, in line with its
            // active-view default. insert requires panels and origin, and each panel item requires
            // panelId; the 200-panel and each-once rules are only described. rowWidth has five
            // alternatives: the document length unit, feet, meters, and paper inches or mm. update
            // passes no required names, and its templateId is described as needing panelIds.
            list.Add(OpEntry("edit_panel_schedules",
                "Draw and redraw panel schedules on drafting views (make one with edit_views op create kind drafting; place it with edit_sheets op place). list_panel_schedules shows what is drawn.",
                false, false, new JObject { ["document"] = Doc(), ["viewId"] = Int("The drafting view. Default: the active view.") },
                Op("insert", "Draw the schedules of several panels, each with its template (default the panel's), laid out in rows from origin. A panel already drawn on the view is redrawn in place.",
                    OpSchema(new[] { "document", "viewId" }, new JObject
                    {
                        ["panels"] = ArrObj(Schema(new JObject
                        {
                            ["panelId"] = Int("The panel."),
                            ["templateId"] = Int("Its panel schedule template. Default: the panel's.")
                        }, "panelId"), "The panels (at most 200), each once."),
                        ["origin"] = WithDesc(XyzSchema(), "Top-left of the first schedule."),
                        ["rowWidth"] = NumOrStr("Width of a row of schedules, in the document's length unit (or rowWidthFeet / rowWidthMeters, or on paper rowWidthPaperInches / rowWidthPaperMm)."),
                        ["rowWidthFeet"] = Num("Row width in feet."), ["rowWidthMeters"] = Num("Row width in meters."),
                        ["rowWidthPaperInches"] = Num("Row width on paper, inches."), ["rowWidthPaperMm"] = Num("Row width on paper, mm."),
                        ["order"] = StrEnum("Layout order.", new[] { "given", "alphabetical" }, "given")
                    }, "panels", "origin")),
                Op("update", "Redraw schedules in place after circuit edits, or give the named panels another template: a view's schedules (viewId), given panels (panelIds), or both.",
                    OpSchema(new[] { "document", "viewId" }, new JObject
                    {
                        ["panelIds"] = Arr("integer", "The panels whose schedules to redraw."),
                        ["templateId"] = Int("Apply this template to panelIds' schedules (needs panelIds).")
                    }))));

            // Builds one row schema, for line_style when lineStyles is true and for object_style
            // when it is false. A line-style row is keyed by name and has a single lineWeight. An
            // object-style row is keyed by category, with an optional subcategory, separate
            // projection and cut weights, and materialId, where 0 clears the material. The
            // required key follows the same flag: name or category. Each call builds new JObjects,
            // so the two ops do not share a schema. As a local function it can be called anywhere
            // in AddEditTools, and nowhere else.
            JObject styleRow(bool lineStyles) => Schema(lineStyles
                ? new JObject
                {
                    ["name"] = Str("The line style (a subcategory of Lines)."),
                    ["create"] = Bool("Create it when missing."),
                    ["lineWeight"] = Int("Line weight 1..16."),
                    ["lineColor"] = Str("\"#RRGGBB\" or \"r,g,b\"."),
                    ["linePattern"] = Str("Line pattern by name ('Solid' for none).")
                }
                : new JObject
                {
                    ["category"] = Str("The category (BuiltInCategory or category name)."),
                    ["subcategory"] = Str("A subcategory of it. Default: the category itself."),
                    ["create"] = Bool("Create the subcategory when missing."),
                    ["projectionLineWeight"] = Int("Projection line weight 1..16."),
                    ["cutLineWeight"] = Int("Cut line weight 1..16 (categories views cut)."),
                    ["lineColor"] = Str("\"#RRGGBB\" or \"r,g,b\"."),
                    ["linePattern"] = Str("Line pattern by name."),
                    ["materialId"] = Int("Material; 0 clears it.")
                }, lineStyles ? "name" : "category");
            // edit_project_settings has seven ops on document. project_info requires values, a
            // Dict of parameter name to value. It is the only op here given an example call, which
            // sets Project Number, and its description promises every problem reported together
            // with nothing written. units takes per-spec rows, each requiring spec, plus
            // document-wide decimal and grouping symbols. line_pattern and text_type find their
            // item by id or by name, and a name not found is created. global_parameter requires
            // action, one of five values; its value uses AnyValue, so a number, a string with a
            // unit or a Yes/No passes.
            list.Add(OpEntry("edit_project_settings",
                "Change project-wide settings: Project Information, units formatting, object styles and line styles, line patterns, text types and global parameters. describe_project_settings shows them.",
                false, true, new JObject { ["document"] = Doc() },
                Op("project_info", "Set Project Information parameters by name. Read-only parameters and the ones the product computes are refused; every problem is reported together and nothing is written.",
                    OpSchema(DocShared, new JObject { ["values"] = Dict("{parameter name: value}, e.g. {\"Project Name\": \"Main Street Clinic\"}.") }, "values"),
                    "{\"op\":\"project_info\",\"values\":{\"Project Number\":\"2024-017\"}}"),
                Op("units", "How quantities display: per spec (unit, accuracy, rounding, symbol and the suppress / prefix / grouping flags), and the document's decimal and digit-grouping symbols.",
                    OpSchema(DocShared, new JObject
                    {
                        ["specs"] = ArrObj(Schema(new JObject
                        {
                            ["spec"] = Str("The spec (e.g. Length, Area, Electrical Potential; describe_project_settings units lists them)."),
                            ["unit"] = Str("The display unit."),
                            ["accuracy"] = Num("Rounding increment."),
                            ["rounding"] = StrEnum("Rounding method.", new[] { "Nearest", "Up", "Down" }),
                            ["symbol"] = Str("The unit symbol."),
                            ["suppressTrailingZeros"] = Bool("Suppress trailing zeros."),
                            ["suppressLeadingZeros"] = Bool("Suppress leading zeros."),
                            ["suppressSpaces"] = Bool("Suppress spaces."),
                            ["usePlusPrefix"] = Bool("Show a + on positive values."),
                            ["useDigitGrouping"] = Bool("Group digits.")
                        }, "spec"), "Per-spec formats."),
                        ["decimalSymbol"] = Str("Decimal symbol."),
                        ["digitGroupingSymbol"] = Str("Digit grouping symbol."),
                        ["digitGroupingAmount"] = Str("Digit grouping amount.")
                    })),
                Op("object_style", "Object styles of model categories and their subcategories: line weights, colour, pattern, material; subcategories can be created, and ones not built into Revit deleted.",
                    OpSchema(DocShared, new JObject
                    {
                        ["styles"] = ArrObj(styleRow(false), "The styles to change."),
                        ["deleteSubcategories"] = ArrObj(Schema(new JObject { ["category"] = Str("The category."), ["subcategory"] = Str("The subcategory to delete.") }, "category", "subcategory"), "Subcategories to delete.")
                    })),
                Op("line_style", "Line styles (subcategories of Lines): weight, colour, pattern; create new ones, delete ones not built in.",
                    OpSchema(DocShared, new JObject
                    {
                        ["styles"] = ArrObj(styleRow(true), "The line styles to change or create."),
                        ["delete"] = Arr("string", "Line styles to delete, by name.")
                    })),
                Op("line_pattern", "Create or edit a model line pattern (by id or name; a name not found is created), optionally renaming it. Segment lengths are on paper; a dot has none.",
                    OpSchema(DocShared, new JObject
                    {
                        ["linePatternId"] = Int("The pattern to edit."),
                        ["name"] = Str("The pattern by name (created when missing)."),
                        ["newName"] = Str("Rename it."),
                        ["segments"] = ArrObj(Schema(new JObject
                        {
                            ["kind"] = StrEnum("Segment kind.", new[] { "dash", "space", "dot" }),
                            ["lengthInches"] = Num("Length on paper, inches (or lengthMm)."),
                            ["lengthMm"] = Num("Length on paper, mm.")
                        }, "kind"), "The pattern's segments, in order.")
                    })),
                Op("text_type", "Adjust a text type (textTypeId, or by name — a name not found is created from the default text type or duplicateFromTextTypeId), or rename it with newName. Sizes are on paper.",
                    OpSchema(DocShared, new JObject
                    {
                        ["textTypeId"] = Int("The text type."),
                        ["name"] = Str("The text type by name (created when missing)."),
                        ["duplicateFromTextTypeId"] = Int("Copy this type when creating."),
                        ["newName"] = Str("Rename it."),
                        ["font"] = Str("Font."),
                        ["sizeInches"] = Num("Text size on paper, inches (or sizeMm)."), ["sizeMm"] = Num("Text size on paper, mm."),
                        ["widthFactor"] = Num("Width factor."),
                        ["bold"] = Bool("Bold."), ["italic"] = Bool("Italic."), ["underline"] = Bool("Underline."),
                        ["color"] = Str("\"#RRGGBB\" or \"r,g,b\"."),
                        ["lineWeight"] = Int("Line weight 1..16."),
                        ["background"] = StrEnum("Background.", new[] { "opaque", "transparent" }),
                        ["showBorder"] = Bool("Show the border."),
                        ["leaderBorderOffsetInches"] = Num("Leader / border offset on paper, inches (or ...Mm)."), ["leaderBorderOffsetMm"] = Num("Leader / border offset, mm."),
                        ["tabSizeInches"] = Num("Tab size on paper, inches (or tabSizeMm)."), ["tabSizeMm"] = Num("Tab size, mm."),
                        ["leaderArrowhead"] = Str("Leader arrowhead type by name."),
                        ["makeDefault"] = Bool("Make it the default text type.")
                    })),
                Op("global_parameter", "Global parameters: create (name, dataType, value or formula, isReporting), edit, delete, or associate / dissociate an element parameter with one.",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = StrEnum("What to do.", new[] { "create", "edit", "delete", "associate", "dissociate" }),
                        ["globalParameterId"] = Int("The global parameter (or name)."),
                        ["name"] = Str("Its name."),
                        ["newName"] = Str("edit: rename it."),
                        ["dataType"] = Str("create: the spec, e.g. Length, Number, Integer, YesNo, Text, Material, Angle, Area."),
                        ["value"] = AnyValue("The value, in the reporting unit or with its unit."),
                        ["formula"] = Str("A formula (\"\" clears it)."),
                        ["isReporting"] = Bool("A reporting parameter."),
                        ["elementIds"] = Arr("integer", "associate / dissociate: the elements."),
                        ["parameter"] = Str("associate / dissociate: the element parameter it drives.")
                    }, "action"))));

            // edit_sheets offers edit and place. edit takes a sheets array, each item requiring
            // sheetId. titleBlockTypeId is a NullableInt, and null and 0 are both described as
            // removing the title block. revisionIds replaces the additional revisions, while
            // addRevisionIds and removeRevisionIds change them; the schema accepts all three
            // together. place passes its props through NamedLength with the name gap and a
            // description giving a 1/2 in default, and only then through OpSchema. Its items
            // require viewId, and region requires min and max. The 50-item limit is only
            // described.
            list.Add(OpEntry("edit_sheets",
                "Change existing sheets and what is on them. list_views viewType 'DrawingSheet' lists sheets; describe_sheet shows their contents.",
                false, false, new JObject { ["document"] = Doc() },
                Op("edit", "Per sheet: renumber, rename, swap or remove its title block (0 or null removes; a sheet without one gets a new block at the origin), and its additional revisions (revisionIds sets the list; addRevisionIds / removeRevisionIds change it). One transaction.",
                    OpSchema(DocShared, new JObject
                    {
                        ["sheets"] = ArrObj(Schema(new JObject
                        {
                            ["sheetId"] = Int("The sheet."),
                            ["number"] = Str("New sheet number."),
                            ["name"] = Str("New sheet name."),
                            ["titleBlockTypeId"] = NullableInt("New title block type; 0 or null removes the title block."),
                            ["revisionIds"] = Arr("integer", "The sheet's additional revisions, replacing the list."),
                            ["addRevisionIds"] = Arr("integer", "Additional revisions to add."),
                            ["removeRevisionIds"] = Arr("integer", "Additional revisions to remove.")
                        }, "sheetId"), "The sheets to change.")
                    }, "sheets")),
                Op("place", "Place views and schedules on a sheet (at most 50 per call), each at `center` or laid out automatically in the free space of `region` (default: inside the title block). A view can be on one sheet only; a schedule can be on several.",
                    OpSchema(DocShared, NamedLength(new JObject
                    {
                        ["sheetId"] = Int("The sheet."),
                        ["items"] = ArrObj(Schema(new JObject
                        {
                            ["viewId"] = Int("The view or schedule."),
                            ["center"] = WithDesc(XyzSchema(), "Where its centre goes on the sheet. Default: auto layout."),
                            ["viewportTypeId"] = Int("Viewport type (views only)."),
                            ["detailNumber"] = Str("Detail number (views only)."),
                            ["rotation"] = StrEnum("Rotation on the sheet.", new[] { "none", "clockwise", "counterclockwise" })
                        }, "viewId"), "What to place."),
                        ["region"] = WithDesc(Schema(new JObject { ["min"] = XyzSchema(), ["max"] = XyzSchema() }, "min", "max"), "The area auto layout fills, in sheet coordinates.")
                    }, "gap", "Space between auto-placed items (default 1/2 in)."), "sheetId", "items"))));

            // A single {min, max} box schema with both corners required, reused by edit_views. The
            // edit op inserts box.DeepClone() directly for cropRegion and sectionBox, keeping this
            // model-coordinates description. create casts each clone to JObject before WithDesc
            // gives region and sectionBox their own descriptions. Because each use is a clone,
            // re-describing one copy leaves box and the other copies unchanged.
            var box = WithDesc(Schema(new JObject { ["min"] = XyzSchema(), ["max"] = XyzSchema() }, "min", "max"), "A box {min, max} in model coordinates.");
            // edit_views has six ops. Its shared object holds document and familyDocument, but
            // only hide_isolate passes both names to OpSchema; the other five use DocShared and
            // carry no familyDocument entry. edit requires viewIds and takes margin through
            // NamedLength. Its viewRange nests four NamedLength calls, adding topOffset,
            // cutPlaneOffset, bottomOffset and viewDepthOffset beside the three level ids. scale
            // is a denominator: 96 for 1/8"=1'-0", since 12 ÷ 1/8 = 96. viewTemplateId, scopeBoxId
            // and underlayBaseLevelId take null to remove. create requires kind and takes depth
            // through NamedLength.
            list.Add(OpEntry("edit_views",
                "Create, duplicate and change views: their settings, graphics (visibility and overrides), view filters and temporary hide/isolate. Settings a view template controls change only on the template (pass its id) or after removing the template.",
                false, false, new JObject { ["document"] = Doc(), ["familyDocument"] = Str("op hide_isolate only: " + FamilyDocOnGenericDesc) },
                Op("edit", "Change settings on views (at most 200, one transaction; a failing setting skips only that view). Opt-in: only the keys given change.",
                    OpSchema(DocShared, NamedLength(new JObject
                    {
                        ["viewIds"] = Arr("integer", "The views (or templates)."),
                        ["name"] = Str("New name (one view only)."),
                        ["scale"] = Int("Scale denominator (96 for 1/8\"=1'-0\")."),
                        ["detailLevel"] = StrEnum("Detail level.", new[] { "coarse", "medium", "fine" }),
                        ["displayStyle"] = Str("Display style (wireframe, hiddenLine, shading, consistentColors, realistic…)."),
                        ["discipline"] = Str("Discipline (architectural, structural, mechanical, electrical, plumbing, coordination)."),
                        ["phaseId"] = Int("Phase (list_phases)."),
                        ["phaseFilterId"] = Int("Phase filter."),
                        ["viewTemplateId"] = NullableInt("Assign a view template; null removes it."),
                        ["applyTemplateId"] = Int("Copy a template's settings onto the view once (not assigned)."),
                        ["cropBoxActive"] = Bool("Crop the view."),
                        ["cropBoxVisible"] = Bool("Show the crop region."),
                        ["annotationCropActive"] = Bool("Crop annotations."),
                        ["cropRegion"] = box.DeepClone(),
                        ["cropToElementIds"] = Arr("integer", "Crop around these elements (plus margin)."),
                        ["scopeBoxId"] = NullableInt("Scope box; null removes it."),
                        ["viewRange"] = WithDesc(Schema(NamedLength(NamedLength(NamedLength(NamedLength(new JObject
                        {
                            ["topLevelId"] = Int("Top: level."), ["bottomLevelId"] = Int("Bottom: level."), ["viewDepthLevelId"] = Int("View depth: level.")
                        }, "topOffset", "Top offset."), "cutPlaneOffset", "Cut plane offset."), "bottomOffset", "Bottom offset."), "viewDepthOffset", "View depth offset.")), "Plans only: the view range; omitted parts keep their value."),
                        ["sectionBox"] = box.DeepClone(),
                        ["sectionBoxToElementIds"] = Arr("integer", "3D only: section box around these elements (plus margin)."),
                        ["sectionBoxActive"] = Bool("3D only: turn the section box on or off."),
                        ["underlayBaseLevelId"] = NullableInt("Plans only: underlay level; null removes it.")
                    }, "margin", "Margin for cropToElementIds / sectionBoxToElementIds (default 2 ft)."), "viewIds")),
                Op("graphics", "Visibility and graphic overrides of views (default the active view): hide / show categories, per-category and per-element overrides, hide / unhide elements, add or change view filters (visible, enabled, overrides) and remove them. Colours are \"#RRGGBB\" or \"r,g,b\".",
                    OpSchema(DocShared, new JObject
                    {
                        ["viewIds"] = Arr("integer", "The views or templates. Default: the active view."),
                        ["hideCategories"] = Arr("string", "Categories to hide."),
                        ["showCategories"] = Arr("string", "Categories to show."),
                        ["categoryOverrides"] = ArrObj(OverrideItemSchema("category", Str("The category.")), "Per-category overrides."),
                        ["hideElementIds"] = Arr("integer", "Elements to hide."),
                        ["unhideElementIds"] = Arr("integer", "Elements to unhide."),
                        ["elementOverrides"] = ArrObj(OverrideItemSchema("elementIds", Arr("integer", "The elements.")), "Per-element overrides."),
                        ["filters"] = ArrObj(FilterOverrideItemSchema(), "View filters to add or change."),
                        ["removeFilterIds"] = Arr("integer", "View filters to remove from the views.")
                    })),
                Op("filters", "Create or change filter definitions (at most 50): rule-based (categories + rules, nested {logic, rules} groups) or selection (element ids). One write; list_view_filters shows them, op graphics applies them.",
                    OpSchema(DocShared, new JObject
                    {
                        ["filters"] = ArrObj(Schema(new JObject
                        {
                            ["filterId"] = Int("The filter to change."),
                            ["name"] = Str("A new filter's name (or an existing one's)."),
                            ["newName"] = Str("Rename it."),
                            ["categories"] = Arr("string", "Rule filters: the categories it applies to."),
                            ["rules"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Rule filters: {parameter, comparison (equals, notEquals, greaterThan, greaterThanOrEqual, lessThan, lessThanOrEqual, contains, notContains, beginsWith, notBeginsWith, endsWith, notEndsWith…), value} or a nested {logic, rules} group.",
                                ["items"] = new JObject { ["type"] = "object" }
                            },
                            ["logic"] = StrEnum("How the rules combine.", new[] { "and", "or" }, "and"),
                            ["elementIds"] = Arr("integer", "Selection filters: the elements."),
                            ["addElementIds"] = Arr("integer", "Selection filters: elements to add."),
                            ["removeElementIds"] = Arr("integer", "Selection filters: elements to remove.")
                        }), "The filter definitions.")
                    }, "filters")),
                Op("hide_isolate", "The view's temporary hide / isolate mode: isolate or hide elements or categories (categories, and / or those of elementIds), reset it, or apply it permanently.",
                    OpSchema(new[] { "document", "familyDocument" }, new JObject
                    {
                        ["mode"] = StrEnum("The action.", new[] { "isolateElements", "hideElements", "isolateCategories", "hideCategories", "reset", "applyPermanently" }),
                        ["viewId"] = Int("The view. Default: the active view."),
                        ["elementIds"] = Arr("integer", "The elements (element modes), or whose categories to use."),
                        ["categories"] = Arr("string", "Category modes: the categories.")
                    }, "mode")),
                Op("create", "Create views: floor / ceiling / structural plans (one per level), a section (start → end, bottom, top, depth), elevations (a marker at point on a plan, its sides 0-3), a callout (region on a parent view), a 3D view (optional section box) or a blank drafting view.",
                    OpSchema(DocShared, NamedLength(new JObject
                    {
                        ["kind"] = StrEnum("The view kind.", new[] { "floorPlan", "ceilingPlan", "structuralPlan", "section", "elevation", "callout", "threeD", "drafting" }),
                        ["name"] = Str("View name (a {index} / level token is filled per view)."),
                        ["scale"] = Int("Scale denominator."),
                        ["viewFamilyTypeId"] = Int("The view family type."),
                        ["viewFamilyTypeName"] = Str("The view family type by name."),
                        ["viewTemplateId"] = Int("A view template to assign."),
                        ["activate"] = Bool("Open the new view. Default false."),
                        ["levelId"] = Int("Plans: the level."),
                        ["levelIds"] = Arr("integer", "Plans: several levels."),
                        ["start"] = WithDesc(XyzSchema(), "Section: start of its cut line."),
                        ["end"] = WithDesc(XyzSchema(), "Section: end of its cut line."),
                        ["bottom"] = NumOrStr("Section: bottom elevation."),
                        ["top"] = NumOrStr("Section: top elevation."),
                        ["planViewId"] = Int("Elevation: the plan the marker is placed in. Default: the active plan."),
                        ["point"] = WithDesc(XyzSchema(), "Elevation: the marker's position."),
                        ["indices"] = Arr("integer", "Elevation: marker sides 0-3 to create. Default [0]."),
                        ["parentViewId"] = Int("Callout: the parent view. Default: the active view."),
                        ["region"] = WithDesc((JObject)box.DeepClone(), "Callout: its region."),
                        ["sectionBox"] = WithDesc((JObject)box.DeepClone(), "3D: a section box.")
                    }, "depth", "Section: depth (default 10 ft)."), "kind")),
                Op("duplicate", "Duplicate views (at most 100): plain, with detailing, or as dependents; names optional, one per view.",
                    OpSchema(DocShared, new JObject
                    {
                        ["viewIds"] = Arr("integer", "The views."),
                        ["mode"] = StrEnum("How.", new[] { "duplicate", "withDetailing", "asDependent" }, "duplicate"),
                        ["names"] = Arr("string", "Names of the copies, one per view.")
                    }, "viewIds"))));

            // edit_wire_settings has nine ops on document. The table-management ops
            // (sizing_options, wire_sizes, conduit_sizes, transformer_ocp_sizes) choose their
            // change through a required action enum; each ampacity op does one thing. add_ampacity
            // and edit_ampacity both use AmpacityFields. add starts from copyFromAmpacityId and
            // requires breakerAmps and wireSize. edit starts from ampacityId and requires only
            // that, so an edit may carry any subset of row fields. move_ampacity requires
            // direction, up or down. In transformer_ocp_sizes, 0 in either OCP amps field means
            // N/A.
            list.Add(OpEntry("edit_wire_settings",
                "Edit the product's wire sizing tables in the project: wire ampacities (the breaker-to-wire rows and which row is the standard per breaker trip, per sizing option), sizing options, wire sizes, conduit sizes and transformer OCP sizes. Names other tables and elements use are renamed everywhere; rows in use are not deleted. list_wire_ampacities / list_wire_sizes / list_conduit_sizes / list_transformer_ocp_sizes show them.",
                false, true, new JObject { ["document"] = Doc() },
                Op("ampacity_standard", "Set a wire ampacity row's standard ticks (branchCircuit / equipment / feeder) for a sizing option (default the active one); a tick set true clears it on the other rows of the same breaker trip.",
                    OpSchema(DocShared, new JObject
                    {
                        ["ampacityId"] = Int("The wire ampacity row."),
                        ["sizingOptionId"] = Int("The sizing option. Default: the active one."),
                        ["branchCircuit"] = Bool("Standard for branch circuits."),
                        ["equipment"] = Bool("Standard for equipment."),
                        ["feeder"] = Bool("Standard for feeders.")
                    }, "ampacityId")),
                Op("sizing_options", "Sizing options: add (name), copy (sizingOptionId, newName), rename, delete (not the last or one in use), setActive.",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = StrEnum("What to do.", new[] { "add", "copy", "rename", "delete", "setActive" }),
                        ["sizingOptionId"] = Int("The sizing option."),
                        ["name"] = Str("add: its name (default a unique one)."),
                        ["newName"] = Str("copy / rename: the new name.")
                    }, "action")),
                Op("add_ampacity", "Add a wire ampacity row (breaker amps + description must be unique); fields not given come from copyFromAmpacityId, else defaults. Every sizing option gets a standard row for it with no ticks.",
                    OpSchema(DocShared, AmpacityFields(new JObject
                    {
                        ["copyFromAmpacityId"] = Int("Row to take the other fields from.")
                    }), "breakerAmps", "wireSize")),
                Op("edit_ampacity", "Change a wire ampacity row; only the fields given move.",
                    OpSchema(DocShared, AmpacityFields(new JObject { ["ampacityId"] = Int("The row.") }), "ampacityId")),
                Op("delete_ampacity", "Delete a wire ampacity row (not the last, nor one a panel, circuit or device references).",
                    OpSchema(DocShared, new JObject { ["ampacityId"] = Int("The row.") }, "ampacityId")),
                Op("move_ampacity", "Move a wire ampacity row up or down in the table.",
                    OpSchema(DocShared, new JObject
                    {
                        ["ampacityId"] = Int("The row."),
                        ["direction"] = StrEnum("Which way.", new[] { "up", "down" })
                    }, "ampacityId", "direction")),
                Op("wire_sizes", "Wire size groups and sizes: addGroup, renameGroup, deleteGroup (group, newName), addSize (group, name, areaSquareInches, conductorAreaCircularMils), editSize, deleteSize (wireSizeId).",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = StrEnum("What to do.", new[] { "addGroup", "renameGroup", "deleteGroup", "addSize", "editSize", "deleteSize" }),
                        ["group"] = Str("The group."),
                        ["newName"] = Str("renameGroup: the new name."),
                        ["wireSizeId"] = Int("editSize / deleteSize: the size."),
                        ["name"] = Str("The size's name (e.g. '#12', '250kcmil')."),
                        ["areaSquareInches"] = Num("Cross-section area with insulation, sq in."),
                        ["conductorAreaCircularMils"] = Num("Conductor area, circular mils.")
                    }, "action")),
                Op("conduit_sizes", "Conduit size groups and sizes: addGroup, renameGroup, deleteGroup (group, newName), addSize (group, name, areaSquareInches, revitTradeSizeFeet?, isStandard), editSize, deleteSize (conduitSizeId).",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = StrEnum("What to do.", new[] { "addGroup", "renameGroup", "deleteGroup", "addSize", "editSize", "deleteSize" }),
                        ["group"] = Str("The group."),
                        ["newName"] = Str("renameGroup: the new name."),
                        ["conduitSizeId"] = Int("editSize / deleteSize: the size."),
                        ["name"] = Str("The size's name."),
                        ["areaSquareInches"] = Num("Internal area, sq in."),
                        ["revitTradeSizeFeet"] = Num("The Revit conduit trade size it maps to, in feet."),
                        ["isStandard"] = Bool("A standard size. Default true.")
                    }, "action")),
                Op("transformer_ocp_sizes", "Transformer OCP sizes per voltage: addVoltage (voltageVolts, populateCommonSizes), renameVoltage (voltageVolts → newVoltageVolts), deleteVoltage, addSize (voltageVolts, kva, OCP amps), editSize, deleteSize (transformerSizeId).",
                    OpSchema(DocShared, new JObject
                    {
                        ["action"] = StrEnum("What to do.", new[] { "addVoltage", "renameVoltage", "deleteVoltage", "addSize", "editSize", "deleteSize" }),
                        ["voltageVolts"] = Int("The voltage."),
                        ["newVoltageVolts"] = Int("renameVoltage: the new voltage."),
                        ["populateCommonSizes"] = Bool("addVoltage: fill in the common kVA sizes. Default true."),
                        ["transformerSizeId"] = Int("editSize / deleteSize: the size row."),
                        ["kva"] = Num("Transformer kVA."),
                        ["ocpSinglePhaseAmps"] = Int("Single-phase OCP amps (0 = N/A)."),
                        ["ocpThreePhaseAmps"] = Int("Three-phase OCP amps (0 = N/A).")
                    }, "action"))));

            // edit_text_notes is a plain Entry with document, familyDocument and a required edits
            // array, each item requiring only textNoteId. text replaces the whole note, while find
            // with replace changes text within it; as far as the schema goes, both may appear in
            // one item. typeId sets a new TextNoteType and location moves the note; any key left
            // out is not part of that edit.
            list.Add(Entry("edit_text_notes",
                "Re-word, re-type or move existing text notes (project or family): the whole text, or find + replace within it, a new TextNoteType, a new location. Each note rolls back alone when it fails.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["edits"] = ArrObj(Schema(new JObject
                    {
                        ["textNoteId"] = Int("The text note."),
                        ["text"] = Str("New text (the whole note)."),
                        ["find"] = Str("Text to find (with replace)."),
                        ["replace"] = Str("Replacement; empty deletes the found text."),
                        ["typeId"] = Int("New TextNoteType."),
                        ["location"] = WithDesc(XyzSchema(), "New position.")
                    }, "textNoteId"), "One entry per note.")
                }, "edits")));
        }

        /// <summary>The fields of a wire ampacity row.</summary>
        private static JObject AmpacityFields(JObject props)
        {
            // Adds eleven row fields, by indexer, to the object it is given and returns that same
            // object. Callers therefore start from their own props: add_ampacity from
            // copyFromAmpacityId, edit_ampacity from ampacityId. A key already in props with one
            // of these names would be overwritten. None of these fields is made required here;
            // add_ampacity's OpSchema call names breakerAmps and wireSize, and edit_ampacity names
            // only ampacityId.
            props["breakerAmps"] = Int("Breaker trip, amps.");
            // add_ampacity's description requires breakerAmps and description together to be
            // unique across rows, so two rows for the same trip need different descriptions.
            props["description"] = Str("Row description.");
            // A wire size name as list_wire_sizes reports it; add_ampacity requires it along with
            // breakerAmps.
            props["wireSize"] = Str("Wire size name (list_wire_sizes).");
            props["wireAmpacityAmps"] = Int("The wire's ampacity, amps.");
            props["tempRatingC"] = Int("Temperature rating, 60 / 75 / 90 °C.");
            props["parallelRuns"] = Int("Parallel sets.");
            props["serviceGroundWireSize"] = Str("Service ground wire size.");
            props["equipmentGroundWireSize"] = Str("Equipment ground wire size.");
            // Names a conduit size group as list_conduit_sizes shows it; the groups themselves are
            // managed by the conduit_sizes op of edit_wire_settings.
            props["conduitSizeGroup"] = Str("Conduit size group (list_conduit_sizes).");
            // reactanceX and resistanceR are Num, unlike the Int amp, temperature and run-count
            // fields, so fractional values pass here.
            props["reactanceX"] = Num("Reactance X.");
            props["resistanceR"] = Num("Resistance R.");
            return props;
        }

        /// <summary>
        /// Array schema whose items may be numbers or strings, so one list can mix values in the
        /// document's size unit with strings carrying their own unit, e.g. [0.75, "1 in"]. It
        /// serves conduit_standard's remove list and cable_tray_sizes' add and remove lists. Their
        /// Inches and Mm alternatives use Arr("number", …) and take numbers only. Each call builds
        /// a new JObject.
        /// </summary>
        private static JObject SizeList(string description) => new JObject
        {
            ["type"] = "array", ["description"] = description,
            ["items"] = new JObject { ["type"] = new JArray("number", "string") }
        };

        /// <summary>A curve type's fittings: slot name to a fitting FamilySymbol id, null to clear.</summary>
        private static JObject FittingsArg(string slots) => new JObject
        {
            ["type"] = "object",
            ["description"] = "Fittings to set, {slot: FamilySymbol id of a fitting type} (list_family_symbols); null clears a slot. Slots: " + slots + ".",
            ["additionalProperties"] = new JObject { ["type"] = new JArray("integer", "null") }
        };

        /// <summary>
        /// Row schema for one conduit size, requiring tradeSize, innerDiameter, outerDiameter and
        /// minBendRadius; the two usage flags are described as defaulting to true. conduit_standard
        /// calls it three times, for add, addInches and addMm, so each list gets its own object.
        /// The unit a row's numbers are read in comes from which of the three lists holds it, not
        /// from the row.
        /// </summary>
        private static JObject ConduitSizeRow() => Schema(new JObject
        {
            ["tradeSize"] = Num("Nominal (trade) size."),
            ["innerDiameter"] = Num("Inner diameter."),
            ["outerDiameter"] = Num("Outer diameter."),
            ["minBendRadius"] = Num("Minimum bend radius."),
            ["usedInSizeLists"] = Bool("Default true."),
            ["usedInSizing"] = Bool("Default true.")
        }, "tradeSize", "innerDiameter", "outerDiameter", "minBendRadius");
    }
}
