/*
 * Validates the tag_elements arguments, then inside the RunAsync callback resolves tag types and
 * gathers candidate elements, either from explicit ids or from a collector scoped to the view and
 * filtered by category. It sorts the candidates into not visible, already tagged, too short, and
 * to tag. All tags are created in one Transaction inside a TransactionGroup under an
 * McpWriteScope, so an unexpected exception rolls back every tag. A failure to create a single tag
 * is recorded and the loop moves on. After the write, grouped failures and default-type counts
 * become warnings, and the result reports counts, a tag list capped by maxResults and the skipped
 * ids.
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
    /// <summary>
    /// Tool: tag_elements.
    ///
    /// Tags either the given elementIds or every element of the given categories
    /// shown in the view (pass exactly one). Elements already tagged in the view
    /// are skipped unless skipAlreadyTagged is false, and curve elements shorter
    /// than minLength are skipped. Room/Area/Space elements are tagged through
    /// AnnotationShared.CreateSpatialTag. When tagTypeIds is given, each new tag
    /// is switched to the entry of its own category; a tag whose category has no
    /// entry keeps Revit's default type and is reported.
    /// </summary>
    internal static class TagElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // The old single-value argument is rejected with a pointer to its replacement.
            if (args["tagTypeId"] is not null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "tagTypeId was replaced by tagTypeIds (an array: one tag type per tagged category, e.g. a pipe size tag and a duct size tag).",
                    new JObject { ["kind"] = "ArgumentRenamed", ["replacement"] = "tagTypeIds" });

            // An empty array counts as absent, so passing elementIds: [] together with a non-empty
            // categories array is accepted as categories only.
            var hasIds = args["elementIds"] is JArray aIds && aIds.Count > 0;
            var hasCats = args["categories"] is JArray aCats && aCats.Count > 0;
            // Equal flags mean both were given or neither was, and each case is rejected.
            if (hasIds == hasCats)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass exactly one of elementIds (tag these elements) or categories (tag every element of these categories shown in the view).");

            // In category mode this stays empty and the ids come from the collector later.
            var requestedIds = hasIds ? ArgParse.RequireElementIds(args, "elementIds") : new List<long>();
            var viewId = args.Value<long?>("viewId");
            var tagTypeIds = ArgParse.ReadIdList(args["tagTypeIds"]);
            bool addLeader = args.Value<bool?>("addLeader") ?? false;
            bool skipTagged = args.Value<bool?>("skipAlreadyTagged") ?? true;
            // A value of 0, or a missing argument, turns the length filter off. The value is
            // compared directly with Curve.Length below.
            var minLength = ArgParse.ReadNamedLength(args, "minLength") ?? 0;

            // The membership check ignores case, but the trimmed string is passed on as typed, so
            // later code receives "Vertical" or "vertical" unchanged.
            var orientation = (args.Value<string>("orientation") ?? "horizontal").Trim();
            if (!new[] { "horizontal", "vertical", "alongElement" }.Contains(orientation, StringComparer.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams, $"orientation '{orientation}' is not one of horizontal, vertical, alongElement.");

            // This limits only the per-tag list in the result. The number of tags created is not
            // limited.
            int maxResults = ArgParse.ReadMaxResults(args);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var view = AnnotationShared.ResolveView(uidoc, viewId);

                // ---- resolve tag types up front (one per tagged category) ----
                var tagTypes = new List<FamilySymbol>();
                // Duplicate ids collapse, so passing the same id twice resolves and activates it
                // only once. A single unresolvable entry fails the whole request before any write.
                foreach (var t in tagTypeIds.Distinct())
                {
                    var ts = doc.GetElement(t.MakeElementId()) as FamilySymbol;
                    if (ts is null)
                        throw new McpException(McpErrorCodes.NotFound,
                            $"tagTypeIds entry {t} is not a tag FamilySymbol (got {AnnotationShared.Describe(doc, t)}).",
                            new JObject { ["kind"] = "NotATagType" });
                    tagTypes.Add(ts);
                }

                // ---- gather candidate elements (all ids resolved in the target document) ----
                var inViewSet = AnnotationShared.ElementsShownIn(doc, view);
                var targetIds = new List<ElementId>();
                var notFoundIds = new List<long>();
                if (hasIds)
                {
                    // Ids that do not resolve are reported in notFoundElementIds and do not stop
                    // the run, unless none of them resolves.
                    TransformHelpers.SplitFoundNotFound(doc, requestedIds, out targetIds, out notFoundIds);
                    if (targetIds.Count == 0)
                        throw new McpException(McpErrorCodes.InvalidParams, "None of the requested elementIds resolved in the target document; nothing to tag.",
                            new JObject { ["kind"] = "NoElements" });
                }
                else
                {
                    var cats = ViewFilterShared.ReadCategories(doc, args);
                    // The view-scoped collector already limits the candidates to elements the view
                    // collects, and WhereElementIsNotElementType excludes type elements.
                    targetIds = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .WherePasses(new ElementMulticategoryFilter(cats.Select(c => c.Id).ToList()))
                        .ToElementIds().ToList();
                    if (targetIds.Count == 0)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"View '{view.Name}' shows no {string.Join(", ", cats.Select(c => c.Name))}.",
                            new JObject { ["kind"] = "NothingToTag", ["viewId"] = view.Id.GetIdValue() });
                }

                // With skipAlreadyTagged false the set is empty, so no element is sorted into
                // alreadyTaggedIds.
                var alreadyTagged = skipTagged ? AnnotationShared.TaggedIn(doc, view) : new HashSet<ElementId>();
                var toTag = new List<ElementId>();      // visible, untagged
                var alreadyTaggedIds = new List<long>(); // visible but tagged
                var notVisibleIds = new List<long>();
                int skippedShort = 0;
                // The checks run in this order: visibility, then existing tag, then length. For
                // example, an element that is both hidden and tagged is counted only as not
                // visible.
                foreach (var id in targetIds)
                {
                    if (!inViewSet.Contains(id)) { notVisibleIds.Add(id.GetIdValue()); continue; }
                    if (alreadyTagged.Contains(id)) { alreadyTaggedIds.Add(id.GetIdValue()); continue; }
                    // Only elements located by a curve can be skipped by length. Point-based and
                    // unlocated elements always pass this check.
                    if (minLength > 0 && doc.GetElement(id).Location is LocationCurve lc &&
                        lc.Curve is not null && lc.Curve.Length < minLength)
                    { skippedShort++; continue; }
                    toTag.Add(id);
                }
                // This error is raised only when every target was not visible. For example, if 3
                // of 4 are hidden and 1 is already tagged, the method continues and returns
                // taggedCount 0.
                if (toTag.Count == 0 && alreadyTaggedIds.Count == 0 && skippedShort == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"None of the requested elements are visible in view '{view.Name}' ({view.ViewType}). " +
                        $"A tag can only annotate an element shown in the target view — pass a viewId whose view displays the elements.",
                        new JObject { ["kind"] = "NotVisibleInView", ["viewId"] = view.Id.GetIdValue() });

                // =========================== write ===========================
                var warnings = new List<string>();
                // Failures are grouped by category and exception message together, so the same
                // category failing with two different messages produces two warnings.
                var missingTagType = new Dictionary<string, List<long>>();   // "category: error" -> ids
                // This counts tags whose category matched no tagTypeIds entry and that therefore
                // kept the type IndependentTag chose.
                var keptDefault = new Dictionary<string, int>();             // category name -> count
                var tags = new JArray();
                int tagged = 0;
                McpWriteScope? scope = null;
                using (scope = new McpWriteScope(uiapp))
                {
                    using var tg = new TransactionGroup(doc, "Tag elements");
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Tag elements"))
                        {
                            t.Start();
                            // Activation happens inside the open transaction, before the first tag
                            // is created.
                            foreach (var s in tagTypes)
                                if (!s.IsActive) s.Activate();

                            foreach (var elId in toTag)
                            {
                                var el = doc.GetElement(elId)!;
                                var r = new Reference(el);
                                // The head point comes from AnnotationShared.TagPoint. The same
                                // point is echoed as location in the result.
                                var pt = AnnotationShared.TagPoint(el, view);

                                Element tag;
                                try
                                {
                                    // Rooms, areas and spaces are handled by CreateSpatialTag.
                                    // Every other element goes through IndependentTag with
                                    // category-based tag mode.
                                    if (el is SpatialElement se)
                                    {
                                        tag = AnnotationShared.CreateSpatialTag(doc, view, se, pt, addLeader, orientation);
                                    }
                                    else
                                    {
                                        tag = IndependentTag.Create(doc, view.Id, r, addLeader, TagMode.TM_ADDBY_CATEGORY,
                                            AnnotationShared.Orientation(el, view, orientation), pt);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Elements without a category are grouped under the name
                                    // "element".
                                    var cat = el.Category?.Name ?? "element";
                                    var key = $"{cat}: {ex.Message}";
                                    // The list is created on first sight of a key. Later failures
                                    // with the same key append to that list.
                                    if (!missingTagType.TryGetValue(key, out var l)) missingTagType[key] = l = new List<long>();
                                    l.Add(elId.GetIdValue());
                                    // Skips type mapping and counting, so a failed element adds
                                    // nothing to taggedCount or the tags list.
                                    continue;
                                }

                                // With no tagTypeIds, every tag keeps the type it was created with
                                // and nothing is counted in keptDefault.
                                if (tagTypes.Count > 0)
                                {
                                    // Matching is by category of the tag, not of the tagged
                                    // element. If two entries share a category, the first in input
                                    // order wins.
                                    var own = tagTypes.FirstOrDefault(s => s.Category?.Id == tag.Category?.Id);
                                    if (own is null)
                                    {
                                        var key = tag.Category?.Name ?? "tag";
                                        // Increments the count, starting at 1 for a new key. For
                                        // example, three pipe tags with no matching entry give
                                        // keptDefault["Pipe Tags"] = 3.
                                        keptDefault[key] = keptDefault.TryGetValue(key, out var v) ? v + 1 : 1;
                                    }
                                    else if (tag.GetTypeId() != own.Id)
                                    {
                                        // A failed type change does not remove the tag. The tag
                                        // stays, is still counted, and a warning names its id.
                                        try { tag.ChangeTypeId(own.Id); }
                                        catch (Exception ex)
                                        {
                                            warnings.Add($"Tag {tag.Id.GetIdValue()} kept its default type — tag type {own.Id.GetIdValue()} could not be applied: {ex.Message}.");
                                        }
                                    }
                                }
                                tagged++;
                                // Tags past the cap are still counted. For example, with
                                // maxResults 50 and 120 tags placed, taggedCount is 120 and the
                                // tags list holds 50 entries.
                                if (tags.Count >= maxResults) continue;
                                tags.Add(new JObject
                                {
                                    ["elementId"] = elId.GetIdValue(),
                                    ["tagId"] = tag.Id.GetIdValue(),
                                    ["tagTypeId"] = tag.GetTypeId().GetIdValue(),
                                    ["location"] = TransformHelpers.Pt(pt)
                                });
                            }

                            doc.Regenerate();
                            scope.Commit(t, "Tag elements");
                        }
                        // Assimilate turns the whole batch into one undo entry.
                        tg.Assimilate();
                    }
                    catch (McpException)
                    {
                        // The McpException is rethrown unchanged after rolling back the group, so
                        // every tag from this call is undone.
                        try { tg.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception undoes the whole batch and is reported as
                        // RevitApiFailed.
                        try { tg.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Tagging failed; no tags were created (rolled back): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // At most 10 ids are listed per warning, and an ellipsis marks that more exist.
                foreach (var kvp in missingTagType)
                    warnings.Add($"Could not tag {kvp.Value.Count} element(s) ({kvp.Key}) — ids {string.Join(", ", kvp.Value.Take(10))}" +
                        $"{(kvp.Value.Count > 10 ? ", …" : "")}. " +
                        $"The category may have no loaded tag family: load one (list_family_symbols with a tag category such as OST_PipeTags finds loaded ones).");
                foreach (var kvp in keptDefault)
                    warnings.Add($"{kvp.Value} {kvp.Key} kept the default type: no tagTypeIds entry is a {kvp.Key} type.");

                var result = new JObject
                {
                    ["viewId"] = view.Id.GetIdValue(),
                    ["viewName"] = view.Name,
                    ["requestedCount"] = hasIds ? requestedIds.Count : targetIds.Count,
                    ["taggedCount"] = tagged,
                    ["tags"] = tags,
                    ["alreadyTaggedCount"] = alreadyTaggedIds.Count,
                    ["alreadyTaggedElementIds"] = TransformHelpers.ToArray(alreadyTaggedIds.Take(100).ToList()),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds),
                    ["notVisibleElementIds"] = TransformHelpers.ToArray(notVisibleIds),
                    ["warnings"] = new JArray(warnings.Select(w => (JToken)w).ToArray())
                };
                // The key is added only when something was actually skipped.
                if (skippedShort > 0) result["skippedShorterThanMinLength"] = skippedShort;
                // Adds truncation information when tags.Count is smaller than tagged, with a note
                // that every tag was still placed.
                ArgParse.AttachTruncation(result, tagged, tags.Count,
                    "Every tag was still placed; only the list is shortened.");
                // The scope is used after its using block ends, and its warnings are attached
                // after the result is built.
                scope!.AttachWarnings(result);
                return result;
            });
        }
    }
}
