/*
 * Applies one of a Revit view's temporary hide/isolate operations, or resets that mode or makes it
 * permanent, on a view chosen by id or on the active view. ExecuteAsync checks the mode and the
 * required inputs before dispatching. On the Revit side it resolves the view, confirms the view
 * supports temporary visibility modes, splits elementIds into found and missing ids, and builds
 * the category list for the category modes. The mode's on/off state is read before the write,
 * because reset and applyPermanently depend on it. It is read again afterwards so the reply shows
 * the result. All changes run inside McpWriteScope.Write under one label.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Temporary hide/isolate in a view — the view's own hide/isolate mode
    /// ("Isolate Element", "Isolate Category", "Hide Element", "Hide Category",
    /// "Reset Temporary Hide/Isolate" and "Apply Hide/Isolate to View"),
    /// applied inside a write scope like every other model-touching tool.
    /// <para>The category modes take <c>categories</c>, the categories of
    /// <c>elementIds</c>, or both, so a caller can isolate categories without
    /// knowing their names.</para>
    /// </summary>
    internal static class TemporaryHideIsolateTool
    {
        /// <summary>
        /// Canonical mode names: the argument is matched case-insensitively and then replaced by
        /// the entry here, so every later comparison can use exact spelling.
        /// </summary>
        private static readonly string[] Modes =
        {
            "isolateElements", "hideElements", "isolateCategories", "hideCategories",
            "reset", "applyPermanently",
        };

        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            // A missing mode becomes an empty string, which matches no entry and produces the
            // "mode is required" error.
            string modeArg = (args.Value<string>("mode") ?? "").Trim();
            string mode = Modes.FirstOrDefault(m =>
                              string.Equals(m, modeArg, StringComparison.OrdinalIgnoreCase))
                          ?? throw new McpException(McpErrorCode.InvalidParams,
                              "mode is required: one of " + string.Join(", ", Modes) + ".");
            long? viewId = args.Value<long?>("viewId");
            // elementIds is read for every mode; for reset and applyPermanently it only affects
            // notFoundElementIds in the reply.
            var ids = ArgParse.ReadIdList(args["elementIds"]);
            bool wantsElements = mode == "isolateElements" || mode == "hideElements";
            bool wantsCategories = mode == "isolateCategories" || mode == "hideCategories";
            var rawCats = args["categories"] as JArray;
            // An empty categories array counts the same as no categories.
            bool hasCats = rawCats != null && rawCats.Count > 0;
            if (wantsElements && ids.Count == 0)
                throw new McpException(McpErrorCode.InvalidParams, mode + " needs elementIds.");
            // The category modes accept named categories, elementIds, or both, but not neither.
            if (wantsCategories && ids.Count == 0 && !hasCats)
                throw new McpException(McpErrorCode.InvalidParams,
                    mode + " needs categories, or elementIds whose categories to use.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc   = uidoc.Document;

                // An explicit viewId takes precedence; otherwise the active view is used, and
                // having neither is an error.
                View view = viewId != null
                    ? ViewToolsShared.RequireView(doc, viewId.Value, "viewId")
                    : uidoc.ActiveView ?? throw new McpException(McpErrorCode.ElementNotFound,
                        "No active view; pass viewId.",
                        new JObject { ["kind"] = "NoActiveView" });
                bool supported = false;
                // An exception while checking support is treated as unsupported.
                try { supported = view.CanUseTemporaryVisibilityModes(); } catch { }
                if (!supported)
                    throw new McpException(McpErrorCode.ElementNotFound,
                        $"View '{view.Name}' ({view.ViewType}) has no temporary hide/isolate.",
                        new JObject { ["kind"] = "NoTemporaryHideIsolate", ["viewId"] = view.Id.GetIdValue() });

                TransformHelpers.SplitFoundNotFound(doc, ids, out var found, out var notFound);
                // The element modes need at least one existing element; some missing ids are
                // tolerated and reported. The category modes only reach an error later, if no
                // category results at all.
                if (wantsElements && found.Count == 0)
                    throw new McpException(McpErrorCode.InvalidParams, "None of elementIds exists.",
                        new JObject { ["kind"] = "NotFound", ["notFoundElementIds"] = TransformHelpers.ToArray(notFound) });

                // The categories for the two category modes: named ones come
                // through the shared resolver, then those of the found elements,
                // each only once.
                var cats = new System.Collections.Generic.List<Category>();
                if (wantsCategories)
                {
                    // Example: categories ["Walls"] with a found wall and door gives Walls then
                    // Doors. The wall's category is not added twice because entries are compared
                    // by Id.
                    if (hasCats)
                        foreach (JToken c in (JArray)args["categories"])
                        {
                            var cat = ViewFilterShared.ResolveCategory(doc, c?.ToString(), "categories");
                            if (!cats.Any(x => x.Id == cat.Id)) cats.Add(cat);
                        }
                    foreach (var id in found)
                    {
                        var c = doc.GetElement(id)?.Category;
                        if (c != null && !cats.Any(x => x.Id == c.Id)) cats.Add(c);
                    }
                    // Reached when no categories were named and none of the found elements
                    // (possibly none at all) has a category.
                    if (cats.Count == 0)
                        throw new McpException(McpErrorCode.InvalidParams,
                            "None of elementIds has a category.",
                            new JObject { ["kind"] = "NoCategory" });
                }

                // Captured before the write, since reset and applyPermanently need the state from
                // before any change.
                bool wasActive = false;
                try { wasActive = view.IsTemporaryHideIsolateActive(); } catch { }

                string label = mode == "applyPermanently"
                    ? "Apply hide/isolate to view" : "Temporary hide/isolate";
                return McpWriteScope.Write(uiapp, doc, label, () =>
                {
                    string note = null;
                    switch (mode)
                    {
                        case "isolateElements":
                            view.IsolateElementsTemporary(found); break;
                        case "hideElements":
                            view.HideElementsTemporary(found); break;
                        case "isolateCategories":
                            view.IsolateCategoriesTemporary(cats.Select(q => q.Id).ToList()); break;
                        case "hideCategories":
                            view.HideCategoriesTemporary(cats.Select(s => s.Id).ToList()); break;
                        case "reset":
                            // Reset still disables the mode when it was already off; the note only
                            // tells the caller there was nothing to undo.
                            if (!wasActive) note = "No temporary hide/isolate was on in this view.";
                            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                            break;
                        case "applyPermanently":
                            // The refusal is thrown inside the write delegate, after the write
                            // scope has opened.
                            if (!wasActive)
                                throw new McpException(McpErrorCode.ElementNotFound,
                                    "No temporary hide/isolate is on in view '" + view.Name + "', so there is nothing to apply.",
                                    new JObject { ["kind"] = "NothingToApply" });
                            // The mode ends and its changes are kept as a permanent hide.
                            view.ConvertTemporaryHideIsolateToPermanent();
                            note = "The elements and categories that were temporarily hidden are now hidden in the view "
                                 + "(edit_views op graphics unhideElementIds / showCategories brings them back).";
                            break;
                    }

                    // Read again after the operation so the reply reports the resulting state
                    // rather than the requested one.
                    bool active = false;
                    try { active = view.IsTemporaryHideIsolateActive(); } catch { }

                    var r = new JObject
                    {
                        ["viewId"] = view.Id.GetIdValue(),
                        ["viewName"] = view.Name,
                        ["mode"] = mode,
                        ["temporaryHideIsolateActive"] = active,
                        ["isActiveView"] = uidoc.ActiveView?.Id == view.Id,
                    };
                    // Counts and categories are added only for the modes that use them, and
                    // missing ids only when there are any.
                    if (wantsElements) r["elementCount"] = found.Count;
                    if (wantsCategories)
                        r["categories"] = new JArray(cats.Select(t => (JToken)ViewFilterShared.CategoryKey(t)).ToArray());
                    if (notFound.Count > 0) r["notFoundElementIds"] = TransformHelpers.ToArray(notFound);
                    if (note != null) r["note"] = note;
                    return r;
                });
            });
        }
    }
}
