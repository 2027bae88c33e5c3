/*
 * Appends to a caller-supplied list the JSON descriptor of each tool named from manage_families to
 * undo, in alphabetical order, so the list ends up in the order of the calls here. Single-action
 * tools go through Entry with a property object wrapped by Args. Multi-action tools go through
 * OpEntry with a shared top-level property object, followed by one argument per action carrying
 * its name, description and an OpSchema-built schema. Property schemas come from small helpers
 * such as Str, Int, Bool, Arr and StrEnum, and strings after a property object name its required
 * properties. Two locals are built once and reused: famDoc across family-capable actions and
 * breakerTarget inside the breaker-curve tool.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Adds entries only and never clears or reorders, so whatever the list already holds stays
        /// in front. A null list fails on the first list.Add, before any entry is built.
        /// </summary>
        private static void AddToolsMtoZ(List<JObject> list)
        {
            // The document / familyDocument name pair is handed to OpSchema by the actions that
            // can work on a project or an open family. Actions that take only a project pass
            // DocShared instead, for example manage_links and copy_to_levels.
            var famDoc = new[] { "document", "familyDocument" };
            // The top-level object lists document and familyDocument once for the whole tool, and
            // each action repeats the pair through famDoc. The first flag is false here, as it is
            // on every entry except the four query, read and trace tools. The second flag is true
            // only here, on manage_parameters and on undo. Actions that need no extra required
            // property, such as close and load_into_project, pass their property object with no
            // trailing names.
            list.Add(OpEntry("manage_families",
                "Open, create, load, rename and close families: open a loaded family (or a .rfa) in the background for editing with edit_family / edit_family_geometry, load it back into a project (or another family), load .rfa files, rename a loaded family, start one from a template, close it. Revit's dialogs are suppressed.",
                false, true, new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocDesc) },
                Op("open_from_project", "Open a family loaded in a project (or nested in the familyDocument given) for editing: exactly one of familyId, symbolId (one of its types) or familyName.",
                    OpSchema(famDoc, new JObject
                    {
                        ["familyId"] = Int("The Family element."),
                        ["symbolId"] = Int("One of its types."),
                        ["familyName"] = Str("The family's name.")
                    }), null, 180),
                Op("open_from_disk", "Open a .rfa file for inspection and editing; one already open is reported as alreadyOpen. activate brings it to the front. A file that turns out to be a project is closed and refused.",
                    OpSchema(famDoc, new JObject
                    {
                        ["filePath"] = Str("Absolute path of the .rfa."),
                        ["activate"] = Bool("Make it the active document. Default false.")
                    }, "filePath"), null, 180),
                Op("close", "Close an open family document (not the active one), optionally saving it to its own file (a family opened from a project has none: load it back with load_into_project instead).",
                    OpSchema(famDoc, new JObject { ["save"] = Bool("Save before closing. Default false.") })),
                Op("load_into_project", "Load an open family document into a project (document) or, as a nested family, into another open family (targetFamilyDocument). On failure the reply says what each document is and the likely cause.",
                    OpSchema(famDoc, new JObject
                    {
                        ["targetFamilyDocument"] = Str("Load into this open family instead of a project."),
                        ["overwriteParameterValues"] = Bool("Overwrite the parameter values of existing types. Default false."),
                        ["disconnectFromSystems"] = Bool("Let Revit disconnect placed instances from their systems when connectors change. Default false.")
                    }), null, 180),
                Op("load_file", "Load a .rfa from disk into a project or open family. An already-loaded family is not re-read unless reload:true, which pushes the file over the loaded definition.",
                    OpSchema(famDoc, new JObject
                    {
                        ["filePath"] = Str("Absolute path of the .rfa."),
                        ["reload"] = Bool("Reload an already-loaded family from the file. Default false."),
                        ["overwriteParameterValues"] = Bool("On reload, overwrite existing types' values. Default false.")
                    }, "filePath"), null, 180),
                Op("rename", "Rename a family loaded in a project, by familyId (the family or one of its types) or familyName.",
                    OpSchema(famDoc, new JObject
                    {
                        ["familyId"] = Int("The family, or one of its types."),
                        ["familyName"] = Str("The family's current name."),
                        ["newName"] = Str("The new name.")
                    }, "newName")),
                Op("create_from_template", "Start a new family from a .rft (an absolute path, or a file name under Revit's family template folder), optionally of another category, and save it as a .rfa; it stays open, loaded nowhere.",
                    OpSchema(famDoc, new JObject
                    {
                        ["template"] = Str("The family template."),
                        ["savePath"] = Str("Absolute path of the new .rfa."),
                        ["overwrite"] = Bool("Replace an existing file. Default false."),
                        ["category"] = Str("Family category (BuiltInCategory name).")
                    }, "template", "savePath"), null, 180)));

            // Unlike manage_families, the top-level object carries only document, and every action
            // builds its schema from DocShared rather than famDoc. The link-id actions take an
            // integer array whose items may be link types or instances, as list_links reports
            // them.
            list.Add(OpEntry("manage_links",
                "Link Revit models and manage Revit links and linked CAD files (list_links shows them).",
                false, false, new JObject { ["document"] = Doc() },
                Op("link", "Link an .rvt into the project, placed at the origin or by shared coordinates, pinned by default.",
                    OpSchema(DocShared, new JObject
                    {
                        ["filePath"] = Str("Absolute path of the .rvt."),
                        ["placement"] = StrEnum("How it is placed.", new[] { "origin", "shared" }, "origin"),
                        ["pathType"] = StrEnum("How the path is stored.", new[] { "relative", "absolute" }, "relative"),
                        ["roomBounding"] = Bool("Make the link room bounding."),
                        ["pinned"] = Bool("Pin the instance. Default true.")
                    }, "filePath"), null, 300),
                Op("reload", "Reload links (Revit links or linked CAD) from their saved paths.",
                    OpSchema(DocShared, new JObject { ["linkIds"] = Arr("integer", "Link type or instance ids (list_links).") }, "linkIds"), null, 300),
                Op("reload_from", "Reload one link from another file (repoint it).",
                    OpSchema(DocShared, new JObject
                    {
                        ["linkIds"] = Arr("integer", "Exactly one link."),
                        ["path"] = Str("Absolute path of the file to load.")
                    }, "linkIds", "path"), null, 300),
                Op("unload", "Unload links (they stay in the project, unloaded).",
                    OpSchema(DocShared, new JObject { ["linkIds"] = Arr("integer", "Link type or instance ids.") }, "linkIds"))));

            // Every action here uses DocShared because the shared-parameter file is a session
            // setting and bindings live in a project, not in a family document. The create_shared
            // description is joined from two literals with +. The result is one string, the same
            // as a single literal.
            list.Add(OpEntry("manage_parameters",
                "Shared and project parameters: point the session at a shared-parameter file, add definitions to it, and bind (or remove) project parameters. list_shared_parameters / list_project_parameters show them.",
                false, true, new JObject { ["document"] = Doc() },
                Op("set_shared_file", "Point Revit's SESSION shared-parameter file (Manage > Shared Parameters) at a file — a setting of the user's Revit, not of the document. A missing file fails unless create:true makes it.",
                    OpSchema(DocShared, new JObject
                    {
                        ["filePath"] = Str("Absolute path of the shared-parameter .txt."),
                        ["create"] = Bool("Create the file when it does not exist. Default false.")
                    }, "filePath")),
                Op("create_shared", "Add a definition to the shared-parameter file: name, type, group (createGroup adds a missing group), optional GUID and options. " + "The product's own bundled file is refused.",
                    OpSchema(DocShared, new JObject
                    {
                        ["name"] = Str("The parameter's name."),
                        ["parameterType"] = Str("A Revit parameter type: 'Length', 'Text', 'Yes/No', 'Number', 'Electrical Potential'…"),
                        ["sharedParameterGroup"] = Str("The group in the file."),
                        ["createGroup"] = Bool("Add the group when missing. Default false."),
                        ["guid"] = Str("Use this GUID. Default: a new one."),
                        ["description"] = Str("Tooltip description."),
                        ["visible"] = Bool("Visible in the UI."),
                        ["userModifiable"] = Bool("Users may edit it."),
                        ["hideWhenNoValue"] = Bool("Hide when it has no value."),
                        ["sharedParameterFile"] = Str(SharedFileArgDesc)
                    }, "name", "parameterType", "sharedParameterGroup")),
                Op("bind", "Bind a shared parameter to project categories as an Instance or Type parameter (bindingType is required: changing it later discards every value). categoryMode add (default) extends an existing binding, replace sets exactly these categories.",
                    OpSchema(DocShared, new JObject
                    {
                        ["sharedParameterName"] = Str("The definition's name or GUID in the shared-parameter file."),
                        ["bindingType"] = StrEnum("Instance: a value per element; Type: one per type.", new[] { "Instance", "Type" }),
                        ["categories"] = Arr("string", "BuiltInCategory names, e.g. [\"OST_ElectricalEquipment\"]."),
                        ["categoryMode"] = StrEnum("Add to or replace an existing binding's categories.", new[] { "add", "replace" }, "add"),
                        ["sharedParameterGroup"] = Str("The group in the file to look in."),
                        ["group"] = Str("The Properties group it shows under."),
                        ["sharedParameterFile"] = Str(SharedFileArgDesc)
                    }, "sharedParameterName", "bindingType", "categories")),
                Op("unbind", "Remove a project parameter from the project — the parameter itself, with every value it holds, not just a binding.",
                    OpSchema(DocShared, new JObject { ["parameter"] = Str("The project parameter's name, or a shared parameter's GUID.") }, "parameter"))));

            // A single-action tool, so it goes through Entry with Args instead of OpEntry. Only
            // filePath is required. activate, detachFromCentral and audit are optional booleans
            // whose defaults are stated only in their descriptions.
            list.Add(Entry("open_project",
                "Open a Revit project (.rvt) and by default make it the active document; activate:false opens it without a window. An already-open project is reactivated, not opened twice. Never saves anything. detachFromCentral and audit are opt-in.",
                false, false, Args(new JObject
                {
                    ["filePath"] = Str("Absolute path of the .rvt."),
                    ["activate"] = Bool("Make it the active document. Default true."),
                    ["detachFromCentral"] = Bool("Open a workshared model detached. Default false."),
                    ["audit"] = Bool("Audit while opening (a repair write). Default false.")
                }, "filePath"), 300));

            // No property is required: with no selector the tool covers all circuits. deviceIds is
            // meant to be used alone, and that exclusion is stated only in its description, not in
            // the schema. detail defaults to "standard", so a caller who omits it gets the summary
            // without element ids.
            list.Add(Entry("query_circuits",
                "Circuits of the project — all, or narrowed to one circuit, a panel's, a device's, by system type, connection state or number. deviceIds (alone) instead groups the circuits per device. detail 'ids' is the cheapest; 'standard' is the circuit summary without element ids; 'complete' adds them.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["circuitId"] = Int("One circuit."),
                    ["panelId"] = Int("The circuits of this panel."),
                    ["deviceId"] = Int("The circuits of this device."),
                    ["deviceIds"] = Arr("integer", "Several devices: the device-to-circuit mapping (not with the other selectors)."),
                    ["systemType"] = Str("ElectricalSystemType, e.g. PowerCircuit."),
                    ["connectedToPanel"] = Bool("Only circuits fed (true) or not fed (false) by a panel."),
                    ["circuitNumberFilter"] = Str("Circuit number contains this."),
                    ["detail"] = StrEnum("Row detail.", new[] { "ids", "standard", "complete" }, "standard"),
                    ["maxResults"] = IntOrAll("Circuits to list. Default 50.")
                })));

            // The schema comes from QueryModelSchema instead of an inline Args object, which keeps
            // this entry to a single call. The first flag is true, as on the other read-only
            // entries.
            list.Add(Entry("query_model",
                "Find elements of a project, an open family or a linked model by category, name, family, level, parameter values, bounding box, view or selection, and summarise the matches (counts by category, family and type); maxResults > 0 also returns element ids, which get_element_data then reads.",
                true, false, QueryModelSchema(), 120));

            // scheduleId is the only required property. maxResults goes through IntOrAll like the
            // other row-limit arguments, with its default of 200 stated in the description.
            list.Add(Entry("read_schedule",
                "Read a schedule's contents (headers and rows, as Revit shows them); only the first maxResults rows are read.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["scheduleId"] = Int("The schedule view (list_views viewType 'Schedule')."),
                    ["maxResults"] = IntOrAll("Rows to read. Default 200.")
                }, "scheduleId")));

            // Only scope is required. The panelId that scope "part" needs is tied to it only
            // through the descriptions, so the schema alone accepts "part" without a panel. force
            // is the opt-in for running a scope that is otherwise skipped as unchanged.
            list.Add(Entry("recalculate",
                "Run the product's electrical calculation on the whole project or on the part downstream of one panel. It runs detached: the reply acknowledges the start with the last measured whole-project duration; poll async_status for the result. A scope already calculated since the last change is skipped unless force:true (use it when the model was changed outside MCP).",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["scope"] = StrEnum("whole: the project; part: downstream of panelId.", new[] { "whole", "part" }),
                    ["panelId"] = Int("scope 'part': the panel to calculate from."),
                    ["force"] = Bool("Run even when nothing changed since the last calculation. Default false.")
                }, "scope")));

            // The schema requires only newName. The choice between typeId and familyName together
            // with typeName is expressed only in the descriptions.
            list.Add(Entry("rename_type",
                "Rename a loaded family type in a PROJECT (typeId, or familyName + typeName); the product's per-type settings move to the new name in the same write, or nothing is renamed. The .rfa on disk is not edited; inside an open family use edit_family op rename_type.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["typeId"] = Int("The type."),
                    ["familyName"] = Str("The family (with typeName)."),
                    ["typeName"] = Str("The type's current name (with familyName)."),
                    ["newName"] = Str("The new name.")
                }, "newName")));

            // elementIds is required and may mix fittings with conduit or cable-tray runs. A run
            // stands for the fittings at its two ends.
            list.Add(Entry("resize_fittings",
                "Re-make fittings at the sizes their runs carry, in one write: the fittings named, and for a named run the fittings at its ends. One that cannot be re-made or already matches is left alone and reported with the reason.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "Fittings, or runs (conduit / cable tray) standing for the fittings at their ends.")
                }, "elementIds")));

            // startElementId is the only required property. maxElements (default 5000) bounds the
            // walk itself, while maxResults (default 200) bounds how many of the visited elements
            // are listed. Because the two are separate, a walk can visit far more elements than it
            // reports.
            list.Add(Entry("revit_trace_mep_network",
                "Walk the MEP connector graph from a start element through pipes, ducts, conduits and cable trays and across fittings and accessories (equipment ends the walk unless throughEquipment). Returns the elements as a tree (parentId), the systems they belong to and where the network stops; toElementId returns the path to that element.",
                true, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["startElementId"] = Int("Where to start."),
                    ["direction"] = StrEnum("Follow one flow direction only.", new[] { "all", "downstream", "upstream" }, "all"),
                    ["toElementId"] = Int("Stop at this element and return the path to it."),
                    ["excludeElementIds"] = Arr("integer", "Keep these out of the walk."),
                    ["throughEquipment"] = Bool("Continue through equipment. Default false."),
                    ["systemId"] = Int("Only follow this system."),
                    ["linkInstanceId"] = Int("Walk in this linked model."),
                    ["maxElements"] = Int("Stop after this many elements. Default 5000."),
                    ["maxResults"] = IntOrAll("Elements to list. Default 200.")
                }, "startElementId")));

            // The top-level familyDocument uses FamilyDocOnGenericDesc, not the FamilyDocDesc used
            // by manage_families. set_transform_elements and set_parameter make the same choice
            // for their familyDocument.
            list.Add(OpEntry("revit_ui",
                "What the user sees in Revit: activate a view, zoom it, close view windows, set the selection. Nothing in the model changes.",
                false, false, new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) },
                Op("activate_view", "Make a view the active view of its document (not a template). A document that is not in front may need the user to bring it forward.",
                    OpSchema(famDoc, new JObject { ["viewId"] = Int("The view.") }, "viewId")),
                Op("zoom", "Zoom a view's window: fit, a region, the extents of elements (plus margin), or a factor. A view not open yet is opened. Returns the zoom corners.",
                    OpSchema(famDoc, NamedLength(new JObject
                    {
                        ["viewId"] = Int("The view. Default: the active view."),
                        ["fit"] = Bool("Zoom to fit."),
                        ["region"] = WithDesc(Schema(new JObject { ["minXYZ"] = XyzSchema(), ["maxXYZ"] = XyzSchema() }, "minXYZ", "maxXYZ"), "Zoom to this box."),
                        ["elementIds"] = Arr("integer", "Zoom to these elements."),
                        ["zoomFactor"] = Num("Zoom by this factor (2 = twice as close, 0.5 = out).")
                    }, "margin", "Space around elementIds."))),
                Op("close_views", "Close view windows (viewIds, or allButActive); the document's last window is never closed.",
                    OpSchema(famDoc, new JObject
                    {
                        ["viewIds"] = Arr("integer", "The views to close."),
                        ["allButActive"] = Bool("Close every window except the active view's.")
                    })),
                Op("set_selection", "Replace Revit's selection with exactly these elements (an empty list clears it); by default also shows them, switching to a view that does. Ids not found are reported.",
                    OpSchema(famDoc, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements to select."),
                        ["show"] = Bool("Bring them into view. Default true.")
                    }, "elementIds"))));

            // No property is required, so a call with only document (or nothing) is a plain save
            // in place. The Save As pair is kept optional and described as gated by the
            // dangerous-tools setting.
            list.Add(Entry("save_project",
                "Save a project in place (refused for a link, a family — manage_families op close save:true —, a read-only or a never-saved document). Save As to another path (saveAsPath, overwrite) is refused with -32012 kind SaveAsDisabled unless the dangerous-tools setting is on.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["saveAsPath"] = Str("Save As to this .rvt path (dangerous-tools setting only)."),
                    ["overwrite"] = Bool("With saveAsPath: replace an existing file.")
                }), 300));

            // The single-target breaker fields are built once and serve two roles. The top-level
            // properties are cloned from them, and they are the item schema of edits, so both
            // places list the same fields.
            var breakerTarget = new JObject
            {
                ["panelId"] = Int("A panel (with position)."),
                ["position"] = StrEnum("Panels: which breaker.", new[] { "main", "feeder1", "feeder2" }),
                ["instanceId"] = Int("A device: its own breaker."),
                ["breaker"] = BreakerCurveArg(),
                ["clear"] = Bool("Remove the breaker selection instead.")
            };
            // Deep-cloned so the additions below go only into the top-level object. Without the
            // clone, document, panelIds, instanceIds, edits and the rest would also appear inside
            // each edits item, and edits would end up inside its own item schema.
            var breakerProps = (JObject)breakerTarget.DeepClone();
            // AddFirst puts document ahead of the breaker fields, so it comes first as in the
            // inline schemas elsewhere. It can be added here because breakerTarget has no document
            // property of its own.
            breakerProps.AddFirst(new JProperty("document", Doc()));
            // These indexer assignments add new keys after the cloned fields. A target is thus one
            // panel or device, a list of panels or devices sharing one breaker, or edits holding
            // one breakerTarget-shaped object each.
            breakerProps["panelIds"] = Arr("integer", "Several panels, same breaker and position.");
            breakerProps["instanceIds"] = Arr("integer", "Several devices, same breaker.");
            breakerProps["edits"] = ArrObj(Schema(breakerTarget), "A different breaker per target (not with the top-level target fields).");
            breakerProps["refreshDisplay"] = Bool("Redraw the coordination graphs the targets are on. Default false.");
            breakerProps["stopOnError"] = StopOnErrorArg("target");
            // Args is given breakerProps with no required names, because any one of the target
            // forms (single, list or edits) is a valid call.
            list.Add(Entry("set_breaker_curve",
                "Select the breaker curve (a catalog leaf with its trip-unit settings) of a panel's main / feeder breaker or a device's own breaker, or clear it: one target, a list with the same breaker, or edits with one each. describe_breaker_curve detail:'edit' gives the catalog and setting options.",
                false, false, Args(breakerProps)));

            // The helpers nest from the inside out. SizeArgs adds width to the base object, the
            // outer SizeArgs adds height, and NamedLength then adds offsetFromLevel. Args marks
            // only cableTrayIds as required.
            list.Add(Entry("set_cable_trays",
                "Retype, resize (width / height) and move (offset from level) existing cable trays in one transaction, reporting each tray before and after.",
                false, false, Args(NamedLength(SizeArgs(SizeArgs(new JObject
                {
                    ["document"] = Doc(),
                    ["cableTrayIds"] = Arr("integer", "The cable trays."),
                    ["cableTrayTypeId"] = Int("New cable tray type.")
                }, "width", "New width."), "height", "New height."), "offsetFromLevel", "New offset from level."), "cableTrayIds")));

            // No property is required, since circuitId, circuitIds and edits are alternative
            // targets. The arguments come from the shared EditIdsArg / FieldsArg / EditsArg
            // helpers, each told the singular and plural key names and describe_circuit as the
            // source of field keys.
            list.Add(Entry("set_circuit",
                "Write circuit fields by key, as describe_circuit reports them: fields on one circuit (circuitId), the same fields on several (circuitIds), or a set per circuit (edits), in one undo entry; recompute:true re-evaluates without changing anything. An invalid value fails with the valid options in error.data.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["circuitId"] = Int("The circuit."),
                    ["circuitIds"] = EditIdsArg("circuit", "circuitId", "circuitIds"),
                    ["fields"] = FieldsArg("describe_circuit"),
                    ["edits"] = EditsArg("circuit", "circuitId", "describe_circuit"),
                    ["recompute"] = Bool("Re-evaluate the circuits' computed values without writing fields."),
                    ["response"] = ResponseArg("each circuit"),
                    ["stopOnError"] = StopOnErrorArg("circuit")
                })));

            list.Add(Entry("set_conduits",
                "Edit existing conduits: resize (the connected fittings are refitted), move the centerline to an offset from its level, or change the conduit type.",
                false, false, Args(NamedLength(SizeArgs(new JObject
                {
                    ["document"] = Doc(),
                    ["conduitIds"] = Arr("integer", "The conduits."),
                    ["conduitTypeId"] = Int("New conduit type.")
                }, "diameter", "New trade size."), "offsetFromLevel", "New offset from level."), "conduitIds")));

            // The name and the describe-tool reference come from the SetPanelToolName and
            // DescribePanelToolName constants rather than literals. Other descriptions, such as
            // set_parameter's, point at this tool through the same constant. recalc defaults to
            // "panel", so panels are recalculated unless the caller passes "none".
            list.Add(Entry(SetPanelToolName,
                "Write panel / transformer fields by key, as " + DescribePanelToolName + " reports them: the same fields on one or several panels (panelId / panelIds), or a set per panel (edits), in one undo entry; then recalculate (recalc 'panel', the default) or leave it to recalculate. An invalid value fails with the valid options in error.data.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["panelId"] = Int("The panel."),
                    ["panelIds"] = EditIdsArg("panel", "panelId", "panelIds"),
                    ["fields"] = FieldsArg(DescribePanelToolName),
                    ["edits"] = EditsArg("panel", "panelId", DescribePanelToolName),
                    ["recalc"] = StrEnum("'panel' recalculates the edited panels; 'none' leaves it to recalculate (the result says recalculateNeeded).", new[] { "panel", "none" }, "panel"),
                    ["refreshDisplay"] = Bool("Refresh the panel's drawings while writing. Default false."),
                    ["response"] = ResponseArg("each panel"),
                    ["stopOnError"] = StopOnErrorArg("panel")
                })));

            // Only familyDocument is offered, with no document property, because the named types
            // belong to an open family. The edits item schema is built inline here rather than
            // with EditsArg, and it requires both familyType and fields.
            list.Add(Entry("set_family_type",
                "Write DorleRa's per-type fields (as describe_family_type reports them) on NAMED family types of an open family document: one type, several with the same values (familyTypes), or a set per type (edits).",
                false, false, Args(new JObject
                {
                    ["familyDocument"] = Str(FamilyDocDesc),
                    ["familyType"] = Str("The family type by name."),
                    ["familyTypes"] = Arr("string", "Several family types, same values."),
                    ["fields"] = FieldsArg("describe_family_type"),
                    ["edits"] = ArrObj(Schema(new JObject
                    {
                        ["familyType"] = Str("The family type."),
                        ["fields"] = FieldsArg("describe_family_type")
                    }, "familyType", "fields"), "A set of fields per type."),
                    ["response"] = ResponseArg("each type"),
                    ["stopOnError"] = StopOnErrorArg("type")
                })));

            // The description is joined with InstanceBreakerCurveHint. The arguments otherwise
            // mirror set_circuit with device-specific names.
            list.Add(Entry("set_instance",
                "Write device fields by key, as describe_instance reports them: one device (instanceId), the same fields on several (instanceIds), or a set per device (edits), in one undo entry; recompute:true re-evaluates without changing anything." + InstanceBreakerCurveHint,
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["instanceId"] = Int("The device."),
                    ["instanceIds"] = EditIdsArg("device", "instanceId", "instanceIds"),
                    ["fields"] = FieldsArg("describe_instance"),
                    ["edits"] = EditsArg("device", "instanceId", "describe_instance"),
                    ["recompute"] = Bool("Re-evaluate the devices' computed values without writing fields."),
                    ["response"] = ResponseArg("each device"),
                    ["stopOnError"] = StopOnErrorArg("device")
                })));

            // The description is joined with SetPanelToolName and SetParamListNote. elementIds and
            // edits come from helpers specific to this tool. No property is required, so
            // elementId, elementIds and edits remain alternatives.
            list.Add(Entry("set_parameter",
                "Write a Revit parameter of an element (project or open family) by name, BuiltInParameter or GUID. A value is read in the parameter's reporting unit (as get_element_data reports it) or with its unit. Panel parameters with product side effects are routed through " + SetPanelToolName + "; the product's computed parameters and the stock parameters it owns are refused (-32010) with the tool that owns them. " + SetParamListNote,
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    ["elementId"] = Int("The element (or a type id)."),
                    ["elementIds"] = SetParamIdsArg(),
                    ["edits"] = SetParamEditsArg(),
                    ["parameter"] = Str("The parameter: name, BuiltInParameter name (e.g. ELEM_TYPE_PARAM) or GUID."),
                    ["value"] = AnyValue("The value: a number in the reporting unit, a value with its unit ('1.5 kVA'), text, an element id or name, or a Yes/No."),
                    ["stopOnError"] = StopOnErrorArg("element")
                })));

            // A local function that writes the single-line graphic properties into the object it
            // is given and returns that same object. Because it uses indexer assignment, a key
            // already present would be overwritten rather than duplicated.
            JObject slGraphic(JObject p)
            {
                p["document"] = Doc();
                p["panelId"] = Int("A panel.");
                p["instanceId"] = Int("A device.");
                // familyDocument applies only when neither panelId nor instanceId is given, which
                // makes the three of them alternative targets. familyType names the type inside
                // that family.
                p["familyDocument"] = Str("With neither panelId nor instanceId: " + FamilyDocDesc);
                p["slot"] = Str("The graphics slot (a describe_* singleLineGraphics row's slot).");
                p["graphic"] = Str("The graphic (list_single_line_graphics), or 'Default' / 'None'.");
                p["type"] = Str("The graphic's family type (list_single_line_types).");
                p["familyType"] = Str("Family document: the family type to set it on.");
                return p;
            }
            // slGraphic is called once, on a fresh object. slot and graphic are the only required
            // names, and the target choice is left to the descriptions.
            list.Add(Entry("set_single_line_graphics",
                "Set the graphic a one-line / riser slot draws with — for a panel, a device, or (with neither) a family type of an open family document. Redraw with edit_one_line op refresh.",
                false, false, Args(slGraphic(new JObject()), "slot", "graphic")));

            // No property is required. Moving elements (elementIds with worksetId or worksetName)
            // and changing the active workset (activeWorksetId or activeWorksetName) can be sent
            // alone or together.
            list.Add(Entry("set_workset",
                "Move elements to a workset (elementIds + worksetId / worksetName) and / or make a workset active (activeWorksetId / activeWorksetName). Elements that are missing, owned by someone else or whose workset cannot be set are reported per element.",
                false, false, Args(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "Elements to move."),
                    ["worksetId"] = Int("The workset to move them to."),
                    ["worksetName"] = Str("The workset by name."),
                    ["activeWorksetId"] = Int("Make this workset active."),
                    ["activeWorksetName"] = Str("Make this workset active, by name.")
                })));

            // NamedLength adds distanceFromStart next to the point argument, giving two ways to
            // place the split. Only elementId is required. connectWith defaults to "none", so no
            // union is made unless one is asked for.
            list.Add(Entry("split_run",
                "Split a conduit or cable tray run at a point or a distance from its start, optionally joining the two pieces with a union.",
                false, false, Args(NamedLength(new JObject
                {
                    ["document"] = Doc(),
                    ["elementId"] = Int("The run."),
                    ["point"] = WithDesc(XyzSchema(), "Where to split (projected onto the run)."),
                    ["connectWith"] = StrEnum("Join the pieces.", new[] { "none", "union" }, "none")
                }, "distanceFromStart", "Where to split, from the run's start."), "elementId")));

            // NamedLength adds minLength, which is used to skip short curve elements. Nothing is
            // required. The rule that exactly one of elementIds and categories is given is stated
            // in the description, not enforced by a required list.
            list.Add(Entry("tag_elements",
                "Tag elements in a view: elementIds, or every element of categories shown in the view (exactly one). Already-tagged elements are skipped unless skipAlreadyTagged is false, and curves shorter than minLength are skipped; rooms, areas and spaces get their own tags. tagTypeIds gives each tagged category its tag type.",
                false, false, Args(NamedLength(new JObject
                {
                    ["document"] = Doc(),
                    ["elementIds"] = Arr("integer", "The elements to tag."),
                    ["categories"] = Arr("string", "Tag every element of these categories shown in the view."),
                    ["viewId"] = Int("The view. Default: the active view."),
                    ["tagTypeIds"] = Arr("integer", "Tag types, one per tagged category."),
                    ["addLeader"] = Bool("Add a leader. Default false."),
                    ["orientation"] = StrEnum("Tag orientation.", new[] { "horizontal", "vertical", "alongElement" }, "horizontal"),
                    ["skipAlreadyTagged"] = Bool("Skip elements already tagged in the view. Default true."),
                    ["maxResults"] = IntOrAll("Tags to report. Default 100.")
                }, "minLength", "Skip curve elements shorter than this."))));

            // Each of the five actions names elementIds among its required properties.
            // copy_to_levels uses DocShared where the other four use famDoc, so it is offered only
            // for project documents.
            list.Add(OpEntry("transform_elements",
                "Move, copy, rotate or mirror elements of a project or an open family, in one undo entry per call. Hosted elements whose host face the move leaves are refused unless allowOffHostTranslation.",
                false, false, new JObject { ["document"] = Doc(), ["familyDocument"] = Str(FamilyDocOnGenericDesc) },
                Op("move", "Translate elements.",
                    OpSchema(famDoc, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements."),
                        ["translation"] = WithDesc(XyzSchema(), "The move {x, y, z?}, document length unit."),
                        ["allowOffHostTranslation"] = Bool("Allow moving hosted elements off their host face. Default false.")
                    }, "elementIds", "translation")),
                Op("copy", "Copy elements and translate the copies (no rotation). Revit may copy fewer than asked; the pairing of sources to copies is reported.",
                    OpSchema(famDoc, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements."),
                        ["translation"] = WithDesc(XyzSchema(), "Offset of the copies.")
                    }, "elementIds", "translation")),
                Op("copy_to_levels", "Copy elements onto other levels, moved up or down by the difference between each target level and the source level. With stopOnError (default) a failing level rolls everything back.",
                    OpSchema(DocShared, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements."),
                        ["targetLevels"] = Arr("integer", "The levels to copy to."),
                        ["sourceLevelId"] = Int("The elements' level. Default: found from them."),
                        ["stopOnError"] = Bool("Roll back everything when one level fails. Default true."),
                        ["allowOffHostTranslation"] = Bool("Allow copies that leave their host face. Default false.")
                    }, "elementIds", "targetLevels")),
                Op("rotate", "Rotate elements in place about an axis: each about its own pivot, or all about axisPoint; the axis is vertical unless axisDirection is given.",
                    OpSchema(famDoc, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements."),
                        ["angleDegrees"] = Num("The angle in degrees (or angleRadians), counter-clockwise about the axis."),
                        ["angleRadians"] = Num("The angle in radians."),
                        ["axisPoint"] = WithDesc(XyzSchema(), "A point on the shared axis. Default: each element's own pivot."),
                        ["axisDirection"] = WithDesc(XyzSchema(), "The axis direction. Default {0,0,1}.")
                    }, "elementIds")),
                Op("mirror", "Mirror elements across a plane (a point and a normal); mirrorCopies keeps the originals.",
                    OpSchema(famDoc, new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements."),
                        ["planeOrigin"] = WithDesc(XyzSchema(), "A point on the mirror plane."),
                        ["planeNormal"] = WithDesc(XyzSchema(), "The plane's normal."),
                        ["mirrorCopies"] = Bool("Mirror copies and keep the originals. Default false.")
                    }, "elementIds", "planeOrigin", "planeNormal"))));

            // Args receives an empty object, so undo takes no arguments at all, not even document.
            // It acts on whichever document is active, and the description points to activate_view
            // or open_project for switching first.
            list.Add(Entry("undo",
                "Undo the last change in Revit's ACTIVE document (posts Revit's Undo; it runs right after this reply, and does nothing when there is nothing to undo). To undo in another document, activate it first (revit_ui op activate_view, or open_project).",
                false, true, Args(new JObject())));
        }
    }
}
