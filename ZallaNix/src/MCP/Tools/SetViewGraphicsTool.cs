/*
 * Validates a request to change category visibility, graphic overrides, element hiding and view
 * filters in one or more Revit views, then applies it and reports per-view results. ExecuteAsync
 * runs cheap argument checks and hands Run to RevitDispatcher. Run resolves the document and
 * target views and parses every category, style, element id and filter before writing anything. A
 * single McpWriteScope.Write then loops the views, applying operations in a fixed order: hide
 * categories, show categories, category overrides, hide elements, unhide elements, element
 * overrides, filters, filter removal. Most per-target problems land in a "failed" list instead of
 * aborting the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class SetViewGraphicsTool
    {
        /// <summary>
        /// Throws InvalidParams when args is null or when none of the eight change keys holds a
        /// non-empty array. For example {"hideCategories": []} alone is rejected, and so is a key
        /// holding a string instead of an array.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // Parsed before dispatch; an empty list makes Run fall back to the active view.
            var viewIds = ArgParse.ReadIdList(args["viewIds"]);

            var keys = new[]
            {
                "hideCategories", "showCategories", "categoryOverrides",
                "hideElementIds", "unhideElementIds", "elementOverrides",
                "filters", "removeFilterIds",
            };
            if (!keys.Any(k => args[k] is JArray a && a.Count > 0))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass at least one of " + string.Join(", ", keys) + ".");

            // The task's result is the summary JObject built inside Run.
            return RevitDispatcher.RunAsync(uiapp => Run(uiapp, args, viewIds));
        }

        /// <summary>
        /// One OverrideGraphicSettings from a tag object - the same attribute set for a
        /// category override, an element override and a filter's overrides.
        /// </summary>
        private static OverrideGraphicSettings ReadStyle(Document doc, JObject o, string where)
        {
            // any starts true only for reset:true, so {reset:true} alone returns a default
            // settings object, which replaces whatever overrides the target had; reset:false does
            // not count.
            var style = new OverrideGraphicSettings();
            bool any = o.Value<bool?>("reset") == true;

            if (o["lineColor"] != null)
            {
                // One colour is used for both projection and cut lines.
                var col = ViewFilterShared.ParseColor(o.Value<string>("lineColor"), where + ".lineColor");
                style.SetProjectionLineColor(col);
                style.SetCutLineColor(col);
                any = true;
            }
            if (o["lineWeight"] != null)
            {
                int w = o.Value<int>("lineWeight");
                // The error names the entry path, e.g. lineWeight 0 or 17 gives
                // "categoryOverrides[2].lineWeight must be 1..16."
                if (w < 1 || w > 16) throw new McpException(McpErrorCodes.InvalidParams, where + ".lineWeight must be 1..16.");
                style.SetProjectionLineWeight(w);
                style.SetCutLineWeight(w);
                any = true;
            }
            if (o["fillColor"] != null)
            {
                var col = ViewFilterShared.ParseColor(o.Value<string>("fillColor"), where + ".fillColor");
                // Fill is painted with the project's solid fill pattern on both surface and cut
                // foregrounds; without such a pattern the whole request fails with StateConflict.
                var solid = ViewFilterShared.SolidFillId(doc);
                if (solid == ElementId.InvalidElementId)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "This project has no solid fill pattern, so fillColor cannot be applied.");
                style.SetSurfaceForegroundPatternId(solid);
                style.SetSurfaceForegroundPatternColor(col);
                style.SetCutForegroundPatternId(solid);
                style.SetCutForegroundPatternColor(col);
                any = true;
            }
            if (o["halftone"] != null)
            {
                // halftone:false still counts as a set attribute, so it clears halftone rather
                // than being ignored.
                style.SetHalftone(o.Value<bool>("halftone"));
                any = true;
            }
            if (o["transparency"] != null)
            {
                // Transparency applies to surfaces only; 0..100 is checked before setting.
                int t = o.Value<int>("transparency");
                if (t < 0 || t > 100) throw new McpException(McpErrorCodes.InvalidParams, where + ".transparency must be 0..100.");
                style.SetSurfaceTransparency(t);
                any = true;
            }

            // Reached when the object has none of the style keys, e.g. a category override holding
            // only {"category":"Walls"}.
            if (!any)
                throw new McpException(McpErrorCodes.InvalidParams,
                    where + ": give at least one of lineColor, lineWeight, fillColor, halftone, transparency, or reset:true.");
            return style;
        }

        private static JToken Run(UIApplication uiapp, JObject args, List<long> viewIds)
        {
            var uidoc = DocumentTarget.Resolve(uiapp, args);
            var doc = uidoc.Document;

            // Duplicate view ids are dropped before RequireView. Without viewIds, only the active
            // view is used; a missing active view throws StateConflict with kind NoActiveView.
            var views = viewIds.Count > 0
                ? viewIds.Distinct().Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", true)).ToList()
                : new List<View> { uidoc.ActiveView ?? throw new McpException(McpErrorCodes.StateConflict,
                    "No active view; pass viewIds.", new JObject { ["kind"] = "NoActiveView" }) };

            // A missing or non-array key yields an empty list; each entry is resolved by
            // ResolveCategory with the key name as its error label, and a null token passes a null
            // name.
            List<Category> Cats(string key) => (args[key] is JArray a ? a.Select(t =>
                    ViewFilterShared.ResolveCategory(doc, t?.ToString(), key)) : null)?.ToList()
                ?? new List<Category>();

            var hideCats = Cats("hideCategories");
            var showCats = Cats("showCategories");
            // Every override entry must be an object with a category and a valid style. Because
            // parsing runs before the write scope, one bad entry rejects the whole request with no
            // view changed.
            var catOverrides = (args["categoryOverrides"] as JArray ?? new JArray()).Select((t, i) =>
            {
                var o = t as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, $"categoryOverrides[{i}] must be an object.");
                return (ViewFilterShared.ResolveCategory(doc, o.Value<string>("category"), $"categoryOverrides[{i}].category"),
                        ReadStyle(doc, o, $"categoryOverrides[{i}]"));
            }).ToList();

            // Id lists are converted but not de-duplicated here.
            var hideEls = ArgParse.ReadIdList(args["hideElementIds"]).Select(DmExtensions.MakeElementId).ToList();
            var unhideEls = ArgParse.ReadIdList(args["unhideElementIds"]).Select(DmExtensions.MakeElementId).ToList();
            var elOverrides = (args["elementOverrides"] as JArray ?? new JArray()).Select((t, i) =>
            {
                var o = t as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, $"elementOverrides[{i}] must be an object.");
                // Each element override entry requires its own elementIds list; the style is
                // shared by all of those ids.
                var ids = ArgParse.RequireElementIds(o, "elementIds").Select(DmExtensions.MakeElementId).ToList();
                return (ids, ReadStyle(doc, o, $"elementOverrides[{i}]"));
            }).ToList();

            var filterOps = (args["filters"] as JArray ?? new JArray()).Select((t, i) =>
            {
                var o = t as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, $"filters[{i}] must be an object.");
                var filter = ViewFilterRules.RequireFilter(doc,
                    o.Value<long?>("filterId") ?? throw new McpException(McpErrorCodes.InvalidParams, $"filters[{i}].filterId is required."),
                    $"filters[{i}].filterId");
                // A style is built only when some style key is present, so an entry can just add a
                // filter or toggle visibility or enabled. A present reset:false still routes into
                // ReadStyle, which then throws if no other style key is given.
                bool styled = new[] { "lineColor", "lineWeight", "fillColor", "halftone", "transparency", "reset" }.Any(k => o[k] != null);
                return (filter, visible: o.Value<bool?>("visible"), enabled: o.Value<bool?>("enabled"),
                        style: styled ? ReadStyle(doc, o, $"filters[{i}]") : null);
            }).ToList();
            // Duplicate ids are removed, and each must resolve to an existing filter or the
            // request fails.
            var removeFilters = ArgParse.ReadIdList(args["removeFilterIds"]).Distinct()
                .Select(id => ViewFilterRules.RequireFilter(doc, id, "removeFilterIds entry")).ToList();

            // Confirms every hidden, unhidden or overridden element exists, so the GetElement
            // calls inside the loop below return non-null elements.
            foreach (var id in hideEls.Concat(unhideEls).Concat(elOverrides.SelectMany(x => x.Item1)))
                if (doc.GetElement(id) == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Element {id.GetIdValue()} does not exist.", new JObject { ["kind"] = "NotFound" });

            // All views are changed inside one write scope named "Set view graphics"; most
            // per-target errors are caught and recorded so later operations still run.
            return McpWriteScope.Write(uiapp, doc, "Set view graphics", () =>
            {
                var results = new JArray();
                int failed = 0;

                foreach (var v in views)
                {
                    var done = new JObject();
                    var failures = new JArray();

                    // If the check itself throws, the view is treated as not taking overrides.
                    // This flag blocks category overrides, element overrides and applying filters,
                    // but not hiding or showing categories.
                    bool overridable = false;
                    try { overridable = v.AreGraphicsOverridesAllowed(); } catch { }

                    // tpl is the template assigned to an ordinary view; it stays null for
                    // templates themselves and for views without a valid template id.
                    View tpl = !v.IsTemplate && ViewToolsShared.IsValidId(v.ViewTemplateId)
                        ? doc.GetElement(v.ViewTemplateId) as View : null;

                    // Returns a refusal message when the assigned template controls visibility of
                    // this category's kind: annotation categories check VIS_GRAPHICS_ANNOTATION,
                    // all others VIS_GRAPHICS_MODEL. If reading the template's non-controlled
                    // parameters throws, the category is treated as not controlled and the change
                    // is attempted.
                    string Gated(Category c)
                    {
                        if (tpl == null) return null;
                        var bip = c.CategoryType == CategoryType.Annotation
                            ? BuiltInParameter.VIS_GRAPHICS_ANNOTATION
                            : BuiltInParameter.VIS_GRAPHICS_MODEL;
                        bool nonControlled;
                        try { nonControlled = tpl.GetNonControlledTemplateParameterIds().Contains(new ElementId(bip)); }
                        catch { nonControlled = true; }
                        return nonControlled ? null
                            : $"view template '{tpl.Name}' controls this view's " +
                              $"{(bip == BuiltInParameter.VIS_GRAPHICS_ANNOTATION ? "annotation" : "model")} categories; " +
                              $"pass the template's id ({tpl.Id.GetIdValue()}) to change every view using it, or remove the template " +
                              $"(edit_views op edit viewTemplateId:null)";
                    }

                    // Each category passes the template gate, then CanCategoryBeHidden, before
                    // SetCategoryHidden; successes count under the op name.
                    void HideCats(List<Category> cats, bool hide, string op)
                    {
                        foreach (var c in cats)
                        {
                            string key = ViewFilterShared.CategoryKey(c);
                            var reason = Gated(c);
                            if (reason != null) { Fail(op, key, reason); continue; }
                            try
                            {
                                if (!v.CanCategoryBeHidden(c.Id)) { Fail(op, key, "this category cannot be hidden in this view"); continue; }
                                v.SetCategoryHidden(c.Id, hide);
                                Ok(op);
                            }
                            catch (Exception ex) { Fail(op, key, ex.Message); }
                        }
                    }
                    // Hide runs before show, so a category listed in both ends up visible when
                    // both calls succeed.
                    HideCats(hideCats, true, "hideCategories");
                    HideCats(showCats, false, "showCategories");

                    foreach (var (cat, style) in catOverrides)
                    {
                        string key = ViewFilterShared.CategoryKey(cat);
                        // Checked in this order: view accepts overrides, template gate, then
                        // whether this category is overridable here.
                        if (!overridable) { Fail("categoryOverrides", key, "this view does not take graphic overrides"); continue; }
                        var reason = Gated(cat);
                        if (reason != null) { Fail("categoryOverrides", key, reason); continue; }
                        try
                        {
                            if (!v.IsCategoryOverridable(cat.Id)) { Fail("categoryOverrides", key, "this category cannot be overridden in this view"); continue; }
                            v.SetCategoryOverrides(cat.Id, style);
                            Ok("categoryOverrides");
                        }
                        catch (Exception ex) { Fail("categoryOverrides", key, ex.Message); }
                    }

                    if (hideEls.Count > 0)
                    {
                        // Templates refuse element operations with the target "*" since they hold
                        // no elements.
                        if (v.IsTemplate) Fail("hideElementIds", "*", "a view template has no elements of its own; pass the views");
                        else
                        {
                            var canHide = new List<ElementId>();
                            // Ids that cannot be hidden are reported one by one and the rest are
                            // hidden in one call; e.g. three ids with one already hidden record
                            // hideElementIds = 2 and one failure.
                            foreach (var id in hideEls)
                            {
                                var el = doc.GetElement(id);
                                bool can; try { can = el.CanBeHidden(v); } catch { can = false; }
                                if (can) canHide.Add(id);
                                else Fail("hideElementIds", id.GetIdValue().ToString(), "cannot be hidden in this view (already hidden, or not in it)");
                            }
                            if (canHide.Count > 0) { v.HideElements(canHide); done["hideElementIds"] = canHide.Count; }
                        }
                    }
                    if (unhideEls.Count > 0)
                    {
                        if (v.IsTemplate) Fail("unhideElementIds", "*", "a view template has no elements of its own; pass the views");
                        else
                        {
                            // Keeps only ids currently hidden in this view; an IsHidden exception
                            // counts as not hidden, and every other id is reported as "not hidden
                            // in this view".
                            var hidden = unhideEls.Where(id => { try { return doc.GetElement(id).IsHidden(v); } catch { return false; } }).ToList();
                            foreach (var id in unhideEls.Except(hidden))
                                Fail("unhideElementIds", id.GetIdValue().ToString(), "not hidden in this view");
                            if (hidden.Count > 0) { v.UnhideElements(hidden); done["unhideElementIds"] = hidden.Count; }
                        }
                    }
                    foreach (var (ids, style) in elOverrides)
                    {
                        // break leaves the loop after the first refusal, so a template or
                        // non-overridable view gets a single "*" failure rather than one per
                        // entry.
                        if (v.IsTemplate) { Fail("elementOverrides", "*", "a view template has no elements of its own; pass the views"); break; }
                        if (!overridable) { Fail("elementOverrides", "*", "this view does not take graphic overrides"); break; }
                        foreach (var id in ids)
                        {
                            // Success is counted per element id, not per entry.
                            try { v.SetElementOverrides(id, style); Ok("elementOverrides"); }
                            catch (Exception ex) { Fail("elementOverrides", id.GetIdValue().ToString(), ex.Message); }
                        }
                    }

                    // Computed once per view and applied to both adding or styling filters and
                    // removing them.
                    string filterGate = tpl != null && ViewFilterShared.TemplateControlsFilters(tpl)
                        ? $"view template '{tpl.Name}' controls this view's filters; " +
                          $"pass the template's id ({tpl.Id.GetIdValue()}) to change every view using it, or remove the template " +
                          $"(edit_views op edit viewTemplateId:null)"
                        : null;

                    foreach (var (filter, visible, enabled, style) in filterOps)
                    {
                        string key = $"{filter.Id.GetIdValue()} ({filter.Name})";
                        if (!overridable) { Fail("filters", key, "this view does not take filters"); continue; }
                        if (filterGate != null) { Fail("filters", key, filterGate); continue; }
                        try
                        {
                            // Steps run in order: add if absent (counted as filtersAdded), set
                            // style, visibility, then enabled. If a later step throws, earlier
                            // ones stay applied and the entry is reported as failed.
                            if (!v.IsFilterApplied(filter.Id)) { v.AddFilter(filter.Id); Ok("filtersAdded"); }
                            if (style != null) v.SetFilterOverrides(filter.Id, style);
                            if (visible.HasValue) v.SetFilterVisibility(filter.Id, visible.Value);
                            if (enabled.HasValue) v.SetIsFilterEnabled(filter.Id, enabled.Value);
                            Ok("filters");
                        }
                        catch (Exception ex) { Fail("filters", key, ex.Message); }
                    }
                    // Removal skips the overridable check and only refuses filters not applied to
                    // this view.
                    foreach (var filter in removeFilters)
                    {
                        string key = $"{filter.Id.GetIdValue()} ({filter.Name})";
                        if (filterGate != null) { Fail("removeFilterIds", key, filterGate); continue; }
                        try
                        {
                            if (!v.IsFilterApplied(filter.Id)) { Fail("removeFilterIds", key, "not applied in this view"); continue; }
                            v.RemoveFilter(filter.Id);
                            Ok("removeFilterIds");
                        }
                        catch (Exception ex) { Fail("removeFilterIds", key, ex.Message); }
                    }

                    // failedCount totals failure entries across all views; a view's "failed" array
                    // is present only when it has any.
                    failed += failures.Count;
                    var r = new JObject
                    {
                        ["viewId"] = v.Id.GetIdValue(), ["viewName"] = ViewToolsShared.NameOf(v),
                        ["isTemplate"] = v.IsTemplate, ["done"] = done,
                    };
                    if (failures.Count > 0) r["failed"] = failures;
                    results.Add(r);

                    // Counts start from zero for a new op key; these local functions capture this
                    // iteration's done and failures objects.
                    void Ok(string op) => done[op] = done.Value<int?>(op).GetValueOrDefault() + 1;
                    void Fail(string op, string what, string reason) => failures.Add(new JObject { ["op"] = op, ["target"] = what, ["reason"] = reason });
                }
                // viewCount is the number of distinct views processed, including ones where every
                // operation failed.
                return new JObject { ["viewCount"] = views.Count, ["failedCount"] = failed, ["views"] = results };
            });
        }
    }
}
