using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// get_room_boundary — the boundary segments of a room/space (<c>SpatialElement.GetBoundarySegments</c>), each
    /// with its bounding element and the direction pointing into the room. Straight runs of the same element that
    /// join end-to-end are merged into one by default; curved segments (arcs) keep their midpoint and tangent.
    /// Boundary segments may come from a linked Revit file's walls, in which case the link instance and linked
    /// element ids are reported and the wall location line is transformed into the host model.
    /// </summary>
    internal static class RoomBoundaryTool
    {
        /// <summary>
        /// Probe offsets in feet, tried nearest first so a thin room is decided before a probe can
        /// cross its far side.
        /// </summary>
        private static readonly double[] ProbeDistancesFt = new[] { 0.25, 0.75, 1.5 };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing or non-numeric roomId fails here, before any work is queued on the Revit
            // thread.
            var roomId = args?.Value<long?>("roomId") ?? throw new McpException(McpErrorCodes.InvalidParams, "roomId is required (from list_rooms or room_at_point).");

            // Parsing ignores case, so "center" and "Center" both select the same location; an
            // absent value means Finish.
            var boundaryName = (args.Value<string>("boundaryLocation") ?? "Finish").Trim();
            if (!Enum.TryParse(boundaryName, true, out SpatialElementBoundaryLocation boundaryLocation))
                throw new McpException(McpErrorCodes.InvalidParams, "boundaryLocation '" + boundaryName + "' is not valid. Use Finish (the room-side face — the default), Center (the wall centerline), CoreBoundary, or CoreCenter.");

            var detailArg = (args.Value<string>("detail") ?? "standard").Trim().ToLowerInvariant();
            if (detailArg != "standard" && detailArg != "complete")
                throw new McpException(McpErrorCodes.InvalidParams, "Unknown detail '" + detailArg + "'. Use 'standard' (default — placement essentials) or 'complete' (adds direction, bounding-element names, and the wall location line).");
            var complete = detailArg == "complete";

            // Merging is on unless the caller turns it off; wallsOnly only filters the output and
            // never changes merging.
            var mergeCollinear = args.Value<bool?>("mergeCollinear") ?? true;
            var wallsOnly = args.Value<bool?>("wallsOnly") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var se = doc.GetElement(roomId.MakeElementId()) as SpatialElement;
                if (se == null)
                    throw new McpException(McpErrorCodes.NotFound, $"Element {roomId} is not a room or MEP space.",
                        new JObject { ["kind"] = "NotARoom" });

                var placed = false;
                // Reading Location can throw on some unplaced elements; a throw is treated the
                // same as a null location.
                try { placed = se.Location != null; } catch { }
                if (!placed)
                    throw new McpException(McpErrorCodes.StateConflict, $"Room/space {roomId} is not placed (no enclosed area), so it has no boundary.",
                        new JObject { ["kind"] = "RoomNotPlaced" });

                var room = se as Room;
                // Spaces have no IsPointInRoom, so their inside test needs the boundary polygon;
                // rooms skip building it.
                var polyLoops = room == null ? RoomToolsShared.BuildBoundaryLoops(se) : null;

                IList<IList<BoundarySegment>> loops;
                try
                {
                    loops = se.GetBoundarySegments(new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = boundaryLocation });
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.StateConflict, $"Could not read the boundary of {roomId}: {ex.Message}",
                        new JObject { ["kind"] = "BoundaryReadFailed" });
                }
                // A null result is reported as no boundary, while an empty list falls through and
                // yields zero loops.
                if (loops == null)
                    throw new McpException(McpErrorCodes.StateConflict, $"Room/space {roomId} returned no boundary loops (it may be unenclosed or redundant).",
                        new JObject { ["kind"] = "NoBoundary" });

                var loopsJson = new JArray();
                var shownSegments = 0;
                var rawTotal = 0;
                var mergedTotal = 0;
                var omittedTotal = 0;
                for (var li = 0; li < loops.Count; li++)
                {
                    var raw = new List<SegInfo>();
                    var loop = loops[li];
                    for (var i = 0; i < loop.Count; i++)
                    {
                        var info = BuildSegment(doc, se, room, polyLoops, loop[i], i);
                        // Segments whose curve can't be read are dropped, so raw.Count can be
                        // lower than loop.Count.
                        if (info != null) raw.Add(info);
                    }
                    rawTotal += raw.Count;
                    // Perimeter is summed before the wallsOnly filter, so it stays the full loop
                    // length even when segments are hidden.
                    var rawLength = raw.Sum(s => s.Length);

                    var beforeMerge = raw.Count;
                    // Merging runs before the wall filter, so a non-wall segment between two runs
                    // of one wall still keeps them apart.
                    if (mergeCollinear && raw.Count > 1) raw = MergeCollinear(raw);
                    mergedTotal += beforeMerge - raw.Count;

                    // Shown segment count, for the loop report below.
                    var shown = raw.Count;
                    if (wallsOnly) raw = raw.Where(s => s.IsWall).ToList();
                    // Counted after merging, so omitted counts merged segments, not raw ones.
                    var omitted = shown - raw.Count;
                    omittedTotal += omitted;

                    var segs = new JArray();
                    foreach (var s in raw)
                        segs.Add(SegmentToJson(s, complete));
                    shownSegments += segs.Count;

                    // Each loop reports its own shown (filter-applied) segment count, so a loop whose
                    // segments were filtered out doesn't advertise a count higher than its own array.
                    // The totals at the bottom likewise only count what's actually shown.
                    var loopJson = new JObject
                    {
                        ["index"] = li,
                        ["isOuterLoop"] = (li == 0),
                        ["segmentCount"] = segs.Count,
                        ["perimeter"] = McpGeom.Len(rawLength)
                    };
                    if (omitted > 0) loopJson["omittedSegmentCount"] = omitted;
                    loopJson["segments"] = segs;
                    loopsJson.Add(loopJson);
                }

                // Identity/area/position from the shared room/space serializer; roomId replaces its id.
                var result = RoomToolsShared.SpatialToJson(doc, se, RoomDetail.Complete, null);
                // se.Id is used rather than the requested roomId, so the reported id is the
                // element actually found.
                result["roomId"] = se.Id.GetIdValue();
                result.Remove("id");
                result["boundaryLocation"] = boundaryLocation.ToString();
                result["detail"] = detailArg;
                result["loopCount"] = loopsJson.Count;
                result["segmentCount"] = shownSegments;
                result["rawSegmentCount"] = rawTotal;
                result["mergeCollinear"] = mergeCollinear;
                if (mergedTotal > 0) result["mergedSegmentCount"] = mergedTotal;
                if (wallsOnly)
                {
                    result["wallsOnly"] = true;
                    // Reported even when zero, so a caller that asked for wallsOnly can tell
                    // nothing was hidden.
                    result["omittedSegmentCount"] = omittedTotal;
                    if (omittedTotal > 0)
                        result["omittedNote"] = $"{omittedTotal} segment(s) omitted by wallsOnly — bounded by something " +
                                                "other than a wall (room separation line, column, or nothing). Omit wallsOnly to see them.";
                }
                result["loops"] = loopsJson;
                return result;
            });
        }

        // ------------------------------------------------------------------
        // Segments
        // ------------------------------------------------------------------

        private sealed class SegInfo
        {
            /// <summary>
            /// Position in the raw loop before merging; a merged segment keeps the index of its
            /// first run.
            /// </summary>
            public int Index;
            public XYZ Start, End, Mid;
            public XYZ Direction;   // unit tangent along the boundary, Start → End
            public XYZ Inward;      // unit horizontal vector pointing into the room; null if undeterminable
            public double Length;
            public bool IsCurved;

            public long? BoundingElementId;
            public string BoundingName, BoundingCategory, BoundingTypeName;
            public bool IsWall;
            public double? WallThickness;
            public JObject WallLocationLine;
            public long? LinkInstanceId, LinkedElementId;

            /// <summary>This segment's own index, plus every adjacent segment folded into it by a merge, in order.</summary>
            public List<int> SourceIndices = new List<int>();
        }

        // Two adjacent straight runs count as one side of the room when their endpoints coincide, they bound the same
        // element (or link instance), and they run the same way. The last-to-first seam is tested the same way.
        private const double JoinTolFt = 1e-6;
        private const double ParallelDot = 0.999999;

        /// <summary>
        /// One side of a room is often returned as several segments of the same wall, split where other walls meet
        /// it. Runs that join end-to-end, bound the same element, and run in the same direction describe one straight
        /// side, so they are reported as one. Curved or unbound segments are left alone, and nothing in the model
        /// changes.
        /// </summary>
        private static List<SegInfo> MergeCollinear(List<SegInfo> segs)
        {
            // The caller guarantees at least two segments, so segs[0] exists.
            var merged = new List<SegInfo> { segs[0] };
            for (var i = 1; i < segs.Count; i++)
            {
                var head = merged[merged.Count - 1];
                // Only the latest merged run is compared, so a chain of three or more collinear
                // runs folds into one.
                if (CanMerge(head, segs[i])) Absorb(head, segs[i]);
                else merged.Add(segs[i]);
            }
            // Seam: the last run and the first may be the same side of the room, split in two by the loop start.
            if (merged.Count > 2)
            {
                var tail = merged[merged.Count - 1];
                var first = merged[0];
                if (CanMerge(tail, first))
                {
                    Absorb(tail, first);
                    // The merged seam run takes slot 0 and keeps the last run's start, so the loop
                    // still starts at a corner.
                    merged[0] = tail;
                    merged.RemoveAt(merged.Count - 1);
                }
            }
            return merged;
        }

        private static bool CanMerge(SegInfo a, SegInfo b)
        {
            if (a.IsCurved || b.IsCurved) return false;
            if (!a.BoundingElementId.HasValue || !b.BoundingElementId.HasValue) return false;
            if (a.BoundingElementId.Value != b.BoundingElementId.Value) return false;
            // The same element id in two different links names two different walls, so the link
            // must match too.
            if (a.LinkInstanceId != b.LinkInstanceId) return false;
            if (a.Direction == null || b.Direction == null) return false;
            if (a.End == null || b.Start == null) return false;
            if (a.End.DistanceTo(b.Start) > JoinTolFt) return false;
            // 0.999999 allows roughly 0.08 degrees between directions; anything wider counts as a
            // corner.
            if (a.Direction.DotProduct(b.Direction) < ParallelDot) return false;
            // Only compared when both are known; opposite inward sides mean the runs face
            // different rooms.
            if (a.Inward != null && b.Inward != null && a.Inward.DotProduct(b.Inward) < ParallelDot) return false;
            return true;
        }

        private static void Absorb(SegInfo a, SegInfo b)
        {
            a.End = b.End;
            a.Length += b.Length;
            // Recomputed as the chord midpoint, which holds because only straight segments are
            // ever merged.
            a.Mid = new XYZ((a.Start.X + a.End.X) * 0.5, (a.Start.Y + a.End.Y) * 0.5, (a.Start.Z + a.End.Z) * 0.5);
            // Appending b's list keeps the order when b already holds merged runs, as at the seam.
            a.SourceIndices.AddRange(b.SourceIndices);
        }

        private static SegInfo BuildSegment(Document doc, SpatialElement se, Room room, List<List<UV>> polyLoops,
                                            BoundarySegment seg, int index)
        {
            Curve curve = null;
            try { curve = seg.GetCurve(); } catch { }
            if (curve is null) return null;

            var info = new SegInfo
            {
                Index = index,
                Start = curve.GetEndPoint(0),
                End = curve.GetEndPoint(1),
                IsCurved = !(curve is Line)
            };
            info.SourceIndices.Add(index);
            try { info.Length = curve.Length; } catch { }
            try { info.Mid = curve.Evaluate(0.5, normalized: true); } catch { }

            // Direction & inward normal — computed in the host model, where the room lives. For curved segments the
            // direction is the tangent at the midpoint.
            var d = new XYZ(info.End.X - info.Start.X, info.End.Y - info.Start.Y, 0);
            if (info.IsCurved && info.Mid != null)
            {
                try
                {
                    var deriv = curve.ComputeDerivatives(0.5, normalized: true);
                    d = new XYZ(deriv.BasisX.X, deriv.BasisX.Y, 0);
                }
                catch { }
            }
            // A zero-length horizontal run, such as a vertical or degenerate segment, gets no
            // direction and no inward normal.
            if (d.GetLength() > 1e-9)
            {
                info.Direction = d.Normalize();
                // Falls back to the start point when the midpoint couldn't be evaluated.
                info.Inward = InwardNormal(se, room, polyLoops, info.Mid ?? info.Start, info.Direction);
            }

            // --- Bounding element. For linked-wall boundaries the element itself lives in the link, and the
            // transform from GetTotalTransform is how its geometry lands in the host's space. When the link document
            // can't be read the element isn't found, and the segment comes back with geometry only (isWall=false)
            // instead of failing the whole room.
            ReadBoundingElement(doc, info, seg);
            return info;
        }

        private static JObject SegmentToJson(SegInfo s, bool complete)
        {
            var o = new JObject
            {
                ["index"] = s.Index,
                ["startPoint"] = McpGeom.Point(s.Start),
                ["endPoint"] = McpGeom.Point(s.End)
            };
            if (s.Mid != null) o["midPoint"] = McpGeom.Point(s.Mid);
            o["length"] = McpGeom.Len(s.Length);
            // Written as an explicit null so callers can tell an undecided side from a missing
            // field.
            o["inwardNormal"] = s.Inward == null ? (JToken)JValue.CreateNull() : McpGeom.Direction(s.Inward);
            o["isCurved"] = s.IsCurved;

            // Direction along the boundary, Start → End. Shown for 'complete', and always for curved segments, where
            // it is the tangent at the midpoint rather than a restatement of startPoint/endPoint.
            if (complete || s.IsCurved)
                o["direction"] = s.Direction == null ? (JToken)JValue.CreateNull() : McpGeom.Direction(s.Direction);

            if (s.SourceIndices.Count > 1)
            {
                o["mergedSegmentCount"] = s.SourceIndices.Count;
                if (complete)
                    o["mergedFromIndices"] = new JArray(s.SourceIndices.Select(i => (JToken)i).ToArray());
            }

            o["boundingElementId"] = s.BoundingElementId.HasValue ? (JToken)s.BoundingElementId.Value : JValue.CreateNull();
            if (s.BoundingElementId.HasValue)
            {
                o["boundingElementCategory"] = s.BoundingCategory ?? "";
                if (complete)
                {
                    o["boundingElementName"] = s.BoundingName ?? "";
                    if (s.BoundingTypeName != null) o["boundingElementTypeName"] = s.BoundingTypeName;
                }
                if (s.WallThickness.HasValue) o["wallThickness"] = McpGeom.Len(s.WallThickness.Value);
                if (complete && s.WallLocationLine != null) o["wallLocationLine"] = s.WallLocationLine;
                if (s.LinkInstanceId.HasValue)
                {
                    o["linkInstanceId"] = s.LinkInstanceId.Value;
                    o["linkedElementId"] = s.LinkedElementId.HasValue ? (JToken)s.LinkedElementId.Value : JValue.CreateNull();
                }
            }
            return o;
        }

        // --- Inward normal: of the two horizontal perpendiculars to the tangent, the one pointing into the room.
        // Probe both sides at increasing distances; at the first distance where exactly one probe is inside (the
        // room's own membership test for a room, the boundary polygon for a space), that side is the inward one.
        // Nothing is invented if no distance decides.
        private static XYZ InwardNormal(SpatialElement se, Room room, List<List<UV>> polyLoops,
                                        XYZ at, XYZ tangent)
        {
            // The tangent rotated 90 degrees counterclockwise; which side is inward is settled
            // only by the probes.
            var perp = new XYZ(-tangent.Y, tangent.X, 0);
            if (perp.GetLength() < 1e-9) return null;
            perp = perp.Normalize();

            // Probes use a height the shared helper chooses for this element, not the raw segment
            // Z.
            var z = RoomToolsShared.InteriorTestZ(se, at.Z);
            foreach (var d in ProbeDistancesFt)
            {
                var inA = IsInside(room, polyLoops, new XYZ(at.X + perp.X * d, at.Y + perp.Y * d, z));
                var inB = IsInside(room, polyLoops, new XYZ(at.X - perp.X * d, at.Y - perp.Y * d, z));
                // Both inside or both outside, as near a narrow neck or an adjoining room, decides
                // nothing, so the next distance is tried.
                if (inA == inB) continue;
                return inA ? perp : perp.Negate();
            }
            return null;
        }

        private static bool IsInside(Room room, List<List<UV>> polyLoops, XYZ p)
        {
            if (room != null)
            {
                // A failed membership test counts as outside, so one bad probe can't mark a side
                // as inward.
                try { return room.IsPointInRoom(p); }
                catch { return false; }
            }
            return polyLoops != null && polyLoops.Count > 0 && RoomToolsShared.PointInPolygonXY(polyLoops, new UV(p.X, p.Y));
        }

        // --- Bounding element ----

        private static void ReadBoundingElement(Document doc, SegInfo info, BoundarySegment seg)
        {
            ElementId boundaryElementId = null;
            try { boundaryElementId = seg.ElementId; } catch { }
            if (boundaryElementId is null || boundaryElementId == ElementId.InvalidElementId)
                return;

            var element = doc.GetElement(boundaryElementId);
            Transform toHost = null;

            if (element is RevitLinkInstance link)
            {
                // The segment's own element in the host document is the link *instance* (transformed geometry lives
                // here); the boundary itself is element(s) in the linked document.
                ElementId linkedElemId = null;
                try { linkedElemId = seg.LinkElementId; } catch { }

                Document linkDoc = null;
                try { linkDoc = link.GetLinkDocument(); } catch { }
                info.LinkInstanceId = link.Id.GetIdValue();
                // The link is recorded even when its document isn't loaded, so callers still see
                // which link bounds the room.
                info.LinkedElementId = (linkedElemId is null || linkedElemId == ElementId.InvalidElementId) ? (long?)null : linkedElemId.GetIdValue();

                if (linkDoc != null && linkedElemId != null && linkedElemId != ElementId.InvalidElementId)
                {
                    var linked = linkDoc.GetElement(linkedElemId);
                    if (linked != null)
                    {
                        element = linked;
                        // The transform is taken only once the linked element is found; host
                        // elements leave toHost null and stay as they are.
                        try { toHost = link.GetTotalTransform(); } catch { }
                    }
                }
            }

            if (element is null) return;

            // For a linked wall this is the id inside the link document, not in the host.
            info.BoundingElementId = element.Id.GetIdValue();
            info.BoundingName = RoomToolsShared.SafeName(element);
            info.BoundingCategory = element.Category?.Name ?? "";
            try
            {
                // The type is looked up in the element's own document, which is the link document
                // for linked walls.
                var typeEl = element.Document.GetElement(element.GetTypeId());
                if (typeEl != null) info.BoundingTypeName = RoomToolsShared.SafeName(typeEl);
            }
            catch { }

            // Walls get their thickness and location line. Beams, columns, room-separation lines, etc. get just the name.
            if (element is Wall wall)
            {
                info.IsWall = true;
                try { info.WallThickness = wall.Width; } catch { }
                try
                {
                    if (wall.Location is LocationCurve lc && lc.Curve != null)
                    {
                        var p0 = lc.Curve.GetEndPoint(0);
                        var p1 = lc.Curve.GetEndPoint(1);
                        // Linked wall endpoints are mapped into host coordinates so they match the
                        // boundary points.
                        if (toHost != null) { p0 = toHost.OfPoint(p0); p1 = toHost.OfPoint(p1); }
                        info.WallLocationLine = new JObject { ["startPoint"] = McpGeom.Point(p0), ["endPoint"] = McpGeom.Point(p1) };
                    }
                }
                catch { }
            }
        }
    }
}
