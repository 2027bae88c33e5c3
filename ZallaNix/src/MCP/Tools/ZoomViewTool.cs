/*
 * Zooms one view window in two dispatched steps. The first step runs only when viewId is given: if
 * the view has no open window, it activates the view with dialogs suppressed, checks that a window
 * now exists, and returns whether it opened one. openNote is filled in that step and carried into
 * the second. The second step resolves the document and view again and computes the target
 * rectangle before any zoom. It then finds the open window, applies the single chosen zoom action,
 * and reports the resulting zoom corners, unknown element ids and any note.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.Tools {

    // Zooms a view's window: fit, an explicit region, the extents of given elements,
    // or a zoom factor. A view that is not open yet is opened (activated) first and
    // stays open afterwards. The resulting zoom corners are reported back.

    internal static class ZoomViewTool {

        public static async Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            long? viewId = args.Value<long?>("viewId");
            JObject region = args["region"] as JObject;
            List<long> ids = ArgParse.ReadIdList(args["elementIds"]);
            bool fit = args.Value<bool?>("fit") == true;
            double? factor = args.Value<double?>("zoomFactor");
            // margin is used only in elementIds mode; it widens the union box on every axis.
            double? margin = ArgParse.ReadNamedLength(args, "margin");

            // Exactly ONE zoom mode.
            int given = (fit ? 1 : 0) + (region != null ? 1 : 0) + (ids.Count > 0 ? 1 : 0)
                      + (factor.HasValue ? 1 : 0);
            // Each present mode adds 1. Example: fit:true plus zoomFactor 2 gives 2, and nothing
            // given gives 0, so both are rejected.
            if (given != 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass exactly one of fit:true, region, elementIds or zoomFactor.");
            // A factor of 0 or less is rejected before any Revit call.
            if (factor.HasValue && factor.Value <= 0.0) throw new McpException(McpErrorCodes.InvalidParams,
                    "zoomFactor must be greater than 0 (2 zooms in twice as close, 0.5 zooms out).");
            if (margin.HasValue && margin.Value < 0.0) throw new McpException(McpErrorCodes.InvalidParams,
                    "margin (marginFeet / marginMeters) cannot be negative.");

            string openNote = null;
            bool opened = false;
            // Without viewId no window is opened, and the second step zooms the active view.
            if (viewId.HasValue)
                opened = await RevitDispatcher.RunAsync(uiapp => {
                    UIDocument u = DocumentTarget.ResolveAny(uiapp, args);
                    Document dd = u.Document;
                    View v = ViewToolsShared.RequireView(dd, viewId.Value, "viewId");
                    // Returning false leaves opened false for a view that already had a window.
                    if (FindOpen(u, v.Id) != null) return false;      // already open: zoom as is
                    if (v.IsTemplate) throw new McpException(McpErrorCodes.StateConflict,
                        "View '" + v.Name + "' is a view template; it has no "
                        + "window to zoom.", new JObject { ["kind"] = "ViewIsTemplate" });
                    DocumentTarget.ActivationResult activation;
                    try {
                        // Suppress dialogs raised while the view is opened.
                        using (new SuppressRevitDialogs(uiapp, 1001)) {
                            // openNote is captured into the outer variable, so it can feed both
                            // the error below and the note in the final result.
                            activation = DocumentTarget.ActivateView(uiapp, dd, v, out openNote);
                        }
                    } catch (System.Exception ex) {
                        throw new McpException(McpErrorCodes.ServerError, "Could not open view '" + v.Name
                            + "' to zoom it: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                    // Activation can complete without producing a window, so the window is looked
                    // up again. pending records whether activation returned Pending.
                    if (FindOpen(u, v.Id) == null) throw new McpException(McpErrorCodes.StateConflict,
                        "View '" + v.Name + "' is not open and could not be "
                        + "opened. " + openNote,
                        new JObject { ["kind"] = "ViewNotOpen",
                            ["pending"] = activation == DocumentTarget.ActivationResult.Pending });
                    return true;
                }).ConfigureAwait(false);

            return await RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;

                // Without viewId, the resolved document's active view is used, and a null active
                // view throws NoActiveView.
                View view = viewId.HasValue
                    ? ViewToolsShared.RequireView(doc, viewId.Value, "viewId")
                    : (uidoc.ActiveView
                        ?? throw new McpException(McpErrorCodes.StateConflict, "No active view; pass viewId.",
                            new JObject { ["kind"] = "NoActiveView" }));

                // Resolve the target rectangle (region wins, else elementIds) - computed
                // BEFORE we act so a bad elementIds list is reported, not half-applied.
                XYZ min = null, max = null;
                List<long> notFound = new List<long>();
                if (region != null) {
                    // Region corners go to ZoomAndCenterRectangle unchanged; margin is not applied
                    // to them.
                    min = ArgParse.ReadPoint(region["minXYZ"], "region.minXYZ", true);
                    max = ArgParse.ReadPoint(region["maxXYZ"], "region.maxXYZ", true);
                } else if (ids.Count > 0) {
                    List<ElementId> found;
                    // Missing ids go to notFound and are reported in the result; they fail the
                    // call only when nothing at all can be measured.
                    TransformHelpers.SplitFoundNotFound(doc, ids, out found, out notFound);
                    BoundingBoxXYZ union = null;
                    foreach (ElementId e in found) {
                        Element el = doc.GetElement(e);
                        BoundingBoxXYZ bb = null;
                        // View-specific box first, then the model box; null means
                        // nothing to measure.
                        try { bb = el.get_BoundingBox(view) ?? el.get_BoundingBox(null); }
                        catch { }
                        if (bb == null) continue;
                        // A box can carry a transform, so its corners are mapped through it; a
                        // null transform is treated as identity.
                        Transform t = bb.Transform ?? Transform.Identity;
                        // All eight corners are transformed because a rotated box can reach its
                        // extremes at any corner. Example: boxes (0,0,0)-(1,1,1) and
                        // (3,-1,0)-(4,0,2) give a union of (0,-1,0)-(4,1,2).
                        foreach (XYZ corner in BoxCorners(bb)) {
                            XYZ p = t.OfPoint(corner);
                            // The first measured point seeds both Min and Max.
                            if (union == null) union = new BoundingBoxXYZ { Min = p, Max = p };
                            else {
                                union.Min = new XYZ(System.Math.Min(union.Min.X, p.X),
                                    System.Math.Min(union.Min.Y, p.Y), System.Math.Min(union.Min.Z, p.Z));
                                union.Max = new XYZ(System.Math.Max(union.Max.X, p.X),
                                    System.Math.Max(union.Max.Y, p.Y), System.Math.Max(union.Max.Z, p.Z));
                            }
                        }
                    }
                    // union stays null when every id is missing or no found element has a bounding
                    // box.
                    if (union == null) throw new McpException(McpErrorCodes.InvalidParams,
                        "None of elementIds exists or has a size to zoom to.",
                        new JObject { ["kind"] = "NothingToZoomTo",
                            ["notFoundElementIds"] = TransformHelpers.ToArray(notFound) });
                    // Example: the union (0,-1,0)-(4,1,2) with the default margin of 2.0 becomes
                    // min (-2,-3,-2) and max (6,3,4).
                    double m = margin ?? 2.0;                 // ~0.6 m breathing room around the elements
                    min = union.Min - new XYZ(m, m, m);
                    max = union.Max + new XYZ(m, m, m);
                }

                // The window is looked up again because it may have been closed between the two
                // dispatched calls.
                UIView uv = FindOpen(uidoc, view.Id);
                if (uv == null) throw new McpException(McpErrorCodes.StateConflict,
                    "View '" + RoomToolsShared.SafeName(view) + "' is not open (it was closed before it "
                    + "could be zoomed).", new JObject { ["kind"] = "ViewNotOpen" });

                string action;
                try {
                    // Fit and zoomFactor ignore min and max; only region and elementIds use the
                    // rectangle.
                    if (fit) { uv.ZoomToFit(); action = "fit"; }
                    else if (factor.HasValue) { uv.Zoom(factor.Value); action = "zoomFactor"; }
                    else { uv.ZoomAndCenterRectangle(min, max); action = region != null ? "region" : "elementIds"; }
                } catch (System.Exception ex) {
                    throw new McpException(McpErrorCodes.ServerError, "Revit could not zoom view '" + RoomToolsShared.SafeName(view)
                        + "' (" + view.ViewType + "): " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }

                JObject o = new JObject {
                    ["viewId"] = DmExtensions.GetIdValue(view.Id), ["viewName"] = RoomToolsShared.SafeName(view),
                    ["action"] = action, ["opened"] = opened,
                    ["isActiveView"] = uidoc.ActiveView?.Id == view.Id
                };
                // The corners are read after the zoom, so they show the resulting camera.
                JObject zc = ViewContextShared.ZoomCorners(uv);   // the NAVIGATION read-back
                if (zc != null) o["zoomCorners"] = zc;
                if (notFound.Count > 0) o["notFoundElementIds"] = TransformHelpers.ToArray(notFound);
                // The not-active-document note takes precedence; openNote is used only when no
                // note has been set yet.
                if (!DocumentTarget.IsActiveDocument(uiapp, doc)) o["note"] =
                    "'" + doc.Title + "' is not Revit's active document, so the user does not "
                    + "see this view until that project is brought to the front (revit_ui op "
                    + "activate_view).";
                if (openNote != null && o["note"] == null) o["note"] = openNote;
                return (JToken)o;
            }).ConfigureAwait(false);
        }

        // Eight corners of a box (BoundingBoxXYZ has no public corner API).
        private static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ bb) {
            // The x, y and z pairs are nested loops over two values each, giving 2×2×2 = 8
            // corners.
            double[] xs = { bb.Min.X, bb.Max.X };
            double[] ys = { bb.Min.Y, bb.Max.Y };
            double[] zs = { bb.Min.Z, bb.Max.Z };
            foreach (double x in xs) foreach (double y in ys) foreach (double z in zs)
                yield return new XYZ(x, y, z);
        }

        // The UIView for a view, if that view is one of the OPEN windows.
        public static UIView FindOpen(UIDocument uidoc, ElementId viewId) {
            // A read failure returns null, which every caller here treats as not open.
            try {
                return uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == viewId);
            } catch { return null; }
        }
    }
}
