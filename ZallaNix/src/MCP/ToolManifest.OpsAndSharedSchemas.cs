/*
 * Builds the JSON Schema objects (Newtonsoft JObjects) that describe tool inputs: single
 * operations, consolidated multi-op tools, and reusable property sets for model queries, parameter
 * filters, bounding boxes, clash sets, connector settings, shapes and penetrations. Op wraps one
 * operation's summary and schema. OpEntry takes several such ops plus a set of shared properties
 * and edits each op in place. It then merges every op's remaining fields into one top-level schema
 * selected by an `op` enum that also offers 'help'. The processed op list is stored on the entry
 * under OpsKey, and OpsOf looks per-op lists up by tool name in _opsByName. ShapeProps,
 * PenetrationScope and ConnectorSettingsProps return bare property bags for a caller to wrap,
 * while WithDesc and Merged change the object they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Builds one operation record for OpEntry. The example is given as JSON text and parsed
        /// here, so it must be a JSON object or JObject.Parse throws; a timeout of 0 or less leaves
        /// the key out entirely.
        /// </summary>
        private static JObject Op(string name, string summary, JObject inputSchema, string example = null, double timeoutSeconds = 0)
        {
            var op = new JObject { ["op"] = name, ["summary"] = summary, ["inputSchema"] = inputSchema };
            if (example != null) op["example"] = JObject.Parse(example);
            if (timeoutSeconds > 0) op["timeoutSeconds"] = timeoutSeconds;
            return op;
        }

        // Builds a consolidated tool: one schema whose `op` selects the operation, with
        // each op's fields inline. The schema permits extra properties, so the op's own
        // fields can sit beside `op`.
        private static JObject OpEntry(string name, string description, bool readOnly, bool destructive,
            JObject shared, params JObject[] ops)
        {
            // Collects the non-null ops in their given order; this array becomes the op enum, the
            // source of the field union and the list stored on the entry.
            var seen = new JArray();
            double timeout = 0;
            foreach (var op in ops)
            {
                // A null op is skipped, leaving no trace in the op enum, the field union or the
                // timeout.
                if (op == null) continue;
                // Each non-null op must carry an inputSchema with a properties object; the casts
                // and the Remove below assume it, and they change the caller's op in place.
                var set = (JObject)op["inputSchema"];
                var setProps = (JObject)set["properties"];
                // revitInstanceId is declared once at top level, so it is dropped from each op's
                // own field list. A shared field an op also declares is then cut down to a pointer
                // description, leaving its full definition only on the tool.
                setProps.Remove("revitInstanceId");
                foreach (var p in shared.Properties())
                    if (setProps[p.Name] != null)
                        setProps[p.Name] = new JObject { ["description"] = "Shared argument, described in the tool's own schema." };
                // The tool's timeout is the largest any op asked for: ops with 30, 120 and no
                // timeout give 120. The key is then removed from the op, so it appears only on the
                // entry; with no timeouts at all, 0 is passed on.
                timeout = Math.Max(timeout, op.Value<double?>("timeoutSeconds") ?? 0);
                op.Remove("timeoutSeconds");
                // An op is safe to retry when the transport says so: read-only ops, and the
                // genuinely idempotent write ops. A create/delete retried after a lost
                // response would duplicate or destroy something, so those stay non-repeatable.
                if (readOnly || _idempotentWriteTools.Contains(name + "." + (string)op["op"]))
                    op["idempotent"] = true;
                // The op goes into the list after its schema has been trimmed and its idempotent
                // flag set, so 'help' output reflects those edits.
                seen.Add(op);
            }
            var names = new List<string>();
            foreach (JObject o in seen) names.Add((string)o["op"]);
            // 'help' is appended last, so ops "list" and "set" give the enum ["list", "set",
            // "help"].
            names.Add("help");
            // Every op's own fields follow `op`. `ops` (op 'help' only) selects which ops
            // to describe; the union below serves engines that do not apply a schema
            // chosen by a required enum.
            var props = new JObject
            {
                ["revitInstanceId"] = Int(PidDesc),
                ["op"] = StrEnum("The operation. 'help' describes the others.", names.ToArray())
            };
            foreach (var p in shared.Properties()) props[p.Name] = p.Value;
            // `ops` is written after the shared properties, so this definition wins if a shared
            // property has the same name.
            props["ops"] = Arr("string", "op 'help' only: the ops to describe (default all).");
            // Names that already have a top-level definition are kept out of the union, so the
            // per-op stubs and copies of shared fields never reach it.
            var reserved = new HashSet<string>(StringComparer.Ordinal) { "op", "ops", "revitInstanceId" };
            foreach (var p in shared.Properties()) reserved.Add(p.Name);
            // fieldTypes gathers, per field name, every JSON type any op declares for it.
            // fieldOrder keeps first-seen order, so merged properties appear in the order the ops
            // list them.
            var fieldTypes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var fieldOrder = new List<string>();
            foreach (JObject op in seen)
            {
                // An op with no inputSchema or no properties object contributes no fields here.
                var opProps = (op["inputSchema"] as JObject)?["properties"] as JObject ?? new JObject();
                foreach (var kv in opProps)
                {
                    if (reserved.Contains(kv.Key)) continue;
                    HashSet<string> types;
                    if (!fieldTypes.TryGetValue(kv.Key, out types))
                    {
                        types = new HashSet<string>(StringComparer.Ordinal);
                        fieldTypes[kv.Key] = types;
                        fieldOrder.Add(kv.Key);
                    }
                    // Only a type given as a string, or as an array of strings, is recorded. A
                    // field with no type, or a type of another form, adds nothing but is still
                    // listed.
                    var t = (kv.Value as JObject)?["type"];
                    if (t is JArray ja) { foreach (JToken v in ja) if (v.Type == JTokenType.String) types.Add((string)v); }
                    else if (t != null && t.Type == JTokenType.String) types.Add((string)t);
                }
            }
            foreach (var fieldName in fieldOrder)
            {
                if (props[fieldName] != null) continue;
                var types = fieldTypes[fieldName];
                // Only the type survives the merge; descriptions, enums and items of per-op fields
                // stay in each op's own schema, which 'help' returns.
                var fieldSchema = new JObject();
                // Worked case: "count" typed "integer" in one op and ["string", "integer"] in
                // another gives {"type": ["integer", "string"]}. One type gives a plain string,
                // and no type leaves {}, which accepts any value.
                if (types.Count == 1)
                    foreach (string t in types) fieldSchema["type"] = t;
                else if (types.Count > 1)
                {
                    var sorted = new List<string>(types);
                    // Ordinal sorting keeps the type array the same whatever order the ops
                    // declared the types in.
                    sorted.Sort(StringComparer.Ordinal);
                    fieldSchema["type"] = new JArray(sorted.ToArray());
                }
                props[fieldName] = fieldSchema;
            }
            // Only `op` is named to Schema. The merged fields stay unnamed because each one
            // belongs to some ops only.
            var inputSchema = Schema(props, "op");
            inputSchema["additionalProperties"] = true;
            // readOnly and destructive describe the whole tool, not each op. The timeout passed is
            // the maximum found above.
            var entry = Entry(name,
                description + " Put the op's own fields beside `op`. op 'help' (optionally with ops:[…]) returns each op's fields; an argument error returns them too.",
                readOnly, destructive, inputSchema, timeout, null, ToolGate.None);
            // The processed op list is attached after Entry builds the entry, so the per-op
            // schemas and idempotent flags travel with it.
            entry[OpsKey] = seen;
            return entry;
        }

        // The per-op fields recorded on a consolidated entry.
        public static IReadOnlyList<JObject> OpsOf(string toolName)
        {
            // An unknown tool name yields an empty list, never null; a known one returns the
            // stored list itself, typed read-only, not a copy.
            List<JObject> ops;
            return _opsByName.Value.TryGetValue(toolName, out ops)
                ? ops
                : (IReadOnlyList<JObject>)Array.Empty<JObject>();
        }

        /// <summary>
        /// Array schema whose items follow a full item schema, for arrays of objects; Arr takes
        /// only an item type name.
        /// </summary>
        private static JObject ArrObj(JObject itemSchema, string description)
        {
            return new JObject { ["type"] = "array", ["description"] = description, ["items"] = itemSchema };
        }

        /// <summary>
        /// Object schema that accepts any keys but requires every value to be a string.
        /// </summary>
        private static JObject Dict(string description)
        {
            return new JObject
            {
                ["type"] = "object",
                ["description"] = description,
                ["additionalProperties"] = new JObject { ["type"] = "string" }
            };
        }

        /// <summary>
        /// Sets the description on the schema passed in, overwriting any existing one, and returns
        /// that same object. Callers pass a freshly built schema, so no shared instance is changed.
        /// </summary>
        private static JObject WithDesc(JObject schema, string description) { schema["description"] = description; return schema; }

        /// <summary>
        /// Full input schema for a model query: the instance id, every filter field, then the
        /// document selectors. Only revitInstanceId is named to Schema.
        /// </summary>
        private static JObject QueryModelSchema()
        {
            var props = new JObject { ["revitInstanceId"] = Int(PidDesc) };
            // Filter values are deep-cloned into this schema, so later edits to either object stay
            // separate.
            foreach (var p in QueryModelFilterProperties().Properties()) props[p.Name] = p.Value.DeepClone();
            props["document"] = Str(DocDesc);
            props["familyDocument"] = Str(FamilyDocOnGenericDesc);
            return Schema(props, "revitInstanceId");
        }

        /// <summary>
        /// Returns a new object on each call, so callers can embed or change the filter fields
        /// without touching another schema's copy.
        /// </summary>
        private static JObject QueryModelFilterProperties()
        {
            return new JObject
            {
                ["searchScope"] = StrEnum("Which views to search.", new[] { "CurrentView", "AllViews", "SpecificView" }, "AllViews"),
                ["viewId"] = Int("Required when searchScope = SpecificView. Revit ElementId of the target view."),
                ["includeOutsideViewRange"] = Bool("Floor/area plan scope only (CurrentView or SpecificView). Revit's view collector also returns elements the plan does not draw because they lie wholly above its Top or below its View Depth; those are left out by default and listed in a kind=OutsideViewRange warning. true keeps them in the results (still listed in the warning). Family instances between View Depth and Bottom are always kept and listed in a kind=BelowBottomClip warning (Revit probably does not draw them there)."),
                ["selectedOnly"] = Bool("If true, restrict results to the user's current Revit selection."),
                ["maxResults"] = IntOrAll("Maximum element IDs to return. Note the default: 0 returns the analysis summary (counts/breakdowns) with no element ids — a positive value (e.g. 100) returns that many ids, and \"all\" returns every match. Same three-way meaning as the maxResults on the list tools (list_circuits, list_views, ...): 0 = counts only, N = that many, \"all\" = no cap."),
                ["elementInclusionMode"] = StrEnum("Whether to match placed instances, their types, or both.", new[] { "InstancesOnly", "TypesOnly", "TypesAndInstances" }, "InstancesOnly"),
                ["categories"] = Arr("string", "BuiltInCategory enum names, e.g. OST_Walls, OST_Rooms. AND-combined with other filters; the list itself OR-combines categories."),
                ["elementNameFilters"] = Arr("string", "Partial, case-insensitive name match against Element.Name. OR-combined."),
                ["familyNameFilters"] = Arr("string", "Partial, case-insensitive match against FamilyInstance.Symbol.FamilyName or ElementType.FamilyName. OR-combined."),
                ["levelNameFilters"] = Arr("string", "Partial, case-insensitive match against the level the element belongs to. OR-combined. Matched against the level names of the document being queried — with linkInstanceId that is the LINK's level names, which commonly differ from the host's (a link whose levels are 'Level 1/2/3' vs a host using 'L1/L2/L3'). A filter that matches no level name there can only exclude everything, so the response then carries a `warnings` entry (kind=LevelNameFilterMatchedNothing) listing availableLevelNames instead of just returning 0 elements."),
                ["parameterFilters"] = ArrObj(ParameterFilterSchema(), "Per-parameter rules; all AND-combined with each other and with other filters."),
                ["boundingBox"] = WithDesc(BoundingBoxSchema(), "Spatial filter (Revit's BoundingBoxIs* filters). Corners are in the document's length unit (ft, or m on a metric project — list_documents.lengthUnit), and by default in the HOST project's coordinates even when linkInstanceId is set: the corners are mapped through the link instance's transform for you (a rotated link is handled by hulling all eight transformed corners, so the filter volume is a slight superset). Pass boundingBoxSpace=\"link\" if your corners are already in the linked model's own coordinates."),
                ["boundingBoxFilteringMode"] = StrEnum("How the boundingBox filter matches. Ignored unless boundingBox is supplied.", new[] { "ElementsInside", "ElementsIntersecting" }),
                ["boundingBoxSpace"] = StrEnum("Which coordinate system boundingBox's corners are in. Only meaningful with linkInstanceId; OMIT it for a host-document query (passing \"link\" without a linkInstanceId is an error, not a no-op). 'host' (the behavior when OMITTED): host-project coordinates, mapped into the link for you — this is what you want when the corners came from host bounding boxes or a host view. 'link': the corners are already in the linked model's own coordinates, so no mapping is applied.", new[] { "host", "link" }),
                ["linkInstanceId"] = Int("Optional. ElementId of a RevitLinkInstance to query INSTEAD of the host document. Use to find walls/elements in a linked architectural model. Discover link instances with list_links. View scope and selectedOnly are ignored when set.")
            };
        }

        /// <summary>
        /// Schema for one entry of parameterFilters; all three fields are named to Schema, since a
        /// rule needs a parameter, a comparison and a value.
        /// </summary>
        private static JObject ParameterFilterSchema()
        {
            var props = new JObject
            {
                ["parameterName"] = Str("BuiltInParameter enum name (e.g. WINDOW_HEIGHT), shared parameter GUID, or project parameter name. Revit's own circuit wire parameters (Wire Size / Wire Type pre-2026; the Cable Size / Cable Type / Core Type / per-conductor-size block on Revit 2026+; the conductor counts) and, in ElectroBIM, Revit's main-disconnect parameters are REJECTED here (-32010 ProductOwnedParameter): DorleRa never writes them, so a filter over them matches on a stale value and silently returns the wrong set of elements — the error names the field that holds the real one."),
                ["comparisonType"] = StrEnum("How to compare the parameter to `value`.", new[] { "Equals", "Contains", "StartsWith", "EndsWith", "GreaterThan", "LessThan" }),
                ["value"] = Str("Compared value. A bare number is in the parameter's REPORTING unit — the unit get_element_data reports it in (277 for volts, 1500 for 1500 VA, 45 for degrees, ft or m for lengths) — or give the number with its unit ('1.5 kVA', '3000 mm'). ElementId values as a decimal string; a Yes/No parameter compares \"true\" / \"false\" (or 1 / 0).")
            };
            return Schema(props, "parameterName", "comparisonType", "value");
        }

        /// <summary>
        /// Unlike the parameter filter, neither corner is named to Schema here; what a caller
        /// supplies is checked elsewhere, not by this schema.
        /// </summary>
        private static JObject BoundingBoxSchema()
        {
            var props = new JObject
            {
                ["minXYZ"] = WithDesc(XyzSchema(), "Minimum corner {x,y,z} in project coordinates, in the document's length unit (ft or m)."),
                ["maxXYZ"] = WithDesc(XyzSchema(), "Maximum corner {x,y,z} in project coordinates, in the document's length unit (ft or m).")
            };
            return Schema(props);
        }

        /// <summary>
        /// Describes a set of elements by categories and/or ids and where to look for them. No
        /// field is named to Schema, so the schema accepts an empty object even though the
        /// categories description asks for categories and/or elementIds.
        /// </summary>
        private static JObject ClashSetSchema()
        {
            var props = new JObject
            {
                ["categories"] = Arr("string", "BuiltInCategory names (OST_DuctCurves, OST_PipeCurves, OST_Conduit, OST_CableTray, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_Floors, OST_Ceilings, …). Pass this and/or elementIds."),
                ["elementIds"] = Arr("integer", "Specific elements (ids in ONE document: the host, or the single link in linkInstanceIds). Combined with categories when both are given."),
                ["source"] = StrEnum("Where to look: this project, its links, or both.", new[] { "host", "links", "hostAndLinks" }, "host"),
                ["linkInstanceIds"] = Arr("integer", "Optional with source 'links' / 'hostAndLinks': only these links (list_links). Default every loaded link.")
            };
            return Schema(props);
        }

        /// <summary>
        /// Copies every property of b onto a, replacing same-named ones, and returns a itself: a
        /// {x:1, y:2} merged with b {y:3} becomes {x:1, y:3}. Values are deep-cloned, so b stays
        /// independent of a.
        /// </summary>
        private static JObject Merged(JObject a, JObject b)
        {
            foreach (JProperty p in b.Properties()) a[p.Name] = p.Value.DeepClone();
            return a;
        }
        /// <summary>
        /// Returns a bare property bag of connector fields, not wrapped in Schema, for the caller
        /// to wrap or merge.
        /// </summary>
        private static JObject ConnectorSettingsProps()
        {
            // A parameter reference is either a family parameter NAME (a type parameter) or
            // {name, isInstance}. The flow, fixture-unit, coefficient and load fields can only
            // be linked under their flowConfiguration / lossMethod.
            var parameter = new JObject
            {
                ["type"] = new JArray("string", "object"),
                ["description"] = "The family parameter's name, or {name, isInstance}. Created (type parameter unless isInstance) when missing, holding the connector's current value in every type."
            };
            // props is the schema behind linkTo. Its keys are the base quantity names (flow,
            // pressureDrop, apparentLoad), not the unit-suffixed input names.
            var props = new JObject();
            // Each of the fifteen names gets its own deep copy of the parameter-reference schema,
            // so changing one entry leaves the others alone.
            foreach (var p in new[] { "diameter", "width", "height", "flow", "fixtureUnits", "flowFactor",
                "lossCoefficient", "pressureDrop", "voltage", "poles", "apparentLoad", "powerFactor",
                "loadClassification", "motor", "description" }) props[p] = parameter.DeepClone();

            // Each size, flow and pressure quantity is offered in several units (inches, mm or the
            // connector's own unit). None is named required here, so choosing exactly one is left
            // to the descriptions and to whatever reads the arguments.
            var inputs = new JObject
            {
                ["diameterInches"] = Num("Round size (or diameterMm, or diameter)."),
                ["diameterMm"] = Num("Round size in mm."),
                // In the connector's own size unit (in, or mm on a metric family) — the
                // number a read reports as diameter.value — or a string with its unit.
                ["diameter"] = NumOrStr("Round size in the connector's size unit (in, or mm on a metric family) — the number a read reports as diameter.value — or a string with its unit (\"3/4 in\", \"20 mm\"). One of diameterInches / diameterMm / diameter."),
                ["widthInches"] = Num("Rectangular width (or widthMm, or width)."),
                ["widthMm"] = Num("Rectangular width in mm."),
                ["width"] = NumOrStr("Rectangular width in the connector's size unit (in or mm), as a read reports it, or a string with its unit. One of widthInches / widthMm / width."),
                ["heightInches"] = Num("Rectangular height (or heightMm, or height)."),
                ["heightMm"] = Num("Rectangular height in mm."),
                ["height"] = NumOrStr("Rectangular height in the connector's size unit (in or mm), as a read reports it, or a string with its unit. One of heightInches / heightMm / height."),
                ["flowDirection"] = StrEnum("Pipe and duct.", new[] { "in", "out", "bidirectional" }),
                ["description"] = Str("The connector's Connector Description (e.g. 'Hot Water', 'Gas') — how a placed element's ports are told apart."),
                ["flowConfiguration"] = StrEnum("Pipe and duct: how the flow is found. calculated (from what is downstream), preset (the flow given here: an air terminal, a fixture with a known GPM), system (flowFactor × the system's flow), fixtureUnits (pipe: a plumbing fixture's fixture units). Implied when omitted: fixtureUnits by fixtureUnits, system by flowFactor, preset by a flow value.", new[] { "calculated", "preset", "system", "fixtureUnits" }),
                ["flowCfm"] = Num("Duct: the flow in CFM (or flowLitersPerSecond)."),
                ["flowGpm"] = Num("Pipe: the flow in US GPM (or flowLitersPerSecond)."),
                ["flowLitersPerSecond"] = Num("Pipe or duct: the flow in L/s."),
                ["fixtureUnits"] = Num("Pipe: fixture units (what Revit sizes plumbing from)."),
                ["flowFactor"] = Num("Pipe or duct, flowConfiguration system: this connector's share of the system flow."),
                ["lossMethod"] = StrEnum("Pipe and duct: notDefined, coefficient (lossCoefficient), specificLoss (a fixed pressure drop), table (pipe: K coefficient from the fitting table). Implied by lossCoefficient / a pressure drop.", new[] { "notDefined", "coefficient", "specificLoss", "table" }),
                ["lossCoefficient"] = Num("Pipe (K) or duct loss coefficient."),
                ["pressureDropPsi"] = Num("Pipe, lossMethod specificLoss: pressure drop in psi (or pressureDropKilopascals)."),
                ["pressureDropKilopascals"] = Num("Pipe: pressure drop in kPa."),
                ["pressureDropInchesOfWater"] = Num("Duct, lossMethod specificLoss: pressure drop in in. w.g. (or pressureDropPascals)."),
                ["pressureDropPascals"] = Num("Duct: pressure drop in Pa."),
                ["voltage"] = Num("Electrical: volts."),
                ["poles"] = Int("Electrical: 1, 2 or 3."),
                ["apparentLoadVA"] = Num("Electrical: apparent load in VA."),
                ["powerFactor"] = Num("Electrical: 0 < pf ≤ 1."),
                ["loadClassification"] = Str("Electrical: a load classification by name, as the family has them (e.g. 'Lighting', 'Power', 'HVAC', 'Other')."),
                ["motor"] = Bool("Electrical: the Load Sub-Classification Motor flag."),
                ["primary"] = Bool("true makes it the family's PRIMARY connector of its domain (what a placed element reports first and sizes by). A connector stops being primary only when another is made primary."),
                ["linkedConnectorId"] = Int("Pipe and duct: the connector the flow passes through to (inlet ↔ outlet of a coil, valve or pump), so a system continues through the element; 0 unlinks."),
                ["linkTo"] = WithDesc(Schema(props), "Link connector fields to family parameters (the Associate Family Parameter button), e.g. {\"diameter\": \"Inlet Diameter\", \"apparentLoad\": \"Load\"}. A flow / fixture-unit / coefficient field can only be linked under its flowConfiguration / lossMethod. Applied last, so a value passed in the same call is what a NEW parameter starts with.")
            };
            return inputs;
        }

        /// <summary>
        /// Property bag for a shape given as a box, a cylinder or a prism. Each nested shape schema
        /// names its own required fields, but nothing here enforces exactly one shape.
        /// </summary>
        private static JObject ShapeProps(JObject extra, bool styled)
        {
            var props = new JObject
            {
                ["box"] = WithDesc(Schema(new JObject { ["min"] = XyzSchema(), ["max"] = XyzSchema() }, "min", "max"), "Opposite corners of an axis-aligned box. Pass exactly one of box, cylinder, prism."),
                ["cylinder"] = WithDesc(Schema(new JObject {
                    ["base"] = WithDesc(XyzSchema(), "Centre of one end."),
                    ["radius"] = NumOrStr("In the document's length unit (ft or m), or a string with its unit."),
                    ["length"] = NumOrStr("In the document's length unit."),
                    ["axis"] = WithDesc(XyzSchema(), "Direction (unitless), default {0,0,1} (up).") }, "base", "radius", "length"), "A cylinder along any axis."),
                ["prism"] = WithDesc(Schema(new JObject {
                    ["points"] = ArrObj(XyStartSchema(), "Plan outline corners (closed automatically), at least 3."),
                    ["bottom"] = NumOrStr("z of its underside, in the document's length unit (ft or m)."),
                    ["top"] = NumOrStr("z of its top, document length unit.") }, "points", "bottom", "top"), "A vertical extrusion of a plan outline.")
            };
            // extra is copied after the built-in shapes, so an extra property with the same name
            // replaces the built-in one.
            foreach (KeyValuePair<string, JToken> p in extra) props[p.Key] = p.Value;
            // The styling fields are added after extra, so with styled true they replace any
            // same-named property from extra.
            if (styled)
            {
                props["subcategory"] = Str("A subcategory of the family's category (as Object Styles names it).");
                props["material"] = Str("A material by name, already in the family.");
                props["visibleParameter"] = Str("A Yes/No family parameter that switches it on and off.");
            }
            return props;
        }

        /// <summary>
        /// Property bag of the common sweep fields for a penetration check, with the caller's extra
        /// fields added last.
        /// </summary>
        private static JObject PenetrationScope(JObject extra)
        {
            var props = new JObject
            {
                ["document"] = Str(DocDesc),
                ["elementIds"] = Arr("integer", "The pipes / ducts / conduits / cable trays to check. Default: every one of `categories` (on `levelId`)."),
                ["categories"] = Arr("string", "BuiltInCategory names to sweep when elementIds is not given. Default OST_PipeCurves, OST_DuctCurves, OST_Conduit, OST_CableTray."),
                ["levelId"] = Int("Only runs on this reference level."),
                ["hosts"] = Arr("string", "What they pass through: any of walls, floors, roofs. Default walls and floors."),
                ["includeLinks"] = Bool("Also find walls / floors / roofs in loaded Revit links. Default true."),
                ["dryRun"] = Bool("true lists the penetrations and what would be done, changing nothing."),
                ["maxResults"] = Int("Most penetrations to handle in one call (default 200; the rest are counted).")
            };
            // A same-named property in extra replaces the common definition, so a caller can
            // reword or retype a default such as maxResults.
            foreach (KeyValuePair<string, JToken> p in extra) props[p.Key] = p.Value;
            return props;
        }

        // One corner of a shape's plan outline: a number, or a string that carries its unit.
        private static JObject XyStartSchema()
        {
            // Each coordinate accepts a number or a string; there is no z, because the prism takes
            // its heights from bottom and top.
            var props = new JObject
            {
                ["x"] = new JObject { ["type"] = new JArray("number", "string") },
                ["y"] = new JObject { ["type"] = new JArray("number", "string") }
            };
            // Both x and y are named, so a corner missing either one does not match the schema.
            return Schema(props, "x", "y");
        }
    }
}
