using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The pieces the view-filter tools (list_view_filters, create_filters_from_parameter, apply_filters_to_view) share:
    /// resolving categories and the parameter to group by, grouping elements by that parameter's values, building
    /// rule-based filters for each value (adopting an existing filter of the same name rather than making another),
    /// checking that a view can take filters, and the colours and overrides the filters are shown with.
    /// </summary>
    internal static class ViewFilterShared
    {
        // ---------- naming & categories ----------

        private static readonly char[] InvalidNameChars = new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        public const int MaxValues = 64;   // More filter-pairs than this is not a colour map, it is a data dump going into the project.

        public static string SafeName(string s)
        {
            // A null name becomes empty. Each invalid character is replaced one-for-one, so the
            // length is kept until the final Trim.
            var chars = (s ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (System.Array.IndexOf(InvalidNameChars, chars[i]) >= 0) chars[i] = '_';
            return new string(chars).Trim();
        }

        /// <summary>
        /// Resolves a category by its <c>BuiltInCategory</c> enum name (<c>OST_PipeCurves</c>) or by the name Revit
        /// shows for it (<c>Pipes</c>, <c>Conduits</c>). Anything else is a hard error: silently substituting
        /// another category here would build filters that light up nothing.
        /// </summary>
        public static Category ResolveCategory(Document doc, string name, string argName)
        {
            name = (name ?? "").Trim();

            // An enum name must start with "OST_" to be parsed as one. Anything else, including a
            // number, is matched only against display names.
            if (name.StartsWith("OST_", System.StringComparison.OrdinalIgnoreCase)
                && System.Enum.TryParse<BuiltInCategory>(name, true, out var bic) && bic != BuiltInCategory.INVALID)
            {
                Category c = null;
                // A failure from GetCategory is treated like "not in this document", and the
                // lookup falls through to the name match.
                try { c = Category.GetCategory(doc, bic); } catch { }
                if (c != null) return c;
            }
            foreach (Category c in doc.Settings.Categories)
                if (string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase)) return c;

            throw new McpException(McpErrorCodes.InvalidParams,
                $"{argName}: unknown category '{name}'. Pass a BuiltInCategory enum name (OST_PipeCurves, OST_DuctCurves, OST_Conduit, OST_CableTray, OST_LightingFixtures, …) or the category's name as Revit shows it (Pipes, Ducts, Conduits).",
                new JObject { ["kind"] = "UnknownCategory", ["category"] = name });
        }

        /// <summary>The stable key for a category: the enum name when there is one, else the name.</summary>
        public static string CategoryKey(Category c)
        {
            var bic = c.GetBuiltInCategory();
            // A category without a built-in enum falls back to its display name, which can differ
            // between languages.
            return bic != BuiltInCategory.INVALID ? bic.ToString() : c.Name;
        }

        /// <summary>Every category selectable for a filter, as resolved. Null and empty both mean "the tool's own default set".</summary>
        public static List<Category> ReadCategories(Document doc, JObject args)
        {
            // Null, rather than an empty list, signals that the caller named no categories.
            // Prepare relies on this to tell explicit categories from defaults.
            if (!(args["categories"] is JArray ca) || ca.Count == 0) return null;
            var list = new List<Category>();
            foreach (var t in ca)
            {
                var c = ResolveCategory(doc, t?.ToString(), "categories");
                // Duplicates are dropped by id, so "Pipes" and "OST_PipeCurves" in one request
                // yield one category.
                if (!list.Any(x => x.Id == c.Id)) list.Add(c);
            }
            return list;
        }

        /// <summary>The electrical categories a set of filters covers when the caller names none.</summary>
        public static readonly BuiltInCategory[] DefaultCategories =
        {
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_SecurityDevices, BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_TelephoneDevices,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
        };

        public static List<Category> DefaultCategoryList(Document doc)
        {
            var list = new List<Category>();
            foreach (var bic in DefaultCategories)
            {
                Category c = null;
                // Categories this document cannot resolve are skipped silently, so the default
                // list may be shorter than DefaultCategories.
                try { c = Category.GetCategory(doc, bic); } catch { }
                if (c != null) list.Add(c);
            }
            return list;
        }

        // ---------- parameters ----------

        /// <summary>The parameter with this id on the element, else on its type; null when neither has it.</summary>
        public static Parameter FindParameter(Document doc, Element e, ElementId paramId)
        {
            var p = OnElement(e, paramId);
            if (p != null) return p;

            var typeId = e.GetTypeId();
            // Elements without a type, such as ones with an invalid type id, are only searched on
            // themselves.
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                var type = doc.GetElement(typeId);
                if (type != null) return OnElement(type, paramId);
            }
            return null;
        }

        /// <summary>A built-in parameter (negative id) is read directly; any other is looked up among the element's parameters.</summary>
        private static Parameter OnElement(Element e, ElementId paramId)
        {
            long id = paramId.GetIdValue();
            if (id < 0)
            {
                // A negative id is cast straight to BuiltInParameter. A value Revit rejects yields
                // null, not an exception.
                try { return e.get_Parameter((BuiltInParameter)(int)id); }
                catch { return null; }
            }
            foreach (Parameter p in e.Parameters)
                if (p.Id == paramId) return p;
            return null;
        }

        /// <summary>
        /// The parameter to group by, found by name on the first element in scope (or its type) that has it.
        /// Each category must be able to filter by it: a category from the default set that cannot is dropped
        /// and reported, one the caller named explicitly is an error.
        /// </summary>
        public static GroupParam ResolveParameter(Document doc, string name, List<Element> elements,
            List<Category> categories, bool categoriesExplicit, out List<string> droppedCategories)
        {
            droppedCategories = new List<string>();

            Parameter p = null;
            foreach (var e in elements)
            {
                p = ArgParse.ResolveParameterOnElement(e, name);
                if (p == null)
                {
                    // Only the first element that has the parameter fixes its id, name and
                    // storage. Later elements are matched by that id, not by name.
                    var type = doc.GetElement(e.GetTypeId());
                    if (type != null) p = ArgParse.ResolveParameterOnElement(type, name);
                }
                if (p != null) break;
            }
            if (p == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"No {string.Join(", ", categories.Select(c => c.Name))} element in scope has a parameter '{name}'. Pass the name as the Properties palette shows it (e.g. 'System Name', 'System Type', 'System Classification', 'Panel', 'Circuit Number', 'Size'), a BuiltInParameter enum name, or a shared-parameter GUID; get_element_data on one of the elements lists what it has.",
                    new JObject { ["kind"] = "ParameterNotFound", ["parameter"] = name });

            var gp = new GroupParam
            {
                Id = p.Id,
                // The parameter's own name where it has one, else the name as passed.
                Name = p.Definition?.Name ?? name,
                Storage = p.StorageType,
            };
            if (gp.Storage == StorageType.None)
                throw new McpException(McpErrorCodes.InvalidParams, $"Parameter '{gp.Name}' holds no value Revit can filter on.",
                    new JObject { ["kind"] = "ParameterNotFilterable" });

            // Filterable by which categories? Each category is checked on its own.
            foreach (var c in categories.ToList())
            {
                ICollection<ElementId> filterable;
                // If Revit throws for a category, it is treated as having no filterable
                // parameters. That drops the category, or raises an error when it was named
                // explicitly.
                try { filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { c.Id }); }
                catch { filterable = new List<ElementId>(); }

                if (filterable.Contains(gp.Id)) continue;

                if (categoriesExplicit)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Revit cannot filter {c.Name} by '{gp.Name}' (not a filterable parameter of that category). Drop that category, or pick a parameter every listed category has.",
                        new JObject { ["kind"] = "ParameterNotFilterable", ["category"] = CategoryKey(c), ["parameter"] = gp.Name });

                // Defaults: drop the one category it cannot ride on rather than the whole job.
                categories.Remove(c);
                droppedCategories.Add(c.Name);
            }
            // This is reachable only for defaults, because an explicit category that fails has
            // already thrown.
            if (categories.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Revit cannot filter any of the default categories by '{gp.Name}'. Pass `categories` explicitly.",
                    new JObject { ["kind"] = "ParameterNotFilterable", ["parameter"] = gp.Name });
            return gp;
        }

        /// <summary>
        /// Every element (not type) of the categories: in the whole document, or, when scope views are given, in
        /// any of those views (templates are skipped).
        /// </summary>
        public static List<Element> Collect(Document doc, IEnumerable<View> scopeViews, List<Category> categories)
        {
            var any = new ElementMulticategoryFilter(categories.Select(c => c.Id).ToList());
            var scope = scopeViews?.Where(v => v != null && !v.IsTemplate).ToList();

            // Without scope views, every instance in the document is collected, with no view's
            // visibility applied.
            if (scope == null || scope.Count == 0)
                return new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(any).ToElements().ToList();

            // Per scope view, honouring that view's own filters, visibility and crop - which is what shows on it.
            var ids = new HashSet<ElementId>();
            var list = new List<Element>();
            foreach (var v in scope)
            {
                IList<Element> elems;
                try { elems = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().WherePasses(any).ToElements(); }
                catch { continue; }   // a view that cannot be collected from is simply left out of the scope
                // An element visible in several scope views is kept once, in the order it was
                // first seen.
                foreach (var e in elems) if (ids.Add(e.Id)) list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// The distinct values of the parameter among the elements, one group per value, sorted by label. Elements
        /// without a value are counted; a system-list value is counted under each of the systems it names.
        /// </summary>
        public static List<ValueGroup> Group(Document doc, List<Element> elements, GroupParam gp,
            out int noValueCount, out int multiValueCount)
        {
            noValueCount = 0;
            multiValueCount = 0;
            var sysList = IsSystemList(gp);
            var byKey = new Dictionary<string, ValueGroup>(System.StringComparer.Ordinal);

            foreach (var e in elements)
            {
                var p = FindParameter(doc, e, gp.Id);
                if (p == null || !p.HasValue) { noValueCount++; continue; }

                var g = new ValueGroup { Storage = p.StorageType };
                switch (p.StorageType)
                {
                    case StorageType.String:
                        g.S = p.AsString();
                        // An empty string is Revit's "not set".
                        if (string.IsNullOrEmpty(g.S)) { noValueCount++; continue; }
                        // A system-list value naming several systems: each system gets counted in its own group.
                        var parts = sysList ? SplitSystemList(g.S) : null;
                        // Only a value naming two or more systems is split. A single-item list
                        // falls through and is grouped under its exact string, spaces included.
                        if (parts != null && parts.Count > 1)
                        {
                            // One element counts once here, however many systems it names, while
                            // each system's group count rises by one. That means group counts can
                            // add up to more than the number of elements.
                            multiValueCount++;
                            foreach (var part in parts)
                            {
                                if (byKey.TryGetValue("s:" + part, out var plc)) plc.Count++;
                                else byKey["s:" + part] = new ValueGroup { Storage = StorageType.String, S = part, Key = "s:" + part, Label = part, Count = 1 };
                            }
                            continue;
                        }
                        g.Key = "s:" + g.S;
                        g.Label = g.S;
                        break;
                    case StorageType.Integer:
                        g.I = p.AsInteger();
                        // Each key has a type prefix, so the string "5" and the integer 5 never
                        // share a group.
                        g.Key = "i:" + g.I.ToString(CultureInfo.InvariantCulture);
                        g.Label = SafeValueString(p) ?? g.I.ToString(CultureInfo.InvariantCulture);
                        break;
                    case StorageType.Double:
                        // The value is rounded to 6 decimals before keying, so values that differ
                        // only by floating noise share one group. For example, 0.1000000001 and
                        // 0.1 both key as "d:0.1". The filter rule later uses a 1e-6 tolerance on
                        // the same rounded value.
                        g.D = System.Math.Round(p.AsDouble(), 6);
                        g.Key = "d:" + g.D.ToString("R", CultureInfo.InvariantCulture);
                        g.Label = SafeValueString(p) ?? g.D.ToString(CultureInfo.InvariantCulture);
                        g.Quantity = McpUnits.ParamValue(p);
                        break;
                    case StorageType.ElementId:
                        g.Id = p.AsElementId();
                        // An unset ElementId is counted as "no value", the same as an empty
                        // string.
                        if (g.Id == null || g.Id == ElementId.InvalidElementId) { noValueCount++; continue; }
                        g.Key = "e:" + g.Id.GetIdValue().ToString(CultureInfo.InvariantCulture);
                        g.Label = SafeValueString(p) ?? doc.GetElement(g.Id)?.Name ?? g.Id.GetIdValue().ToString(CultureInfo.InvariantCulture);
                        break;
                    default:
                        noValueCount++;
                        continue;
                }

                if (byKey.TryGetValue(g.Key, out var ex)) ex.Count++;
                else { g.Count = 1; byKey[g.Key] = g; }
            }

            // Ordering is by label, not key, so two groups with equal labels but different keys
            // both survive, side by side.
            return McpSort.ByName(byKey.Values, g => g.Label);
        }

        /// <summary>The parameter's display string, or null when it is empty or cannot be read.</summary>
        private static string SafeValueString(Parameter p)
        {
            try { var s = p.AsValueString(); return string.IsNullOrEmpty(s) ? null : s; }
            catch { return null; }
        }

        /// <summary>
        /// Subset to the caller's <c>values</c>: matches the displayed Label first (what Revit shows for a choice),
        /// then the raw string token, then a numeric equality on Double values - so "20" picks the group whose label is
        /// "20 mm" or "20.0" whichever formatting the value was stored in.
        /// </summary>
        public static List<ValueGroup> Select(List<ValueGroup> groups, JObject args, GroupParam gp, List<string> notFound)
        {
            // An absent or empty "values" array means every group, not none.
            if (!(args["values"] is JArray va) || va.Count == 0) return groups;       // default: every value
            var list = new List<ValueGroup>();
            foreach (var t in va)
            {
                var want = t?.ToString();
                if (string.IsNullOrEmpty(want)) continue;

                // The label is tried first, then the raw string, then a numeric match. The numeric
                // step needs the unit-aware Quantity, so it only finds Double groups. A request
                // that matches an earlier group returns that one even if a later group fits
                // better.
                var g = groups.FirstOrDefault(x => string.Equals(x.Label, want, System.StringComparison.OrdinalIgnoreCase))
                    ?? groups.FirstOrDefault(x => x.Storage == StorageType.String && string.Equals(x.S, want, System.StringComparison.OrdinalIgnoreCase))
                    ?? (double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out var wn)
                        ? groups.FirstOrDefault(x => x.Quantity is JObject jo && jo["value"] != null
                              && (jo["value"].Type == JTokenType.Float || jo["value"].Type == JTokenType.Integer)
                              && System.Math.Abs(jo["value"].Value<double>() - wn) < 1e-9)
                        : null);

                // A requested string value no element carries yet still gets a group of its own.
                if (g == null)
                {
                    // Only string parameters get a placeholder group with Count 0 for a value no
                    // element carries. This lets a filter be made ahead of use. For any other
                    // storage type, an unmatched value is reported as not found.
                    if (gp.Storage == StorageType.String)
                        g = new ValueGroup { Storage = StorageType.String, S = want, Key = "s:" + want, Label = want, Count = 0 };
                    else { notFound.Add(want); continue; }
                }
                // Duplicates are detected by reference. Two requests resolving to the same group
                // ("20" and "20 mm") add it only once, but each new placeholder is a separate
                // object.
                if (!list.Contains(g)) list.Add(g);
            }
            return list;
        }

        // ---------- filter construction ----------

        /// <summary>
        /// Whether the parameter is one of the built-in string parameters that can hold a comma-separated list of
        /// system names, so that one rule must cover the value on its own and anywhere inside such a list.
        /// </summary>
        public static bool IsSystemList(GroupParam gp)
        {
            if (gp.Storage != StorageType.String) return false;
            long id = gp.Id.GetIdValue();
            // Only these three fixed built-in ids are treated as lists. Any other string parameter
            // is matched whole, even if its values contain commas.
            return id == -1140324 || id == -1140325 || id == -1150468;
        }

        /// <summary>Splits a system-list value into its systems, tolerating both separators and surrounding spaces.</summary>
        public static List<string> SplitSystemList(string s)
        {
            // The split is on commas only; trimming absorbs a space after a comma. Duplicates are
            // dropped, so "A, A" counts once under A. A value that is only commas and spaces
            // yields null, which the caller treats as a single value.
            var parts = s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(System.StringComparer.Ordinal).ToList();
            return parts.Count == 0 ? null : parts;
        }

        public static ElementFilter RuleFilter(GroupParam gp, ValueGroup g, bool notEqual)
        {
            if (g.Storage == StorageType.String && IsSystemList(gp))
            {
                // A system-list value matches on its own or in any position of a comma-separated list.
                var v = g.S;
                // Every rule is case-sensitive and anchored on a separator. So for "HW", "HW2, CW"
                // does not match, while "CW, HW" matches through the "ends with ', HW'" rule.
                var rules = new List<FilterRule>
                {
                    notEqual ? StrNotEquals(gp.Id, v) : StrEquals(gp.Id, v),                  // the exact standalone value
                    StrRule(gp.Id, v + ",", "begins", notEqual),                              // first of a list: "sys, other"
                    StrRule(gp.Id, "," + v, "ends", notEqual),                                // last: "other, sys"
                    StrRule(gp.Id, ", " + v, "ends", notEqual),                               //   ... either separator
                    StrRule(gp.Id, "," + v + ",", "contains", notEqual),                      // between others
                    StrRule(gp.Id, ", " + v + ",", "contains", notEqual),
                };
                var parts = rules.Select(r => (ElementFilter)new ElementParameterFilter(r)).ToList();
                // Each inverted rule excludes one placement of the value. All of them must hold
                // for an element to be "not this system", so they are ANDed. The positive form
                // matches any one placement, so it is ORed.
                return notEqual ? (ElementFilter)new LogicalAndFilter(parts) : new LogicalOrFilter(parts);
            }
            FilterRule rule;
            switch (g.Storage)
            {
                case StorageType.String:    rule = notEqual ? StrNotEquals(gp.Id, g.S) : StrEquals(gp.Id, g.S); break;
                case StorageType.Integer:   rule = notEqual ? ParameterFilterRuleFactory.CreateNotEqualsRule(gp.Id, g.I) : ParameterFilterRuleFactory.CreateEqualsRule(gp.Id, g.I); break;
                case StorageType.Double:    rule = notEqual ? ParameterFilterRuleFactory.CreateNotEqualsRule(gp.Id, g.D, 1e-6) : ParameterFilterRuleFactory.CreateEqualsRule(gp.Id, g.D, 1e-6); break;
                default:                    rule = notEqual ? ParameterFilterRuleFactory.CreateNotEqualsRule(gp.Id, g.Id) : ParameterFilterRuleFactory.CreateEqualsRule(gp.Id, g.Id); break;
            }
            return new ElementParameterFilter(rule);
        }

        private static FilterRule StrEquals(ElementId id, string v) => ParameterFilterRuleFactory.CreateEqualsRule(id, v, true);
        private static FilterRule StrNotEquals(ElementId id, string v) => ParameterFilterRuleFactory.CreateNotEqualsRule(id, v, true);

        /// <summary>Case-sensitive string rule on an explicitly named parameter id.</summary>
        private static FilterRule StrRule(ElementId id, string v, string op, bool not)
        {
            switch (op)
            {
                case "begins":
                    return not ? ParameterFilterRuleFactory.CreateNotBeginsWithRule(id, v, true)
                               : ParameterFilterRuleFactory.CreateBeginsWithRule(id, v, true);
                case "ends":
                    return not ? ParameterFilterRuleFactory.CreateNotEndsWithRule(id, v, true)
                               : ParameterFilterRuleFactory.CreateEndsWithRule(id, v, true);
                default:
                    return not ? ParameterFilterRuleFactory.CreateNotContainsRule(id, v, true)
                               : ParameterFilterRuleFactory.CreateContainsRule(id, v, true);
            }
        }

        /// <summary>
        /// Adopts a rule-based filter by name when one exists, else creates one; either way its category set and
        /// rule set are exactly those named. A selection filter holding the name is never adopted. A rule that Revit
        /// will not accept for the category set raises rather than creating a dead filter.
        /// </summary>
        public static ParameterFilterElement Upsert(Document doc, string name, List<Category> categories,
            ElementFilter filter, out bool created)
        {
            var catIds = categories.Select(c => c.Id).ToList();

            // This is checked before any lookup or creation, so a rejected rule never creates or
            // alters a filter.
            if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(doc, new HashSet<ElementId>(catIds), filter))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Revit will not accept the rule for filter '{name}' on these categories.",
                    new JObject { ["kind"] = "FilterRuleRejected", ["filterName"] = name });

            // The name match ignores case, so "Fire" adopts an existing "FIRE" filter. Both
            // rule-based and selection filters are searched, because they share one name space.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(FilterElement))
                .Cast<FilterElement>()
                .FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                created = true;
                return ParameterFilterElement.Create(doc, name, catIds, filter);
            }

            // A selection filter holding this name is never adopted.
            if (!(existing is ParameterFilterElement adopt))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"A selection filter named '{name}' already exists, so a rule-based filter of that name can't be made. Rename or delete it, or pass filterNamePrefix.",
                    new JObject { ["kind"] = "FilterNameTaken", ["filterId"] = existing.Id.GetIdValue() });

            created = false;
            // If setting the categories first throws, the rule goes on first and the categories
            // after. The existing rule and the new category set may only be accepted together in
            // one of the two orders. Either way the filter ends with exactly these categories and
            // this rule.
            try { adopt.SetCategories(catIds); adopt.SetElementFilter(filter); }
            catch { adopt.SetElementFilter(filter); adopt.SetCategories(catIds); }
            return adopt;
        }

        // ---------- view writing ----------

        /// <summary>
        /// A view takes filters only when it allows graphic overrides. A view whose template controls its filters
        /// is refused as well, since filters added to the view would not show; the template itself may be passed instead.
        /// </summary>
        public static void RequireFiltersEditable(Document doc, View v)
        {
            bool overrides = false;
            // If the call throws, the view is refused as taking no overrides.
            try { overrides = v.AreGraphicsOverridesAllowed(); } catch { }
            if (!overrides)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"View '{v.Name}' ({v.ViewType}) does not take filters or graphic overrides.",
                    new JObject { ["kind"] = "ViewTakesNoFilters", ["viewId"] = v.Id.GetIdValue() });

            // A template passed directly has no template of its own to check, and so it is
            // accepted once it allows overrides.
            if (v.IsTemplate) return;
            var tplId = v.ViewTemplateId;
            if (tplId == null || tplId == ElementId.InvalidElementId) return;
            // An id that no longer names a view is let through as if the view had no template.
            if (!(doc.GetElement(tplId) is View tpl)) return;

            if (TemplateControlsFilters(tpl))
                throw new McpException(McpErrorCodes.StateConflict,
                    $"View '{v.Name}' uses view template '{tpl.Name}', which controls its filters, so filters added to the view would not show. "
                    + $"Pass the template's id ({tpl.Id.GetIdValue()}) as the view to filter every view that uses it, or remove the template from the view first.",
                    new JObject
                    {
                        ["kind"] = "ViewTemplateControlsFilters",
                        ["viewId"] = v.Id.GetIdValue(),
                        ["templateId"] = tpl.Id.GetIdValue(),
                        ["templateName"] = tpl.Name,
                    });
        }

        /// <summary>
        /// Whether the template controls the filters setting: a template controls every setting that
        /// GetNonControlledTemplateParameterIds does not name.
        /// </summary>
        public static bool TemplateControlsFilters(View tpl)
        {
            try
            {
                // If the call throws, the template is treated as not controlling filters, and the
                // view is accepted.
                return !tpl.GetNonControlledTemplateParameterIds()
                    .Contains(new ElementId((BuiltInParameter)(-1006964)));
            }
            catch { return false; }
        }

        private static readonly byte[][] Palette =
        {
            new byte[] { 0, 92, 230 }, new byte[] { 220, 0, 0 }, new byte[] { 0, 160, 70 }, new byte[] { 255, 140, 0 },
            new byte[] { 148, 0, 211 }, new byte[] { 0, 170, 170 }, new byte[] { 204, 0, 153 }, new byte[] { 139, 90, 43 },
            new byte[] { 128, 128, 0 }, new byte[] { 0, 0, 139 }, new byte[] { 255, 105, 180 }, new byte[] { 85, 107, 47 },
            new byte[] { 70, 130, 180 }, new byte[] { 210, 105, 30 }, new byte[] { 106, 90, 205 }, new byte[] { 178, 34, 34 },
        };

        public static Color PaletteColor(int i)
        {
            // Colours repeat every 16 values: index 17 gives the same red as index 1. A negative
            // index would throw, because C# % keeps the sign of the left operand.
            var p = Palette[i % Palette.Length];
            return new Color(p[0], p[1], p[2]);
        }

        /// <summary>Accepts <c>#RRGGBB</c> and <c>r,g,b</c>. A bad colour is a hard error, never a silent grey.</summary>
        public static Color ParseColor(string s, string forValue)
        {
            s = (s ?? "").Trim();
            try
            {
                // Only the exact seven-character form with a leading '#' is read as hex. Each
                // channel must be two hex digits, otherwise Convert throws and the error below is
                // raised.
                if (s.StartsWith("#") && s.Length == 7)
                    return new Color(System.Convert.ToByte(s.Substring(1, 2), 16),
                                     System.Convert.ToByte(s.Substring(3, 2), 16),
                                     System.Convert.ToByte(s.Substring(5, 2), 16));
                var parts = s.Split(',');
                // Each part must parse as 0–255. For example, "300,0,0" overflows byte.Parse and
                // lands in the error.
                if (parts.Length == 3)
                    return new Color(byte.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
                                     byte.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
                                     byte.Parse(parts[2].Trim(), CultureInfo.InvariantCulture));
            }
            catch { }
            throw new McpException(McpErrorCodes.InvalidParams,
                $"colors['{forValue}'] = '{s}' is not a colour. Use \"#RRGGBB\" or \"r,g,b\" (0-255 each).",
                new JObject { ["kind"] = "BadColor" });
        }

        /// <summary>
        /// The output is uppercase two-digit hex, so ParseColor reads it back unchanged. For
        /// example, 0,92,230 gives "#005CE6".
        /// </summary>
        public static string Hex(Color c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

        /// <summary>The id of the solid fill pattern, or Invalid when the project has none.</summary>
        public static ElementId SolidFillId(Document doc)
        {
            // The first solid fill pattern found is used. Patterns whose definition cannot be read
            // are skipped, not treated as an error.
            var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => { try { return f.GetFillPattern().IsSolidFill; } catch { return false; } });
            return solid?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>Projection line and cut pattern colour; the fill pattern too when there is a solid one to use and <paramref name="fill"/> is set.</summary>
        public static OverrideGraphicSettings ColorOverride(Color c, ElementId solidFill, bool fill)
        {
            var o = new OverrideGraphicSettings();
            o.SetProjectionLineColor(c);
            o.SetCutLineColor(c);
            // Without a solid pattern, only line colours are overridden, even when fill is
            // requested.
            if (fill && solidFill != ElementId.InvalidElementId)
            {
                o.SetSurfaceForegroundPatternId(solidFill);
                o.SetSurfaceForegroundPatternColor(c);
                o.SetCutForegroundPatternId(solidFill);
                o.SetCutForegroundPatternColor(c);
            }
            return o;
        }

        // ---------- the shared head of the three view-filter tools ----------

        /// <summary>
        /// Categories + resolved parameter + grouped, selected value groups + the <c>scope</c> echo the view-filter
        /// tools open from, with the value checks and the 64-value limit in one place.
        /// </summary>
        public static (List<Category> categories, GroupParam gp, List<ValueGroup> groups, JObject scope)
            Prepare(Document doc, JObject args, IEnumerable<View> scopeViews)
        {
            var name = (string)args["parameter"];
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "parameter is required (e.g. 'System Name', 'System Type', 'Panel').", null);

            var explicitCats = ReadCategories(doc, args);
            var categories = explicitCats ?? DefaultCategoryList(doc);
            var elements = Collect(doc, scopeViews, categories);

            GroupParam gp;
            List<string> dropped;
            gp = ResolveParameter(doc, name.Trim(), elements, categories, explicitCats != null, out dropped);
            // Dropping categories changes which elements qualify, so elements are collected again
            // before grouping. Otherwise, elements of dropped categories would be counted as
            // having no value.
            if (dropped.Count > 0) elements = Collect(doc, scopeViews, categories);

            var all = Group(doc, elements, gp, out var noVal, out var multiVal);

            var notFound = new List<string>();
            var selected = Select(all, args, gp, notFound);

            // The unknown-value error runs before the empty and limit checks. It lists at most 40
            // present labels, followed by "…" when there are more.
            if (notFound.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"No element has '{gp.Name}' = {string.Join(", ", notFound.Select(v => $"'{v}'"))}. Values present: {string.Join(", ", all.Take(40).Select(g => $"'{g.Label}'"))}{(all.Count > 40 ? ", …" : "")}.",
                    new JObject { ["kind"] = "ValueNotFound" });
            if (selected.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"No {string.Join(", ", categories.Select(c => c.Name))} element in scope has a value for '{gp.Name}', so there is nothing to make filters for.",
                    new JObject { ["kind"] = "NoValues" });
            // The limit applies after selection, so a parameter with 200 values passes when
            // "values" picks 64 or fewer.
            if (selected.Count > MaxValues)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"'{gp.Name}' has {selected.Count} distinct values in scope (limit {MaxValues}). Pass `values` to pick the ones you want, or group by a coarser parameter.",
                    new JObject { ["kind"] = "TooManyValues", ["valueCount"] = selected.Count });

            // The categories are echoed after any drops, as stable keys, so they match what the
            // filters are built on.
            var scope = new JObject { ["parameter"] = gp.Name, ["categories"] = new JArray(categories.Select(CategoryKey).ToArray()), ["elementsWithoutValue"] = noVal };
            if (multiVal > 0)
            {
                scope["elementsOnSeveralSystems"] = multiVal;
                scope["severalSystemsNote"] = $"{multiVal} element(s) (typically equipment) are on more than one system, so '{gp.Name}' lists them all. " +
                    "They are counted under, and shown in, each of their systems; where two colour filters both match one, the view's filter order decides its colour.";
            }
            if (dropped.Count > 0) scope["droppedCategories"] = new JArray(dropped.Select(d => (JToken)d).ToArray());
            return (categories, gp, selected, scope);
        }

        /// <summary>The view with the given id, of any kind; an id that names no view is an error.</summary>
        public static View ResolveAnyView(Document doc, long id, string argName)
        {
            // A negative or unknown id, or an element that is not a view, gets the same "not a
            // view" error.
            return doc.GetElement(id.MakeElementId()) as View
                ?? throw new McpException(McpErrorCodes.NotFound, $"{argName} {id} is not a view.",
                    new JObject { ["kind"] = "NotAView" });
        }

        internal sealed class ValueGroup
        {
            /// <summary>
            /// Keys include a type prefix and are compared ordinally, so "s:fire" and "s:Fire" are
            /// separate groups.
            /// </summary>
            public string Key;                      // "s:Fire" / "i:12345" / "d:5" / "e:42" - the grouping key
            public string Label;                    // What Revit shows for the value
            /// <summary>
            /// This is set only for Double groups. Select's numeric match reads its "value".
            /// </summary>
            public JToken Quantity;                 // Unit-aware value of a Double parameter
            public StorageType Storage;
            public string S; public int I; public double D; public ElementId Id;
            public int Count;
        }

        internal sealed class GroupParam
        {
            public ElementId Id;
            public string Name;
            public StorageType Storage;
        }
    }
}
