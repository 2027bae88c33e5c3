/*
 * Checks a request to change the 2D drawing order of detail elements, groups the requested ids by
 * the view each is drawn in, then runs one Revit drawing-order command per view inside one write
 * scope. The arguments are checked before dispatch; element lookup and view resolution run inside
 * the dispatched callback. An explicit viewId overrides each element's owner view. The result
 * lists each view touched, with its name and the ids reordered there.
 */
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
    /// <c>draw_order</c> - raise, lower or set detail elements (lines, filled / masking regions, detail components and text) in a
    /// view's 2D drawing order: Bring to Front, Send to Back, Bring Forward, Send Backward.
    /// </summary>
    internal static class DrawOrderTool
    {
        /// <summary>Reorder the detail elements in the view by one Revit drawing-order command.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var rawIds = args?["ids"] as JArray;
            if (rawIds == null || rawIds.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "ids is required: the detail elements to reorder.");
            // Only reached with non-null args, since a null args fails the ids check above. A
            // missing order becomes "" and fails the check below; case and surrounding whitespace
            // are ignored, so " Front " becomes "front".
            var order = (args.Value<string>("order") ?? "").Trim().ToLowerInvariant();
            if (order != "front" && order != "back" && order != "forward" && order != "backward")
                throw new McpException(McpErrorCodes.InvalidParams, "order must be 'front' (Bring to Front), 'back' (Send to Back), 'forward' (Bring Forward) or 'backward' (Send Backward).");
            // An entry that yields no number throws with its index k. Distinct drops repeats, so
            // [5, 5, 7] leaves two ids.
            var ids = rawIds.Select((t, k) => t.Value<long?>() ?? throw new McpException(McpErrorCodes.InvalidParams, $"ids[{k}] must be an element id.")).Distinct().ToList();
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = FamilyDrawingShared.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var viewArg = args.Value<long?>("viewId");
                // With viewId given, every element is checked against that one view; without it,
                // each element uses its own owner view.
                var targetView = viewArg.HasValue ? AnnotationShared.ResolveView(uidoc, viewArg) : null;

                // Groups the ids by view, in request order, so each view gets a single command
                // covering all its elements.
                var byView = new Dictionary<ElementId, List<ElementId>>();
                foreach (var id in ids)
                {
                    var elemId = id.MakeElementId();
                    var element = doc.GetElement(elemId) ?? throw new McpException(McpErrorCodes.NotFound, $"Element {id} does not exist in '{doc.Title}'.",
                        new JObject { ["kind"] = "ElementNotFound", ["elementId"] = id });
                    // An element with no owner view, such as a model element, throws here unless a
                    // viewId was given.
                    var view = targetView ?? (element.OwnerViewId != ElementId.InvalidElementId ? doc.GetElement(element.OwnerViewId) as View : null)
                        ?? throw new McpException(McpErrorCodes.StateConflict, $"Element {id} ({AnnotationShared.Describe(doc, id)}) is not drawn in a view, so it has no draw order.",
                            new JObject { ["kind"] = "NotADetailElement", ["elementId"] = id });
                    // Every id is validated before the write scope opens, so one bad id stops the
                    // request before any element is reordered.
                    if (!DetailElementOrderUtils.IsDetailElement(doc, view, elemId)) throw new McpException(McpErrorCodes.StateConflict,
                        $"Element {id} ({AnnotationShared.Describe(doc, id)}) is not a detail element in view '{view.Name}'; " +
                        "draw order applies to detail lines, filled / masking regions, detail components and text.",
                        new JObject { ["kind"] = "NotADetailElement", ["elementId"] = id });
                    if (!byView.TryGetValue(view.Id, out var viewIds)) byView[view.Id] = viewIds = new List<ElementId>();
                    viewIds.Add(elemId);
                }
                // Maps the order to a readable name passed to the write scope, e.g. "back" becomes
                // "Send to back".
                var label = order == "front" ? "Bring to front" : order == "back" ? "Send to back" : order == "forward" ? "Bring forward" : "Send backward";
                return McpWriteScope.Write(uiapp, doc, label, () =>
                {
                    var views = new JArray();
                    foreach (var kvp in byView)
                    {
                        // The key came from a resolved View's Id, so the cast holds.
                        var view = (View)doc.GetElement(kvp.Key);
                        switch (order)
                        {
                            case "front": DetailElementOrderUtils.BringToFront(doc, view, kvp.Value); break;
                            case "back": DetailElementOrderUtils.SendToBack(doc, view, kvp.Value); break;
                            case "forward": DetailElementOrderUtils.BringForward(doc, view, kvp.Value); break;
                            // Only "backward" can reach here, since order was limited to four
                            // values above.
                            default: DetailElementOrderUtils.SendBackward(doc, view, kvp.Value); break;
                        }
                        views.Add(new JObject { ["viewId"] = view.Id.GetIdValue(), ["viewName"] = view.Name, ["ids"] = new JArray(kvp.Value.Select(x => (object)x.GetIdValue()).ToArray()) });
                    }
                    // reorderedCount counts the distinct ids, which equals the total of the
                    // per-view id lists.
                    return new JObject { ["document"] = doc.Title, ["order"] = order, ["reorderedCount"] = ids.Count, ["views"] = views };
                });
            });
        }
    }
}
