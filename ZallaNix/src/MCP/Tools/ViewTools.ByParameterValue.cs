/*
 * Two tool entry points turn the groups of one parameter's values into Revit view filters. Each
 * reads its options from the JSON arguments first, then does all model work inside
 * RevitDispatcher.RunAsync. There it resolves the target document, checks the views, and calls
 * ViewFilterShared.Prepare for the categories, the parameter, the value groups and a starting
 * report. It then makes every edit inside one McpWriteScope.Write. The first tool puts one
 * coloured filter per group on the chosen views; the second duplicates a source view once per
 * group. Both return the Prepare report with one entry per group added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    // For each value of a parameter, create a parameter filter that matches it and
    // give that filter its own colour override, then apply the filters to the
    // chosen views.
    //
    // Because each filter is scoped by its own rule, a single element is never
    // claimed by two filters. That is what gives this a legend: one colour, one
    // value, one place to read it off again.
    static class ColorByParameterTool
    {
        /// <summary>
        /// Options are read before dispatch: fill and replace default to true and the name prefix
        /// to empty. Bad input or state surfaces as McpException with an error code; state
        /// conflicts also carry a kind object.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams,
                "request is required.");

            var viewIds = ArgParse.ReadIdList(args["viewIds"]);
            bool fill = args.Value<bool?>("fill") ?? true;
            bool replace = args.Value<bool?>("replace") ?? true;
            string prefix = args.Value<string>("filterNamePrefix") ?? "";
            JObject colorMap = args["colors"] as JObject;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                var doc = ui.Document;

                List<View> views;
                if (viewIds.Count > 0)
                {
                    // Distinct means a repeated id resolves once, so that view appears once in the
                    // report.
                    views = viewIds.Distinct()
                        .Select(id => ViewFilterShared.ResolveAnyView(doc, id, "viewIds entry"))
                        .ToList();
                }
                else
                {
                    if (ui.ActiveView == null)
                        throw new McpException(McpErrorCodes.StateConflict, "No active view; pass viewIds.",
                            new JObject { ["kind"] = "NoActiveView" });
                    views = new List<View> { ui.ActiveView };
                }

                // Each view goes through this check ahead of Prepare and the write scope, so a
                // check that throws ends the call with nothing written.
                foreach (var view in views)
                    ViewFilterShared.RequireFiltersEditable(doc, view);

                var (categories, gp, groups, report) = ViewFilterShared.Prepare(doc, args, views);

                var colors = new List<Color>();
                // The colour is chosen by group index. A key in the colors map matches a label
                // case-insensitively, and the loop does not stop at the first match, so of two
                // keys differing only in case the later one wins. For example, {"wall":"#f00"}
                // colours a group labelled "Wall", while an unmatched group at index 2 gets
                // PaletteColor(2).
                for (int i = 0; i < groups.Count; i++)
                {
                    string spec = null;
                    if (colorMap != null)
                        foreach (var kv in colorMap)
                            if (string.Equals(kv.Key, groups[i].Label, StringComparison.OrdinalIgnoreCase))
                                spec = kv.Value?.ToString();

                    colors.Add(spec != null
                        ? ViewFilterShared.ParseColor(spec, groups[i].Label)
                        : ViewFilterShared.PaletteColor(i));
                }

                // With prefix "A " and parameter "Mark", and SafeName leaving both unchanged, this
                // gives "A Mark = ". Every filter name is this plus the cleaned label, and the
                // replace pass below matches on exactly this prefix.
                string namePrefix = ViewFilterShared.SafeName(prefix + gp.Name) + " = ";

                return McpWriteScope.Write(uiapp, doc, "Color by parameter", () =>
                {
                    // The solid fill id is looked up inside the transaction; when it is invalid,
                    // the note at the end of the report explains why only line colours appear.
                    var solidId = ViewFilterShared.SolidFillId(doc);
                    var filterReport = new JArray();
                    // Ids of the filters written in this run, so the replace pass leaves them
                    // alone even though their names carry the prefix.
                    var ours = new HashSet<ElementId>();

                    for (int i = 0; i < groups.Count; i++)
                    {
                        var group = groups[i];
                        string name = namePrefix + ViewFilterShared.SafeName(group.Label);

                        // The filter name is the lookup key, and created records whether Upsert
                        // made a new filter; that flag goes into the report.
                        var filter = ViewFilterShared.Upsert(doc, name, categories,
                            ViewFilterShared.RuleFilter(gp, group, false), out bool created);
                        ours.Add(filter.Id);

                        var ogs = ViewFilterShared.ColorOverride(colors[i], solidId, fill);

                        foreach (var view in views)
                        {
                            // AddFilter runs only when the filter is missing, but overrides and
                            // visibility are set every time, so a rerun refreshes the colour on
                            // views that already carry it.
                            if (!view.IsFilterApplied(filter.Id))
                                view.AddFilter(filter.Id);
                            view.SetFilterOverrides(filter.Id, ogs);
                            view.SetFilterVisibility(filter.Id, true);
                        }

                        filterReport.Add(new JObject
                        {
                            ["label"] = group.Label,
                            ["filterId"] = filter.Id.GetIdValue(),
                            ["filterName"] = name,
                            ["color"] = ViewFilterShared.Hex(colors[i]),
                            ["elementCount"] = group.Count,
                            ["created"] = created
                        });
                        // Quantity is added only when the group has one, on the entry just
                        // appended.
                        if (group.Quantity != null)
                            ((JObject)filterReport.Last)["quantity"] = group.Quantity;
                    }

                    var removed = new JArray();
                    // Filters whose names start with the prefix but were not written in this run
                    // are taken off each view, for example one left by a value that no longer
                    // occurs. They are only removed from the views; the filter elements stay in
                    // the document.
                    if (replace)
                    {
                        foreach (var view in views)
                        {
                            foreach (var id in view.GetFilters().ToList())
                            {
                                if (ours.Contains(id)) continue;
                                // Ids that no longer resolve to an element are skipped rather than
                                // removed.
                                var f = doc.GetElement(id);
                                if (f == null || !f.Name.StartsWith(namePrefix,
                                        StringComparison.OrdinalIgnoreCase)) continue;
                                view.RemoveFilter(id);
                                removed.Add(new JObject
                                {
                                    ["viewId"] = view.Id.GetIdValue(),
                                    ["filterId"] = id.GetIdValue(),
                                    ["filterName"] = f.Name
                                });
                            }
                        }
                    }

                    report["views"] = new JArray(views.Select(v => new JObject
                    {
                        ["viewId"] = v.Id.GetIdValue(),
                        ["viewName"] = v.Name,
                        ["isTemplate"] = v.IsTemplate
                    }));
                    report["filters"] = filterReport;
                    if (removed.Count > 0) report["removedFromViews"] = removed;
                    // The note appears only when a fill was asked for and no solid pattern was
                    // found.
                    if (fill && solidId == ElementId.InvalidElementId)
                        report["note"] = "No solid fill pattern exists in this project, so only line colours were set.";

                    return report;
                });
            });
        }
    }

    // Instead of colouring each value in the chosen views, duplicate one view per
    // value. Each copy keeps the same geometry and the same shape, but a filter
    // hides, on that copy, every value except its own.
    static class CreateViewsByValueTool
    {
        /// <summary>
        /// An absent viewId falls back to the active view, and color defaults to false, so copies
        /// get only the hiding filter unless asked.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams,
                "request is required.");

            long? viewId = args.Value<long?>("viewId");
            bool color = args.Value<bool?>("color") ?? false;
            const string nameSuffixSep = " - ";

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                var doc = ui.Document;

                View source;
                if (viewId.HasValue)
                    source = ViewFilterShared.ResolveAnyView(doc, viewId.Value, "viewId");
                else
                {
                    source = ui.ActiveView ?? throw new McpException(McpErrorCodes.StateConflict,
                        "No active view; pass viewId.",
                        new JObject { ["kind"] = "NoActiveView" });
                }

                // These checks all run before Prepare and before the transaction opens, so a
                // rejected source leaves the model unchanged.
                if (source.IsTemplate)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{source.Name}' is a view template; pass a plan, section, elevation or 3D view to duplicate.",
                        new JObject { ["kind"] = "ViewIsTemplate" });
                if (!source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"View '{source.Name}' ({source.ViewType}) cannot be duplicated.",
                        new JObject { ["kind"] = "ViewNotDuplicable" });

                bool canFilter = false;
                // An exception from the query is swallowed and treated as false, which reports the
                // view as one that takes no filters.
                try { canFilter = source.AreGraphicsOverridesAllowed(); } catch { }
                if (!canFilter)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"View '{source.Name}' ({source.ViewType}) does not take filters.",
                        new JObject { ["kind"] = "ViewTakesNoFilters" });

                var (categories, gp, groups, report) = ViewFilterShared.Prepare(doc, args, new[] { source });

                // A missing or whitespace-only namePrefix falls back to the source view's name.
                string baseName = args.Value<string>("namePrefix");
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = source.Name;

                // If the source is governed by a view template that controls
                // filters, detach each copy from it before adding filters.
                View template = null;
                // Both null and InvalidElementId mean the view has no template.
                if (source.ViewTemplateId != null && source.ViewTemplateId != ElementId.InvalidElementId)
                    template = doc.GetElement(source.ViewTemplateId) as View;
                // The copies are detached only when the template controls filters; otherwise they
                // keep the template they inherit.
                bool detach = template != null && ViewFilterShared.TemplateControlsFilters(template);

                // Names already taken by non-template views of the source's view type.
                var existingNames = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.ViewType == source.ViewType && !v.IsTemplate)
                    .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                return McpWriteScope.Write(uiapp, doc, "Create views by value", () =>
                {
                    var solidId = ViewFilterShared.SolidFillId(doc);
                    // Hide filters are named "<param> is not <label>" and colour filters "<param>
                    // = <label>", so reruns find and reuse the same filters by name through
                    // Upsert.
                    string hideNot = ViewFilterShared.SafeName(gp.Name) + " is not ";
                    string showEq = ViewFilterShared.SafeName(gp.Name) + " = ";

                    var views = new JArray();
                    for (int i = 0; i < groups.Count; i++)
                    {
                        var group = groups[i];
                        // A source named "Level 1" and a label "Concrete" give "Level 1 -
                        // Concrete". The name is checked against the dictionary built before the
                        // transaction, which this loop does not update.
                        string name = ViewFilterShared.SafeName(baseName + nameSuffixSep + group.Label);

                        // Never clobber an existing view: that would silently
                        // destroy somebody's work and be impossible to undo here.
                        if (existingNames.TryGetValue(name, out var clash))
                        {
                            views.Add(new JObject
                            {
                                ["label"] = group.Label,
                                ["viewId"] = clash.Id.GetIdValue(),
                                ["viewName"] = clash.Name,
                                ["created"] = false,
                                ["note"] = "A view with this name already exists; left as it is."
                            });
                            if (group.Quantity != null)
                                ((JObject)views.Last)["quantity"] = group.Quantity;
                            continue;
                        }

                        // The copy is renamed right after duplication, before any filter is added.
                        var id = source.Duplicate(ViewDuplicateOption.Duplicate);
                        var view = (View)doc.GetElement(id);
                        view.Name = name;

                        if (detach)
                        {
                            // The template link is cleared first and its settings are then applied
                            // to the copy as its own. Because this comes before AddFilter, the
                            // filters added next are not governed by the template.
                            view.ViewTemplateId = ElementId.InvalidElementId;
                            view.ApplyViewTemplateParameters(template);
                        }

                        // The true flag is passed for the "is not" filter, and visibility false
                        // hides what it matches on this copy.
                        var hideFilter = ViewFilterShared.Upsert(doc, hideNot + ViewFilterShared.SafeName(group.Label),
                            categories, ViewFilterShared.RuleFilter(gp, group, true), out _);
                        if (!view.IsFilterApplied(hideFilter.Id)) view.AddFilter(hideFilter.Id);
                        view.SetFilterVisibility(hideFilter.Id, false);

                        // With color set, the copy for group i gets PaletteColor(i) with a solid
                        // fill. This is the same colour ColorByParameterTool gives that index when
                        // no colour map applies.
                        if (color)
                        {
                            var showFilter = ViewFilterShared.Upsert(doc, showEq + ViewFilterShared.SafeName(group.Label),
                                categories, ViewFilterShared.RuleFilter(gp, group, false), out _);
                            if (!view.IsFilterApplied(showFilter.Id)) view.AddFilter(showFilter.Id);
                            view.SetFilterOverrides(showFilter.Id,
                                ViewFilterShared.ColorOverride(ViewFilterShared.PaletteColor(i), solidId, true));
                            view.SetFilterVisibility(showFilter.Id, true);
                        }

                        views.Add(new JObject
                        {
                            ["label"] = group.Label,
                            ["viewId"] = view.Id.GetIdValue(),
                            ["viewName"] = view.Name,
                            ["created"] = true,
                            ["elementCount"] = group.Count,
                            ["hideFilterId"] = hideFilter.Id.GetIdValue()
                        });
                        if (group.Quantity != null)
                            ((JObject)views.Last)["quantity"] = group.Quantity;
                    }

                    // The source view's id and name are added to the report, with one entry per
                    // group: either a new copy or the existing view that blocked it.
                    report["sourceViewId"] = source.Id.GetIdValue();
                    report["sourceViewName"] = source.Name;
                    report["views"] = views;
                    // The note names both the source and its template, so the caller knows the
                    // copies no longer follow that template.
                    if (detach)
                        report["templateNote"] =
                            $"'{source.Name}' uses view template '{template.Name}', which controls filters. The new views carry the template's settings but not the template itself, so each can have its own filter.";

                    return report;
                });
            });
        }
    }
}
