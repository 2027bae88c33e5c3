/*
 * Turns a JSON list of requested revision clouds into Revit revision cloud elements, each drawn as
 * a closed loop of lines in its view's plane. ExecuteAsync checks the request, then on the Revit
 * dispatcher resolves the document and validates every item (view, revision and outline from
 * CloudCurves) before it creates any cloud inside one write scope. CloudCurves reduces region
 * corners, a point list or element bounding boxes to u/v coordinates on the view plane with Uv and
 * ExtendRect, winds the loop clockwise, and maps it back to model points with Plane. The default
 * revision is looked up lazily, once, and reused by every item that names none.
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
    internal static class CreateRevisionCloudsTool
    {
        /// <summary>
        /// Checked before any Revit work, so a request with 101 items is rejected outright.
        /// </summary>
        private const int MAX_CLOUDS = 100;
        /// <summary>
        /// Smallest width and height, in plane units, that a rectangle may have after the margin is
        /// applied.
        /// </summary>
        private const double TOL = 0.001;
        /// <summary>
        /// The view's plane: its origin and its right and up directions.
        /// </summary>
        private struct Plane2
        {
            /// <summary>
            /// Uv projects by dot products with right and up, so the u/v values are distances along
            /// the view's own axes measured from this origin.
            /// </summary>
            public XYZ origin;
            public XYZ right;
            public XYZ up;
        }
        /// <summary>
        /// The running 2D bounding box of a cloud's corners, in plane
        /// coordinates.
        /// </summary>
        private struct Rect2
        {
            /// <summary>
            /// ExecuteAsync's CloudCurves starts these at MaxValue/MinValue, so the first
            /// ExtendRect sets both bounds, and minU still at MaxValue means no point was ever
            /// added.
            /// </summary>
            public double minU;
            public double maxU;
            public double minV;
            public double maxV;
        }
        /// <summary>
        /// Creates one revision cloud per element of 'clouds', each drawn in its
        /// view's plane and added to a revision that is not issued (by default
        /// the latest such revision). 3D views, schedules and browser views take
        /// no clouds. Each result lists the sheets the cloud's view is placed on.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var items = args["clouds"] as JArray;
            if (items == null || items.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "clouds is required: [{viewId, revisionId?, region | points | aroundElementIds}, ...].");
            if (items.Count > MAX_CLOUDS) throw new McpException(McpErrorCodes.InvalidParams, "clouds: at most " + MAX_CLOUDS + " per call.");
            // The top-level revisionId is the fallback for every item that does not name its own.
            var defaultRevisionId = args.Value<long?>("revisionId");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Cache for DefaultRevision; it stays null until first needed, so a request where
                // every item names a revision never needs an open revision to exist.
                Revision defaultRevision = null;
                Revision DefaultRevision()
                {
                    if (defaultRevision != null) return defaultRevision;
                    // Highest sequence number wins: with revisions 1 (issued), 2 and 3 (not
                    // issued), revision 3 is picked.
                    if (defaultRevisionId.HasValue) return defaultRevision = SheetShared.RequireRevision(doc, defaultRevisionId.Value, "revisionId");
                    // The latest revision that is not issued.
                    defaultRevision = Revision.GetAllRevisionIds(doc)
                        .Select(id => doc.GetElement(id) as Revision)
                        .Where(r => r != null && !r.Issued)
                        .OrderBy(r => r.SequenceNumber).LastOrDefault();
                    return defaultRevision
                        ?? throw new McpException(McpErrorCodes.StateConflict, "The project has no revision that is not issued, and a revision cloud needs one. Create one with edit_sheets op revisions, or pass revisionId.",
                               new JObject { ["kind"] = "NoOpenRevision" });
                }
                // Resolved and validated first, so a wrong view or revision in a
                // later item never leaves earlier ones drawn.
                var plans = items.Select((t, i) =>
                {
                    var where = "clouds[" + i + "]";
                    var o = t as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, where + " must be an object.");
                    // An item without viewId uses the active view; only when neither exists is
                    // this an error.
                    var viewId = o.Value<long?>("viewId") ?? (uidoc.ActiveView ?? throw new McpException(McpErrorCodes.InvalidParams, where + ".viewId is required (there is no active view).")).Id.GetIdValue();
                    var view = ViewToolsShared.RequireView(doc, viewId, where + ".viewId");
                    if (view is View3D || view is ViewSchedule || view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser)
                        throw new McpException(McpErrorCodes.InvalidParams, where + ": revision clouds cannot be drawn in '" + view.Name + "' (" + view.ViewType + "). Use a plan, section, elevation, drafting view or sheet.",
                            new JObject { ["kind"] = "ViewTakesNoClouds", ["viewId"] = viewId });
                    // An item's own revisionId takes precedence; a default revisionId that points
                    // at an issued revision is still caught by the check below.
                    var revision = o["revisionId"] != null ? SheetShared.RequireRevision(doc, o.Value<long>("revisionId"), where + ".revisionId") : DefaultRevision();
                    if (revision.Issued) throw new McpException(McpErrorCodes.StateConflict,
                        where + ": revision " + revision.SequenceNumber + " ('" + revision.Description + "') is issued, and Revit adds no clouds to an issued revision. Pass another revisionId, or un-issue it with edit_sheets op revisions issued:false.",
                        new JObject { ["kind"] = "RevisionIssued", ["revisionId"] = revision.Id.GetIdValue() });
                    return (view, revision, curves: CloudCurves(doc, view, o, where));
                }).ToList();
                return McpWriteScope.Write(uiapp, doc, "Create revision clouds", (Func<JObject>)(() =>
                {
                    var created = new JArray();
                    for (int i = 0; i < plans.Count; i++)
                    {
                        var (view, rev, curves) = plans[i];
                        RevisionCloud cloud;
                        // Revit's exception is wrapped with the item's index and view so the
                        // caller can tell which cloud failed.
                        try { cloud = RevisionCloud.Create(doc, view, rev.Id, curves); }
                        catch (Exception e) { throw new McpException(McpErrorCodes.ServerError, "clouds[" + i + "]: Revit refused the cloud in '" + view.Name + "': " + e.Message + " Nothing was created.",
                                new JObject { ["kind"] = "CloudRefused", ["viewId"] = view.Id.GetIdValue() }); }
                        var done = new JObject
                        {
                            ["cloudId"] = cloud.Id.GetIdValue(),
                            ["viewId"] = view.Id.GetIdValue(),
                            ["viewName"] = view.Name,
                            ["revisionId"] = rev.Id.GetIdValue(),
                            ["sequence"] = rev.SequenceNumber,
                            ["revisionNumber"] = McpJson.StrOrNull(() => rev.RevisionNumber),
                            ["segmentCount"] = curves.Count,
                        };
                        // The sheets this view is placed on, reported so the caller knows which
                        // revision schedules the cloud reaches.
                        var showing = SheetShared.SheetsShowing(doc, view);
                        done["sheetNumbers"] = new JArray(showing.Select(s => (JToken)s.SheetNumber).ToArray());
                        if (showing.Count == 0) done["note"] = "This view is not on a sheet, so the cloud is on no sheet's revision schedule until the view is placed (edit_sheets op place).";
                        created.Add(done);
                    }
                    return new JObject { ["createdCount"] = created.Count, ["clouds"] = created };
                }));
            });
        }
        /// <summary>
        /// The closed loop of lines one cloud is drawn as, in the view's plane.
        /// Exactly one of region (a rectangle from two corners), points (a
        /// polygon of at least 3 points) or aroundElementIds (one rectangle
        /// around the elements' bounding boxes, widened by margin, by default a
        /// quarter inch on paper at the view's scale) must be given. Every
        /// corner is projected onto the view's plane, the loop is wound
        /// clockwise, and a side shorter than the short-curve tolerance is
        /// dropped.
        /// </summary>
        private static List<Curve> CloudCurves(Document doc, View view, JObject o, string where)
        {
            var region = o["region"] as JObject;
            var pts = o["points"] as JArray;
            var around = ArgParse.ReadIdList(o["aroundElementIds"]);
            // Empty points arrays and empty id lists count as absent; passing both region and
            // points gives a count of 2 and is rejected.
            if ((region != null ? 1 : 0) + (pts != null && pts.Count > 0 ? 1 : 0) + (around.Count > 0 ? 1 : 0) != 1)
                throw new McpException(McpErrorCodes.InvalidParams, where + ": pass exactly one of region, points or aroundElementIds.");
            // Revit's view origin and directions define the drawing plane; all outlines are built
            // in its u/v coordinates.
            var plane = new Plane2 { origin = view.Origin, right = view.RightDirection, up = view.UpDirection };
            // The corners, in the plane's u/v coordinates.
            var uv = new List<(double u, double v)>();
            if (pts != null && pts.Count > 0)
            {
                if (pts.Count < 3) throw new McpException(McpErrorCodes.InvalidParams, where + ".points: at least 3 points.");
                // Each point is projected onto the plane, so any offset along the view's depth is
                // discarded.
                for (int i = 0; i < pts.Count; i++) uv.Add(Uv(ReadPlanePoint(pts[i], where + ".points[" + i + "]", plane), plane));
            }
            else
            {
                var r = new Rect2 { minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue };
                double margin = 0;
                if (region != null)
                {
                    // Two corners are fed through ExtendRect, so their order does not matter:
                    // either diagonal yields the same rectangle.
                    ExtendRect(ReadPlanePoint(region["minXYZ"], where + ".region.minXYZ", plane), plane, ref r);
                    ExtendRect(ReadPlanePoint(region["maxXYZ"], where + ".region.maxXYZ", plane), plane, ref r);
                }
                else
                {
                    TransformHelpers.SplitFoundNotFound(doc, around, out var ids, out var notFound);
                    if (notFound.Count > 0)
                        throw new McpException(McpErrorCodes.InvalidParams, where + ".aroundElementIds: " + string.Join(", ", notFound) + " not found.", new JObject { ["kind"] = "NotFound" });
                    foreach (var id in ids)
                    {
                        BoundingBoxXYZ box = null;
                        var e = doc.GetElement(id);
                        // The view-specific box is tried first, then the model box; an element
                        // whose box throws or is null is skipped.
                        try { box = e.get_BoundingBox(view) ?? e.get_BoundingBox(null); } catch { }
                        if (box == null) continue;   // nothing to hug in this view
                        // Model-space bounds: the box's own corners in its local
                        // frame, pushed through its transform.
                        var tr = box.Transform ?? Transform.Identity;
                        foreach (var lx in new[] { box.Min.X, box.Max.X })
                            foreach (var ly in new[] { box.Min.Y, box.Max.Y })
                                foreach (var lz in new[] { box.Min.Z, box.Max.Z })
                                    ExtendRect(tr.OfPoint(new XYZ(lx, ly, lz)), plane, ref r);
                    }
                    // Every element was skipped, so the rectangle never received a point.
                    if (r.minU == double.MaxValue)
                        throw new McpException(McpErrorCodes.InvalidParams, where + ".aroundElementIds: none of them has a size in this view.", new JObject { ["kind"] = "NothingToCloud" });
                    // Default margin: a quarter inch on paper at the view's scale.
                    int scale = 1;
                    // Sheets keep a scale of 1 since their coordinates are already paper size;
                    // other views use their scale, at least 1, and keep 1 if reading it throws.
                    if (!(view is ViewSheet)) { try { scale = Math.Max(1, view.Scale); } catch { } }
                    // An explicit margin wins; otherwise, with 12 inches per foot, a 1:100 view
                    // gets 0.25 / 12 * 100, about 2.08 ft.
                    margin = ArgParse.ReadNamedLength(o, "margin") ?? 0.25 / MepCurveShared.InchesPerFoot * scale;
                    if (margin < 0) throw new McpException(McpErrorCodes.InvalidParams, where + ".margin (marginFeet / marginMeters) cannot be negative.");
                }
                // For a region the margin is still zero here, so the rectangle is exactly the two
                // corners.
                r.minU -= margin; r.minV -= margin; r.maxU += margin; r.maxV += margin;
                // In a section, two corners differing only along the view direction project to the
                // same u, giving zero width.
                if (r.maxU - r.minU < TOL || r.maxV - r.minV < TOL)
                    throw new McpException(McpErrorCodes.InvalidParams, where + ": the rectangle has no area in this view's plane (for a section or elevation, the corners must differ across the view, not only in depth).",
                        new JObject { ["kind"] = "ZeroArea" });
                // Corners listed counter-clockwise in u/v, so the winding step below always
                // reverses a rectangle.
                uv.Add((r.minU, r.minV));
                uv.Add((r.maxU, r.minV));
                uv.Add((r.maxU, r.maxV));
                uv.Add((r.minU, r.maxV));
            }
            // Wound clockwise: a counter-clockwise outline is reversed.
            double signedArea = 0;
            for (int i = 0; i < uv.Count; i++)
            {
                var a = uv[i]; var b = uv[(i + 1) % uv.Count];
                signedArea += a.u * b.v - b.u * a.v;
            }
            if (signedArea > 0) uv.Reverse();
            var curves = new List<Curve>();
            for (int i = 0; i < uv.Count; i++)
            {
                var a = uv[i]; var b = uv[(i + 1) % uv.Count];
                var pa = Plane(a.u, a.v, plane);
                var pb = Plane(b.u, b.v, plane);
                // A side shorter than Revit's short-curve tolerance would not make a valid line,
                // so it is left out.
                if (pa.DistanceTo(pb) < doc.Application.ShortCurveTolerance) continue;   // two corners closer than the tolerance
                curves.Add(Line.CreateBound(pa, pb));
            }
            // Dropping short sides can leave too few lines to enclose any area.
            if (curves.Count < 3)
                throw new McpException(McpErrorCodes.InvalidParams, where + ": the outline collapses to fewer than 3 sides in this view's plane.",
                    new JObject { ["kind"] = "ZeroArea" });
            return curves;
        }
        private static (double u, double v) Uv(XYZ p, Plane2 plane)
        {
            // Offset from the plane origin, then its components along right and up.
            var d = p - plane.origin;
            return (d.DotProduct(plane.right), d.DotProduct(plane.up));
        }
        /// <summary>
        /// Inverse of Uv for points on the plane: rebuilds the model point from its u and v.
        /// </summary>
        private static XYZ Plane(double u, double v, Plane2 plane) => plane.origin + plane.right * u + plane.up * v;
        private static XYZ ReadPlanePoint(JToken t, string where, Plane2 plane) => ArgParse.ReadPoint(t, where, true, plane.origin.Z, false);
        /// <summary>
        /// Widens the rectangle in place so it also covers p's projection onto the plane.
        /// </summary>
        private static void ExtendRect(XYZ p, Plane2 plane, ref Rect2 r)
        {
            var t = Uv(p, plane);
            r.minU = Math.Min(r.minU, t.u); r.maxU = Math.Max(r.maxU, t.u);
            r.minV = Math.Min(r.minV, t.v); r.maxV = Math.Max(r.maxV, t.v);
        }
    }
}
