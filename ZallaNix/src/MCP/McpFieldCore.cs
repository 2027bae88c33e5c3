using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    // ---- describe request shape -----------------------------------------------------------------

    // What a describe_<target> call asked for: detail level, field shape, an optional field-key filter
    // and whether default values are included. Also collects what the filter could not satisfy.
    internal sealed class McpDescribeSpec
    {
        public McpDetailLevel Detail = McpDetailLevel.Standard;
        public McpFieldShape FieldShape = McpFieldShape.Full;
        public bool IncludeDefaults = true;
        public IReadOnlyList<string> FieldKeys;
        public bool InCollection;              // part of a collection; the envelope reports already-present keys

        private List<string> _notApplicable;
        private List<string> _alreadyPresent;
        private int _defaultsOmitted;

        public IReadOnlyList<string> AlreadyPresentKeys => _alreadyPresent;
        public bool HasFieldKeys => FieldKeys != null && FieldKeys.Count > 0;
        public string DetailLabel => Detail.ToString().ToLowerInvariant();

        public void NoteNotApplicable(string key) => (_notApplicable ?? (_notApplicable = new List<string>())).Add(key);
        public void NoteAlreadyPresent(string key) => (_alreadyPresent ?? (_alreadyPresent = new List<string>())).Add(key);
        public void NoteDefaultOmitted() => _defaultsOmitted++;

        public static McpDescribeSpec Parse(JObject args)
        {
            var spec = new McpDescribeSpec
            {
                Detail = FieldEngine.ParseDetail(args?.Value<string>("detail")),
                IncludeDefaults = args?.Value<bool?>("includeDefaults") ?? true,
                FieldShape = ParseFieldShape(args?.Value<string>("fieldShape"))
            };
            JToken keys = args?["fieldKeys"];
            // An explicit JSON null is treated the same as an absent fieldKeys.
            if (keys != null && keys.Type != JTokenType.Null)
            {
                var arr = keys as JArray;
                if (arr == null)
                    throw new McpException(McpErrorCodes.InvalidParams, "fieldKeys must be an array of field-key strings.");
                var list = new List<string>();
                foreach (JToken t in arr)
                {
                    // Non-string entries such as numbers or nulls are rejected rather than
                    // converted, so a caller never matches a key by accident.
                    string key = t != null && t.Type == JTokenType.String ? (string)t : null;
                    if (string.IsNullOrWhiteSpace(key))
                        throw new McpException(McpErrorCodes.InvalidParams, "fieldKeys contains an entry that is not a field-key string. "
                            + "Each entry is a `key` from a describe_* payload's `fields`.");
                    list.Add(key.Trim());
                }
                // An empty array behaves like no filter at all: HasFieldKeys stays false and every
                // field is described.
                if (list.Count > 0) spec.FieldKeys = list;
            }
            return spec;
        }

        private static McpFieldShape ParseFieldShape(string shape)
        {
            if (string.IsNullOrWhiteSpace(shape)) return McpFieldShape.Full;
            switch (shape.Trim().ToLowerInvariant())
            {
                case "full": return McpFieldShape.Full;
                case "lean": return McpFieldShape.Lean;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams, "Unknown fieldShape '" + shape + "'. Use 'full' (default) or 'lean'.");
            }
        }

        /// <summary>
        /// The clone shares the FieldKeys list but starts with empty not-applicable,
        /// already-present and omitted-default tallies, so each target reports its own.
        /// InCollection is set so rows leave already-present keys to the envelope.
        /// </summary>
        public McpDescribeSpec CloneForNextTarget() => new McpDescribeSpec
        {
            Detail = Detail, FieldKeys = FieldKeys, IncludeDefaults = IncludeDefaults,
            FieldShape = FieldShape, InCollection = true
        };

        /// <summary>
        /// With no filter every identity block is wanted; otherwise the key must appear in the
        /// filter, ignoring case.
        /// </summary>
        public bool WantsIdentityBlock(string key) =>
            !HasFieldKeys || FieldKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Lets callers pass a bare detail level where a spec is expected; the other settings keep
        /// their defaults.
        /// </summary>
        public static implicit operator McpDescribeSpec(McpDetailLevel detail) => new McpDescribeSpec { Detail = detail };

        public JObject AttachReport(JObject result)
        {
            if (result == null) return null;
            // Filter reports are emitted only when a filter was given, since without one nothing
            // can be missing.
            if (HasFieldKeys)
            {
                if (_notApplicable != null) result["fieldKeysNotApplicable"] = Arr(_notApplicable);
                if (_alreadyPresent != null && !InCollection) result["fieldKeysAlreadyPresent"] = Arr(_alreadyPresent);
            }
            // The omitted count appears whenever defaults were excluded, even when it is zero, so
            // the caller can tell none were dropped.
            if (!IncludeDefaults) result["defaultsOmitted"] = _defaultsOmitted;
            return result;
        }

        private static JArray Arr(List<string> items)
        {
            var arr = new JArray();
            foreach (string s in items) arr.Add(s);
            return arr;
        }
    }

    // ---- option labels --------------------------------------------------------------------------

    // One option label plus a default flag. Labels may carry padding; consumers receive the trimmed label.
    internal sealed class OptionItem
    {
        public OptionItem(string label, string value, bool isDefault = false)
        {
            Label = label ?? "";
            // Value falls back to Label, so an option built from a label alone writes back that
            // same text; ToJson then omits value because it equals the label.
            Value = value ?? label ?? "";
            IsDefault = isDefault;
        }

        public string Label;   // as the option list carries it (may be padded)
        public string Value;   // what a write must supply; defaults to Label
        public bool IsDefault;

        public JObject ToJson()
        {
            string label = FieldEngine.TrimPadding(Label);
            string value = FieldEngine.TrimPadding(Value);
            var o = new JObject { ["label"] = label };
            if (!string.Equals(value, label, StringComparison.Ordinal)) o["value"] = value;
            o["isDefault"] = IsDefault;
            return o;
        }
    }

    // What a field reads as: the rendered label, the stored value, and the numeric form when there is one.
    internal sealed class FieldValue
    {
        public FieldValue(string label, string value)
        {
            Label = label ?? "";
            Value = value ?? label ?? "";
        }

        public string Label;
        public string Value;
        public double? Number;

        public JObject ToJson()
        {
            string label = FieldEngine.TrimPadding(Label);
            string value = FieldEngine.TrimPadding(Value);
            var o = new JObject { ["label"] = label };
            // A numeric value is always written as the number, even when the label already shows
            // it, so consumers need not parse text.
            if (Number.HasValue) o["value"] = Number.Value;                       // numeric
            else if (!string.Equals(value, label, StringComparison.Ordinal))      // say it once, where it differs
                o["value"] = value;
            return o;
        }

        // Lean form: one `value` - the number when there is one, else the text - plus `display` only when
        // the rendered label differs from it.
        public void WriteLean(JObject o)
        {
            string value = FieldEngine.TrimPadding(Value);
            string label = FieldEngine.TrimPadding(Label);
            // The object may be reused across shapes; removing a stale display first stops it
            // surviving when the label now matches.
            o.Remove("display");
            if (Number.HasValue)
            {
                o["value"] = Number.Value;
                // Display is added only when the label does not read as the same number, e.g.
                // label "20 A" with Number 20 keeps display, label "20" does not.
                if (label.Length > 0 && !FieldEngine.NumericEqualsText(label, Number.Value))
                    o["display"] = label;
            }
            else
            {
                o["value"] = value;
                if (!string.Equals(label, value, StringComparison.Ordinal)) o["display"] = label;
            }
        }
    }

    // One row of a describe_<target> `fields` array.
    internal sealed class FieldDescriptor
    {
        public string Key;           // stable machine id
        public string Label;         // human caption
        public McpFieldKind Kind;
        public bool Editable;
        public bool Applicable = true;   // false: the field has no meaning for this target
        public string LockedReason;  // omit when null/empty

        public string Unit;          // omit when null/empty
        public bool AllowFreeText;   // beyond the option list

        public FieldValue Current;
        public JObject Basis;        // null => omit
        public List<OptionItem> Options;

        public string RevitParameter;   // null/empty => omit
        public bool? HasSideEffects;    // null => omit

        public JObject ToJson(bool editTier = true, McpFieldShape shape = McpFieldShape.Full)
        {
            // A missing Current is rendered as empty label and value, so every row still carries a
            // current or value entry.
            var cur = Current ?? new FieldValue("", "");
            JObject o;
            if (shape == McpFieldShape.Lean)
            {
                o = new JObject { ["key"] = Key };
                cur.WriteLean(o);
            }
            else
            {
                o = new JObject
                {
                    ["key"] = Key,
                    ["label"] = Label,
                    ["current"] = cur.ToJson()
                };
            }
            if (!string.IsNullOrEmpty(Unit)) o["unit"] = Unit;
            if (Basis != null) o["basis"] = Basis;

            // Without the edit tier only key, value, unit and basis are written, enough to read
            // but not to build a write.
            if (editTier)
            {
                o["kind"] = Kind.ToString();
                o["editable"] = Editable;
                o["allowFreeText"] = AllowFreeText;
                if (!string.IsNullOrEmpty(LockedReason))
                    o["lockedReason"] = LockedReason;
                if (!string.IsNullOrEmpty(RevitParameter)) o["revitParameter"] = RevitParameter;
                if (HasSideEffects.HasValue) o["hasSideEffects"] = HasSideEffects.Value;
                if (Options != null && Options.Count > 0)
                {
                    var arr = new JArray();
                    foreach (var opt in Options) arr.Add(opt.ToJson());
                    o["options"] = arr;
                }
            }
            return o;
        }
    }

    // ---- declarative field definitions ----------------------------------------------------------

    // One field of a target, declared once: describe renders it and set resolves input through the same
    // declaration.
    internal sealed class McpField<TVm>
    {
        public string Key;
        public string[] Aliases;
        public string Label;
        public McpFieldKind Kind;

        public string Unit;
        public Func<TVm, string> GetUnit;            // for fields whose unit is per-value
        public Func<TVm, double?> GetNumber;         // the live number; null when the field has none
        public Func<TVm, double, string> NumberToInput;   // how a bare number answers the options
        public string Section;                       // grouping, e.g. "advanced"
        public Func<TVm, bool> IncludeInDescribe;    // returning false omits the field

        public string CustomSentinel;                // null: field has no custom path
        public Func<TVm, string> GetCustomText;
        public Action<TVm, string> SetCustomText;    // null: closed-set only
        public bool CustomIsNumeric;
        public string[] DefaultLabels;
        public bool DefaultIsProjectDefault;
        public bool DefaultIsFamilyDefault;
        public bool ApplyFirst;
        public int ApplyOrder;
        public Func<TVm, string, ISet<string>, string> CheckWrite;   // contradiction preflight; null = none known

        // describe/set
        public Func<TVm, JObject> GetBasis;          // null => no basis (omitted)
        public Func<TVm, IEnumerable<string>> GetOptions;   // option labels as rendered
        public Func<TVm, string> GetCurrentLabel;
        public Func<TVm, string> GetCurrentValue;
        public Func<string, string> LabelToValue;    // label -> stored value
        public Action<TVm, string> SetValue;         // null => read-only
        public Func<TVm, bool> IsEditable;
        public Func<TVm, string> LockedReason;
        public Func<TVm, bool> IsApplicable;
        public Func<TVm, string> PostWriteWarning;

        public string RevitParameter;
        public bool? HasSideEffects;

        public bool AllowFreeText => CustomMode != CustomValueMode.None;
        public bool ReadOnly => SetValue == null;
        public CustomValueMode CustomMode = CustomValueMode.None;

        // Without a LabelToValue the text is taken as it is.
        public string LabelToValueOrSelf(string label) =>
            LabelToValue != null ? LabelToValue(label) : label;

        /// <summary>
        /// SetValue must be non-null here; read-only fields are expected to be rejected before
        /// Apply is reached.
        /// </summary>
        public void Apply(TVm vm, string rawInput, string matchedOptionLabel)
        {
            // A matched option wins over the typed text.
            if (matchedOptionLabel != null)
            {
                SetValue(vm, matchedOptionLabel);
                return;
            }
            switch (CustomMode)
            {
                case CustomValueMode.TypedOnly:
                case CustomValueMode.TypedOrOption:
                case CustomValueMode.ViaSelectedItem:
                case CustomValueMode.Text when SetCustomText == null:
                    SetValue(vm, rawInput);
                    return;

                // The sentinel is written first to switch the field into its custom state, then
                // the typed text goes in; reversing the order could let the sentinel write
                // overwrite the text.
                case CustomValueMode.ViaCustomText:
                case CustomValueMode.Text:
                    if (!string.IsNullOrEmpty(CustomSentinel))
                        SetValue(vm, CustomSentinel);
                    if (SetCustomText == null)
                        throw new InvalidOperationException(
                            "Field '" + Key + "' has ViaCustomText mode but no SetCustomText.");
                    SetCustomText(vm, rawInput);
                    return;

                // Covers None: closed-set fields accept only a matched option.
                default:
                    throw new InvalidOperationException("'" + rawInput + "' is not a valid value for '" + Key + "'.");
            }
        }
    }

    // Wire semantics of one tool, for the shared field engine.
    internal sealed class FieldEngineOptions
    {
        public string TargetNoun = "element";            // used in the not-applicable text
        public string DescribeToolName = "describe";
        public ISet<string> StandardHiddenSections;     // null => none hidden
        public ISet<string> IdentityKeys;

        public const string NotEditableText = "Not editable";
        public string NotApplicableText => "Not applicable for this " + TargetNoun;
        public string ReadOnlyText = "Read-only (calculated / display value)";
        public bool AlwaysReadCurrent = false;
        public bool HonorLockedReasonOnLock = false;
    }

    // ---- describe collection shape --------------------------------------------------------------

    // describe_<target>'s outer result for collection-shaped targets: counts, the request echo, the rows,
    // rejection buckets with their notes, and truncation.
    internal sealed class McpDescribeCollection
    {
        private readonly JArray _rows = new JArray();
        private readonly List<KeyValuePair<string, JToken>> _rejected = new List<KeyValuePair<string, JToken>>();
        private readonly Dictionary<string, string> _bucketNotes = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// May exceed the row count when the take cap stopped adding; truncation is computed from
        /// the difference.
        /// </summary>
        public int ResolvedCount;                    // rows before the take cap
        private McpDescribeSpec _firstRowSpec;       // already-present keys are reported once on the envelope

        public bool IsFull(int maxResults) => _rows.Count >= maxResults;

        public void Add(JObject row, McpDescribeSpec rowSpec)
        {
            if (row == null) return;
            _rows.Add(row);
            // Only the first row's spec is kept, since every row shares one filter and so reports
            // the same already-present keys.
            if (_firstRowSpec == null) _firstRowSpec = rowSpec;
        }

        // A resolved target not describable here, carried beside the rows under its bucket key.
        public void Reject(string bucketKey, JToken entry, string note = null)
        {
            _rejected.Add(new KeyValuePair<string, JToken>(bucketKey, entry));
            // The first non-empty note for a bucket wins; later notes for the same bucket are
            // ignored.
            if (!string.IsNullOrEmpty(note) && !_bucketNotes.ContainsKey(bucketKey)) _bucketNotes[bucketKey] = note;
        }

        public JObject ToJson(string collectionKey, McpDescribeSpec spec, string narrowHint)
        {
            var o = new JObject
            {
                ["count"] = _rows.Count, ["totalCount"] = ResolvedCount, ["detail"] = spec.DetailLabel
            };
            if (spec.FieldShape != McpFieldShape.Full) o["fieldShape"] = spec.FieldShape.ToString().ToLowerInvariant();
            if (spec.HasFieldKeys)
            {
                var fk = new JArray();
                foreach (string k in spec.FieldKeys) fk.Add(k);
                o["fieldKeys"] = fk;
            }
            if (!spec.IncludeDefaults) o["includeDefaults"] = false;
            if (_firstRowSpec?.AlreadyPresentKeys != null)
            {
                var present = new JArray();
                foreach (string k in _firstRowSpec.AlreadyPresentKeys) present.Add(k);
                o["fieldKeysAlreadyPresent"] = present;
            }
            o[collectionKey] = _rows;
            // Bucket keys become top-level properties and are written after the rows, so a bucket
            // named like an envelope key would replace it.
            foreach (var g in _rejected.GroupBy(r => r.Key))
            {
                var arr = new JArray();
                foreach (var r in g) arr.Add(r.Value);
                o[g.Key] = arr;
                if (_bucketNotes.TryGetValue(g.Key, out string note)) o[g.Key + "Note"] = note;
            }
            ArgParse.AttachTruncation(o, ResolvedCount, _rows.Count, narrowHint);
            return o;
        }
    }
}
