using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // The rule algebra the view and element filters share: a rule tree of
    // {parameter, comparison, value} leaves under {logic: "and"/"or", rules: [...]}
    // boxes. create_view_filter and create_element_filter both field it, and the
    // read side turns a filter element back into the same shape — so a filter reads
    // back as the rules you wrote, not as Revit's API vocabulary.
    internal static class ViewFilterRules
    {
        /// <summary>
        /// Returns the name a rule shows for a parameter id. A negative id is a built-in parameter,
        /// a non-negative one names a parameter element. When neither a label nor an element
        /// exists, the raw id text is returned, so the result is never null.
        /// </summary>
        public static string ParamName(Document doc, ElementId id)
        {
            // The cast to int below relies on BuiltInParameter values fitting in an int, which
            // holds for the negative built-in ids this branch handles.
            long bi = id.GetIdValue();
            if (bi < 0)
            {
                // A built-in parameter carries no element, so its localised label is
                // the name to show; the enum is the fallback when there is none.
                try { return LabelUtils.GetLabelFor((BuiltInParameter)(int)bi); }
                catch { return ((BuiltInParameter)(int)bi).ToString(); }
            }
            return doc.GetElement(id)?.Name ?? bi.ToString(CultureInfo.InvariantCulture);
        }

        // What the one rule's parameter is. `name` is matched against the
        // parameters Revit can FILTER on — ParameterFilterUtilities is the same
        // list the Filters panel offers, and it attaches filterability to the
        // parameter rather than to shared/project/built-in, so the old family of
        // hard-coded "is this one shared?" answers never needs to be right again.
        // A name Revit cannot filter by comes back with the list it can, so an
        // agent can correct itself rather than guess twice.
        public static RuleParam ResolveParam(Document doc, string name, ICollection<ElementId> catIds, string where)
        {
            // A null name becomes empty and is rejected with the same error as a blank one.
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new McpException(McpErrorCodes.InvalidParams, where + ".parameter is required.");

            ICollection<ElementId> filterable;
            // If Revit cannot list filterable parameters for this category set, the list is left
            // empty. Every name then fails lookup and the error reports "Filterable (0)" rather
            // than throwing the API's own exception.
            try { filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, catIds); }
            catch { filterable = new List<ElementId>(); }

            // A built-in parameter is addressed by its enum name; list a shared one
            // by its GUID when the name is a label several of them share.
            ElementId id = null;
            // The enum route only runs for names shaped like an enum member, such as upper case
            // with digits and underscores and at least one letter. A label such as "Comments"
            // therefore falls through to the label match and is not parsed as an enum. The parse
            // is case-sensitive for the same reason.
            if (name.All(ch => char.IsUpper(ch) || char.IsDigit(ch) || ch == '_')
                && name.Any(char.IsLetter)
                && Enum.TryParse<BuiltInParameter>(name, false, out BuiltInParameter bip)
                && bip != BuiltInParameter.INVALID)
            {
                ElementId bid = new ElementId(bip);
                // A valid enum member is still rejected unless it is filterable for every category
                // given. The name then gets a second chance as a GUID or a label.
                if (filterable.Contains(bid)) id = bid;
            }
            // A GUID names one shared parameter exactly, even when its label is shared with
            // others.
            if (id == null && Guid.TryParse(name, out Guid sg))
            {
                SharedParameterElement sp = SharedParameterElement.Lookup(doc, sg);
                if (sp != null && filterable.Contains(sp.Id)) id = sp.Id;
            }
            // A label match takes the first filterable parameter whose shown name equals the
            // input, ignoring case. When two parameters share a label, the first one in Revit's
            // list wins. That is why the enum and GUID routes come first.
            if (id == null)
                id = filterable.FirstOrDefault(fid => string.Equals(ParamName(doc, fid), name, StringComparison.OrdinalIgnoreCase));

            if (id == null)
            {
                // Names are made distinct because several parameters can show the same label. The
                // message lists at most 80 names and adds an ellipsis when there are more.
                List<string> offered = McpSort.Names(filterable.Select(fid => ParamName(doc, fid)).Distinct());
                throw new McpException(McpErrorCodes.InvalidParams,
                    where + ".parameter '" + name + "' is not a parameter Revit can filter " +
                    (catIds.Count == 1 ? "this category" : "all of these categories") + " by. " +
                    $"Filterable ({offered.Count}): {string.Join(", ", offered.Take(80))}{(offered.Count > 80 ? ", …" : "")}.",
                    new JObject { ["kind"] = "ParameterNotFilterable", ["parameter"] = name });
            }

            // Storage starts as None so the fallbacks below can tell whether anything set it.
            var rp = new RuleParam { Id = id, Name = ParamName(doc, id), Storage = StorageType.None };

            // What kind of thing does it hold? Half of this is the spec and half is
            // the storage class, because Revit filters by string COMPARE for text and
            // numerics and by ELEMENT ID for a parameter that refers to one — a
            // Host category rule on a float or string parameter answers
            // ArgumentException: "Please provide ElementId type parameter."
            // Ask an element of the category for the actual parameter rather than
            // the shared definition: the element's own copy is what the rule must
            // name, and a project parameter does not share the external one's id.
            Parameter sample = SampleParameter(doc, id, catIds);
            if (sample != null)
            {
                // The sampled element's own StorageType is taken over the spec. It is the storage
                // the rule factory checks against.
                rp.Storage = sample.StorageType;
                try { rp.Spec = sample.Definition?.GetDataType(); } catch { }
            }
            else if (id.GetIdValue() < 0)
            {
                // A built-in text parameter every element of this category carries
                // (Name, Comments…) — storage from TypeOfStorage is reliable here.
                try { rp.Storage = doc.get_TypeOfStorage((BuiltInParameter)(int)id.GetIdValue()); } catch { }
            }
            else if (doc.GetElement(id) is ParameterElement pe) // no element of the category carries it: read the definition
            {
                try { rp.Spec = pe.GetDefinition()?.GetDataType(); } catch { }
                // With no element to sample, storage is guessed from the spec by StorageFromSpec.
                rp.Storage = StorageFromSpec(rp.Spec);
            }
            // Anything still undetermined is treated as text, the most permissive rule type.
            if (rp.Storage == StorageType.None) rp.Storage = StorageType.String;
            return rp;
        }

        // A Yes/No parameter is filtered like an integer and spoken to as one: the
        // value is converted against YesNo further down.
        private static StorageType StorageFromSpec(ForgeTypeId spec)
        {
            // None here lets the caller fall through to the String default.
            if (spec == null) return StorageType.None;
            try
            {
                // The "string" substring check catches other text specs beyond the two named ones.
                if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.MultilineText || spec.TypeId.Contains("string"))
                    return StorageType.String;
                if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo)
                    return StorageType.Integer;
                if (UnitUtils.IsMeasurableSpec(spec)) return StorageType.Double;
            }
            catch { }
            // A spec that is neither text, integer, yes/no nor measurable is taken as an element
            // reference. This also applies when any of the checks above throws.
            return StorageType.ElementId;
        }

        /// <summary>
        /// Returns the first parameter found with this id on an instance of the given categories,
        /// or null. The scan gives up after about 500 instances without a hit, so a large model
        /// does not make every rule walk every element.
        /// </summary>
        private static Parameter SampleParameter(Document doc, ElementId paramId, ICollection<ElementId> catIds)
        {
            try
            {
                int tried = 0;
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                             .WherePasses(new ElementMulticategoryFilter(catIds)))
                {
                    Parameter p = ViewFilterShared.FindParameter(doc, el, paramId);
                    if (p != null) return p;
                    if (++tried > 500) break;
                }
            }
            catch { }
            return null;
        }

        private static bool IsMeasurable(ForgeTypeId spec)
        {
            try { return spec != null && UnitUtils.IsMeasurableSpec(spec); }
            catch { return false; }
        }

        /// <summary>
        /// Builds one Revit rule from a {parameter, comparison, value} leaf. An omitted comparison
        /// means "equals". The comparison is matched ignoring case but passed on in its canonical
        /// spelling, so the switches below compare exact strings.
        /// </summary>
        public static FilterRule BuildRule(Document doc, JObject r, ICollection<ElementId> catIds, string where)
        {
            RuleParam rp = ResolveParam(doc, (string)r["parameter"], catIds, where);
            string cmp = ((string)r["comparison"] ?? "equals").Trim();
            string cmpArg = Comparisons.FirstOrDefault(c => string.Equals(c, cmp, StringComparison.OrdinalIgnoreCase))
                ?? throw new McpException(McpErrorCodes.InvalidParams, where + ".comparison '" + cmp + "' is not one of " + string.Join(", ", Comparisons) + ".");
            ElementId pid = rp.Id;

            // Has Value / Has No Value take no value either — Revit's rule factory
            // names the parameter and nothing else, so these two go ahead of the
            // no-value guard below.
            if (cmpArg == "hasValue" || cmpArg == "hasNoValue")
            {
                // HasValueFilterRule / HasNoValueFilterRule were added in 2023.
                throw new McpException(McpErrorCodes.InvalidParams, where + ": hasValue / hasNoValue rules need Revit 2023 or later.",
                    new JObject { ["kind"] = "NotInThisRevit" });
            }

            // Every comparison that reaches this point needs a value. A JSON null counts as
            // missing.
            JToken vt = r["value"];
            if (vt == null || vt.Type == JTokenType.Null) throw new McpException(McpErrorCodes.InvalidParams, where + ".value is required for " + cmpArg + ".");

            // Text-only comparisons are rejected before any value parsing, so the message names
            // the type mismatch rather than a parse failure.
            if (TextOnly.Contains(cmpArg) && rp.Storage != StorageType.String)
                throw new McpException(McpErrorCodes.InvalidParams, where + ": " + cmpArg + " works on text parameters; '" + rp.Name + "' holds " +
                    (rp.Storage == StorageType.ElementId ? "an element reference" : "a number") + ". Use equals / greaterThan / lessThan and the like.",
                    new JObject { ["kind"] = "ComparisonNotForType" });

            switch (rp.Storage)
            {
                case StorageType.String:
                    // A string rule takes the token's raw text, so a JSON number such as 12
                    // becomes the text "12".
                    return StringRule(pid, cmpArg, vt.ToString());

                case StorageType.Integer:
                {
                    // On the integer, double and element-id paths, any comparison not named falls
                    // to the default, lessThanOrEqual. Only hasValue, hasNoValue and the text-only
                    // comparisons can reach these switches as names, and all of them were rejected
                    // above.
                    int iv = ParseIntValue(vt, rp, where);
                    switch (cmpArg)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, iv);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, iv);
                        case "greaterThan": return ParameterFilterRuleFactory.CreateGreaterRule(pid, iv);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, iv);
                        case "lessThan": return ParameterFilterRuleFactory.CreateLessRule(pid, iv);
                        default: return ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, iv);
                    }
                }
                case StorageType.Double:
                {
                    double dv = ParseDoubleValue(doc, vt, rp, where);
                    // Revit matches a numeric rule within an epsilon. An agent-supplied
                    // display value has been rounded to the precision the spec's units
                    // are set to, so equals / notEquals match within that precision.
                    double tol = IsMeasurable(rp.Spec) ? McpUnits.MatchTolerance(doc, rp.Spec) : 1e-6;
                    switch (cmpArg)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, dv, tol);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, dv, tol);
                        case "greaterThan": return ParameterFilterRuleFactory.CreateGreaterRule(pid, dv, 1e-6);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, dv, 1e-6);
                        case "lessThan": return ParameterFilterRuleFactory.CreateLessRule(pid, dv, 1e-6);
                        default: return ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, dv, 1e-6);
                    }
                }
                default:
                {
                    ElementId ev = ParseIdValue(doc, vt, rp, catIds, where);
                    switch (cmpArg)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, ev);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, ev);
                        case "greaterThan": return ParameterFilterRuleFactory.CreateGreaterRule(pid, ev);
                        case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, ev);
                        case "lessThan": return ParameterFilterRuleFactory.CreateLessRule(pid, ev);
                        default: return ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, ev);
                    }
                }
            }
        }

        /// <summary>
        /// All string rules pass true as the factory's case flag.
        /// </summary>
        private static FilterRule StringRule(ElementId id, string cmp, string v)
        {
            switch (cmp)
            {
                case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(id, v, true);
                case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(id, v, true);
                case "contains": return ParameterFilterRuleFactory.CreateContainsRule(id, v, true);
                case "notContains": return ParameterFilterRuleFactory.CreateNotContainsRule(id, v, true);
                case "beginsWith": return ParameterFilterRuleFactory.CreateBeginsWithRule(id, v, true);
                case "notBeginsWith": return ParameterFilterRuleFactory.CreateNotBeginsWithRule(id, v, true);
                case "endsWith": return ParameterFilterRuleFactory.CreateEndsWithRule(id, v, true);
                case "notEndsWith": return ParameterFilterRuleFactory.CreateNotEndsWithRule(id, v, true);
                case "greaterThan": return ParameterFilterRuleFactory.CreateGreaterRule(id, v, true);
                case "greaterThanOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, v, true);
                case "lessThan": return ParameterFilterRuleFactory.CreateLessRule(id, v, true);
                default: return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, v, true);
            }
        }

        // Revit's own forms are booleans, so "Yes"/"No"/"true"/"false" rides along
        // with the whole numbers a yes/no parameter actually stores.
        private static int ParseIntValue(JToken vt, RuleParam rp, string where)
        {
            // A JSON boolean maps straight to 1 or 0. Strings are checked for yes/no/true/false
            // ignoring case before they are parsed as an integer.
            if (vt.Type == JTokenType.Boolean) return (bool)vt ? 1 : 0;
            string s = vt.ToString().Trim();
            switch (s.ToLowerInvariant())
            {
                case "yes":
                case "true":
                    return 1;
                case "no":
                case "false":
                    return 0;
            }
            // The integer is read with invariant culture, so "1,000" is rejected rather than read
            // with a locale's grouping.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv)) return iv;
            throw new McpException(McpErrorCodes.InvalidParams, where + ".value '" + s + "' is not a whole number" +
                (rp.Spec == SpecTypeId.Boolean.YesNo ? " or yes / no" : "") + ", which '" + rp.Name + "' holds.");
        }

        private static double ParseDoubleValue(Document doc, JToken vt, RuleParam rp, string where)
        {
            bool measurable = IsMeasurable(rp.Spec);
            // A bare JSON number on a measurable parameter is taken in the document's display
            // units and converted to internal units. If no converter exists for the spec, the
            // number is used unchanged. On a non-measurable parameter the number is used as given.
            if (vt.Type == JTokenType.Integer || vt.Type == JTokenType.Float)
            {
                double d = (double)vt;
                return measurable ? (McpUnits.For(doc, rp.Spec)?.ToInternal(d) ?? d) : d;
            }
            // A string on a measurable parameter is read as a quantity; otherwise it
            // must be a plain number.
            string s = vt.ToString().Trim();
            if (measurable)
                return McpUnits.ParseQuantity(doc, rp.Spec, s, where + ".value ('" + rp.Name + "')", out string _);
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d2)) return d2;
            throw new McpException(McpErrorCodes.InvalidParams, where + ".value '" + s + "' is not a number '" + rp.Name + "' can hold.");
        }

        // An element-reference value is an element id, or — the way the MCP read
        // side answers — a name that some element of the category carries.
        private static ElementId ParseIdValue(Document doc, JToken vt, RuleParam rp, ICollection<ElementId> catIds, string where)
        {
            // An integer token or numeric text is taken as an element id directly, with no check
            // that the element exists.
            if (vt.Type == JTokenType.Integer) return ((long)vt).MakeElementId();
            string s = vt.ToString().Trim();
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long iv)) return iv.MakeElementId();
            var offered = new List<string>();
            try
            {
                // Otherwise the value is matched by looking at which elements the category's
                // instances already refer to. It matches either the referenced element's name or
                // the parameter's display string, ignoring case. At most about 5000 instances are
                // scanned, and up to 40 distinct display strings are collected as suggestions for
                // the error.
                int seen = 0;
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                             .WherePasses(new ElementMulticategoryFilter(catIds)))
                {
                    if (++seen > 5000) break;
                    Parameter p = ViewFilterShared.FindParameter(doc, el, rp.Id);
                    if (p == null || p.StorageType != StorageType.ElementId) continue;
                    ElementId eid = p.AsElementId();
                    if (eid == null || eid == ElementId.InvalidElementId) continue;
                    string nm = doc.GetElement(eid)?.Name;
                    string disp = null;
                    try { disp = p.AsValueString(); } catch { }
                    if (string.Equals(nm, s, StringComparison.OrdinalIgnoreCase) || string.Equals(disp, s, StringComparison.OrdinalIgnoreCase))
                        return eid;
                    if (disp != null && !offered.Contains(disp) && offered.Count < 40) offered.Add(disp);
                }
            }
            catch { }
            throw new McpException(McpErrorCodes.InvalidParams, where + ".value '" + s + "': '" + rp.Name +
                "' refers to an element, and none of these categories' elements refers to one named that. Pass its element id" +
                (offered.Count > 0 ? ", or one of: " + string.Join(", ", offered.Select(x => "'" + x + "'")) + "." : "."),
                new JObject { ["kind"] = "ValueNotFound" });
        }

        // {logic, rules} boxes can sit inside one another, as the Filters dialog's
        // And/Or toggles nest.
        public static ElementFilter BuildFilter(Document doc, JArray rules, string logic, ICollection<ElementId> catIds, string where)
        {
            // An empty group is rejected rather than built into a filter that would match
            // everything or nothing.
            if (rules.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, where + ".rules: a group needs at least one rule.");
            var built = new List<ElementFilter>();
            for (int i = 0; i < rules.Count; i++)
            {
                string rWhere = $"{where}.rules[{i}]";
                if (!(rules[i] is JObject r)) throw new McpException(McpErrorCodes.InvalidParams, rWhere + " must be an object.");
                // An object with a "rules" array is a nested group, and its own "logic" applies.
                // Any other object is a leaf rule.
                if (r["rules"] is JArray nested)
                    built.Add(BuildFilter(doc, nested, (string)r["logic"], catIds, rWhere));
                else
                    built.Add(new ElementParameterFilter(BuildRule(doc, r, catIds, rWhere)));
            }
            // A single child is returned unwrapped, so the group's "logic" is never validated in
            // that case. A one-rule group with a misspelt logic value does not throw.
            if (built.Count == 1) return built[0];
            return ParseLogic(logic, where) == "or"
                ? (ElementFilter)new LogicalOrFilter(built)
                : new LogicalAndFilter(built);
        }

        public static string ParseLogic(string logic, string where)
        {
            string L = (logic ?? "and").Trim().ToLowerInvariant();
            if (L != "and" && L != "or") throw new McpException(McpErrorCodes.InvalidParams, where + ".logic must be 'and' or 'or'.");
            return L;
        }

        /// <summary>
        /// Turns a filter element back into the rule shape BuildFilter accepts. A selection filter
        /// reports its ids instead, capped at 500 when includeElementIds is set. Any other filter
        /// kind returns only id and name.
        /// </summary>
        public static JObject Describe(Document doc, FilterElement f, bool includeElementIds, bool countElements = true)
        {
            var o = new JObject { ["filterId"] = f.Id.GetIdValue(), ["name"] = f.Name };
            if (f is SelectionFilterElement sel)
            {
                o["kind"] = "selection";
                var ids = sel.GetElementIds();
                o["elementCount"] = ids.Count;
                if (includeElementIds) o["elementIds"] = new JArray(ids.Take(500).Select(i => i.GetIdValue()).ToArray());
                return o;
            }
            if (!(f is ParameterFilterElement pfe)) return o;
            o["kind"] = "rules";
            ICollection<ElementId> cats = pfe.GetCategories();
            o["categories"] = new JArray(cats.Select(id =>
            {
                Category c = null;
                try { c = Category.GetCategory(doc, id); } catch { }
                // A category Revit cannot resolve is reported by its numeric id as text.
                return c != null ? (JToken)ViewFilterShared.CategoryKey(c) : id.GetIdValue().ToString(CultureInfo.InvariantCulture);
            }).ToArray());

            ElementFilter root = null;
            try { root = pfe.GetElementFilter(); } catch { }
            if (root == null) { o["logic"] = "and"; o["rules"] = new JArray(); }
            else
            {
                JObject s = DescribeFilter(doc, root, cats);
                // The top level always has logic plus rules. A root that is a single rule, or a
                // negated group, is wrapped in an implicit "and" so readers see one consistent
                // shape.
                if (s["logic"] != null && s["not"] == null) { o["logic"] = s["logic"]; o["rules"] = s["rules"]; }
                else { o["logic"] = "and"; o["rules"] = new JArray(s); }
            }
            // The count only runs when categories exist, because the multicategory filter is given
            // the category set. Any failure leaves elementCount absent rather than failing the
            // whole description.
            if (countElements)
            try
            {
                if (cats.Count > 0)
                {
                    var fec = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                        .WherePasses(new ElementMulticategoryFilter(cats));
                    if (root != null) fec = fec.WherePasses(root);
                    o["elementCount"] = fec.GetElementCount();
                }
            }
            catch { }
            return o;
        }

        private static JObject DescribeFilter(Document doc, ElementFilter f, ICollection<ElementId> cats)
        {
            JObject Box(string logic, IList<ElementFilter> children) =>
                new JObject
                {
                    ["logic"] = logic,
                    ["rules"] = new JArray(children.Select(c => (JToken)DescribeFilter(doc, c, cats)).ToArray())
                };

            // And and Or groups recurse, mirroring the nesting BuildFilter produces.
            if (f is LogicalAndFilter andFilter) return Box("and", andFilter.GetFilters());
            if (f is LogicalOrFilter orFilter) return Box("or", orFilter.GetFilters());
            if (f is ElementParameterFilter pf)
            {
                IList<FilterRule> rs = pf.GetRules();
                // Several rules in one parameter filter read back as an "and" group. An inverted
                // parameter filter is wrapped in {not: ...} rather than having each rule negated.
                JObject core = rs.Count == 1 ? DescribeRule(doc, rs[0], cats)
                    : new JObject { ["logic"] = "and", ["rules"] = new JArray(rs.Select(r => DescribeRule(doc, r, cats)).ToArray()) };
                if (pf.Inverted) core = new JObject { ["not"] = core };
                return core;
            }
            // Other filter types are named but not decoded.
            return new JObject { ["unsupported"] = f.GetType().Name };
        }

        private static JObject DescribeRule(Document doc, FilterRule rule, ICollection<ElementId> cats)
        {
            bool negated = false;
            // An inverse rule is unwrapped, and its comparison name is negated at the end.
            if (rule is FilterInverseRule inv) { negated = true; rule = inv.GetInnerRule(); }
            ElementId pid = null;
            try { pid = rule.GetRuleParameter(); } catch { }

            string cmp; JToken v = null; JToken unit = null; JToken display = null;
            switch (rule)
            {
                case FilterStringRule sr:
                    cmp = EvaluatorName(sr.GetEvaluator());
                    v = sr.RuleString;
                    break;
                case FilterIntegerRule ir:
                    cmp = EvaluatorName(ir.GetEvaluator());
                    v = ir.RuleValue;
                    break;
                case FilterDoubleRule dr:
                {
                    cmp = EvaluatorName(dr.GetEvaluator());
                    // The raw internal value is rounded to 6 places. When the spec is measurable
                    // it is replaced by a display-unit value, with its unit and formatted text.
                    v = Math.Round(dr.RuleValue, 6);
                    ForgeTypeId spec = pid == null ? null : SpecOf(doc, pid, cats);
                    if (IsMeasurable(spec))
                    {
                        string disp = null;
                        try { disp = UnitFormatUtils.Format(doc.GetUnits(), spec, dr.RuleValue, false); } catch { }
                        JObject q = McpUnits.Quantity(doc, spec, dr.RuleValue, disp);
                        if (q != null) { v = q["value"]; if (q["unit"] != null) unit = q["unit"]; if (q["display"] != null) display = q["display"]; }
                    }
                    break;
                }
                case FilterElementIdRule er:
                    cmp = EvaluatorName(er.GetEvaluator());
                    v = er.RuleValue.GetIdValue();
                    break;
                default:
                    cmp = rule.GetType().Name;
                    break;
            }
            // Negating an ordering comparison flips it, for example greaterThan becomes
            // lessThanOrEqual. Anything without a known opposite reads back as "not <name>".
            if (negated) cmp = Negate(cmp);

            var o = new JObject();
            if (pid != null) o["parameter"] = ParamName(doc, pid);
            o["comparison"] = cmp;
            if (v != null) o["value"] = v;
            if (unit != null) o["unit"] = unit;
            if (display != null) o["display"] = display;
            if (rule is FilterElementIdRule idRule)
            {
                // The name is the more readable value; the id rides along in "value".
                string nm = doc.GetElement(idRule.RuleValue)?.Name;
                if (nm != null) o["valueName"] = nm;
            }
            return o;
        }

        // The spec of a rule's parameter, so a numeric rule reads back in display units.
        private static ForgeTypeId SpecOf(Document doc, ElementId pid, ICollection<ElementId> cats)
        {
            if (doc.GetElement(pid) is ParameterElement pe)
            {
                try { return pe.GetDefinition().GetDataType(); } catch { }
            }
            // No shared spec: sample any element for its actual parameter (project/built-in).
            try { return SampleParameter(doc, pid, cats)?.Definition?.GetDataType(); } catch { return null; }
        }

        private static string EvaluatorName(object evaluator)
        {
            // A null evaluator gives an empty name. An unrecognised evaluator keeps its class name
            // minus the prefix.
            string n = evaluator != null ? evaluator.GetType().Name : "";
            // "FilterStringEquals" -> "equals", "FilterNumericGreater" -> "greaterThan".
            if (n.StartsWith("FilterString")) n = n.Substring("FilterString".Length);
            else if (n.StartsWith("FilterNumeric")) n = n.Substring("FilterNumeric".Length);
            switch (n)
            {
                case "Equals": return "equals";
                case "BeginsWith": return "beginsWith";
                case "EndsWith": return "endsWith";
                case "Contains": return "contains";
                case "Greater": return "greaterThan";
                case "GreaterOrEqual": return "greaterThanOrEqual";
                case "Less": return "lessThan";
                case "LessOrEqual": return "lessThanOrEqual";
                default: return n;
            }
        }

        private static string Negate(string cmp)
        {
            switch (cmp)
            {
                case "equals": return "notEquals";
                case "contains": return "notContains";
                case "beginsWith": return "notBeginsWith";
                case "endsWith": return "notEndsWith";
                case "greaterThan": return "lessThanOrEqual";
                case "greaterThanOrEqual": return "lessThan";
                case "lessThan": return "greaterThanOrEqual";
                case "lessThanOrEqual": return "greaterThan";
                case "hasValue": return "hasNoValue";
                case "hasNoValue": return "hasValue";
                default: return "not " + cmp;
            }
        }

        // The one precondition every tool that takes a filter id starts with: the
        // element must be a filter element at all.
        public static FilterElement RequireFilter(Document doc, long id, string where)
        {
            // Any element that is not a FilterElement, including a missing one, gives the same
            // NotAFilter error.
            var fe = doc.GetElement(id.MakeElementId()) as FilterElement;
            if (fe == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{where} {id} is not a view filter (list_view_filters lists them).",
                    new JObject { ["kind"] = "NotAFilter" });
            return fe;
        }

        // The names of the comparisons, used to validate and to report. hasValue /
        // hasNoValue are listed because they exist and read back, but creating one
        // needs a FilterRule factory method from Revit 2023.
        public static readonly string[] Comparisons = { "equals", "notEquals", "contains", "notContains",
            "beginsWith", "notBeginsWith", "endsWith", "notEndsWith", "greaterThan", "greaterThanOrEqual",
            "lessThan", "lessThanOrEqual", "hasValue", "hasNoValue" };
        // Comparisons that only a text parameter can answer.
        private static readonly HashSet<string> TextOnly = new HashSet<string> {
            "contains", "notContains", "beginsWith", "notBeginsWith", "endsWith", "notEndsWith" };

        // What a rule field needs to know about its parameter once it is found.
        internal sealed class RuleParam
        {
            /// <summary>
            /// Storage is never None once ResolveParam returns, since it falls back to String. Spec
            /// may stay null.
            /// </summary>
            public ElementId Id;
            public string Name;
            public StorageType Storage;
            public ForgeTypeId Spec;
        }
    }
}
