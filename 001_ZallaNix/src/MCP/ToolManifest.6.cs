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
            foreach (string name in shared) props[name] = new JObject();
            return Schema(props, required);
        }

        private static readonly string[] DocShared = { "document" };
        private static readonly string[] FamShared = { "familyDocument" };

        /// <summary>One curve of a coordination graph: a panel's breaker or a device's own.</summary>
        private static JObject GraphCurvesArg(string description) => ArrObj(Schema(new JObject
        {
            ["panelId"] = Int("A panel: its main or a feeder OCP."),
            ["position"] = StrEnum("Panels: which breaker.", new[] { "main", "feeder1", "feeder2" }),
            ["instanceId"] = Int("A device: its own breaker.")
        }), description);

        private static void AddEditTools(List<JObject> list)
        {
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

            list.Add(OpEntry("edit_coordination_graphs",
                "Selective-coordination graphs: breaker time-current curves drawn on a drafting view. A curve is a panel's main / feeder OCP ({panelId, position?}) or a device's own breaker ({instanceId}); select the breakers with set_breaker_curve. Graph ids change on every redraw (list_coordination_graphs lists them).",
                false, false, new JObject { ["document"] = Doc() },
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

            list.Add(OpEntry("edit_family",
                "Edit the parameters and types of an open family document (FamilyManager), each op one undo entry. New and renamed things reach a project with manage_families op load_into_project.",
                false, false, new JObject { ["familyDocument"] = Str(FamilyDocDesc) },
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

            list.Add(OpEntry("edit_feeder_graphics",
                "Edit the graphics that draw a feeder on a one-line, addressed by one of its segments (describe_one_line_view feeders[].segments[].segmentId). Distances run from the feeder's upstream end. The model-driven graphics (OCP device, feeder ID) are set_single_line_graphics's: replacing, removing or swapping them here is refused; moving and flipping them works.",
                false, false, new JObject { ["document"] = Doc(), ["segmentId"] = Int("A segment of the feeder.") },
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
        }
    }
}
