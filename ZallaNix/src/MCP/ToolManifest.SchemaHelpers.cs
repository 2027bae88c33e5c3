/*
 * Builds the JSON Schema fragments and per-tool manifest records of the ToolManifest partial class
 * as Newtonsoft JObject trees. Entry assembles one tool's record from its name, description,
 * behaviour flags and schemas, and derives the title through TitleFor. Input-side helpers (Schema,
 * Str, Int, Bool, Num, Arr, StrEnum and the *Arg builders) always carry a description. Output-side
 * helpers (Out, OutTyped and its wrappers, OutArr, OutNullable) add a description only when one is
 * given. Composite builders such as CircuitOut, FieldOut, SlotSummaryOut and DescribeOut combine
 * these into shapes that several tools share. Most helpers build a new JObject on each call, but
 * WithOut, OutNullable and DescribeOut change the object passed in.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Metadata (name, description, input schema, readOnly/destructive/openWorld) for every
    /// tool this MCP server exposes, returned by the MCP <c>tools/list</c> method.
    /// </summary>
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Human-facing name for a snake_case tool name: each word is capitalised, or taken
        /// from _titleCasing when it has a fixed spelling there.
        /// </summary>
        private static string TitleFor(string name)
        {
            // A null or empty name comes back unchanged, so Entry's title is then null or empty
            // rather than an exception being raised.
            if (string.IsNullOrEmpty(name))
                return name;

            var words = new List<string>();
            // Splitting on '_' gives empty pieces for doubled, leading or trailing underscores.
            // For example, "list__circuits" splits into "list", "", "circuits".
            foreach (string word in name.Split('_'))
            {
                // Empty pieces are skipped so they add no extra spaces, and so word[0] is never
                // read on an empty string.
                if (word.Length == 0)
                    continue;

                string cased;
                // A word found in _titleCasing uses that spelling as is. Any other word has only
                // its first character upper-cased (culture-invariant) and the rest kept. For
                // example, "list_circuits" becomes "List Circuits" unless _titleCasing has an
                // entry for either word.
                words.Add(_titleCasing.TryGetValue(word, out cased)
                    ? cased
                    : char.ToUpperInvariant(word[0]) + word.Substring(1));
            }
            // Words are joined with single spaces. A name made only of underscores yields an empty
            // title.
            return string.Join(" ", words);
        }

        /// <summary>
        /// Builds one manifest entry.
        /// </summary>
        private static JObject Entry(
            string name,
            string description,
            bool readOnly,
            bool destructive,
            JObject inputSchema,
            double timeoutSeconds = 0,
            JObject outputSchema = null,
            ToolGate gate = ToolGate.None)
        {
            // openWorld is always false here. idempotent is derived: every read-only tool is
            // idempotent, and a write tool is idempotent only when its name is in
            // _idempotentWriteTools. For example, readOnly=false with the name absent from that
            // set gives idempotent=false.
            var entry = new JObject
            {
                ["name"] = name,
                ["title"] = TitleFor(name),
                ["description"] = description,
                ["inputSchema"] = inputSchema,
                ["readOnly"] = readOnly,
                ["destructive"] = destructive,
                ["idempotent"] = readOnly || _idempotentWriteTools.Contains(name),
                ["openWorld"] = false
            };

            // The optional keys below are written only when they carry something, so an absent key
            // means "not set" to whoever reads the manifest.
            if (outputSchema != null)
                entry["outputSchema"] = outputSchema;

            // A timeoutSeconds of 0 (the default) or less leaves the key out entirely.
            if (timeoutSeconds > 0)
                entry["timeoutSeconds"] = timeoutSeconds;

            // The gate is stored under GateKey as its underlying integer value. ToolGate.None, the
            // default, writes nothing.
            if (gate != ToolGate.None)
                entry[GateKey] = (int)gate;

            return entry;
        }

        private static JObject WithOut(JObject baseSchema, JObject extraProperties)
        {
            // Precondition: baseSchema must already hold a "properties" object, such as the one
            // Out builds. The cast reads it in place, so the additions go straight into
            // baseSchema.
            var properties = (JObject)baseSchema["properties"];
            // A key already in the base properties is replaced by the extra one of the same name.
            // The caller gets back the same instance it passed, now extended.
            foreach (KeyValuePair<string, JToken> property in extraProperties)
                properties[property.Key] = property.Value;
            return baseSchema;
        }

        private static JObject Out(JObject properties, params string[] required)
        {
            // Required names are copied in the order given. Passing none gives an empty "required"
            // array. Unlike Schema, output objects set no additionalProperties, so extra keys are
            // allowed.
            var requiredArray = new JArray();
            foreach (string name in required)
                requiredArray.Add(name);

            return new JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = requiredArray
            };
        }

        /// <summary>
        /// An output schema of the given type, with a description only when one is given.
        /// </summary>
        private static JObject OutTyped(string type, string description)
        {
            // The description is added only when it is non-null and non-empty. This is why the
            // wrappers below default to "", which yields a bare {type} schema.
            var schema = new JObject { ["type"] = type };
            if (!string.IsNullOrEmpty(description))
                schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Each of these wrappers fixes one JSON type and passes the optional description through
        /// to OutTyped.
        /// </summary>
        private static JObject OutInt(string description = "") =>
            OutTyped("integer", description);

        private static JObject OutStr(string description = "") =>
            OutTyped("string", description);

        private static JObject OutBool(string description = "") =>
            OutTyped("boolean", description);

        private static JObject OutNum(string description = "") =>
            OutTyped("number", description);

        private static JObject OutNumOrStr(string description = "")
        {
            // Starts from OutTyped to get its description handling, then replaces the single type
            // with ["number","string"]. A value may therefore be either.
            JObject schema = OutTyped("string", description);
            schema["type"] = new JArray("number", "string");
            return schema;
        }

        private static JObject OutArr(JObject items, string description = "")
        {
            // The items schema is attached as given, after the type and the optional description.
            JObject schema = OutTyped("array", description);
            schema["items"] = items;
            return schema;
        }

        /// <summary>
        /// Widens a single-typed output schema so that it also admits null.
        /// </summary>
        private static JObject OutNullable(JObject schema)
        {
            // Reads the existing "type" as a single string and pairs it with "null". For example,
            // OutInt("x") becomes {type:["integer","null"], description:"x"}. The schema passed in
            // is changed and returned.
            schema["type"] = new JArray((string)schema["type"], "null");
            return schema;
        }

        /// <summary>
        /// The circuit identity entry shared by every circuit-returning output.
        /// </summary>
        private static JObject CircuitOut() => Out(new JObject
            {
                ["circuitId"] = OutInt(), ["systemType"] = OutStr("Revit ElectricalSystemType."),
                ["circuitNumber"] = OutStr(), ["connectedToPanel"] = OutBool("Whether a panel actually feeds it."),
                ["panelId"] = OutNullable(OutInt("Null when unassigned.")), ["panelName"] = OutNullable(OutStr("Null when unassigned.")),
                ["name"] = OutStr(), ["elementCount"] = OutInt(),
                ["elementIds"] = OutArr(new JObject { ["type"] = "integer" },
                    "Omitted by list_circuits unless detail='complete'; always present on single-circuit results.")
            }, new[] { "circuitId", "connectedToPanel" });

        /// <summary>
        /// The field shape every describe_* outputSchema shares. Option `value` is omitted
        /// when it equals `label`, so it is not required.
        /// </summary>
        private static JObject FieldOut()
        {
            // A new properties object is built on every call, so each describe_* output schema
            // gets its own copy of the field shape.
            var properties = new JObject();
            properties["key"] = OutStr("Pass this to the matching set_* tool.");
            properties["label"] = OutStr("The dialog's caption for the field. fieldShape:'full' only — 'lean' drops it.");
            properties["unit"] = OutStr("The fixed unit the value is reported and written in; the value is then a number.");
            properties["value"] = OutNumOrStr("fieldShape:'lean' only: the raw value, flattened out of `current` — a number in `unit` when the field has one. Always present in that shape (possibly an empty string), so there is no fall-back rule.");
            properties["display"] = OutStr("fieldShape:'lean' only: the display string, present only where it differs from `value` (a mode label such as \"Calculated\" over a resolved number).");
            // Inside the nested `current` object only `label` is required. `value` may be left
            // out, as its description explains.
            properties["current"] = Out(new JObject
            {
                ["label"] = OutStr(), ["value"] = OutNumOrStr("A number in `unit` when the field has one; otherwise omitted when identical to label.")
            }, "label");
            properties["kind"] = OutStr("Enum|Text|Number|Bool|Calculated|ReadOnly.");
            properties["editable"] = OutBool();
            properties["lockedReason"] = OutStr();
            properties["allowFreeText"] = OutBool();
            properties["revitParameter"] = OutStr();
            properties["hasSideEffects"] = OutBool();
            // Each option object requires only `label`. `value` and `isDefault` are optional.
            properties["options"] = OutArr(Out(new JObject
            {
                ["label"] = OutStr(), ["value"] = OutStr("Omitted when identical to label."),
                ["isDefault"] = OutBool()
            }, "label"), "Choice fields, edit tier only. Unaffected by fieldShape.");
            // `key` is the only required property because it is the one key the 'full' shape
            // ({key, label, current}) and the 'lean' shape ({key, value}) both always carry.
            return Out(properties, "key");
        }

        /// <summary>
        /// Only totalSlots, freePoles and isFull are required. The other counts and ratios may be
        /// absent; for example, poleUtilization is left out when the slot count is unknown.
        /// </summary>
        private static JObject SlotSummaryOut() => Out(new JObject
            {
                ["totalSlots"] = OutInt(), ["usedPoles"] = OutInt(), ["freePoles"] = OutInt(),
                ["circuitPoles"] = OutInt(), ["sparePoles"] = OutInt(), ["spacePoles"] = OutInt(),
                ["circuitCount"] = OutInt(), ["spareCount"] = OutInt(), ["spaceCount"] = OutInt(),
                ["freeSlots"] = OutArr(new JObject { ["type"] = "integer" }), ["poleUtilization"] = OutNum("usedPoles / totalSlots as a RATIO (0.643, not 64.3%). Omitted when the slot count is unknown."),
                ["largestBreakerPolesThatFit"] = OutInt("This, NOT freePoles, decides whether a multi-pole breaker fits: the longest run of free slots along this equipment's own slot stride."),
                ["largestBreakerPolesThatFitIsUpperBound"] = OutBool("Present (true) when slotStride is 0 — the layout could not be learned from this equipment's own circuits, so the figure assumes consecutive slots and a two-column panelboard stepping 1,3,5 fits less."),
                ["largestBreakerPolesThatFitIfTwoColumn"] = OutInt(
                    "The same measure read as a TWO-COLUMN panelboard (stride 2). Present only alongside "
                    + "largestBreakerPolesThatFitIsUpperBound, and only when it differs — together the two "
                    + "are the range the real answer lies in, e.g. an empty 42-slot panel reports 42 (if "
                    + "consecutively numbered) and 21 (if two-column). There is deliberately no guess "
                    + "between them: no parameter on the equipment says which layout it is, and a wrong "
                    + "halving would turn into \"won't fit\" for a breaker that fits."),
                ["slotStride"] = OutInt("How a multi-pole breaker steps through slots on THIS equipment, learned from its own circuits: 2 = two-column panelboard (1,3,5), 1 = consecutive (1,2,3), 0 = unknown."),
                ["isFull"] = OutBool()
            }, "totalSlots", "freePoles", "isFull");

        /// <summary>
        /// The caller's description applies to the array as a whole. Each slot item requires slot,
        /// label and graphic. group, file and type are optional or may be null.
        /// </summary>
        private static JObject GraphicsOut(string description) => OutArr(Out(new JObject
            {
                ["slot"] = OutStr("Slot key — pass this to the matching list_*_graphics / set_*_graphics tool."),
                ["label"] = OutStr(),
                ["group"] = OutNullable(OutStr("Null on a slot that has no graphic groups.")),
                ["graphic"] = OutStr("'Default' when the slot takes the project/family default."),
                ["file"] = OutStr("Family file behind the graphic; absent while the slot is unset."),
                ["type"] = OutStr("Family type within the graphic; 'Default' when unset.")
            }, "slot", "label", "graphic"), description);

        /// <summary>
        /// A load row requires loadId, set and name. quantity, active and inactiveReason are
        /// described as placed-panel only, so they are left optional.
        /// </summary>
        private static JObject PanelLoadRowOut() => Out(new JObject
            {
                ["loadId"] = OutStr("Row handle, e.g. 'panel:2' / 'family:1'."), ["set"] = OutStr("Which set the row belongs to: panel | family."),
                ["name"] = OutStr("Row name."), ["standbyLoad"] = OutNum("Standby load in amperes."), ["alarmLoad"] = OutNum("Alarm load in amperes."),
                ["order"] = OutInt("Display order within the set."),
                ["editable"] = OutArr(new JObject { ["type"] = "string" }, "Which fields this row accepts."),
                ["quantity"] = OutInt("Placed panel only: how many of this load are on the panel."),
                ["active"] = OutBool("Placed panel only: quantity > 0, i.e. the battery calc counts it."),
                ["inactiveReason"] = OutStr("Placed panel only: why a quantity-0 row is skipped.")
            }, "loadId", "set", "name");

        /// <summary>
        /// The common describe* output shape: <paramref name="collectionKey"/> holds one row per
        /// target built by <paramref name="identity"/>.
        /// </summary>
        private static JObject DescribeOut(JObject identity, string collectionKey, params string[] rowRequired)
        {
            // These three properties are written into the caller's identity object, which becomes
            // the row's properties. That object is therefore changed by this call.
            identity["fields"] = OutArr(FieldOut(), "The editable field set for this target.");
            identity["fieldKeysNotApplicable"] = OutArr(new JObject { ["type"] = "string" },
                "Requested keys that do not apply to THIS target (a transformer field on a panel), so they have no value to report.");
            identity["defaultsOmitted"] = OutInt("With includeDefaults:false, how many of THIS target's fields were at their default.");

            // The row's required list is the caller's names plus "fields". For example,
            // rowRequired {"panelId"} gives ["panelId","fields"].
            var required = new List<string>(rowRequired) { "fields" };
            // The row schema uses the extended identity object directly as its properties.
            var row = Out(identity, required.ToArray());

            // The envelope's array property is named by collectionKey, so each describe tool
            // chooses its own collection name. Only count and that collection are required; the
            // echo and warning keys are optional.
            return Out(new JObject
            {
                ["count"] = OutInt("Rows returned."), ["totalCount"] = OutInt("Targets that resolved, before maxResults."),
                ["detail"] = OutStr("The tier this payload was built at: standard | complete | edit."),
                ["fieldShape"] = OutStr("Echoed only when 'lean' was asked for."),
                ["fieldKeys"] = OutArr(new JObject { ["type"] = "string" }, "Echoed when a projection was asked for."),
                ["includeDefaults"] = OutBool("Echoed only when false."),
                ["fieldKeysAlreadyPresent"] = OutArr(new JObject { ["type"] = "string" },
                    "Requested keys that name a top-level identity key rather than a field. Request-level, so reported once."),
                ["warnings"] = OutArr(new JObject { ["type"] = "string" },
                    "Revit warnings the read raised and auto-dismissed (e.g. an overloaded circuit). They describe the model's current state; the read itself changed nothing."),
                [collectionKey] = OutArr(row, "One row per target.")
            }, "count", collectionKey);
        }

        /// <summary>
        /// additionalProperties:false makes a misspelt argument key a schema error rather than
        /// something silently ignored. revitInstanceId is never listed as required.
        /// </summary>
        private static JObject Schema(JObject properties, params string[] required)
        {
            // "revitInstanceId" is filtered out even when a caller lists it. For example,
            // Schema(props, "panelId", "revitInstanceId") yields required ["panelId"]. Every other
            // name is kept in order.
            var requiredArray = new JArray();
            foreach (string property in required)
                if (property != "revitInstanceId")
                    requiredArray.Add(property);

            // additionalProperties:false is set on every input object built here. With no required
            // names, the array is empty and every property is optional.
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = requiredArray,
                ["additionalProperties"] = false
            };
        }

        /// <summary>
        /// A string argument with a description and no other constraint.
        /// </summary>
        private static JObject Str(string description)
        {
            return new JObject
            {
                ["type"] = "string",
                ["description"] = description
            };
        }

        private static JObject StrEnum(string description, string[] values, string dflt = null)
        {
            // Enum values are copied in the order given, which is the order the schema lists them.
            var valuesArray = new JArray();
            foreach (string value in values)
                valuesArray.Add(value);

            var schema = new JObject
            {
                ["type"] = "string",
                ["description"] = description,
                ["enum"] = valuesArray
            };
            // The default is written only when dflt is non-null and is not checked against values
            // here. Callers in this file pass defaults taken from their own lists ("compact",
            // "standard", "full").
            if (dflt != null)
                schema["default"] = dflt;

            return schema;
        }

        /// <summary>
        /// The `fields` map a set_* tool applies, described in terms of the matching describe_* tool.
        /// </summary>
        private static JObject FieldsArg(string describeToolName) =>
            Dict("Map of { fieldKey: value }. Each value may be the UI LABEL or the RAW value; matching is case-insensitive and IGNORES WHITESPACE, so a label can be passed back exactly as "
                 + describeToolName + " reported it without counting spaces. That matters because some option lists are fixed-width table rows built for a dropdown — the wire/conductor rows, and the NEC rule labels that pad a code reference out to a column — and their padding is not a stable string. For those you may also pass just ONE COLUMN, e.g. \"(2) 250kcmil\" instead of the whole conductor row, provided it identifies exactly one option; when it matches several, the error lists those candidates rather than guessing. Get valid keys and values from "
                 + describeToolName + ".");

        /// <summary>
        /// `response` controls how much of the describe_* payload a successful call carries back.
        /// </summary>
        private static JObject ResponseArg(string fullClause) =>
            StrEnum("How much to return on SUCCESS. 'compact' (DEFAULT): the target's identifying fields plus the `applied` summary and any recalc/warning signals — everything needed to verify the write landed. 'full': ALSO re-describes " + fullClause + ", which is a large payload to pay on every write when you are looping over many. Validation is unaffected either way: an invalid value still fails the whole call and echoes the valid options in error.data, so nothing you need in order to correct a bad value depends on asking for 'full'.", new[] { "compact", "full" }, "compact");

        /// <summary>
        /// Which tier a describe_* call reports at: standard, complete or edit.
        /// </summary>
        private static JObject DetailArg(string standardClause) =>
            StrEnum("How much to return. Fields that don't apply to this element (e.g. Feeder 2 on a single-feed panel, transformer fields on a panel) are omitted at EVERY tier. 'standard' (default): " + standardClause + " — a lean readout: each field is just {key, label, unit?, current}, no option lists and no graphics block. 'complete': adds the remaining sections plus the current graphics block (same lean per-field shape) — a full state readout. 'edit': adds the per-field EDIT METADATA (kind, editable, allowFreeText, lockedReason, revitParameter, hasSideEffects) AND each choice field's valid options — use right before changing a value (set_* also echoes valid options on a bad value). In any {label,value} pair, `value` is omitted when identical to `label` (fall back to label). Labels are TRIMMED on the way out — several option lists are fixed-width dropdown rows (the wire/conductor table, the NEC rule labels) whose trailing padding varies by row — and set_* matches them ignoring whitespace, so a label read here can be passed straight back.", new[] { "standard", "complete", "edit" }, "standard");

        /// <summary>
        /// The `fieldKeys` projection, shared by every tool that takes one.
        /// </summary>
        private static JObject FieldKeysArg(string describeToolName) =>
            Arr("string", "Optional projection: return ONLY these fields, by their `key`. Everything else is skipped, which is also why it is faster — the option lists of the fields you did not ask for are never built. A survey that needs four values per element costs four fields instead of the whole field set. The keys are the `key` values from a `fields` entry; matching is case-insensitive. Because naming a key is an explicit request, a projection also overrides the standard tier's hidden sections and includeDefaults: a key listed here comes back even when it is section-hidden or sitting at its default. A key that does not apply to this particular element (a transformer field on a panel, Feeder 2 on a single-feed panel) has no value to report, so it is absent from `fields` and listed in `fieldKeysNotApplicable` instead. The payload's own top-level identity keys (panelId / panelName / circuitNumber / instanceId and the like) are accepted here too and reported in `fieldKeysAlreadyPresent` — they are in every response already, so listing one next to the values a survey wants is not an error. An unrecognized key IS an error (-32602 UnknownFieldKeys) carrying the valid keys in error.data.validFieldKeys, rather than a silently short response. Omit the argument (or pass an empty array) for the whole field set — call " + describeToolName + " without it once to learn the keys.");

        /// <summary>
        /// The batched form of a write tool's element id: many elements, one `fields` map,
        /// one undo entry.
        /// </summary>
        private static JObject EditIdsArg(string noun, string singular, string plural) =>
            Arr("integer", "ElementIds of SEVERAL " + noun + "s to give the SAME `fields` values, in one undo entry. Pass one of " + singular + " / " + plural + " / edits. The whole call is a single undo entry, which is the main reason the multi form exists: N separate calls leave N undo entries and no way to tell where a sweep began.");

        /// <summary>
        /// The per-element form: one entry per element, each with its own `fields` map.
        /// </summary>
        private static JObject EditsArg(string noun, string singular, string describeToolName) =>
            ArrObj(Schema(new JObject
            {
                [singular] = Int("ElementId of the " + noun + " this entry edits."),
                ["fields"] = FieldsArg(describeToolName)
            }, singular, "fields"), "Per-" + noun + " values: one entry per " + noun + ", each with its own `fields`. The general form — use it when the " + noun + "s get DIFFERENT values. Cannot be combined with " + singular + " / " + plural_of(singular) + " / fields.");

        /// <summary>
        /// Forms the plural by appending "s" only; for example, "circuitId" becomes "circuitIds".
        /// EditsArg uses it to name the plural argument in its description text.
        /// </summary>
        private static string plural_of(string singular) => singular + "s";

        /// <summary>
        /// The elementIds form for `set_parameter`: one parameter and value for several elements.
        /// </summary>
        private static JObject SetParamIdsArg() =>
            Arr("integer", "ElementIds of SEVERAL elements to give the SAME `parameter` the same `value`, in one undo entry. Pass one of elementId / elementIds / edits. N separate calls leave N undo entries.");

        /// <summary>
        /// The per-element form for `set_parameter`. An entry may carry its own `parameter`;
        /// a top-level `parameter` is the entry's default.
        /// </summary>
        private static JObject SetParamEditsArg() =>
            ArrObj(Schema(new JObject
            {
                ["elementId"] = Int("ElementId of the element this entry writes."),
                ["parameter"] = Str("The parameter for this entry. Optional when a top-level `parameter` names the one every entry uses."),
                ["value"] = Str("This element's value, read the same way as the top-level `value`.")
            }, "elementId", "value"), "A value PER element: one entry per element, in one undo entry. Use it when the elements get DIFFERENT values or different parameters. Cannot be combined with elementId / elementIds / value. The same parameter of the same element listed twice is refused (kind=DuplicateEdit) and nothing is written.");

        /// <summary>
        /// Best-effort versus all-or-nothing, in the same words on every batched tool.
        /// </summary>
        private static JObject StopOnErrorArg(string noun) =>
            Bool("What to do when one " + noun + "'s edit fails. false (default): best effort — that " + noun + " gets an `error` on its row (carrying the per-field errors and their valid options) and the rest of the batch stands. true: the WHOLE batch is rolled back on the first failure, for edits that only make sense together; the response then carries rolledBack:true and every row is marked rolledBack, including the ones that had succeeded. Same choice, and the same reporting, as insert_family_instances_batch.");

        /// <summary>
        /// The integer array is built through Arr. The description names collectionKey and the
        /// singular argument so the text matches the tool it documents.
        /// </summary>
        private static JObject IdsArg(string noun, string collectionKey, string singular)
        {
            return Arr("integer", "ElementIds of SEVERAL " + noun + "s to describe in one call. Each becomes a row in `" + collectionKey + "`. Pass this or " + singular + " (one id) — the response is the same shape either way, so a caller can standardise on this one. Cost scales with the count: each " + noun + " is read individually, so pair it with fieldKeys / fieldShape:'lean' when describing many. An id that does not resolve, or that is the wrong kind of element, is reported in its own bucket rather than failing the call.");
        }

        /// <summary>
        /// IntOrAll lets the value be an integer or a string. The schema accepts any string; only
        /// the description names "all" as the string to pass.
        /// </summary>
        private static JObject DescribeMaxResultsArg(string noun) =>
            IntOrAll("How many " + noun + "s to describe. Default 50. A positive integer caps the list; 0 returns the counts only; \"all\" lifts the cap. When the list is shortened the response says so (`truncated`, `truncatedNote`) and `totalCount` stays true. The cap matters because the payload is per " + noun + ".");

        /// <summary>
        /// A string enum of "full" and "lean", with "full" as the schema default.
        /// </summary>
        private static JObject FieldShapeArg()
        {
            return StrEnum("How much wrapper each field carries. The values are identical either way. 'full' (default): {key, label, current:{label, value?}, unit?} — `label` is the dialog's caption for the field and `current` nests the display string and the raw value. 'lean': {key, value, display?, unit?} — the caption is dropped and `current` is flattened. On a typical panel read, caption plus nesting outweigh the values and 'lean' roughly halves a simple field; the caption is also a constant per key, so across many elements it is pure repetition. Nothing that carries meaning is dropped: `unit` is the fixed unit the value is read and written in (the value is then a number), and `display` keeps the display string wherever it differs from the raw value — a mode label such as \"Calculated\" or \"Fixed\" over a resolved number, which is exactly where a bare key/value map would lose the point. In 'lean', `value` is always present (it can be an empty string on a field whose display string is a mode with nothing resolved behind it), so unlike 'full' — where `value` is omitted when it equals `label` — there is no fall-back rule to apply. Option lists and the edit-tier metadata are unaffected by this argument.", new[] { "full", "lean" }, "full");
        }

        /// <summary>
        /// A plain boolean with no "default" keyword. That the default is true is stated only in
        /// the description text.
        /// </summary>
        private static JObject IncludeDefaultsArg()
        {
            return Bool("Default true. Set false to omit the fields that are sitting at their default, which on a typical panel is a third of them: an unset text field (mounting, enclosure, conduit run id, a description prefix), a zero building angle, or a field whose value is its declared default option — \"Same as phase\" on a neutral, \"Size automatically\" on a ground or conduit, the automatic OCP sizing options, and the \"Default (value)\" / \"Family default (value)\" forms that quote whatever the project or family setting resolves to. Absence then MEANS \"at default\": the response reports `defaultsOmitted` with the count, so a field missing from `fields` is at its default rather than missing from the element. What counts as a default is declared per field rather than guessed from how a value reads, so a real value that happens to look like a default is never hidden — a Revit family type actually named \"Default\" stays in the payload — and a mode label such as \"Calculated\" or \"Set in family\" is kept because it carries the resolved number in current.value. The trade-off runs the other way instead: a field whose registry has not declared a default is simply never dropped. fieldKeys wins over this argument for the keys it names.");
        }

        /// <summary>
        /// An integer argument with a description and no range constraint.
        /// </summary>
        private static JObject Int(string description)
        {
            return new JObject
            {
                ["type"] = "integer",
                ["description"] = description
            };
        }

        /// <summary>
        /// For values that are integers or nothing.
        /// </summary>
        private static JObject NullableInt(string description)
        {
            // The two-element type array lets a JSON null pass where an integer is expected.
            return new JObject
            {
                ["type"] = new JArray("integer", "null"),
                ["description"] = description
            };
        }

        /// <summary>
        /// The breaker and its settings bundled as ONE object.
        /// </summary>
        private static JObject BreakerCurveArg()
        {
            // `leaf` accepts either an integer id or a string. Each of the five settings that
            // follow uses ValueOrNoneSchema with its own label text.
            var properties = new JObject
            {
                ["leaf"] = new JObject
                {
                    ["type"] = new JArray("integer", "string"),
                    ["description"] = "The breaker: a leafId from describe_breaker_curve's catalog, or a name / 'manufacturer series name' words matching exactly one breaker that fits. Omit to keep the stored breaker and change only settings."
                }
            };
            properties["ltDelay"] = ValueOrNoneSchema("Long-time delay");
            properties["stPickup"] = ValueOrNoneSchema("Short-time pickup");
            properties["stDelay"] = ValueOrNoneSchema("Short-time delay");
            properties["i2t"] = ValueOrNoneSchema("I2t (also 'on' / 'off')");
            properties["instPickup"] = ValueOrNoneSchema("Instantaneous pickup");

            // Schema is called with no required names, so `leaf` and every setting are optional,
            // and additionalProperties:false rejects any other key. The description is set
            // afterwards because Schema takes none.
            JObject schema = Schema(properties);
            schema["description"] = "The breaker to select and its settings, e.g. {\"leaf\": 1234, \"ltDelay\": \"4\", \"instPickup\": 10}.";
            return schema;
        }

        /// <summary>
        /// The type array allows either an integer or a string, which is how a count can also be
        /// given as a word.
        /// </summary>
        private static JObject IntOrAll(string description)
        {
            return new JObject
            {
                ["type"] = new JArray("integer", "string"),
                ["description"] = description
            };
        }

        /// <summary>
        /// A boolean argument with a description.
        /// </summary>
        private static JObject Bool(string description)
        {
            return new JObject
            {
                ["type"] = "boolean",
                ["description"] = description
            };
        }

        /// <summary>
        /// A number argument; JSON Schema "number" accepts integers as well as fractions.
        /// </summary>
        private static JObject Num(string description)
        {
            return new JObject
            {
                ["type"] = "number",
                ["description"] = description
            };
        }

        /// <summary>
        /// For a value that may be given either as a number or as a string.
        /// </summary>
        private static JObject NumOrStr(string description)
        {
            // The input-side counterpart of OutNumOrStr. Here the description is always written,
            // even when empty.
            return new JObject
            {
                ["type"] = new JArray("number", "string"),
                ["description"] = description
            };
        }

        /// <summary>
        /// The items schema carries only a type, so array elements get no description or further
        /// constraint.
        /// </summary>
        private static JObject Arr(string itemType, string description)
        {
            return new JObject
            {
                ["type"] = "array",
                ["description"] = description,
                ["items"] = new JObject { ["type"] = itemType }
            };
        }
    }
}
