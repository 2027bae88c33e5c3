/*
 * Reads the project parameters bound in a Revit document and turns them into JSON for an MCP tool.
 * ProjectParameterCommon.All walks the document's BindingMap into Bound records and works out
 * whether each is shared and, if so, its GUID. BoundJson renders one record with its binding kind,
 * data type, group and a capped category list. ResolveCategories turns BuiltInCategory names from
 * request arguments into the document's Category objects, and ToSet packs them into a CategorySet.
 * ListProjectParametersTool checks its arguments first, then inside RevitDispatcher reads, sorts
 * and filters the records and emits up to maxResults entries with counts and truncation notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reads a document's EXISTING project parameters — the ones already bound to categories in this
    /// project.
    ///
    /// Read goes through <c>BindingMap</c> directly, not per-element parameters, so it works on a
    /// document with nothing selected.
    /// </summary>
    internal static class ProjectParameterCommon
    {
        /// <summary>
        /// Upper bound on the categories listed for a single parameter.
        /// </summary>
        public const int MaxCategories = 50;

        /// <summary>
        /// One entry of the document's binding map. <see cref="Guid"/> is resolved from the
        /// <c>SharedParameterElement</c> and stays <c>Guid.Empty</c> for a non-shared parameter.
        /// </summary>
        internal sealed class Bound
        {
            public Definition    Definition;
            /// <summary>
            /// Null when the definition is not an InternalDefinition; in that case All skips the
            /// shared-parameter lookup and the entry stays non-shared with an empty Guid.
            /// </summary>
            public InternalDefinition Internal;
            public Binding       Binding;
            /// <summary>
            /// Stays null when reading the definition's name throws; callers substitute "" wherever
            /// they use it.
            /// </summary>
            public string        Name;
            public bool          IsShared;
            public Guid          Guid;
        }

        /// <summary>
        /// <c>Document.ParameterBindings</c> is the <c>BindingMap</c> of <c>Definition</c> →
        /// <c>Binding</c>. Read into a list in one pass; any failure returns what was read so far.
        /// </summary>
        public static List<Bound> All(Document doc)
        {
            var bounds = new List<Bound>();
            BindingMap map;
            // If reading the binding map throws, an empty list is returned rather than an error,
            // so the list tool reports zero parameters.
            try { map = doc.ParameterBindings; } catch { return bounds; }
            if (map == null) return bounds;

            DefinitionBindingMapIterator it;
            try { it = map.ForwardIterator(); } catch { return bounds; }

            try
            {
                // Because the whole loop sits in one try, an exception from MoveNext ends
                // iteration but keeps every entry already added.
                while (it.MoveNext())
                {
                    Definition def = null;
                    Binding    binding = null;
                    // Key and Current are read in one try: if Key throws, def stays null and the
                    // entry is skipped. A Current that is not a Binding leaves binding null, and
                    // the entry is still kept, reporting as "Unknown".
                    try { def = it.Key; binding = it.Current as Binding; } catch { }
                    if (def == null) continue;

                    var b = new Bound { Definition = def, Internal = def as InternalDefinition, Binding = binding, Guid = Guid.Empty };
                    try { b.Name = def.Name; } catch { }
                    if (b.Internal != null)
                    {
                        // A shared parameter has a SharedParameterElement under the definition's id.
                        try
                        {
                            // The definition's id is looked up as an element. Only a
                            // SharedParameterElement marks the entry shared and supplies its GUID;
                            // any other result or a throw leaves IsShared false.
                            var spe = doc.GetElement(b.Internal.Id) as SharedParameterElement;
                            if (spe != null) { b.IsShared = true; b.Guid = spe.GuidValue; }
                        }
                        catch { }
                    }
                    bounds.Add(b);
                }
            }
            catch { }
            return bounds;
        }

        /// <summary>
        /// Checks InstanceBinding first, then TypeBinding; a null binding or any other subtype
        /// gives "Unknown". These exact strings are what the bindingType filter in
        /// ListProjectParametersTool compares against.
        /// </summary>
        public static string BindingKind(Binding b)
        {
            if (b is InstanceBinding) return "Instance";
            if (b is TypeBinding) return "Type";
            return "Unknown";
        }

        /// <summary>The categories a binding targets. Never throws.</summary>
        public static List<Category> CategoriesOf(Binding b)
        {
            var cats = new List<Category>();
            try
            {
                // A null binding or one that is not an ElementBinding yields an empty list. Null
                // entries in the set are dropped, and a throw partway through keeps what was
                // collected.
                var eb = b as ElementBinding;
                if (eb?.Categories != null)
                    foreach (Category c in eb.Categories)
                        if (c != null) cats.Add(c);
            }
            catch { }
            return cats;
        }

        public static string SafeCatName(Category c)
        {
            // Both a null category and a Name getter that throws give "", so the JSON always has a
            // string name.
            try { return c?.Name ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// The <c>BuiltInCategory</c> the category is, or <c>null</c> when its id is not a defined
        /// <c>BuiltInCategory</c> value.
        /// </summary>
        public static string BuiltInName(Category c)
        {
            try
            {
                ElementId id = c?.Id;
                if (id == null) return null;
                // Revit built-in categories use the enum value as their id. A category whose id is
                // not an enum member (for example a user-defined one) fails Enum.IsDefined and
                // yields null.
                var bic = (BuiltInCategory)id.GetIdValue();
                return Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic.ToString() : null;
            }
            catch { return null; }
        }

        public static JObject BoundJson(Bound e, bool includeCategories = true)
        {
            // name, bindingType and isShared are always present. guid is added only for a shared
            // entry whose GUID was actually resolved.
            var o = new JObject
            {
                ["name"]        = e.Name ?? "",
                ["bindingType"] = BindingKind(e.Binding),
                ["isShared"]    = e.IsShared,
            };
            // Included only when resolved.
            if (e.IsShared && e.Guid != Guid.Empty) o["guid"] = e.Guid.ToString();

            // DataType identifies the spec (text, integer, length, ...).
            try
            {
                // dataTypeId is the raw ForgeTypeId string. parameterType is added only when the
                // id is a spec, so a non-spec data type shows the id without a label.
                ForgeTypeId dt = e.Definition.GetDataType();
                if (dt != null && !dt.Empty())
                {
                    o["dataTypeId"] = dt.TypeId;
                    if (SpecUtils.IsSpec(dt)) o["parameterType"] = LabelUtils.GetLabelForSpec(dt);
                }
            }
            catch { }

            try
            {
                // An empty group id, or a throw from the definition or the label lookup, just
                // leaves "group" out.
                ForgeTypeId grp = e.Definition.GetGroupTypeId();
                if (grp != null && !grp.Empty()) o["group"] = LabelUtils.GetLabelForGroup(grp);
            }
            catch { }

            // categoryCount is always the full count, even when the list is omitted or cut. With
            // 73 categories: categoryCount is 73, 50 are listed, and categoriesTruncated is true.
            List<Category> cats = CategoriesOf(e.Binding);
            o["categoryCount"] = cats.Count;
            // Standard detail passes false and stops here, so only the count is sent.
            if (!includeCategories) return o;

            var arr = new JArray();
            foreach (Category c in cats.Take(MaxCategories))
            {
                var cj = new JObject { ["name"] = SafeCatName(c) };
                string bic = BuiltInName(c);
                if (bic != null) cj["builtInCategory"] = bic;
                arr.Add(cj);
            }
            o["categories"] = arr;
            if (cats.Count > MaxCategories) o["categoriesTruncated"] = true;
            return o;
        }

        /// <summary>
        /// Resolves an array of <c>BuiltInCategory</c> enum names to the document's categories.
        /// Names that are not enum names, not present in the document, or not able to carry bound
        /// parameters fail as one error listing all of them.
        /// </summary>
        public static List<Category> ResolveCategories(Document doc, JToken token)
        {
            // A null token, a non-array token or an empty array is rejected before the document is
            // touched.
            var arr = token as JArray;
            if (arr == null || arr.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "categories is required: an array of BuiltInCategory enum names (e.g. " +
                    "[\"OST_ElectricalEquipment\", \"OST_ElectricalFixtures\"]) naming what the " +
                    "parameter binds to.");

            var resolved       = new List<Category>();
            var notEnum        = new List<string>();   // not a BuiltInCategory enum name
            var notInDoc       = new List<string>();   // enum value, no such category here
            var notBindable    = new List<string>();   // category exists, cannot carry parameters
            // These are reused across iterations and reassigned before each read.
            string raw;   BuiltInCategory bic;   bool ok;

            foreach (JToken t in arr)
            {
                raw = t?.Value<string>();
                // Blank entries are skipped silently instead of being reported; the trimmed text
                // is parsed, but the untrimmed text is what appears in errors.
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // Enum.TryParse is case-sensitive here, so "ost_walls" lands in notEnum. It also
                // accepts numeric strings that match an enum value. INVALID is rejected explicitly
                // even though it parses.
                if (!Enum.TryParse<BuiltInCategory>(raw.Trim(), out bic) || bic == BuiltInCategory.INVALID)
                {
                    notEnum.Add(raw);
                    continue;
                }

                Category cat = null;
                // A throwing lookup is treated the same as a missing category.
                try { cat = doc.Settings.Categories[bic]; } catch { }
                if (cat == null) { notInDoc.Add(raw); continue; }

                // Categories that cannot carry bound parameters are rejected up front.
                ok = false;
                try { ok = cat.AllowsBoundParameters; } catch { }
                if (!ok) { notBindable.Add(raw); continue; }

                // Duplicates are removed by category id, so ["OST_Walls","OST_Walls"] gives a
                // single category.
                if (!resolved.Any(c => c.Id.GetIdValue() == cat.Id.GetIdValue())) resolved.Add(cat);
            }

            // The error lists are checked in order: not-enum, then not-in-document, then
            // not-bindable. Only the first non-empty one is thrown, so a request with a
            // misspelling and an unbindable category reports only the misspelling.
            if (notEnum.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Not BuiltInCategory enum names: " + string.Join(", ", notEnum) +
                    ". Use the enum spelling, e.g. OST_ElectricalEquipment, " +
                    "OST_ElectricalFixtures, OST_LightingFixtures.",
                    data: new JObject
                    {
                        ["kind"] = "CategoryInvalid",
                        ["unknownCategories"] = new JArray(notEnum.Select(u => (JToken)u).ToArray()),
                    });

            if (notInDoc.Count > 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Join(", ", notInDoc) +
                    " — spelled correctly, but this document has no such category, so nothing could " +
                    "carry the parameter. Revit exposes only the categories a document actually uses; " +
                    "several BuiltInCategory values (cameras, sun study, constraints, sketch grids) " +
                    "have no Category object at all.",
                    data: new JObject
                    {
                        ["kind"] = "CategoryNotInDocument",
                        ["categoriesNotInDocument"] = new JArray(notInDoc.Select(u => (JToken)u).ToArray()),
                    });

            if (notBindable.Count > 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit does not allow parameters to be bound to: " + string.Join(", ", notBindable) +
                    " (Category.AllowsBoundParameters is false — annotation, view and internal " +
                    "categories mostly cannot carry project parameters). Drop them from `categories`.",
                    data: new JObject
                    {
                        ["kind"] = "CategoryNotBindable",
                        ["disallowedCategories"] = new JArray(notBindable.Select(u => (JToken)u).ToArray()),
                    });

            // A non-blank entry always ends up resolved or in one of the error lists, so this is
            // reached only when every array element was null or whitespace.
            if (resolved.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "categories resolved to nothing usable.");

            return resolved;
        }

        public static CategorySet ToSet(UIApplication uiapp, IEnumerable<Category> cats)
        {
            // The set is created from the application's Create factory, and each category is
            // inserted in the order given.
            CategorySet set = uiapp.Application.Create.NewCategorySet();
            foreach (Category c in cats) set.Insert(c);
            return set;
        }
    }

    /// <summary>
    /// <c>list_project_parameters</c> — every parameter already defined and bound in the document.
    /// </summary>
    internal static class ListProjectParametersTool
    {
        /// <summary>
        /// Passed to ArgParse.ReadMaxResults as the cap when the arguments do not set one.
        /// </summary>
        private const int DefaultMax = 50;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null argument object acts as one with no fields, so every filter is off and detail
            // is "standard".
            if (args == null) args = new JObject();

            // detail is checked case-insensitively before dispatching, so a bad value fails
            // without touching Revit.
            string detail = (args.Value<string>("detail") ?? "standard").Trim();
            if (!detail.Equals("standard", StringComparison.OrdinalIgnoreCase) &&
                !detail.Equals("complete", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown detail '" + detail + "'. Use 'standard' or 'complete'.");
            // complete becomes BoundJson's includeCategories flag and is echoed back in its
            // normalized lower-case form.
            bool complete = detail.Equals("complete", StringComparison.OrdinalIgnoreCase);

            string nameFilter   = args.Value<string>("nameFilter");
            string categoryFilter = args.Value<string>("category");
            string bindingFilter  = args.Value<string>("bindingType");
            int maxResults      = ArgParse.ReadMaxResults(args, DefaultMax);

            // A blank bindingType means no filter. Otherwise it must be Instance or Type in any
            // case, matching BindingKind's outputs; "Unknown" entries are excluded by either
            // filter.
            if (!string.IsNullOrWhiteSpace(bindingFilter) &&
                !bindingFilter.Equals("Instance", StringComparison.OrdinalIgnoreCase) &&
                !bindingFilter.Equals("Type",     StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown bindingType '" + bindingFilter + "'. Use 'Instance' or 'Type'.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target document is chosen from the same args, inside the dispatched callback
                // where the Revit API is used.
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                BuiltInCategory? wantCat = null;
                if (!string.IsNullOrWhiteSpace(categoryFilter))
                {
                    // The category filter is parsed here, so an invalid name is raised from within
                    // the dispatched call.
                    if (!Enum.TryParse<BuiltInCategory>(categoryFilter.Trim(), out var bic) ||
                        bic == BuiltInCategory.INVALID)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "category '" + categoryFilter + "' is not a BuiltInCategory enum name.",
                            data: new JObject { ["kind"] = "CategoryInvalid" });
                    wantCat = bic;
                }

                // The list passes through McpSort.ByName with null names keyed as "", and filters
                // apply in that order, so the capped output is the first matches in that ordering.
                List<ProjectParameterCommon.Bound> all =
                    McpSort.ByName(ProjectParameterCommon.All(doc), e => e.Name ?? "");
                var arr = new JArray();
                int sharedCount = 0;
                int matched = 0;

                foreach (ProjectParameterCommon.Bound e in all)
                {
                    // Name filter: a trimmed, case-insensitive substring match.
                    if (!string.IsNullOrWhiteSpace(nameFilter) &&
                        (e.Name ?? "").IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!string.IsNullOrWhiteSpace(bindingFilter) &&
                        !ProjectParameterCommon.BindingKind(e.Binding)
                            .Equals(bindingFilter.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Compares each bound category's id value with the enum's integer. For
                    // example, category "OST_ElectricalFixtures" keeps only parameters bound to
                    // that category.
                    if (wantCat.HasValue &&
                        !ProjectParameterCommon.CategoriesOf(e.Binding)
                            .Any(c => c.Id.GetIdValue() == (int)wantCat.Value))
                        continue;

                    // Every match is counted, including those past the cap. With 120 matches and
                    // maxResults 50: parameterCount is 120, 50 entries are listed, and truncated
                    // is set.
                    matched++;
                    if (e.IsShared) sharedCount++;
                    if (arr.Count < maxResults) arr.Add(ProjectParameterCommon.BoundJson(e, complete));
                }

                // totalParameterCount is the size of the binding map before any filter;
                // parameterCount and sharedCount count only the matches.
                var outObj = new JObject
                {
                    ["document"]            = doc.Title,
                    ["parameterCount"]      = matched,
                    ["totalParameterCount"] = all.Count,
                    ["sharedCount"]         = sharedCount,
                    ["detail"]              = complete ? "complete" : "standard",
                    ["parameters"]          = arr,
                    ["note"] =
                        "isShared:false entries are NON-shared project parameters, which only Revit's " +
                        "UI can create — manage_parameters op bind can only bind SHARED ones (the API " +
                        "has no way to make a non-shared one). They can still be unbound from here.",
                };

                // Only standard detail carries this note, because only then are the category lists
                // left out.
                if (!complete)
                    outObj["categoriesOmittedNote"] =
                        "Each entry carries categoryCount but NOT the category list — that list is the " +
                        "bulk of the payload across a whole project. Add detail='complete' (ideally " +
                        "with nameFilter) to see which categories a parameter is bound to.";

                // Set only when some matches were counted but not serialized.
                if (matched > arr.Count)
                {
                    outObj["truncated"] = true;
                    outObj["truncatedNote"] =
                        $"{matched} parameters matched; the first {arr.Count} are listed. A real " +
                        "project carries hundreds — narrow with nameFilter, `category` (what is bound " +
                        "to THIS category) or bindingType rather than reading the whole set.";
                }

                // The cast makes the lambda return JToken, matching the Task<JToken> that
                // ExecuteAsync returns.
                return (JToken)outObj;
            });
        }
    }
}
