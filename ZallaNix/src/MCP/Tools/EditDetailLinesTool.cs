using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>edit_lines</c> — reshape and restyle EXISTING detail lines in place: move / resize a line, an arc or a circle
    /// (change <c>start</c> / <c>end</c> / <c>through</c> / <c>center</c> / <c>radius</c>), and/or change its line style and its
    /// per-detail-level visibility (<c>detailLevels</c>).
    /// </summary>
    internal static class EditDetailLinesTool
    {
        /// <summary>Reshape / restyle each line in place.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The edits array is read before dispatching to Revit, so a malformed request fails
            // without touching the document.
            var edits = FamilyDrawingShared.RequireItems(args, "edits");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = FamilyDrawingShared.Resolve(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit detail lines", () =>
                {
                    var lines = new JArray();
                    for (var i = 0; i < edits.Count; i++)
                    {
                        var index = i;
                        // Each edit is reported through Item with its own index; on a failure the
                        // whole write is reported as rolled back, so one bad entry leaves every
                        // line unchanged.
                        lines.Add(FamilyDrawingShared.Item("edits", index, () => EditOne(doc,
                            edits[index] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "must be an object.")), "Nothing was changed (rolled back)."));
                    }
                    return new JObject { ["document"] = doc.Title, ["isFamilyDocument"] = doc.IsFamilyDocument, ["editedCount"] = lines.Count, ["lines"] = lines };
                });
            });
        }

        /// <summary>Reshape / restyle one detail line; returns its before and after state.</summary>
        private static JObject EditOne(Document doc, JObject o)
        {
            var lineId = o.Value<long?>("lineId") ?? throw new McpException(McpErrorCodes.InvalidParams, "lineId is required.");
            if (!(doc.GetElement(lineId.MakeElementId()) is CurveElement curveElem))
                throw new McpException(McpErrorCodes.NotFound, $"lineId {lineId} is not a detail, model or symbolic line (got {AnnotationShared.Describe(doc, lineId)}).",
                    new JObject { ["kind"] = "NotALine" });
            // Sketch lines are CurveElements too, but they belong to a filled region or other
            // sketch and cannot be edited on their own.
            if (curveElem.Category?.Id.GetIdValue() == (long)BuiltInCategory.OST_SketchLines)
                throw new McpException(McpErrorCodes.StateConflict, $"Line {lineId} is a sketch line (the boundary of a filled region or other sketch); it cannot be edited on its own.",
                    new JObject { ["kind"] = "SketchLine" });

            // Any one geometry key present means the curve is rebuilt; keys left out keep their
            // current values inside Reshape.
            var geometryChanges = o["start"] != null || o["end"] != null || o["through"] != null || o["center"] != null || o["radius"] != null;
            var lineStyleName = o.Value<string>("lineStyle");
            var importedLevels = o["detailLevels"];
            // An edit with no geometry, style or level keys is rejected rather than silently
            // reported as a no-op.
            if (!geometryChanges && lineStyleName == null && importedLevels == null) throw new McpException(McpErrorCodes.InvalidParams,
                "nothing to change: pass start / end (a line or arc), through (an arc), center / radius (a circle), lineStyle or detailLevels.");

            var curve = curveElem.GeometryCurve;
            // The before state is captured before any change so the reply can show both shapes.
            var result = new JObject { ["lineId"] = lineId, ["before"] = FamilyGraphicsShared.Curve(curve) };
            if (geometryChanges)
            {
                var reshaped = Reshape(curve, o);
                // The true flag asks Revit to keep attached elements following the line; a refused
                // curve is usually one out of the line's plane, hence the z in the message.
                try { curveElem.SetGeometryCurve(reshaped, true); }
                catch (Exception ex) { throw new McpException(McpErrorCodes.StateConflict,
                    $"Revit refused the new geometry for line {lineId}: {ex.Message.TrimEnd()} The points must lie in the line's own plane (z = {McpUnits.Inv(McpGeom.Len(curve.GetEndPoint(0).Z))}).",
                    new JObject { ["kind"] = "BadGeometry" }); }
            }
            // The style is resolved against the styles this element accepts, so a name valid
            // elsewhere may still be rejected here.
            if (lineStyleName != null) curveElem.LineStyle = doc.GetElement(FamilyDrawingShared.ResolveLineStyle(doc, lineStyleName, curveElem.GetLineStyleIds()));
            if (importedLevels != null)
            {
                var (coarse, medium, fine) = ParseLevels(importedLevels);
                FamilyGraphicsShared.SetDetailLevels(doc, curveElem, coarse, medium, fine);
            }
            // Regenerate before reading back, so the after geometry and style reflect the edit.
            doc.Regenerate();
            result["after"] = FamilyGraphicsShared.Curve(curveElem.GeometryCurve);
            var style = curveElem.LineStyle as GraphicsStyle;
            result["lineStyle"] = style?.GraphicsStyleCategory?.Name ?? style?.Name;
            var levels = FamilyGraphicsShared.DetailLevels(curveElem);
            // Detail levels are reported only for family documents.
            if (levels != null && doc.IsFamilyDocument) result["detailLevels"] = new JArray(levels.ToArray());
            return result;
        }

        /// <summary>The detailLevels array → coarse / medium / fine flags; at least one level must be shown (a line shown at no level is hidden).</summary>
        private static (bool coarse, bool medium, bool fine) ParseLevels(JToken tok)
        {
            // An empty array would hide the line at every level, so it is refused here.
            if (!(tok is JArray arr) || arr.Count == 0) throw new McpException(McpErrorCodes.InvalidParams,
                "detailLevels must be a non-empty array of 'coarse', 'medium', 'fine' (a line shown at no level is hidden; delete it or link visibleParameter instead).");
            bool coarse = false, medium = false, fine = false;
            foreach (var t in arr)
                switch ((t?.ToString() ?? "").Trim().ToLowerInvariant())
                {
                    case "coarse": coarse = true; break;
                    case "medium": medium = true; break;
                    case "fine": fine = true; break;
                    default: throw new McpException(McpErrorCodes.InvalidParams, $"detailLevels entry '{t}' must be 'coarse', 'medium' or 'fine'.");
                }
            return (coarse, medium, fine);
        }

        /// <summary>The existing line with the edit's changes applied. Points left out of the edit keep their value; the sending mistakes are told apart in plain terms: a point key that does not apply to the line's shape, a zero-length line, or an arc through three collinear points.</summary>
        private static Curve Reshape(Curve c, JObject o)
        {
            // An omitted point keeps its current value; a given point falls back to the current z
            // when it has none, keeping the curve in its plane.
            XYZ From(string key, XYZ current) => o[key] != null ? ArgParse.ReadPoint(o[key], key, true, current.Z, false) : current;
            void NotApplicable(string shape, params string[] keys)
            {
                foreach (var key in keys) if (o[key] != null) throw new McpException(McpErrorCodes.InvalidParams, $"`{key}` does not apply to a {shape}.",
                    new JObject { ["kind"] = "ArgumentNotApplicable" });
            }
            switch (c)
            {
                case Line line:
                    NotApplicable("straight line", "through", "center", "radius");
                    var start = From("start", line.GetEndPoint(0)); var end = From("end", line.GetEndPoint(1));
                    if (start.IsAlmostEqualTo(end)) throw new McpException(McpErrorCodes.InvalidParams, "start and end coincide (a zero-length line).");
                    return Line.CreateBound(start, end);
                // An unbound arc is a full circle; it is rebuilt from 0 to 2π on its old axes, so
                // only centre and radius can change.
                case Arc arc when !arc.IsBound:
                    NotApplicable("circle", "start", "end", "through");
                    var middle = From("center", arc.Center);
                    var radius = o["radius"] != null ? FamilyDrawingShared.Positive(o, "radius", "edit") : arc.Radius;
                    return Arc.Create(middle, radius, 0.0, System.Math.PI * 2, arc.XDirection, arc.YDirection);
                case Arc arc:
                    NotApplicable("arc", "center", "radius");
                    var ends = arc.GetEndPoint(0);
                    // The parameter 0.5, normalized, is the arc's midpoint, used as the default
                    // through point.
                    var through = arc.Evaluate(0.5, true);
                    var newStart = From("start", ends);
                    var newEnd = From("end", arc.GetEndPoint(1));
                    if (newStart.IsAlmostEqualTo(newEnd)) throw new McpException(McpErrorCodes.InvalidParams, "start and end coincide; draw a circle instead.");

                    // The third point of the new arc: the new chord's midpoint pushed off the chord by the old sagitta,
                    // scaled by the new chord length.
                    XYZ Sagitta()
                    {
                        // Here the sagitta is the signed offset of the through point from the
                        // chord midpoint, divided by the chord length. Example: chord 10, offset 2
                        // gives 0.2; a new chord of 20 puts through 4 off its midpoint, on the
                        // same side.
                        var oldChord = arc.GetEndPoint(1) - ends;
                        var chordMiddle = (ends + arc.GetEndPoint(1)) / 2;
                        // The perpendicular is taken in the arc's own plane, about its normal.
                        var oldUnit = arc.Normal.CrossProduct(oldChord).Normalize();
                        var sagitta = (through - chordMiddle).DotProduct(oldUnit) / oldChord.GetLength();
                        var newChord = newEnd - newStart;
                        var newUnit = arc.Normal.CrossProduct(newChord).Normalize();
                        return (newStart + newEnd) / 2 + newUnit * (sagitta * newChord.GetLength());
                    }

                    // A new `through` as given; otherwise keep the old through point when the endpoints are untouched, and when an
                    // endpoint moved push the new chord's midpoint off it by the old sagitta in proportion to the chord length,
                    // so the arc's side and relative depth survive.
                    var newThrough = o["through"] != null ? From("through", through)
                        : newStart.IsAlmostEqualTo(ends) && newEnd.IsAlmostEqualTo(arc.GetEndPoint(1)) ? through
                        : Sagitta();
                    // Arc.Create fails for collinear points; that failure is reported as a sending
                    // mistake instead.
                    try { return Arc.Create(newStart, newEnd, newThrough); }
                    catch (Exception ex) { throw new McpException(McpErrorCodes.InvalidParams,
                        $"Cannot make an arc through these points ({ex.Message.TrimEnd()}): through must not lie on the line from start to end.",
                        new JObject { ["kind"] = "BadGeometry" }); }
                // Other curve kinds, such as splines and ellipses, are refused instead of being
                // rebuilt.
                default:
                    throw new McpException(McpErrorCodes.StateConflict, $"This line is a {c.GetType().Name}; edit_lines reshapes straight lines, arcs and circles.",
                        new JObject { ["kind"] = "UnsupportedCurve" });
            }
        }
    }
}
