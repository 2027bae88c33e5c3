/*
 * Turns a JSON request into one or more closed curve loops and creates a single filled region in
 * one view inside a write transaction. Masking requests are rejected before any Revit work is
 * queued. On the Revit thread, each loop entry goes through Loop, which builds it from corners, a
 * circle or chained segments, and hands each segment to Segment. The fill type is resolved next,
 * and only then does the write scope create the region, set the optional line style and visibility
 * parameter, and fill in the result. Any input error raised while the loops are built stops the
 * request before the transaction opens.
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
    /// create_filled_region. A filled region is one or more closed curve loops in
    /// one view, filled with a filled region type. Masking regions are refused in
    /// this Revit version.
    /// </summary>
    internal static class CreateFilledRegionTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Reads the required `loops` array up front, so a missing list fails before the
            // request reaches the Revit thread.
            var loopsArg = FamilyDrawingShared.RequireItems(args, "loops");
            var masking = args.Value<bool?>("masking") ?? false;
            var fillType = args.Value<string>("fillType");
            // The specific argument error comes first, so a caller who sent both masking and
            // fillType learns that fillType does not apply.
            if (masking && fillType != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "fillType does not apply to a masking region (it has no fill pattern).",
                    new JObject { ["kind"] = "ArgumentNotApplicable" });
            if (masking)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Masking regions can be created over MCP from Revit 2024 on (the API call does not exist before that).",
                    new JObject { ["kind"] = "NotSupportedInThisRevit" });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = FamilyDrawingShared.Resolve(uiapp, args);
                var doc = ui.Document;
                var view = AnnotationShared.ResolveView(ui, args.Value<long?>("viewId"));
                var loops = new List<CurveLoop>();
                for (var c = 0; c < loopsArg.Count; c++)
                {
                    // A copy made per iteration keeps the lambda and its error label tied to this
                    // entry's position rather than to the shared counter.
                    var index = c;
                    loops.Add(FamilyDrawingShared.Item("loops", index,
                        () => Loop(loopsArg[index] as JObject, $"loops[{index}]"),
                        "Nothing was created (rolled back)."));
                }
                // The fill type is resolved outside the write scope, so an unknown type name fails
                // before any transaction is opened.
                var typeId = masking ? null : ResolveFillType(doc, fillType);
                var result = FamilyDrawingShared.Result(doc, view);
                return McpWriteScope.Write(uiapp, doc, masking ? "Create masking region" : "Create filled region",
                    () =>
                    {
                        FilledRegion region;
                        // Revit rejects open, self-crossing or overlapping loops here, and views
                        // that cannot hold filled regions; any such exception becomes a
                        // StateConflict with kind BadBoundary plus a hint naming the view.
                        try { region = FilledRegion.Create(doc, typeId, view.Id, loops); }
                        catch (Exception ex)
                        {
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"Revit refused the boundary: {ex.Message} Each loop must be closed and not cross itself or another loop (an inner loop is a hole), and view '{view.Name}' must accept filled regions.",
                                new JObject { ["kind"] = "BadBoundary" });
                        }
                        var lineStyle = args.Value<string>("lineStyle");
                        // Only line styles that Revit lists as valid for filled regions are
                        // offered to the resolver.
                        if (lineStyle != null)
                            region.SetLineStyleId(FamilyDrawingShared.ResolveLineStyle(doc, lineStyle,
                                FilledRegion.GetValidLineStyleIdsForFilledRegion(doc)));
                        FamilyDrawingShared.AssociateVisible(doc, region, args.Value<string>("visibleParameter"));

                        result["id"] = (JToken)region.Id.GetIdValue();
                        result["masking"] = (JToken)masking;
                        // The type's display name is reported; it is null when the element lookup
                        // finds nothing.
                        if (!masking) result["fillType"] = (JToken)doc.GetElement(typeId)?.Name;
                        result["loopCount"] = (JToken)loops.Count;
                        var visWhen = args.Value<string>("visibleParameter");
                        // visibleWhen is echoed only when the caller passed a non-blank parameter
                        // name.
                        if (!string.IsNullOrWhiteSpace(visWhen)) result["visibleWhen"] = (JToken)visWhen;
                        return result;
                    });
            });
        }

        /// <summary>A region loop: polygon corners (closed for you), a whole circle
        /// (center + radius), or segments end to end.</summary>
        private static CurveLoop Loop(JObject o, string name)
        {
            // Catches array entries that are not objects, such as numbers or strings, which `as
            // JObject` turns into null.
            if (o == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{name} must be an object with `points` or `center` + `radius`.", null);
            var loop = new CurveLoop();
            if (o["points"] is JArray pts)
            {
                if (pts.Count < 3)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{name}.points needs at least 3 corners.", null);
                var ps = pts.Select((t, k) => FamilyDrawingShared.Pt(t, $"{name}.points[{k}]")).ToList();
                // A trailing corner equal to the first is dropped, because the loop is closed
                // automatically; for example, five points A,B,C,D,A become four corners and four
                // lines.
                if (ps[0].IsAlmostEqualTo(ps[ps.Count - 1])) ps.RemoveAt(ps.Count - 1);
                for (var k = 0; k < ps.Count; k++)
                {
                    var from = ps[k];
                    // The modulo wraps the last corner back to the first, which closes the
                    // polygon.
                    var to = ps[(k + 1) % ps.Count];
                    // Two consecutive equal corners would produce a zero-length line, so this is
                    // reported with the offending index instead.
                    if (from.IsAlmostEqualTo(to))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{name}.points[{k}] repeats the next point.", null);
                    loop.Append(Line.CreateBound(from, to));
                }
                return loop;
            }
            if (o["center"] != null)
            {
                // A circle entry fills the whole loop with whatever curves
                // FamilyDrawingShared.Circle returns for that center and radius.
                foreach (var curve in FamilyDrawingShared.Circle(
                    FamilyDrawingShared.Pt(o["center"], name + ".center"),
                    FamilyDrawingShared.Positive(o, "radius", name))) loop.Append(curve);
                return loop;
            }
            if (o["segments"] is JArray segs)
            {
                if (segs.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{name}.segments is empty.", null);
                for (var k = 0; k < segs.Count; k++)
                {
                    var segName = $"{name}.segments[{k}]";
                    if (!(segs[k] is JObject sg))
                        throw new McpException(McpErrorCodes.InvalidParams, $"{segName} must be an object.", null);
                    foreach (var curve in Segment(sg, segName, segs.Count))
                    {
                        // CurveLoop.Append throws when a curve does not start at the previous
                        // curve's end; that error is translated into the segment's position.
                        try { loop.Append(curve); }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"{segName} does not start where the previous segment ended.",
                                new JObject { ["kind"] = "BadBoundary" });
                        }
                    }
                }
                // Append checks only the joints between segments, so this final test catches a
                // last segment that does not end where the first one starts.
                if (loop.IsOpen())
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{name}.segments do not close: each segment must start where the previous one ended, and the last end where the first starts.",
                        new JObject { ["kind"] = "BadBoundary" });
                return loop;
            }
            throw new McpException(McpErrorCodes.InvalidParams,
                $"{name} must have `points` (polygon corners, closed for you), `center` + `radius` (circle), or `segments` (lines and arcs end to end, as describe_family_graphics reports a loop with arcs).", null);
        }

        /// <summary>One loop segment: line (start/end), arc (start/end/through), or
        /// circle (center + radius). A whole circle cannot share a loop with other
        /// segments.</summary>
        private static IEnumerable<Curve> Segment(JObject s, string name, int segmentCount)
        {
            // An explicit `shape` wins. Otherwise the shape is inferred: `through` means arc, and
            // `center` without `start` means circle; anything else is a line. Trimming and
            // lowercasing let " Arc " match "arc".
            var shape = (s.Value<string>("shape") ?? (s["through"] != null ? "arc"
                : s["center"] != null && s["start"] == null ? "circle" : "line"))
                .Trim().ToLowerInvariant();
            switch (shape)
            {
                case "line":
                    return new Curve[] { Line.CreateBound(
                        FamilyDrawingShared.Pt(s["start"], name + ".start"),
                        FamilyDrawingShared.Pt(s["end"], name + ".end")) };
                case "arc":
                    if (s["through"] == null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            name + ": an arc segment needs start, end and through (a point on the arc).", null);
                    return new Curve[] { Arc.Create(
                        FamilyDrawingShared.Pt(s["start"], name + ".start"),
                        FamilyDrawingShared.Pt(s["end"], name + ".end"),
                        FamilyDrawingShared.Pt(s["through"], name + ".through")) };
                case "circle":
                    // segmentCount is the size of the whole segments array, so a circle is
                    // accepted only as the loop's sole segment.
                    if (segmentCount != 1)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            name + ": a circle is a whole loop; it cannot share a loop with other segments.", null);
                    return FamilyDrawingShared.Circle(
                        FamilyDrawingShared.Pt(s["center"], name + ".center"),
                        FamilyDrawingShared.Positive(s, "radius", name));
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        name + ": shape '" + shape + "' cannot be drawn here; a filled region boundary takes line, arc and circle segments.",
                        new JObject { ["kind"] = "UnsupportedSegment" });
            }
        }

        /// <summary>
        /// Resolves a fillType argument to a FilledRegionType id. A blank value takes the document
        /// default, then the first collected type. A number takes the type with that id, and any
        /// other text is matched against type names.
        /// </summary>
        private static ElementId ResolveFillType(Document doc, string fillType)
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>().ToList();
            if (string.IsNullOrWhiteSpace(fillType))
            {
                var doc2 = doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType);
                // The document default is used only when it is a real id; otherwise the first
                // collected type stands in.
                if (doc2 != null && doc2 != ElementId.InvalidElementId) return doc2;
                var first = types.FirstOrDefault()?.Id;
                if (first == null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{doc.Title}' has no filled region types.",
                        new JObject { ["kind"] = "NoFillTypes" });
                return first;
            }
            // A numeric string counts as an id only when a type with that id exists. Otherwise it
            // falls through to the name match, so a type actually named "123" can still be found.
            if (long.TryParse(fillType, out var id)
                && types.Any(t => t.Id.GetIdValue() == id)) return id.MakeElementId();
            // Names are compared case-insensitively after trimming the argument.
            var match = types.FirstOrDefault(t => string.Equals(t.Name, fillType.Trim(),
                StringComparison.OrdinalIgnoreCase));
            if (match?.Id == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"fillType '{fillType}' is not a filled region type here. Available: {string.Join(", ", types.Select(t => t.Name).OrderBy(s => s))}.",
                    new JObject { ["kind"] = "FillTypeNotFound" });
            return match.Id;
        }
    }
}
