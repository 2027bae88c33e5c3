using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// How a view filter's rules are built and how an existing one is read, so the comparison
    /// vocabulary and the quantity handling are written once.
    ///
    /// A rule is a JSON object on the wire:
    /// <code>{ "parameter": "CIRCUIT_RATING", "comparison": "greaterThan", "value": "20 A" }</code>
    /// Numbers, whole numbers (which a Yes/No parameter takes, as JSON <c>true</c>), element ids and
    /// strings are the kinds of comparable value; <c>hasValue</c> and <c>hasNoValue</c> take no value at all.
    /// Anything else fails with <see cref="McpException"/> naming the rule and what was wrong with it.
    /// </summary>
    internal static class ViewFilterRules
    {
        // JSON-RPC "invalid params" error code.
        private const int InvalidParams = -32602;

        /// <summary>
        /// A rule's parameter, named: its label while it is a built-in parameter and its element name
        /// when it is a project / shared parameter.
        /// </summary>
        /// <remarks>
        /// <see cref="ResolveParam"/> matches display names against this same string, so whatever name
        /// a filter's rule reads back can be passed in again.
        /// </remarks>
        public static string ParamName(Document doc, ElementId id)
        {
            long v = id.GetIdValue();
            if (v < 0)
            {
                // Negative ids are built-in parameters; an id without a label falls back to the
                // enum name, which ResolveParam's enum-name branch can still accept.
                try { return LabelUtils.GetLabelFor((BuiltInParameter)(int)v); }
                catch { return ((BuiltInParameter)(int)v).ToString(); }
            }
            // A deleted or unreadable parameter element is named by its raw id so that describing
            // an old filter never fails.
            return doc.GetElement(id)?.Name ?? v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves one rule's parameter: a <c>BuiltInParameter</c> name, a shared parameter's GUID,
        /// or a parameter's display name — and that parameter has to be one
        /// <c>ParameterFilterUtilities.GetFilterableParametersInCommon</c> says these categories can be
        /// filtered by. Returns the element id, its name and its storage type.
        /// </summary>
        public static RuleParam ResolveParam(Document doc, string name, ICollection<ElementId> catIds, string where)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new McpException(InvalidParams, where + ".parameter is required.");

            ICollection<ElementId> filterable;
            // When Revit refuses these categories, the list stays empty, so every lookup below
            // fails and the error lists no filterable names.
            try { filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, catIds); }
            catch { filterable = new List<ElementId>(); }

            ElementId found = null;

            // "RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM" — a built-in parameter by its enum name.
            if (name.Any(char.IsLetter) && name.All(ch => char.IsUpper(ch) || char.IsDigit(ch) || ch == '_')
                && Enum.TryParse<BuiltInParameter>(name, out var bip) && (int)bip != -1)
            {
                var bid = new ElementId(bip);
                // A built-in parameter is accepted only when these categories can filter by it;
                // otherwise the lookup moves on to the GUID and display-name forms.
                if (filterable.Contains(bid)) found = bid;
            }
            // A shared parameter — by its GUID.
            if (found == null && Guid.TryParse(name, out var guid))
            {
                var se = SharedParameterElement.Lookup(doc, guid);
                if (se != null && filterable.Contains(se.Id)) found = se.Id;
            }
            // By display name — how a project parameter is normally written.
            if (found == null)
                found = filterable.FirstOrDefault(id => string.Equals(ParamName(doc, id), name, StringComparison.OrdinalIgnoreCase));

            if (found == null)
            {
                // Names are de-duplicated before sorting, and only the first 80 are listed, so a
                // wide category set still gives an error message of readable length.
                var names = McpSort.Names(filterable.Select(id => ParamName(doc, id)).Distinct());
                throw new McpException(InvalidParams,
                    $"{where}.parameter '{name}' is not a parameter Revit can filter {(catIds.Count == 1 ? "this category" : "all of these categories")} by. " +
                    $"Filterable ({names.Count}): {string.Join(", ", names.Take(80))}{(names.Count > 80 ? ", …" : "")}.",
                    new JObject { ["kind"] = "ParameterNotFilterable", ["parameter"] = name });
            }

            var rp = new RuleParam { Id = found, Name = ParamName(doc, found), Storage = StorageType.None };
            var sample = SampleParameter(doc, found, catIds);
            if (sample != null)
            {
                // A sampled instance parameter is the most reliable source of storage and spec, so
                // it takes precedence over the built-in and ParameterElement fallbacks below.
                rp.Storage = sample.StorageType;
                try { rp.Spec = sample.Definition?.GetDataType(); } catch { }
            }
            else if (found.GetIdValue() < 0)
            {
                // A built-in parameter that no sampled instance carries still has a storage type
                // Revit can report, but no spec, so a double here is compared with the plain 1e-6
                // tolerance.
                try { rp.Storage = doc.get_TypeOfStorage((BuiltInParameter)(int)found.GetIdValue()); } catch { }
            }
            else if (doc.GetElement(found) is ParameterElement pe)
            {
                try { rp.Spec = pe.GetDefinition()?.GetDataType(); } catch { }
                // A project parameter with no sampled instance gets its storage inferred from the
                // spec; when the spec is null this yields None and falls through to String below.
                rp.Storage = StorageFromSpec(rp.Spec);
            }
            if (rp.Storage == StorageType.None) rp.Storage = StorageType.String;     // never leave a comparator to guess at
            return rp;
        }

        private static StorageType StorageFromSpec(ForgeTypeId spec)
        {
            if (spec == null) return StorageType.None;
            try
            {
                // The "string" substring test catches text-like specs other than the two named
                // ones, so they get text comparisons instead of the ElementId fallback.
                if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.MultilineText
                    || spec.TypeId.Contains("string")) return StorageType.String;
                if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
                if (UnitUtils.IsMeasurableSpec(spec)) return StorageType.Double;
            }
            catch { }
            // Any spec that is not text, integer, yes/no or measurable is treated as a reference
            // to an element, such as a family type or a load classification.
            return StorageType.ElementId;
        }

        /// <summary>
        /// One parameter among these categories' elements (first 500 elements walked), if any instance
        /// carries one that answers.
        /// </summary>
        /// <remarks>
        /// Where the storage type and spec come from for a filterable parameter; the bound keeps a
        /// wide category from turning this into a full-document scan per rule.
        /// </remarks>
        private static Parameter SampleParameter(Document doc, ElementId paramId, ICollection<ElementId> catIds)
        {
            try
            {
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                                     .WherePasses(new ElementMulticategoryFilter(catIds)))
                {
                    var p = ViewFilterShared.FindParameter(doc, e, paramId);
                    if (p != null) return p;
                    // The counter goes up only after a miss, so at most 501 elements are inspected
                    // before giving up.
                    if (++n > 500) break;
                }
            }
            catch { }
            return null;
        }

        /// <remarks>
        /// Measurable is the signal that a stored value is in internal units rather than its display
        /// value. Null-safe because a parameter with no definition has no spec.
        /// </remarks>
        private static bool IsMeasurable(ForgeTypeId spec)
        {
            try { return spec != null && UnitUtils.IsMeasurableSpec(spec); } catch { return false; }
        }

        /// <summary>
        /// One rule — <c>{parameter, comparison, value}</c> — turned into a filter rule, validated
        /// against <see cref="Comparisons"/> with the parameter's storage type deciding how the
        /// value is read.
        /// </summary>
        /// <remarks>
        /// Equality on a measurable number uses <c>McpUnits.MatchTolerance</c>; every other numeric
        /// comparison uses 1e-6.
        /// </remarks>
        public static FilterRule BuildRule(Document doc, JObject r, ICollection<ElementId> catIds, string where)
        {
            var rp = ResolveParam(doc, r.Value<string>("parameter"), catIds, where);
            // A rule without a comparison means equals; the name is matched without regard to case
            // and then replaced by its canonical spelling, which the switches below compare by
            // exact case.
            string cmp = (r.Value<string>("comparison") ?? "equals").Trim();
            string canon = Comparisons.FirstOrDefault(c => string.Equals(c, cmp, StringComparison.OrdinalIgnoreCase));
            if (canon == null)
                throw new McpException(InvalidParams,
                    $"{where}.comparison '{cmp}' is not one of {string.Join(", ", Comparisons)}.");
            cmp = canon;

            var id = rp.Id;
            // hasValue and hasNoValue return before value is read, so any value sent with them is
            // ignored.
            if (cmp == "hasValue" || cmp == "hasNoValue")
                return cmp == "hasValue" ? ParameterFilterRuleFactory.CreateHasValueParameterRule(id)
                                         : ParameterFilterRuleFactory.CreateHasNoValueParameterRule(id);

            JToken vt = r["value"];
            if (vt == null || vt.Type == JTokenType.Null)
                throw new McpException(InvalidParams, where + ".value is required for " + cmp + ".");

            // Text-only comparisons are refused on number and reference parameters before parsing,
            // because the factory has no contains-style rule for those storage types.
            if (TextOnly.Contains(cmp) && rp.Storage != StorageType.String)
                throw new McpException(InvalidParams,
                    $"{where}: {cmp} works on text parameters; '{rp.Name}' holds {(rp.Storage == StorageType.ElementId ? "an element reference" : "a number")}. Use equals / greaterThan / lessThan and the like.",
                    new JObject { ["kind"] = "ComparisonNotForType" });

            switch (rp.Storage)
            {
                case StorageType.String:
                    return StringRule(id, cmp, vt.ToString());

                case StorageType.Integer:
                {
                    int v = ParseIntValue(vt, rp, where);
                    switch (cmp)
                    {
                        case "equals":             return ParameterFilterRuleFactory.CreateEqualsRule(id, v);
                        case "notEquals":          return ParameterFilterRuleFactory.CreateNotEqualsRule(id, v);
                        case "greaterThan":        return ParameterFilterRuleFactory.CreateGreaterRule(id, v);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, v);
                        case "lessThan":           return ParameterFilterRuleFactory.CreateLessRule(id, v);
                        // The default branch is lessThanOrEqual: the comparison is already
                        // validated, and the text-only ones were refused above.
                        default:                   return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, v);
                    }
                }

                case StorageType.Double:
                {
                    double v = ParseDoubleValue(doc, vt, rp, where);
                    // The unit-aware tolerance is used only for equality, because an exact match
                    // on a converted internal value would almost never hit. Ordering comparisons
                    // keep 1e-6, so a boundary value moves only slightly.
                    double tol = IsMeasurable(rp.Spec) ? McpUnits.MatchTolerance(doc, rp.Spec) : 1e-6;
                    switch (cmp)
                    {
                        case "equals":             return ParameterFilterRuleFactory.CreateEqualsRule(id, v, tol);
                        case "notEquals":          return ParameterFilterRuleFactory.CreateNotEqualsRule(id, v, tol);
                        case "greaterThan":        return ParameterFilterRuleFactory.CreateGreaterRule(id, v, 1e-6);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, v, 1e-6);
                        case "lessThan":           return ParameterFilterRuleFactory.CreateLessRule(id, v, 1e-6);
                        default:                   return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, v, 1e-6);
                    }
                }

                default:   // ElementId storage
                {
                    ElementId v = ParseIdValue(doc, vt, rp, catIds, where);
                    switch (cmp)
                    {
                        case "equals":             return ParameterFilterRuleFactory.CreateEqualsRule(id, v);
                        case "notEquals":          return ParameterFilterRuleFactory.CreateNotEqualsRule(id, v);
                        // Ordering on element ids compares the raw id numbers, not names.
                        case "greaterThan":        return ParameterFilterRuleFactory.CreateGreaterRule(id, v);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, v);
                        case "lessThan":           return ParameterFilterRuleFactory.CreateLessRule(id, v);
                        default:                   return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, v);
                    }
                }
            }
        }

        private static FilterRule StringRule(ElementId id, string cmp, string v)
        {
            switch (cmp)
            {
                case "equals":             return ParameterFilterRuleFactory.CreateEqualsRule(id, v);
                case "notEquals":          return ParameterFilterRuleFactory.CreateNotEqualsRule(id, v);
                case "contains":           return ParameterFilterRuleFactory.CreateContainsRule(id, v);
                case "notContains":        return ParameterFilterRuleFactory.CreateNotContainsRule(id, v);
                case "beginsWith":         return ParameterFilterRuleFactory.CreateBeginsWithRule(id, v);
                case "notBeginsWith":      return ParameterFilterRuleFactory.CreateNotBeginsWithRule(id, v);
                case "endsWith":           return ParameterFilterRuleFactory.CreateEndsWithRule(id, v);
                case "notEndsWith":        return ParameterFilterRuleFactory.CreateNotEndsWithRule(id, v);
                case "greaterThan":        return ParameterFilterRuleFactory.CreateGreaterRule(id, v);
                case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, v);
                case "lessThan":           return ParameterFilterRuleFactory.CreateLessRule(id, v);
                default:                   return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, v);
            }
        }

        /// <summary>A whole-number value: a whole-number JSON value, or a Yes / No parameter's yes / no.</summary>
        private static int ParseIntValue(JToken vt, RuleParam rp, string where)
        {
            // A JSON true gives 1 and false gives 0, which is how a Yes/No parameter stores its
            // value.
            if (vt.Type == JTokenType.Boolean) return ((bool)vt) ? 1 : 0;
            string s = vt.ToString().Trim();
            switch (s.ToLowerInvariant())
            {
                case "yes": case "true":  return 1;
                case "no":  case "false": return 0;
            }
            // Signs are allowed but separators and decimals are not, so "2.0" is rejected on an
            // integer parameter.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            throw new McpException(InvalidParams,
                $"{where}.value '{s}' is not a whole number{(rp.Spec == SpecTypeId.Boolean.YesNo ? " or yes / no" : "")}, which '{rp.Name}' holds.");
        }

        /// <summary>
        /// A number parameter's value, in internal units.
        /// </summary>
        /// <remarks>
        /// A JSON number on a measurable parameter is taken in the document's report unit and converted
        /// to internal units; a string on a measurable parameter is parsed as a quantity with its unit.
        /// A parameter that is not measurable takes a plain invariant-culture number.
        /// </remarks>
        private static double ParseDoubleValue(Document doc, JToken vt, RuleParam rp, string where)
        {
            bool measurable = IsMeasurable(rp.Spec);
            if (vt.Type == JTokenType.Integer || vt.Type == JTokenType.Float)
            {
                double d = vt.Value<double>();
                if (!measurable) return d;
                var rpt = McpUnits.For(doc, rp.Spec);
                // With no report unit known for the spec, the number is taken as already being in
                // internal units.
                return rpt != null ? rpt.ToInternal(d) : d;
            }
            string s = vt.ToString().Trim();
            // The discarded out value is the unit the quantity was parsed with; only the internal
            // value is needed here.
            if (measurable) return McpUnits.ParseQuantity(doc, rp.Spec, s, where + ".value ('" + rp.Name + "')", out string _);
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double pd)) return pd;
            throw new McpException(InvalidParams,
                $"{where}.value '{s}' is not a number '{rp.Name}' can hold.");
        }

        /// <summary>
        /// An element-id value — an element id (JSON integer, or a string of digits), or the name of a
        /// value that exists on a parameter that refers to elements.
        /// </summary>
        /// <remarks>
        /// A name is matched against the referred element's name or the parameter's display value on
        /// up to 5000 elements of these categories; when none matches, up to 40 of the values seen are
        /// offered in the error.
        /// </remarks>
        private static ElementId ParseIdValue(Document doc, JToken vt, RuleParam rp, ICollection<ElementId> catIds, string where)
        {
            // Digits are always read as an id, so a referenced element whose name is all digits
            // can only be matched by its id.
            if (vt.Type == JTokenType.Integer) return vt.Value<long>().MakeElementId();
            string s = vt.ToString().Trim();
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long lv)) return lv.MakeElementId();

            var names = new List<string>();
            try
            {
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                                     .WherePasses(new ElementMulticategoryFilter(catIds)))
                {
                    // The counter goes up before the check, so at most 5000 elements are examined;
                    // a name that is used only beyond that point is reported as not found.
                    if (++n > 5000) break;
                    if (ViewFilterShared.FindParameter(doc, e, rp.Id) is not Parameter p || p.StorageType != StorageType.ElementId) continue;
                    ElementId vid = p.AsElementId();
                    // Unset references are skipped, so they are never matched and never offered as
                    // choices.
                    if (vid == null || vid == ElementId.InvalidElementId) continue;
                    string vname = doc.GetElement(vid)?.Name;
                    string disp = null;
                    try { disp = p.AsValueString(); } catch { }
                    // The referenced element's own name is tried before the parameter's display
                    // text; the first element in collector order that matches wins.
                    if (string.Equals(vname, s, StringComparison.OrdinalIgnoreCase) || string.Equals(disp, s, StringComparison.OrdinalIgnoreCase)) return vid;
                    if (disp != null && !names.Contains(disp) && names.Count < 40) names.Add(disp);
                }
            }
            catch { }
            throw new McpException(InvalidParams,
                $"{where}.value '{s}': '{rp.Name}' refers to an element, and none of these categories' elements refers to one named that. Pass its element id{(names.Count > 0 ? ", or one of: " + string.Join(", ", names.Select(x => "'" + x + "'")) + "." : ".")}",
                new JObject { ["kind"] = "ValueNotFound" });
        }

        /// <summary>
        /// An <c>and</c> / <c>or</c> group of rules, possibly of nested groups.
        /// </summary>
        /// <remarks>
        /// An entry holding a <c>rules</c> array is a nested group joined by its own <c>logic</c>; any
        /// other entry is a single rule. A group of one entry is that entry itself.
        /// </remarks>
        public static ElementFilter BuildFilter(Document doc, JArray rules, string logic, ICollection<ElementId> catIds, string where)
        {
            if (rules.Count == 0) throw new McpException(InvalidParams, where + ".rules: a group needs at least one rule.");

            var built = new List<ElementFilter>();
            for (int i = 0; i < rules.Count; i++)
            {
                string here = $"{where}.rules[{i}]";
                if (rules[i] is not JObject rj) throw new McpException(InvalidParams, here + " must be an object.");
                // An entry counts as a nested group only when its rules is a JSON array; a
                // non-array rules is ignored and the entry is read as a single rule.
                if (rj["rules"] is JArray nested)
                    built.Add(BuildFilter(doc, nested, rj.Value<string>("logic"), catIds, here));
                else
                    built.Add(new ElementParameterFilter(BuildRule(doc, rj, catIds, here)));
            }
            // A lone entry is returned without a logical wrapper, so the group's logic is never
            // validated in that case; an invalid logic with one rule passes.
            if (built.Count == 1) return built[0];
            return ParseLogic(logic, where) == "or" ? (ElementFilter)new LogicalOrFilter(built)
                                                    : new LogicalAndFilter(built);
        }

        /// <summary>The group logic on the wire — <c>and</c> by default.</summary>
        public static string ParseLogic(string logic, string where)
        {
            string l = (logic ?? "and").Trim().ToLowerInvariant();
            if (l != "and" && l != "or")
                throw new McpException(InvalidParams, where + ".logic must be 'and' or 'or'.");
            return l;
        }

        /// <summary>
        /// A filter element, described: what it filters by and, optionally, how many elements it matches.
        /// </summary>
        /// <remarks>
        /// A selection filter lists its element count (and up to 500 ids when asked). A rule-based
        /// filter lists its categories and its rules; a filter whose element filter cannot be read
        /// describes as an empty <c>and</c> group.
        /// </remarks>
        public static JObject Describe(Document doc, FilterElement f, bool includeElementIds, bool countElements = true)
        {
            var o = new JObject { ["filterId"] = f.Id.GetIdValue(), ["name"] = f.Name };
            if (f is SelectionFilterElement sel)
            {
                o["kind"] = "selection";
                var ids = sel.GetElementIds();
                o["elementCount"] = ids.Count;
                if (includeElementIds)
                    o["elementIds"] = new JArray(ids.Take(500).Select(i => (JToken)i.GetIdValue()).ToArray());
                return o;
            }
            // Filter kinds other than selection and rule-based filters are described only by id
            // and name.
            if (!(f is ParameterFilterElement pf)) return o;

            o["kind"] = "rules";
            var cats = pf.GetCategories();
            o["categories"] = new JArray(cats.Select(id =>
            {
                Category c = null;
                try { c = Category.GetCategory(doc, id); } catch { }
                return (JToken)(c != null ? ViewFilterShared.CategoryKey(c) : id.GetIdValue().ToString(CultureInfo.InvariantCulture));
            }).ToArray());

            ElementFilter dRoot = null;
            try
            {
                dRoot = pf.GetElementFilter();
            }
            catch { }
            if (dRoot == null)
            {
                // No element filter to read — an empty rule set.
                o["logic"] = "and";
                o["rules"] = new JArray();
            }
            else
            {
                var root = DescribeFilter(doc, dRoot, cats);
                // A negated group carries not beside its logic, so it is wrapped like a lone rule
                // rather than flattened; otherwise the negation would be lost.
                if (root["logic"] != null && root["not"] == null)
                {
                    // A plain group round-trips as itself.
                    o["logic"] = root["logic"]; o["rules"] = root["rules"];
                }
                else
                {
                    // A lone comparison or a negated one — wrapped in an "and" group.
                    o["logic"] = "and";
                    o["rules"] = new JArray(root);
                }
            }
            try
            {
                // With no categories there is nothing to collect over, so elementCount is left out
                // instead of being given as zero.
                if (countElements && cats.Count > 0)
                {
                    // Across every category the filter applies to.
                    var fec = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                  .WherePasses(new ElementMulticategoryFilter(cats));
                    // An unreadable filter is counted as matching every element of its categories,
                    // which agrees with the empty and group described above.
                    if (dRoot != null) fec = fec.WherePasses(dRoot);
                    o["elementCount"] = fec.GetElementCount();
                }
            }
            catch { }
            return o;
        }

        private static JObject DescribeFilter(Document doc, ElementFilter f, ICollection<ElementId> cats)
        {
            if (f is LogicalAndFilter and0) return DescribeLogical(doc, "and", and0.GetFilters(), cats);
            if (f is LogicalOrFilter or0) return DescribeLogical(doc, "or", or0.GetFilters(), cats);
            if (f is ElementParameterFilter epf)
            {
                var rules = epf.GetRules();
                JObject el = rules.Count == 1 ? DescribeRule(doc, rules[0], cats)
                    : new JObject { ["logic"] = "and", ["rules"] = new JArray(rules.Select(r => DescribeRule(doc, r, cats)).ToArray()) };
                // An inverted parameter filter is described as a not wrapper around its rules, and
                // BuildFilter does not read that shape back.
                if (epf.Inverted) el = new JObject { ["not"] = el };
                return el;
            }
            // Filter kinds other than and, or and parameter filters are reported by type name and
            // cannot be rebuilt from this description.
            return new JObject { ["unsupported"] = f.GetType().Name };
        }

        private static JObject DescribeLogical(Document doc, string logic, IList<ElementFilter> children, ICollection<ElementId> cats)
            => new JObject
            {
                ["logic"] = logic,
                ["rules"] = new JArray(children.Select(c => DescribeFilter(doc, c, cats)).ToArray()),
            };

        private static JObject DescribeRule(Document doc, FilterRule rule, ICollection<ElementId> cats)
        {
            bool negated = false;
            if (rule is FilterInverseRule inv)
            {
                negated = true;
                rule = inv.GetInnerRule();
            }
            ElementId pid = null;
            try { pid = rule.GetRuleParameter(); } catch { }

            string cmp; JToken value = null; JToken unit = null; JToken display = null;
            switch (rule)
            {
                case FilterStringRule s:
                    cmp = EvaluatorName(s.GetEvaluator());
                    value = s.RuleString;
                    break;
                case FilterIntegerRule i:
                    cmp = EvaluatorName(i.GetEvaluator());
                    value = i.RuleValue;
                    break;
                case FilterDoubleRule d:
                {
                    cmp = EvaluatorName(d.GetEvaluator());
                    var spec = pid == null ? null : SpecOf(doc, pid, cats);
                    // Rounded to 6 places as a fallback in internal units; a measurable spec
                    // replaces this below with a value in the document's units.
                    value = Math.Round(d.RuleValue, 6);
                    if (IsMeasurable(spec))
                    {
                        // Revit's own formatting of the value under this document's unit settings.
                        string vdisp = null;
                        try { vdisp = Autodesk.Revit.DB.UnitFormatUtils.Format(doc.GetUnits(), spec, d.RuleValue, false); } catch { }
                        var q = McpUnits.Quantity(doc, spec, d.RuleValue, vdisp);
                        if (q != null)
                        {
                            value = q["value"];
                            if (q["unit"] != null) unit = q["unit"];
                            if (q["display"] != null) display = q["display"];
                        }
                    }
                    break;
                }
                case FilterElementIdRule e:
                    cmp = EvaluatorName(e.GetEvaluator());
                    value = e.RuleValue.GetIdValue();
                    break;
                case HasValueFilterRule:
                    cmp = "hasValue";
                    break;
                case HasNoValueFilterRule:
                    cmp = "hasNoValue";
                    break;
                default:
                    cmp = rule.GetType().Name;
                    break;
            }
            // Inverse rules come back in the positive vocabulary where possible, for example
            // inverted greaterThan becomes lessThanOrEqual, so the output can be sent through
            // BuildRule again.
            if (negated) cmp = Negate(cmp);

            var o = new JObject();
            if (pid != null) o["parameter"] = ParamName(doc, pid);
            o["comparison"] = cmp;
            if (value != null) o["value"] = value;
            if (unit != null) o["unit"] = unit;
            if (display != null) o["display"] = display;
            if (rule is FilterElementIdRule er)
            {
                // The value itself, named while it still exists.
                string vn = doc.GetElement(er.RuleValue)?.Name;
                if (vn != null) o["valueName"] = vn;
            }
            return o;
        }

        /// <summary>A parameter's specification — a project/shared parameter answers directly, otherwise through a sample instance of the categories.</summary>
        private static ForgeTypeId SpecOf(Document doc, ElementId pid, ICollection<ElementId> cats)
        {
            if (doc.GetElement(pid) is ParameterElement pe)
                try { return pe.GetDefinition().GetDataType(); } catch { }
            try { return SampleParameter(doc, pid, cats)?.Definition?.GetDataType(); } catch { return null; }
        }

        // machine names, not derived phrases
        private static string EvaluatorName(object evaluator)
        {
            string t = evaluator?.GetType().Name ?? "";
            // Both the string and numeric evaluator families share the same suffixes, so stripping
            // the prefix maps both onto one name. An unknown evaluator passes through under its
            // type-name remainder.
            if (t.StartsWith("FilterString")) t = t.Substring("FilterString".Length);
            else if (t.StartsWith("FilterNumeric")) t = t.Substring("FilterNumeric".Length);
            switch (t)
            {
                case "Equals":         return "equals";
                case "BeginsWith":     return "beginsWith";
                case "EndsWith":       return "endsWith";
                case "Contains":       return "contains";
                case "Greater":        return "greaterThan";
                case "GreaterOrEqual": return "greaterThanOrEqual";
                case "Less":           return "lessThan";
                case "LessOrEqual":    return "lessThanOrEqual";
                default:               return t;
            }
        }

        private static string Negate(string cmp) => cmp switch
        {
            "equals"             => "notEquals",
            "contains"           => "notContains",
            "beginsWith"         => "notBeginsWith",
            "endsWith"           => "notEndsWith",
            "greaterThan"        => "lessThanOrEqual",
            "greaterThanOrEqual" => "lessThan",
            "lessThan"           => "greaterThanOrEqual",
            "lessThanOrEqual"    => "greaterThan",
            "hasValue"           => "hasNoValue",
            "hasNoValue"         => "hasValue",
            _                    => "not " + cmp,
        };

        /// <remarks>"No filter at this id" is answered with an error naming the id.</remarks>
        public static FilterElement RequireFilter(Document doc, long id, string where)
        {
            if (!(doc.GetElement(id.MakeElementId()) is FilterElement fe))
                throw new McpException(InvalidParams, $"{where} {id} is not a view filter (list_view_filters lists them).",
                    new JObject { ["kind"] = "NotAFilter" });
            return fe;
        }

        public static readonly string[] Comparisons = { "equals", "notEquals", "contains", "notContains", "beginsWith", "notBeginsWith",
                                                        "endsWith", "notEndsWith", "greaterThan", "greaterThanOrEqual", "lessThan", "lessThanOrEqual",
                                                        "hasValue", "hasNoValue" };
        /// <summary>
        /// These are exactly the comparisons that StringRule alone supports.
        /// </summary>
        private static readonly HashSet<string> TextOnly = new HashSet<string> { "contains", "notContains", "beginsWith", "notBeginsWith", "endsWith", "notEndsWith" };

        internal sealed class RuleParam
        {
            public ElementId Id; public string Name; public StorageType Storage; public ForgeTypeId Spec;
        }
    }
}
