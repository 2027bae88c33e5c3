using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Generic field-registry layer: the shape every get*/set* command takes.
    /// Nothing in here knows what a lighting fixture is - a caller supplies the
    /// live dialog value-model as a list of <c>McpField&lt;TVm&gt;</c> delegate
    /// bundles and picks the noun.
    ///
    /// The value-model object is transient and NEVER persisted.
    /// </summary>
    internal static class FieldEngine
    {
        /// <summary>A "Default (Imperial)" Options entry labels the project default; "Family default ..." the family's.</summary>
        private const string ProjectDefaultPrefix = "Default (";

        private const string FamilyDefaultPrefix = "Family default (";

        // ---------------------------------------------------------------- describe

        public static JArray DescribeAll<TVm>(
            TVm vm,
            IEnumerable<McpField<TVm>> registry,
            FieldEngineOptions opts,
            McpDescribeSpec spec = null)
        {
            // An absent spec means edit detail. ParseDetail, by contrast, maps an empty string to
            // standard.
            if (spec == null) spec = new McpDescribeSpec { Detail = McpDetailLevel.Edit };
            bool edit = spec.Detail == McpDetailLevel.Edit;
            // Standard suppresses whole sections; full and edit always carry the
            // full field set.
            bool suppress = spec.Detail == McpDetailLevel.Standard && opts.StandardHiddenSections != null;
            // A registry that is already a list is reused as-is; anything else is enumerated
            // exactly once here.
            IList<McpField<TVm>> fields = registry as IList<McpField<TVm>> ?? registry.ToList();

            HashSet<string> keys = ResolveProjection(fields, spec, opts);
            JArray arr = new JArray();
            foreach (McpField<TVm> f in fields)
            {
                if (keys != null)
                {
                    // Requested keys bypass Standard suppression - if the caller names
                    // transformer.groundingMultiplier, that is the point.
                    if (!keys.Contains(f.Key)) continue;
                }
                else
                {
                    if (suppress && f.Section != null && opts.StandardHiddenSections.Contains(f.Section)) continue;
                    // If IncludeInDescribe throws, the field is included (fallback true).
                    if (f.IncludeInDescribe != null && !SafeBool(() => f.IncludeInDescribe(vm), true)) continue;
                }
                FieldDescriptor d = BuildFieldDescriptor(vm, f, opts);
                if (!d.Applicable)
                {
                    // An inapplicable explicitly-requested key is reported, not silenced.
                    if (keys != null) spec.NoteNotApplicable(f.Key);
                    continue;
                }
                // At-default values are omitted unless defaults were asked for or
                // keys were named.
                if (!spec.IncludeDefaults && keys == null && IsAtDefaultValue(d, f, opts))
                {
                    spec.NoteDefaultOmitted();
                    continue;
                }
                arr.Add(d.ToJson(edit, spec.FieldShape));
            }
            return arr;
        }

        /// <summary>
        /// Attach caller-vocabulary aliases to a registry entry. Aliases are
        /// additive sugar - accepted by fieldKeys and fields{}, never emitted in the
        /// describe (key stays canonical), surfaced in error payloads as
        /// acceptedAliases.
        /// </summary>
        public static McpField<TVm> Alias<TVm>(McpField<TVm> f, params string[] aliases)
        {
            // The alias array replaces any earlier aliases rather than adding to them. A null
            // field passes through unchanged.
            if (f != null) f.Aliases = aliases;
            return f;
        }

        /// <summary>
        /// Resolve a caller-supplied field name: case-insensitive key first, then
        /// case-insensitive alias. The resolved key is canonical - callers that
        /// need the descriptor key read <c>resolved.Key</c>.
        /// </summary>
        internal static McpField<TVm> FindByKeyOrAlias<TVm>(
            IEnumerable<McpField<TVm>> fields, string requested)
        {
            if (fields == null || requested == null) return null;
            IList<McpField<TVm>> list = fields as IList<McpField<TVm>> ?? fields.ToList();
            // The whole list is searched by key before any alias is tried, so a canonical key
            // always wins over another field's alias of the same spelling.
            McpField<TVm> hit = list.FirstOrDefault(
                x => string.Equals(x.Key, requested, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            return list.FirstOrDefault(x => x.Aliases != null && x.Aliases.Any(
                a => string.Equals(a, requested, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Surface for the alias map on unknown-key errors.</summary>
        internal static JObject AliasMap<TVm>(IEnumerable<McpField<TVm>> fields)
        {
            JObject map = null;
            if (fields == null) return null;
            foreach (McpField<TVm> f in fields)
            {
                if (f?.Aliases == null) continue;
                foreach (string a in f.Aliases)
                {
                    if (string.IsNullOrEmpty(a)) continue;
                    map = map ?? new JObject();
                    // If two fields share an alias, the later field's key overwrites the earlier
                    // one in the map. Null or empty aliases are skipped, and null is returned when
                    // there are no aliases.
                    map[a] = f.Key;
                }
            }
            return map;
        }

        // ---------------------------------------------------------- describe projection

        /// <summary>
        /// Resolve <c>fieldKeys</c> against the registry. Registry keys and aliases
        /// win; a small set of known identity/noun keys (<c>FieldEngineOptions.IdentityKeys</c>)
        /// that the noun already carries as top-level JSON fields are tolerated and
        /// ignored. Anything else fails loud with the full valid-key list - a typo
        /// must never be ignored, and never silently widens to "whole set".
        /// </summary>
        private static HashSet<string> ResolveProjection<TVm>(
            IList<McpField<TVm>> fields, McpDescribeSpec spec, FieldEngineOptions opts)
        {
            // Null means no projection. Callers then apply section suppression and
            // IncludeInDescribe instead.
            if (!spec.HasFieldKeys) return null;

            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            List<string> unknown = new List<string>();
            foreach (string raw in spec.FieldKeys)
            {
                // Key or caller alias both resolve to the canonical key.
                McpField<TVm> resolved = FindByKeyOrAlias(fields, raw);
                if (resolved != null) { keys.Add(resolved.Key); continue; }
                // Identity keys are matched with the set's own comparer on the raw spelling, after
                // registry keys and aliases.
                if (opts.IdentityKeys != null && opts.IdentityKeys.Contains(raw))
                {
                    spec.NoteAlreadyPresent(raw);
                    continue;
                }
                unknown.Add(raw);
            }
            // If every requested key was an identity key, the empty set returned makes the
            // describe emit no fields.
            if (unknown.Count == 0) return keys;

            JArray invalid = new JArray();
            foreach (string k in unknown) invalid.Add(k);
            JArray valid = new JArray();
            foreach (McpField<TVm> f in fields) valid.Add(f.Key);
            JArray alsoAccepted = new JArray();
            if (opts.IdentityKeys != null)
            {
                foreach (string a in opts.IdentityKeys) alsoAccepted.Add(a);
            }
            JObject data = new JObject
            {
                ["kind"] = "UnknownFieldKeys",
                ["unknownFieldKeys"] = invalid,
                ["validFieldKeys"] = valid,
                ["alsoAcceptedIdentityKeys"] = alsoAccepted,
            };
            // Aliases ride alongside validFieldKeys.
            JObject aliasMap = AliasMap(fields);
            if (aliasMap != null) data["acceptedAliases"] = aliasMap;
            // -32602 is the JSON-RPC invalid-params code.
            throw new McpException(McpErrorCodes.InvalidParams,
                "fieldKeys names " + unknown.Count + " key(s) this " + opts.TargetNoun + " has no field for: "
                + string.Join(", ", unknown.Select(k => "'" + k + "'"))
                + ". The valid keys are in error.data.validFieldKeys, or call " + opts.DescribeToolName
                + " without fieldKeys for the whole field set.",
                data);
        }

        /// <summary>
        /// Is this field sitting at its at-default value? An empty label and value
        /// is always at-default. Otherwise the displayed label must be one of the
        /// declared defaults: the field's own <c>DefaultLabels</c> plus the
        /// project/family-default heuristic. A value that differs from the label
        /// counts only when it is a declared default too.
        /// </summary>
        public static bool IsAtDefaultValue<TVm>(FieldDescriptor d, McpField<TVm> f, FieldEngineOptions opts)
        {
            return IsAtDefaultValue(
                d,
                f != null ? f.DefaultLabels : null,
                f != null && f.DefaultIsProjectDefault,
                f != null && f.DefaultIsFamilyDefault);
        }

        /// <summary>
        /// At-default test with the declaration passed in. Either surface of the
        /// current value counts: a value arriving in either spelling is the same
        /// at-default row.
        /// </summary>
        public static bool IsAtDefaultValue(
            FieldDescriptor d,
            string[] defaultLabels = null,
            bool projectDefault = false,
            bool familyDefault = false)
        {
            // Both surfaces are trimmed before comparing. For example, with DefaultLabels {"20
            // in", "20"}, label "20 in" and value "20" is at-default: the label is declared, the
            // value differs, and the value is declared too.
            string s = TrimPadding(d?.Current?.Label), v = TrimPadding(d?.Current?.Value);
            bool noLabel = string.IsNullOrWhiteSpace(s), noValue = string.IsNullOrWhiteSpace(v);

            // Empty on both surfaces is always at-default.
            if (noLabel && noValue) return true;
            // No label but a value - a real override.
            if (noLabel) return false;

            // Not treated as a declared default - count as user-set.
            if (!IsDeclaredDefault(s, defaultLabels, projectDefault, familyDefault)) return false;

            // First pass: the displayed label is a declared default. If the surfaces
            // agree about which row it is, the value still has to agree.
            if (noValue || LooseEquals(v, s)) return true;

            // Second pass: the value differs from the label ("20" vs "20 in") - if
            // the value is declared, it is at-default too.
            return IsDeclaredDefault(v, defaultLabels, projectDefault, familyDefault);
        }

        /// <summary>Whether a label/value is one of the capability's declared defaults.</summary>
        private static bool IsDeclaredDefault(string s, string[] defaultLabels, bool projectDefault, bool familyDefault)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string sn = NormalizeSpace(s);

            if (defaultLabels != null)
            {
                foreach (string d in defaultLabels)
                {
                    // NumericEquals lets "20.0" and "1,000" match declared "20" and "1000". Both
                    // sides must parse, so "20 in" never matches numerically.
                    if (LooseEquals(sn, d) || NumericEquals(sn, d)) return true;
                }
            }
            // With projectDefault set, a bare "Default" or any "Default (...)" label counts, e.g.
            // "Default (Imperial)". With familyDefault set, "Family default (...)" counts.
            if (projectDefault && (string.Equals(sn, "Default", StringComparison.OrdinalIgnoreCase)
                || sn.StartsWith(ProjectDefaultPrefix, StringComparison.OrdinalIgnoreCase))) return true;
            if (familyDefault && sn.StartsWith(FamilyDefaultPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Numeric equality of two labels/values. Both must parse as plain
        /// invariant-culture numbers.
        /// </summary>
        private static bool NumericEquals(string a, string b)
        {
            double da, db;
            return double.TryParse(a, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture, out da)
                && double.TryParse(b, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture, out db)
                && da == db;
        }

        // --------------------------------------------------------------- enum parse

        public static McpDetailLevel ParseDetail(string detail)
        {
            // Matching is case-insensitive and ignores surrounding whitespace. Null or blank input
            // gives Standard.
            if (string.IsNullOrWhiteSpace(detail)) return McpDetailLevel.Standard;
            switch (detail.Trim().ToLowerInvariant())
            {
                case "standard": return McpDetailLevel.Standard;
                case "complete": return McpDetailLevel.Complete;
                case "edit": return McpDetailLevel.Edit;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Unknown detail '" + detail + "'. Use 'standard' (default), 'complete', or 'edit'.", null);
            }
        }

        /// <summary>
        /// Read back the read-side <c>response</c> parameter: <c>compact</c> returns the
        /// established envelope; <c>full</c> switches to the verbose contract.
        /// </summary>
        public static bool ParseCompactResponse(string response)
        {
            // Null or blank input gives compact.
            if (string.IsNullOrWhiteSpace(response)) return true;
            switch (response.Trim().ToLowerInvariant())
            {
                case "compact": return true;
                case "full": return false;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Unknown response '" + response + "'. Use 'compact' (default) or 'full'.", null);
            }
        }

        public static string ResponseLabel(bool compact) => compact ? "compact" : "full";

        // ------------------------------------------------------------------ apply

        public static JArray ApplyFields<TVm>(
            TVm vm,
            IReadOnlyList<McpField<TVm>> registry,
            JObject fieldsObj,
            FieldEngineOptions opts,
            Action<TVm> clearLatch = null)
        {
            // A null or empty object is rejected before any key is resolved.
            if (fieldsObj == null || !fieldsObj.Properties().Any())
                throw new McpException(McpErrorCodes.InvalidParams, "fields must contain at least one { fieldKey: value } entry.", null);

            // Resolve every key first: unknown/read-only keys all fail loud together,
            // so an agent sees the whole list of problems and the valid-key list in
            // one throw rather than discovering them one write at a time.
            List<(McpField<TVm> field, JProperty prop)> phase = new List<(McpField<TVm>, JProperty)>();
            JArray errors = new JArray();
            bool anyUnknownKey = false;
            foreach (JProperty prop in fieldsObj.Properties())
            {
                // Key or caller alias resolves to the canonical key.
                McpField<TVm> f = FindByKeyOrAlias(registry, prop.Name);
                if (f == null)
                {
                    anyUnknownKey = true;
                    errors.Add(Err(prop.Name,
                        "Unknown field '" + prop.Name + "'. The valid keys are in error.data.validFieldKeys, or call "
                        + opts.DescribeToolName + " to see the field set."));
                    continue;
                }
                if (f.ReadOnly)
                {
                    errors.Add(Err(prop.Name, "Field '" + prop.Name + "' is read-only."));
                    continue;
                }
                phase.Add((f, prop));
            }

            // The valid-key list and alias map are attached only when some key was unknown.
            // Read-only errors alone carry only the errors array.
            if (errors.Count > 0)
            {
                JObject data = new JObject { ["kind"] = "SetValidation", ["errors"] = errors };
                if (anyUnknownKey)
                {
                    JArray valid = new JArray();
                    foreach (McpField<TVm> f in registry) valid.Add(f.Key);
                    data["validFieldKeys"] = valid;
                    JObject aliasMap = AliasMap(registry);
                    if (aliasMap != null) data["acceptedAliases"] = aliasMap;
                }
                throw new McpException(McpErrorCodes.InvalidParams, "One or more fields could not be set.", data);
            }

            JArray applied = new JArray();
            // The WHOLE batch's key set, handed to every hook - including those of
            // fields the declared order has not applied yet: a gate looking for a
            // conflict must not wait for the conflicting key to be iterated.
            HashSet<string> batchKeys = new HashSet<string>(
                phase.Select(n => n.field.Key), StringComparer.Ordinal);
            // Apply in declared phase order, never in the order the caller's JSON enumerated.
            foreach (IGrouping<int, (McpField<TVm> field, JProperty prop)> group
                in phase.GroupBy(n => n.field.ApplyFirst ? int.MinValue : n.field.ApplyOrder).OrderBy(g => g.Key))
            {
                ApplyPhase(vm, group.ToList(), batchKeys, opts, clearLatch, applied);
            }
            return applied;
        }

        private static void ApplyPhase<TVm>(
            TVm vm,
            List<(McpField<TVm> field, JProperty prop)> phase,
            ISet<string> batchKeys,
            FieldEngineOptions opts,
            Action<TVm> clearLatch,
            JArray applied)
        {
            // Two-pass, all-or-nothing per phase: every value validates against its
            // control's live list before any setter fires, so an out-of-vocabulary
            // write fails the whole phase rather than landing a stale row.
            List<(McpField<TVm> field, string matched, string requested, string input)> planned
                = new List<(McpField<TVm>, string, string, string)>();
            JArray errors = new JArray();
            foreach ((McpField<TVm> field, JProperty prop) in phase)
            {
                // Values are taken exactly as typed; a JSON null is an empty value
                // and numbers are written in round-trip invariant form.
                string requested = prop.Value?.Type == JTokenType.Null
                    ? ""
                    : prop.Value.Type == JTokenType.Float || prop.Value.Type == JTokenType.Integer
                        ? prop.Value.Value<double>().ToString("R",
                            System.Globalization.CultureInfo.InvariantCulture)
                        : prop.Value.ToString();
                // TryPlan gets a one-element registry holding only this field, so its key lookup
                // cannot land on a different field.
                JObject error = TryPlan(vm, new[] { field }, field.Key, requested, opts,
                    out McpField<TVm> resolved, out string matchedLabel, out string input);
                // Consequence-free validation hook: consulted only for keys that would
                // otherwise apply, over the fully planned value and the whole batch's
                // key set - so a write that would end in refusal later fails here,
                // before any setter runs.
                if (error == null && resolved.CheckWrite != null)
                {
                    // SafeStr turns an exception thrown by CheckWrite into "", and an empty
                    // refusal lets the write proceed.
                    string refused = SafeStr(() => resolved.CheckWrite(vm, matchedLabel, batchKeys));
                    if (!string.IsNullOrEmpty(refused)) error = Err(field.Key, refused);
                }
                if (error != null) { errors.Add(error); continue; }
                planned.Add((resolved, matchedLabel, requested, input));
            }
            // Phases run one after another, so this throw comes after any earlier phase's setters
            // have already run.
            if (errors.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "One or more fields could not be set.",
                    new JObject { ["kind"] = "SetValidation", ["errors"] = errors });

            foreach ((McpField<TVm> field, string matchedLabel, string requested, string input) in planned)
            {
                // The latch is cleared before every individual write, not once per phase.
                clearLatch?.Invoke(vm);
                // Captured BEFORE the write: the unit the requested number was
                // interpreted in, so appliedValue below reads back in the same unit
                // the write took.
                string unit = ResolveUnit(vm, field);
                field.Apply(vm, input ?? requested, matchedLabel);
                // Read back the control's actual value so the caller sees what the
                // live dialog shows, not what it asked for.
                string curLabel = SafeStr(() => field.GetCurrentLabel?.Invoke(vm));
                // Custom text is read back only when the plan matched no option label, i.e. on the
                // number and free-text paths.
                string curValue = field.GetCurrentValue != null ? SafeStr(() => field.GetCurrentValue(vm))
                    : matchedLabel == null && field.GetCustomText != null ? SafeStr(() => field.GetCustomText(vm))
                    : "";
                JObject appliedItem = new JObject
                {
                    ["key"] = field.Key,
                    ["requested"] = requested,
                    ["appliedLabel"] = string.IsNullOrEmpty(curLabel) ? matchedLabel ?? requested : curLabel,
                };
                // appliedValue is the canonical value the control actually holds,
                // read back AFTER the write.
                double? numberBack = ReadNumber(vm, field, unit, curValue);
                // A finite GetNumber result or a parsable unit value wins. Otherwise the raw value
                // is reported only when it differs from appliedLabel, so a value equal to the
                // label is not echoed twice.
                if (numberBack.HasValue) appliedItem["appliedValue"] = numberBack.Value;
                else if (!string.IsNullOrEmpty(curValue)
                    && !string.Equals(curValue, appliedItem["appliedLabel"].ToString(), StringComparison.Ordinal))
                    appliedItem["appliedValue"] = curValue;
                if (!string.IsNullOrEmpty(unit)) appliedItem["unit"] = unit;

                // "Applied" is not "applied as intended": surface any consequence the
                // field reports after the write.
                string postWrite = SafeStr(() => field.PostWriteWarning?.Invoke(vm));
                if (!string.IsNullOrEmpty(postWrite)) appliedItem["warning"] = postWrite;
                applied.Add(appliedItem);
            }
        }

        public static FieldDescriptor BuildFieldDescriptor<TVm>(TVm vm, McpField<TVm> f, FieldEngineOptions opts)
        {
            // Unit is part of the descriptor either way: edit reads it at the top
            // level and complete reads current.unit.
            FieldDescriptor d = new FieldDescriptor
            {
                Key = f.Key,
                Label = f.Label,
                Kind = f.Kind,
                Unit = ResolveUnit(vm, f),
                AllowFreeText = f.AllowFreeText,
                RevitParameter = f.RevitParameter,
                HasSideEffects = f.HasSideEffects,
            };

            // If IsApplicable throws, the field is treated as applicable.
            bool applicable = SafeBool(() => f.IsApplicable == null || f.IsApplicable(vm), true);
            d.Applicable = applicable;

            List<OptionItem> options = new List<OptionItem>();
            // Options are listed only for applicable fields, so an inapplicable field always has
            // an empty option list.
            if (applicable && f.GetOptions != null)
            {
                IEnumerable<string> labels = SafeList(() => f.GetOptions(vm));
                if (labels != null)
                {
                    foreach (string l in labels) options.Add(new OptionItem(l, f.LabelToValueOrSelf(l), false));
                }
            }
            d.Options = options;

            // The current value is read when the field applies, or always when the
            // options ask for it.
            string curLabel, curValue;
            if (applicable || opts.AlwaysReadCurrent)
            {
                curLabel = SafeStr(() => f.GetCurrentLabel == null ? "" : f.GetCurrentLabel(vm));
                if (f.GetCurrentValue != null) curValue = SafeStr(() => f.GetCurrentValue(vm));
                else if (f.GetCustomText != null && IsHoldingCustomValue(f, curLabel, options))
                {
                    string custom = SafeStr(() => f.GetCustomText(vm));
                    // If the custom text comes back empty, the value falls back to the label's
                    // mapped value.
                    curValue = string.IsNullOrEmpty(custom) ? f.LabelToValueOrSelf(curLabel) : custom;
                }
                else curValue = f.LabelToValueOrSelf(curLabel);
                d.Current = new FieldValue(curLabel, curValue);
            }
            else
            {
                d.Current = new FieldValue("", "");
            }

            // Server-side canonical number: the current value in the unit a write
            // takes. Numeric capabilities supply GetNumber directly; dimension
            // capabilities are read back from the string through their own unit.
            if (applicable || opts.AlwaysReadCurrent)
                d.Current.Number = ReadNumber(vm, f, d.Unit, d.Current.Value);

            // Computation-basis values: numeric-only, at the top level of the
            // descriptor, never parsed out of Current by callers.
            if (applicable && f.GetBasis != null)
            {
                try { d.Basis = f.GetBasis(vm); }
                catch { d.Basis = null; }
            }

            bool editable = applicable && !f.ReadOnly
                && SafeBool(() => f.IsEditable == null || f.IsEditable(vm), true);
            d.Editable = editable;
            // NotApplicable and ReadOnly texts are used unless HonorLockedReasonOnLock is set, in
            // which case the field's own reason wins when it is non-empty. A merely non-editable
            // field always prefers its own reason.
            if (!applicable)
                d.LockedReason = opts.HonorLockedReasonOnLock
                    ? SafeStr(() => f.LockedReason == null ? "" : f.LockedReason(vm), opts.NotApplicableText)
                    : opts.NotApplicableText;
            else if (f.ReadOnly)
                d.LockedReason = opts.HonorLockedReasonOnLock
                    ? SafeStr(() => f.LockedReason == null ? "" : f.LockedReason(vm), opts.ReadOnlyText)
                    : opts.ReadOnlyText;
            else if (!editable)
                d.LockedReason = SafeStr(() => f.LockedReason == null ? "" : f.LockedReason(vm), "Not editable");

            return d;
        }

        // ---------------------------------------------------------------- units

        public static string ResolveUnit<TVm>(TVm vm, McpField<TVm> f)
        {
            // An empty or throwing GetUnit falls back to the static Unit.
            if (f.GetUnit != null) return SafeStr(() => f.GetUnit(vm), f.Unit);
            return f.Unit;
        }

        /// <summary>
        /// The current value as a plain number, or null when the capability declares
        /// it non-numeric. A getter supplies it directly; otherwise only a field with
        /// a unit is read back from its string, and a non-numeric answer is null.
        /// </summary>
        private static double? ReadNumber<TVm>(TVm vm, McpField<TVm> f, string unit, string stringValue)
        {
            if (f.GetNumber != null)
            {
                try
                {
                    double? n = f.GetNumber(vm);
                    // NaN and infinities are reported as no number, as is any GetNumber exception.
                    return (n.HasValue && !double.IsNaN(n.Value) && !double.IsInfinity(n.Value)) ? n : null;
                }
                catch { return null; }
            }
            // Without a unit, a string value is never read as a number, even one like "42".
            if (string.IsNullOrEmpty(unit)) return null;
            double? parsed = ParseNumber(stringValue);
            if (parsed.HasValue) return parsed;
            // A unit-bearing value that is not a plain number is tried through DmNumber only when
            // the custom value is declared numeric.
            return f.CustomIsNumeric ? global::ZallaNix.MCP.Tools.McpUnits.DmNumber(stringValue) : null;
        }

        /// <summary>
        /// Parse a display string into a plain invariant-culture number, or null
        /// when it does not parse.
        /// </summary>
        public static double? ParseNumber(string s)
        {
            double v;
            // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
            // exponent, but not grouping. So "1,000" yields null here, although NumericEquals
            // accepts it.
            return string.IsNullOrWhiteSpace(s)
                || !double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)
                || double.IsNaN(v) || double.IsInfinity(v)
                ? (double?)null : v;
        }

        /// <summary>True when the text parses to exactly the given number.</summary>
        public static bool NumericEqualsText(string text, double number)
        {
            double v;
            // NumberStyles.Float tolerates surrounding whitespace, so untrimmed text still
            // compares. Null text gives false.
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)
                && v == number;
        }

        /// <summary>
        /// Validates one write intent and computes what it will land as, without
        /// touching the value-model. Returns an Err payload, or null with its three
        /// outputs set:
        ///   field   - the field to apply to.
        ///   matched - the resolved option label, or null for the free-text and
        ///             number paths.
        ///   input   - the value to hand Apply() when it differs from what was
        ///             requested (a number converted through the field's own
        ///             canonical, or a numeric custom value in normalized text).
        /// Every option the matching consumes comes from the live list.
        /// </summary>
        private static JObject TryPlan<TVm>(
            TVm vm,
            IReadOnlyList<McpField<TVm>> registry,
            string key,
            string requested,
            FieldEngineOptions opts,
            out McpField<TVm> field,
            out string matchedLabel,
            out string input)
        {
            field = null; matchedLabel = null; input = null;
            // The key here is already canonical.
            McpField<TVm> f = registry.FirstOrDefault(x => x.Key == key);
            if (f == null)
                return Err(key, "Unknown field '" + key + "'. Call " + opts.DescribeToolName + " to see valid field keys.");
            if (f.ReadOnly) return Err(key, "Field '" + key + "' is read-only.");
            if (!SafeBool(() => f.IsApplicable == null || f.IsApplicable(vm), true))
                return Err(key, "Field '" + key + "' does not apply to this " + opts.TargetNoun + ".");

            // Live list supplied by the capability's own getter - a value captured at
            // create time would reject true values.
            List<string> liveList = f.GetOptions != null
                ? SafeList(() => f.GetOptions(vm))?.ToList() ?? new List<string>() : new List<string>();

            // The editable check runs after the live list is fetched, but before any value is
            // matched.
            if (SafeBool(() => f.IsEditable == null || f.IsEditable(vm), true) == false)
                return Err(key, SafeStr(() => f.LockedReason == null ? "" : f.LockedReason(vm), "Field '" + key + "' is not editable."));

            // Dimension keys take a NUMBER and their canonical unit. A digit-bearing
            // string that does not read fails loud rather than falling through to
            // the option match.
            string unit = f.NumberToInput != null ? ResolveUnit(vm, f) : null;
            double n;
            // The number path is only taken for fields with NumberToInput. A readable number skips
            // option matching entirely, and matchedLabel stays null.
            if (f.NumberToInput != null && global::ZallaNix.MCP.Tools.McpUnits.TryReadFieldNumber(requested, unit, out n))
            {
                // The value lands through the capability's OWN canonical input text.
                try { input = f.NumberToInput(vm, n); }
                catch (Exception ex)
                {
                    return Err(key, "'" + requested + "' could not be written to '" + key + "': " + ex.Message);
                }
                (field, matchedLabel) = (f, null);
                return null;
            }
            // Anything that looks numeric but did not read is refused here, so "1,5" cannot reach
            // the contains-match.
            if (f.NumberToInput != null && global::ZallaNix.MCP.Tools.McpUnits.LooksLikeNumber(requested))
                return Err(key, "'" + requested + "' is not a number for '" + key + "'. Write it with '.' as the decimal point and no digit grouping"
                    + (string.IsNullOrEmpty(unit) ? "" : ", in " + unit) + ", or with its unit.");

            // The tiers go in this order: exact label, exact mapped value, then
            // whitespace-insensitive label, then whitespace-insensitive value, all
            // case-insensitive. The first hit in the list within a tier wins.
            string exact = liveList.FirstOrDefault(l => string.Equals(l, requested, StringComparison.OrdinalIgnoreCase))
                ?? liveList.FirstOrDefault(l => string.Equals(f.LabelToValueOrSelf(l), requested, StringComparison.OrdinalIgnoreCase))
                ?? liveList.FirstOrDefault(l => LooseEquals(l, requested))
                ?? liveList.FirstOrDefault(l => LooseEquals(f.LabelToValueOrSelf(l), requested));

            if (exact != null)
            {
                (field, matchedLabel) = (f, exact);
                return null;
            }
            if (!f.AllowFreeText)
            {
                // Contains-match fallback on the actual option labels only, and only
                // when it is unambiguous. Restricted to closed-vocabulary keys: a
                // free-text input that happens to share words with presets must land
                // on the literal write.
                List<string> contains = liveList.Where(l => LooseContains(l, requested)).ToList();
                // A single word-bounded hit is accepted. Several hits are an error listing just
                // those options, and zero hits fall through to the generic invalid-value error.
                if (contains.Count == 1)
                {
                    (field, matchedLabel) = (f, contains[0]);
                    return null;
                }
                if (contains.Count > 1)
                {
                    JObject amb = Err(key, string.Format(
                        "'{0}' matches {1} of the options for '{2}'. Pass one of these exactly.",
                        requested, contains.Count, key));
                    amb["options"] = OptionsJson(f, contains);
                    return amb;
                }
            }
            // Free text on a field that allows it lands as a literal write.
            if (f.AllowFreeText)
            {
                // A custom field whose control reads a number must never be handed
                // arbitrary text: the setter would swallow the parse failure and keep
                // its last value - a write that reports success while changing
                // nothing. Parse the input to a bare number and fail loud instead.
                double freeVal = 0;
                // For a numeric custom field, an empty request is refused too. The message
                // explains that it does not clear the value, and lists options when there are any.
                if (f.CustomIsNumeric && !global::ZallaNix.MCP.Tools.McpUnits.TryParseBareNumber(requested, out freeVal))
                {
                    bool empty = string.IsNullOrWhiteSpace(requested);
                    string unitText = string.IsNullOrEmpty(unit) ? "a number" : "a number in " + unit;
                    JObject err = Err(key, empty && liveList.Count > 0
                        ? "'" + key + "' takes " + unitText + ", or one of the listed options. An empty value does not clear it."
                        : empty
                        ? "'" + key + "' takes " + unitText + ". An empty value does not clear it."
                        : liveList.Count > 0
                        ? "'" + requested + "' is not a valid value for '" + key + "'. Pass " + unitText + " ('.' as the decimal point, no digit grouping), or one of the listed options."
                        : "'" + requested + "' is not a valid value for '" + key + "'. Pass " + unitText + " ('.' as the decimal point, no digit grouping).");
                    if (liveList.Count > 0) err["options"] = OptionsJson(f, liveList);
                    return err;
                }
                // The parsed number is handed to Apply in DmNumberText form rather than as the
                // caller's text. Non-numeric free text is passed through as typed.
                if (f.CustomIsNumeric) input = global::ZallaNix.MCP.Tools.McpUnits.DmNumberText(freeVal);
                (field, matchedLabel) = (f, null);
                return null;
            }
            JObject e = Err(key, "'" + requested + "' is not a valid value for '" + key + "'.");
            e["options"] = OptionsJson(f, liveList);
            return e;
        }

        private static JArray OptionsJson<TVm>(McpField<TVm> f, IEnumerable<string> labels)
        {
            JArray arr = new JArray();
            foreach (string l in labels)
                arr.Add(new OptionItem(l, f.LabelToValueOrSelf(l), false).ToJson());
            return arr;
        }

        private static bool IsHoldingCustomValue<TVm>(McpField<TVm> f, string curLabel, List<OptionItem> options)
        {
            if (!string.IsNullOrEmpty(f.CustomSentinel) && string.Equals(curLabel, f.CustomSentinel, StringComparison.OrdinalIgnoreCase)) return true;
            // A label matching no option (whitespace- and case-insensitive) counts as custom. With
            // an empty option list, every label does.
            return !options.Any(o => LooseEquals(o.Label, curLabel));
        }

        // ---------------------------------------------------------------- normalization

        /// <summary>Trimmed value, empty for null. Used only when comparing.</summary>
        public static string TrimPadding(string s) => (s ?? "").Trim();

        public static string NormalizeSpace(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace before the first kept character is dropped because sb is still
                    // empty. Trailing whitespace is dropped because the pending space is only
                    // flushed ahead of a later character. For example, "  20 \t in " becomes "20
                    // in".
                    if (sb.Length > 0) pendingSpace = true;
                    continue;
                }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool LooseEquals(string a, string b)
            => string.Equals(NormalizeSpace(a), NormalizeSpace(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Word-bounded substring match. A bare Contains lets "Commercial" select
        /// "Non-Commercial", so an option only matches when the requested text starts
        /// at a word boundary and ends at one.
        /// </summary>
        public static bool LooseContains(string label, string requested)
        {
            string ln = NormalizeSpace(label), rn = NormalizeSpace(requested);
            if (rn.Length == 0 || ln.Length == 0) return false;
            // After each hit the search restarts one character later, so overlapping occurrences
            // are also tried. The guard stops once fewer than rn.Length characters remain, where
            // IndexOf could no longer match. For example, "Commercial" in "Non-Commercial" is
            // found at index 4, but ln[3] is '-', not a space, so the match is rejected and no
            // later hit exists.
            for (int i = ln.IndexOf(rn, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = i + 1 <= ln.Length - rn.Length ? ln.IndexOf(rn, i + 1, StringComparison.OrdinalIgnoreCase) : -1)
            {
                int end = i + rn.Length;
                // A match counts only if it starts at the string start or after a space, and ends
                // at the string end or before a space. Punctuation such as '-' is not a boundary.
                if ((i == 0 || ln[i - 1] == ' ') && (end == ln.Length || ln[end] == ' ')) return true;
            }
            return false;
        }

        /// <summary>
        /// This strips one trailing "Parameter" suffix, case-sensitively, so "fooParameter" becomes
        /// "foo". Other keys and null are returned unchanged.
        /// </summary>
        public static string SharedParamParentKey(string keyOrCompanionKey)
            => keyOrCompanionKey != null && keyOrCompanionKey.EndsWith("Parameter", StringComparison.Ordinal)
                ? keyOrCompanionKey.Substring(0, keyOrCompanionKey.Length - "Parameter".Length)
                : keyOrCompanionKey;

        // ---------------------------------------------------------------- safety wrappers

        public static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

        /// <summary>
        /// An empty result also yields the fallback, not just an exception.
        /// </summary>
        public static string SafeStr(Func<string> f, string fallback) { try { string s = f(); return string.IsNullOrEmpty(s) ? fallback : s; } catch { return fallback; } }

        public static bool SafeBool(Func<bool> f, bool fallback) { try { return f(); } catch { return fallback; } }

        /// <summary>
        /// Null on exception. Callers treat null as an empty list.
        /// </summary>
        public static IEnumerable<string> SafeList(Func<IEnumerable<string>> f) { try { return f(); } catch { return null; } }

        private static JObject Err(string key, string message) => new JObject { ["key"] = key, ["message"] = message };
    }
}
