using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class GetSelectionTool
    {
        /// <summary>
        /// <c>{ elementIds }</c> — what's currently selected in Revit — plus a
        /// <c>ViewContextShared.ElementInfo</c> row for each id, so a caller can
        /// go from "what's selected" to acting on those elements without a
        /// second round trip to look each one up.
        /// <para>The selection is reported for the document
        /// <see cref="DocumentTarget.ResolveAny"/> picks, and says which family
        /// when that document isn't a project. A <c>note</c> covers an empty
        /// reply for a document that isn't the active one, so it isn't read as
        /// a tool that can't see a selection.</para>
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uidoc.Document;
                // The null guard lets an empty selection always produce count 0 and empty arrays.
                ICollection<ElementId> ids = uidoc.Selection.GetElementIds()
                                             ?? new List<ElementId>();
                var rows = new JArray();
                foreach (var id in ids) rows.Add(ViewContextShared.ElementInfo(doc, id));
                var result = new JObject
                {
                    ["count"] = ids.Count,
                    ["elementIds"] = new JArray(ids.Select(i => (JToken)i.GetIdValue()).ToArray()),
                    ["elements"] = rows,
                };
                // Family documents are flagged so a caller can tell family element ids from
                // project ids.
                if (doc.IsFamilyDocument) { result["familyDocument"] = doc.Title; result["documentIsFamily"] = true; }
                // The note is added only when the reply is empty and the document is not the
                // active one. A non-empty selection needs no explanation.
                if (ids.Count == 0 && !DocumentTarget.IsActiveDocument(uiapp, doc))
                    result["note"] = "'" + doc.Title + "' is not Revit's active document, and a selection only exists "
                                     + "for the document that has focus — so this reports no selection regardless of what is "
                                     + "selected elsewhere. get_active_view / list_documents show which document is active.";
                return result;
            });
        }
    }

    internal static class SetSelectionTool
    {
        /// <summary>
        /// <c>{ elementIds, show }</c> — replace Revit's selection with exactly
        /// these elements, which a user then works on in the UI directly.
        /// <para>The selection is set in the document
        /// <see cref="DocumentTarget.ResolveAny"/> picks; ids that don't exist
        /// there come back as <c>notFoundElementIds</c>.</para>
        /// <para>Selection takes no <c>Transaction</c> and writes nothing to the
        /// model. <c>show</c> defaults to <c>true</c>: by default this also
        /// brings the elements into view and, if the first one isn't drawn in
        /// the active view, switches to one that shows it (preferring a plan at
        /// the element's own level). Set <c>show: false</c> to move nothing.</para>
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            // The array must be present, though it may be empty; an empty array clears the
            // selection.
            if (!(args["elementIds"] is JArray)) throw new McpException(McpErrorCode.InvalidParams,
                "elementIds is required (may be empty to clear the selection).");
            var requestedIds = ArgParse.ReadIdList(args["elementIds"]);
            // Show defaults to true when the field is absent or null.
            bool show = args.Value<bool?>("show") ?? true;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc  = uidoc.Document;

                TransformHelpers.SplitFoundNotFound(doc, requestedIds,
                    out var found, out var notFound);

                // Only ids that exist are selected; unknown ids are reported back rather than
                // failing the whole call.
                uidoc.Selection.SetElementIds(found);

                bool shown = false; string warning = null;
                bool viewChanged = false; ElementId activeViewAfter = null;
                // Revealing needs at least one found element, since everything below keys off
                // found[0].
                if (show && found.Count > 0)
                {
                    // The view before ShowElements is recorded so a view switch made by
                    // ShowElements itself counts as revealing.
                    var before = uidoc.ActiveView?.Id;
                    using (new SuppressRevitDialogs(uiapp))
                    {
                        // ShowElements reveals and zooms; then verify it actually
                        // shows and only swap views if it still doesn't.
                        try { uidoc.ShowElements(found); }
                        catch (Exception ex) { warning = "ShowElements failed: " + ex.Message; }

                        activeViewAfter = uidoc.ActiveView?.Id;
                        // Only the first found element is checked. Other elements may still be
                        // off-screen when this reports shown.
                        if (!IsRevealed(uidoc, before, activeViewAfter, found[0]))
                        {
                            var target = FindViewToReveal(doc, found[0]);
                            if (target != null)
                            {
                                // If the switch succeeds but ShowElements fails, the warning is
                                // kept and the view change is still reported.
                                try { uidoc.ActiveView = target; uidoc.ShowElements(found); }
                                catch (Exception ex) { warning = "Reveal failed: " + ex.Message; }
                                activeViewAfter = uidoc.ActiveView?.Id;
                            }
                        }
                    }
                    shown = IsRevealed(uidoc, before, activeViewAfter, found[0]);
                    viewChanged = activeViewAfter != null && !activeViewAfter.Equals(before);
                    // An earlier, more specific warning is never overwritten.
                    if (!shown && warning == null) warning = "Selection set, but no view shows the elements (couldn't reveal them).";
                }

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["selectedCount"] = found.Count,
                    ["shown"] = shown,
                    ["viewChanged"] = viewChanged,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                };
                if (activeViewAfter != null) result["activeViewId"] = activeViewAfter.GetIdValue();
                if (warning != null) result["warning"] = warning;
                return result;
            });
        }

        /// <summary>"Revealed" = the active view changed, or the active view draws the element.</summary>
        private static bool IsRevealed(UIDocument uidoc, ElementId before, ElementId after, ElementId id)
        {
            // Any change of active view counts as revealed without checking what the new view
            // draws.
            if (after != null && (before == null || !after.Equals(before))) return true;
            var v = uidoc.ActiveView;
            return v != null && IsDrawnIn(uidoc.Document, v.Id, id);
        }

        /// <summary>First existing view that draws the element, preferring the element's own level's plan.</summary>
        private static View FindViewToReveal(Document doc, ElementId id)
        {
            var el = doc.GetElement(id);
            if (el == null) return null;
            ElementId levelId = null;
            // Reading LevelId can throw for some elements; levelId then stays null and no plan
            // ranks first.
            try { levelId = el.LevelId; } catch { }

            // Only views a user can be switched to: no templates, printable views only.
            var candidates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v =>
                {
                    // Views whose properties throw are dropped, not allowed to fail the whole
                    // search.
                    try { return !v.IsTemplate && v.CanBePrinted; }
                    catch { return false; }
                })
                .ToList();
            // OrderBy is stable, so views with the same rank keep collector order. Ranks:
            // own-level plan 0, other plans 1, 3D 2, everything else 3.
            return candidates
                .OrderBy(v =>
                {
                    bool plan = v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.EngineeringPlan
                                || v.ViewType == ViewType.AreaPlan || v.ViewType == ViewType.CeilingPlan;
                    ElementId lvl = null;
                    try { lvl = v.GenLevel?.Id; } catch { }
                    if (plan && levelId != null && levelId != ElementId.InvalidElementId
                             && lvl != null && lvl == levelId) return 0;      // the element's own plan
                    if (plan) return 1;
                    if (v.ViewType == ViewType.ThreeD) return 2;
                    return 3;
                })
                .FirstOrDefault(v => IsDrawnIn(doc, v.Id, id));
        }

        private static bool IsDrawnIn(Document doc, ElementId viewId, ElementId id)
        {
            try
            {
                // Only instances are checked; a view-scoped collection failing for a view kind
                // means "not drawn", not an error.
                return new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType()
                       .Any(e => e.Id == id);
            }
            catch { return false; }
        }
    }
}
