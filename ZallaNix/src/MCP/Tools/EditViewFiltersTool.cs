/*
 * Creates or changes view filter definitions in the target document from a batch of up to 50
 * entries and returns a description of each resulting filter, with a created flag. ExecuteAsync
 * checks the request shape before handing work to RevitDispatcher, then runs every entry in order
 * inside a single McpWriteScope. Apply resolves each entry to an existing filter, by id or by
 * case-insensitive name, or to a new one. It chooses between a selection filter and a rule-based
 * filter from the keys the entry carries. ElementIdsProp and BadName turn missing ids and refused
 * names into INVALID_PARAMS errors, and the first failing entry stops the loop by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>revit.edit_view_filters — create or change Revit filter definitions (one write scope).</summary>
    internal static class EditViewFiltersTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // These checks run before RunAsync is called, so a malformed request is rejected
            // without reaching the Revit side.
            if (args == null) throw new McpException(ErrorCodes.INVALID_PARAMS, "request is required.");
            var items = args["filters"] as JArray;
            if (items == null || items.Count == 0)
                throw new McpException(ErrorCodes.INVALID_PARAMS,
                    "filters is required: [{filterId? | name, categories?, rules?, logic?, elementIds?, newName?}, ...].");
            // Caps the batch size; 51 entries fail outright rather than being partly applied here.
            if (items.Count > 50) throw new McpException(ErrorCodes.INVALID_PARAMS, "filters: at most 50 per call.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                return McpWriteScope.Write(uiapp, doc, "Edit view filters", () =>
                {
                    // Every entry validates and applies inside this write scope; a bad entry throws McpException.
                    var results = new JArray();
                    for (int k = 0; k < items.Count; k++)
                    {
                        // The prefix is threaded into every error message, so a bad category in
                        // the fourth entry reports as filters[3].categories.
                        string where = $"filters[{k}]";
                        if (!(items[k] is JObject o)) throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where} must be an object.");
                        var (filter, created) = Apply(doc, o, where);
                        // The flags follow the order ListViewFiltersTool passes includeElementIds
                        // and includeElementCount, so here element ids are left out and the member
                        // count is included.
                        var entry = ViewFilterRules.Describe(doc, filter, false, true);
                        entry["created"] = created;
                        results.Add(entry);
                    }

                    return new JObject { ["count"] = results.Count, ["filters"] = results };
                });
            });
        }

        // Applies one filters-array entry. A filter is addressed by filterId, or by an exact name
        // (a filter already carrying that name is changed in place, otherwise one is created). Rule-based
        // definitions (categories / rules / logic) and selection filters (elementIds) are two kinds of
        // filter — mixing kinds in one entry is an error, not a silent override.
        private static (FilterElement filter, bool created) Apply(Document doc, JObject o, string where)
        {
            string name = o.Value<string>("name");
            FilterElement existing = null;
            if (o["filterId"] != null)
                existing = ViewFilterRules.RequireFilter(doc, o.Value<long>("filterId"), where + ".filterId");
            else
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new McpException(ErrorCodes.INVALID_PARAMS,
                        $"{where}: pass filterId to change a filter, or name to create one (an existing filter of that name is changed instead).");
                // The requested name is trimmed but stored names are not, the comparison ignores
                // case, and the first match wins.
                existing = new FilteredElementCollector(doc).OfClass(typeof(FilterElement))
                    .Cast<FilterElement>()
                    .FirstOrDefault(f => string.Equals(f.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // Kind is inferred from which keys are present, not from their values; any one of the
            // three keys marks the entry as rule-based.
            bool isRule = o["categories"] != null || o["rules"] != null || o["logic"] != null;
            bool hasIds = o["elementIds"] != null || o["addElementIds"] != null || o["removeElementIds"] != null;

            if (hasIds && isRule)
                throw new McpException(ErrorCodes.INVALID_PARAMS,
                    $"{where}: a filter is either rule-based (categories / rules) or a selection filter (elementIds), not both.");
            // A new entry with no id keys falls to the rule-based branch, where it must then
            // supply categories.
            bool wantSelection = existing is SelectionFilterElement || (existing == null && hasIds);
            if (existing is SelectionFilterElement && isRule)
                throw new McpException(ErrorCodes.INVALID_PARAMS,
                    $"{where}: '{existing.Name}' is a selection filter; it takes elementIds, not categories or rules.",
                    new JObject { ["kind"] = "WrongFilterKind" });
            if (existing is ParameterFilterElement && hasIds)
                throw new McpException(ErrorCodes.INVALID_PARAMS,
                    $"{where}: '{existing.Name}' is a rule-based filter; it takes categories and rules, not elementIds.",
                    new JObject { ["kind"] = "WrongFilterKind" });

            // Captured before any creation below, so it reports whether this call made the filter.
            bool created = existing == null;
            FilterElement filter;
            if (wantSelection)
            {
                SelectionFilterElement sel;
                if (existing == null)
                {
                    // Any failure of Create is reported as a name problem through BadName.
                    try { sel = SelectionFilterElement.Create(doc, name.Trim()); }
                    catch (Exception ex) { throw BadName(where, name, ex); }
                }
                else sel = (SelectionFilterElement)existing;

                // The three id operations run in this fixed order: replace, then add, then remove.
                // For example, elementIds [1,2] with addElementIds [3] and removeElementIds [1]
                // leaves {2,3}.
                if (o["elementIds"] != null) sel.SetElementIds(ElementIdsProp(o, "elementIds", doc, where));
                if (o["addElementIds"] != null) sel.AddSet(ElementIdsProp(o, "addElementIds", doc, where));
                if (o["removeElementIds"] != null) sel.RemoveSet(ElementIdsProp(o, "removeElementIds", doc, where));
                filter = sel;
            }
            else
            {
                List<ElementId> cats = null;
                if (o["categories"] is JArray jcats)
                {
                    // An explicitly empty array is rejected, so categories can never be cleared to
                    // nothing.
                    if (jcats.Count == 0) throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}.categories: at least one category.");
                    // Fetched once per entry, so every listed category is checked against the same
                    // set.
                    var filterable = ParameterFilterUtilities.GetAllFilterableCategories();
                    cats = new List<ElementId>();
                    foreach (var jc in jcats)
                    {
                        var cat = ViewFilterShared.ResolveCategory(doc, jc?.ToString(), $"{where}.categories");
                        if (!filterable.Contains(cat.Id))
                            throw new McpException(ErrorCodes.INVALID_PARAMS,
                                $"{where}.categories: Revit's view filters cannot include {cat.Name}.",
                                new JObject { ["kind"] = "CategoryNotFilterable", ["category"] = ViewFilterShared.CategoryKey(cat) });
                        // Duplicates, including two spellings that resolve to one category, are
                        // kept once.
                        if (!cats.Contains(cat.Id)) cats.Add(cat.Id);
                    }
                }
                else if (o["categories"] != null) throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}.categories must be an array.");

                // An existing filter may omit categories and keep its current ones; only creation
                // requires them.
                if (existing == null && cats == null)
                    throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}: a new rule-based filter needs categories.");

                var pfe = existing as ParameterFilterElement;
                // Rules are built and validated against the categories the filter will have after
                // this entry: the new list if one was given, otherwise the filter's current list.
                var effectiveCats = (ICollection<ElementId>)cats ?? pfe.GetCategories();
                ElementFilter rules = null;
                bool clearRules = false;
                if (o["rules"] is JArray jrules)
                {
                    // Clearing is deferred to after any category change, so an entry with new
                    // categories and an empty rules array first sets the categories and then
                    // removes the rules.
                    if (jrules.Count == 0) clearRules = true;   // empty rules → the category-only filter
                    else rules = ViewFilterRules.BuildFilter(doc, jrules, o.Value<string>("logic"), effectiveCats, where);
                }
                else if (o["rules"] != null) throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}.rules must be an array.");
                else if (o["logic"] != null) throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}: logic goes with rules (pass the rules again with the new logic).");

                // Let Revit's own rejection through before the transaction can run into a generic failure.
                if (rules != null && !ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                        doc, new HashSet<ElementId>(effectiveCats), rules))
                    throw new McpException(ErrorCodes.INVALID_PARAMS, $"{where}: Revit will not accept these rules for a view filter on these categories.",
                        new JObject { ["kind"] = "FilterRuleRejected" });

                // Only Revit's ArgumentException is mapped to a name error here; any other
                // exception from Create propagates unchanged.
                if (pfe == null)
                {
                    try
                    {
                        pfe = rules != null
                            ? ParameterFilterElement.Create(doc, name.Trim(), (ICollection<ElementId>)cats, rules)
                            : ParameterFilterElement.Create(doc, name.Trim(), cats);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex) { throw BadName(where, name, ex); }
                }
                else
                {
                    try
                    {
                        // When both change, the first order tried can fail if the old rules do not
                        // fit the new categories or the reverse; the catch retries with the
                        // opposite order once.
                        if (cats != null && rules != null)
                        {
                            // Rule applicability validates against the category set: try the new categories
                            // first, and if Revit rejects that pairing, set the rules first and retry once.
                            try { pfe.SetCategories(cats); pfe.SetElementFilter(rules); }
                            catch { pfe.SetElementFilter(rules); pfe.SetCategories(cats); }
                        }
                        else if (cats != null) pfe.SetCategories(cats);
                        else if (rules != null) pfe.SetElementFilter(rules);
                        if (clearRules) pfe.ClearRules();
                    }
                    catch (Exception ex)
                    {
                        // Every failure in the update path becomes one INVALID_PARAMS error that
                        // carries Revit's own message.
                        throw new McpException(ErrorCodes.INVALID_PARAMS,
                            $"{where}: Revit refused the change to '{pfe.Name}': {ex.Message} (A rule's parameter must be filterable for every category; pass rules together with new categories.)",
                            new JObject { ["kind"] = "FilterRuleRejected" });
                    }
                }
                filter = pfe;
            }

            var newName = o.Value<string>("newName");
            // The comparison is case-sensitive, so changing only the letter case still renames.
            // This runs for both filter kinds, including a filter created in this same entry.
            if (!string.IsNullOrWhiteSpace(newName) && newName.Trim() != filter.Name)
            {
                try { filter.Name = newName.Trim(); }
                catch (Exception ex) { throw BadName(where, newName, ex); }
            }

            return (filter, created);
        }

        // Reads an id list property and requires every id to name an element of the document.
        private static List<ElementId> ElementIdsProp(JObject o, string key, Document doc, string where)
        {
            // All unknown ids are collected and reported together in one error, so no partial id
            // list is applied.
            var ids = ArgParse.ReadIdList(o[key]);
            TransformHelpers.SplitFoundNotFound(doc, ids, out var found, out var missing);
            if (missing.Count > 0)
                throw new McpException(ErrorCodes.INVALID_PARAMS,
                    $"{where}.{key}: {string.Join(", ", missing)} not found.",
                    new JObject { ["kind"] = "NotFound" });
            return found;
        }

        /// <summary>
        /// The returned exception is thrown by the caller, which keeps the throw visible at each
        /// call site.
        /// </summary>
        private static McpException BadName(string where, string name, Exception ex) =>
            new McpException(ErrorCodes.INVALID_PARAMS,
                $"{where}: Revit refused the name '{name}' ({ex.Message}). Names must be unique among filters and cannot contain \\ : {{ }} [ ] | ; < > ? ` ~.",
                new JObject { ["kind"] = "BadFilterName" });
    }
}
