/*
 * Creates Revit detail curves in a view from a JSON array of shapes, all inside one
 * McpWriteScope.Write call named "Draw detail lines". ExecuteAsync checks the `shapes` array
 * before dispatching to Revit. Inside the dispatcher it resolves the document, the view and the
 * default style and visibility settings. Each shape is turned into curves by Curves, and each
 * curve becomes a detail curve that may get a line style and a Visible association. Item rewraps
 * any failure with the shape's index. The result groups the new ids by shape and adds a total
 * count.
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
    // create_detail_lines. Forms: polyline (`points`; closed appends the first
    // point), full circle (`center` + `radius`), arc (add startAngleDegrees and
    // endAngleDegrees, measured from +X, counter-clockwise; end < start crosses 360),
    // and three-point arc (`start` + `end` + `through`).
    internal static class DrawDetailLinesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Checked before dispatching, so a missing or empty `shapes` fails without touching
            // any document.
            var shapes = FamilyDrawingShared.RequireItems(args, "shapes");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = FamilyDrawingShared.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var view = AnnotationShared.ResolveView(uidoc, args.Value<long?>("viewId"));
                // Top-level lineStyle and visibleParameter are only defaults; a shape's own keys
                // override them.
                string defaultStyle = args.Value<string>("lineStyle");
                string defaultVisible = args.Value<string>("visibleParameter");
                var result = FamilyDrawingShared.Result(doc, view);

                return McpWriteScope.Write(uiapp, doc, "Draw detail lines", () =>
                {
                    var groups = new JArray();
                    int count = 0;
                    for (int q = 0; q < shapes.Count; q++)
                    {
                        // This throw happens outside Item, so the message gets no shapesIndex
                        // context and no rolled-back suffix.
                        var s = shapes[q] as JObject
                            ?? throw new McpException(ErrorCodes.InvalidParams, $"shapes[{q}] must be an object.");
                        // A separate copy of the loop index for the closure and the error context.
                        int qi = q;
                        var created = FamilyDrawingShared.Item<JObject>("shapes", qi, () =>
                        {
                            var cs = Curves(s, $"shapes[{qi}]");
                            var ids = new JArray();
                            ElementId style = null;
                            string styleSpec = s.Value<string>("lineStyle") ?? defaultStyle;
                            string visibleSpec = s.Value<string>("visibleParameter") ?? defaultVisible;
                            string chosenName = null;
                            foreach (var c in cs)
                            {
                                var dc = FamilyDrawingShared.Factory(doc).NewDetailCurve(view, c);
                                if (styleSpec != null)
                                {
                                    // Resolved once per shape from the first curve's valid style
                                    // ids, then reused for the rest; a 4-point polyline makes 3
                                    // lines but only one lookup.
                                    if (style == null) style = FamilyDrawingShared.ResolveLineStyle(doc, styleSpec, dc.GetLineStyleIds());
                                    dc.LineStyle = doc.GetElement(style);
                                }
                                // The reported name comes from the first curve only, using the
                                // category name when there is one, else the style's own name.
                                if (chosenName == null)
                                    chosenName = dc.LineStyle is GraphicsStyle gs
                                        ? (gs.GraphicsStyleCategory?.Name ?? gs.Name) : null;
                                // Returns at once for a blank spec; a non-blank spec in a project
                                // document throws, and Item turns that into a shapes[q] error.
                                FamilyDrawingShared.AssociateVisible(doc, dc, visibleSpec);
                                ids.Add(dc.Id.GetIdValue());
                            }
                            var g = new JObject { ["shapeIndex"] = qi, ["ids"] = ids, ["lineStyle"] = chosenName };
                            if (!string.IsNullOrWhiteSpace(visibleSpec)) g["visibleWhen"] = visibleSpec;
                            return g;
                        });
                        // Total across all shapes, e.g. a closed triangle (3 lines) plus a circle
                        // (1 arc) gives 4.
                        count += ((JArray)created["ids"]).Count;
                        groups.Add(created);
                    }
                    result["createdCount"] = count;
                    result["shapes"] = groups;
                    result["note"] =
                        "Each id is a reference token for annotate ops dimension / alignment; \"<id>:start\" / \"<id>:end\" name its end points.";
                    return result;
                });
            });
        }

        /// <summary>
        /// The shape forms are tried in order: `points`, then `center`, then `start` + `end` +
        /// `through`; the first key found decides the form.
        /// </summary>
        private static List<Curve> Curves(JObject s, string name)
        {
            var cs = new List<Curve>();
            if (s["points"] is JArray pts)
            {
                if (pts.Count < 2) throw new McpException(ErrorCodes.InvalidParams, name + ".points needs at least 2 points.");
                var pf = pts.Select((t, k) => FamilyDrawingShared.Pt(t, $"{name}.points[{k}]")).ToList();
                // With `closed`, the first point is appended unless the last already almost equals
                // it; A,B,C becomes A,B,C,A and gives 3 lines.
                if (s.Value<bool?>("closed") == true && !pf[0].IsAlmostEqualTo(pf[pf.Count - 1])) pf.Add(pf[0]);
                // Runs after closing, so a closing point that repeats the last point is also
                // caught.
                for (int k = 1; k < pf.Count; k++)
                    if (pf[k].IsAlmostEqualTo(pf[k - 1]))
                        throw new McpException(ErrorCodes.InvalidParams, $"{name}.points[{k}] repeats the previous point (a zero-length line).");
                for (int k = 1; k < pf.Count; k++) cs.Add(Line.CreateBound(pf[k - 1], pf[k]));
                return cs;
            }
            if (s["center"] != null)
            {
                var c = FamilyDrawingShared.Pt(s["center"], name + ".center");
                double r = FamilyDrawingShared.Positive(s, "radius", name);
                double? a1 = s.Value<double?>("startAngleDegrees");
                double? a2 = s.Value<double?>("endAngleDegrees");
                if (a1 == null && a2 == null)
                {
                    // A single full-turn arc is tried first; if Arc.Create throws, the circle is
                    // built from two half arcs instead.
                    try { cs.Add(Arc.Create(c, r, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)); return cs; }
                    catch { return FamilyDrawingShared.Circle(c, r); }
                }
                if (a1 == null || a2 == null)
                    throw new McpException(ErrorCodes.InvalidParams, name + ": an arc needs both startAngleDegrees and endAngleDegrees (omit both for a full circle).");
                // Degrees become radians; both angles are measured in the XY frame made of BasisX
                // and BasisY.
                double p = a1.Value * Math.PI / 180, q = a2.Value * Math.PI / 180;
                while (q <= p) q += 2 * Math.PI;  // CCW positive; end < start crosses 360
                cs.Add(Arc.Create(c, r, p, q, XYZ.BasisX, XYZ.BasisY));
                return cs;
            }
            if (s["start"] != null && s["end"] != null && s["through"] != null)
            {
                // The arc runs from start to end and passes through `through`.
                cs.Add(Arc.Create(FamilyDrawingShared.Pt(s["start"], name + ".start"),
                                  FamilyDrawingShared.Pt(s["end"], name + ".end"),
                                  FamilyDrawingShared.Pt(s["through"], name + ".through")));
                return cs;
            }
            throw new McpException(ErrorCodes.InvalidParams, name + " must have `points` (polyline), `center` + `radius` (circle, or arc with startAngleDegrees / endAngleDegrees), or `start` + `end` + `through` (arc through three points).");
        }
    }
}
