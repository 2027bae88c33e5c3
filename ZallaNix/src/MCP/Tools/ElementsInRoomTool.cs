/*
 * Lists the elements of this project that lie inside a given room or MEP space, which may also sit
 * in a linked model. Arguments are read before dispatch, and the Revit work runs inside
 * RevitDispatcher.RunAsync. Candidates are this project's non-type elements, prefiltered by the
 * room's bounding box and then passed to Contained. Contained first trusts a family instance's own
 * Room or Space property (host only), then tests a point from CandidatePoint, mapped into link
 * coordinates when needed. Matches are sorted and cut to maxResults, and the full count is still
 * reported.
 */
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
    internal static class ElementsInRoomTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args object fails the same way as a missing roomId.
            if (args == null) throw new McpException(McpErrors.InvalidParams, "roomId is required.");
            long? roomId = args.Value<long?>("roomId");
            if (roomId == null) throw new McpException(McpErrors.InvalidParams, "roomId is required.");
            // Only an explicit true widens the search; null or false keeps it to family instances.
            bool includeAll = args.Value<bool?>("includeAllElements") == true;
            var wantCats = ParseCategories(args["categories"]);
            int maxResults = ArgParse.ReadMaxResults(args, defaultMax: 50);
            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // scope.Doc owns the room: the linked document when linkInstanceId is given, else
                // the host, while doc stays the host that supplies the candidates.
                var scope = LinkScope.Open(doc, linkInstanceId);
                // Anything that is not a SpatialElement, such as a wall id, fails the cast and is
                // reported as NotARoom.
                var se = scope.Doc.GetElement(roomId.Value.MakeElementId()) as SpatialElement
                    ?? throw new McpException(McpErrorCodes.NotFound,
                        $"Element {roomId.Value} is not a room or MEP space{(scope.IsLink ? $" in the linked model '{scope.Doc.Title}'" : "")}.",
                        new JObject { ["kind"] = "NotARoom" });
                // An exception from reading Location is treated as unplaced.
                bool placed = false; try { placed = se.Location != null; } catch { }
                if (!placed)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Room/space {roomId.Value} is not placed (no enclosed area), so it contains nothing.",
                        new JObject { ["kind"] = "RoomNotPlaced" });
                var room = se as Room;
                // Boundary loops are built only for spaces, because rooms use IsPointInRoom
                // instead.
                var loops = room == null ? RoomToolsShared.BuildBoundaryLoops(se) : null;   // for MEP spaces

                // Prefilter by the room's bounding box with this project's collector.
                // For a linked room the box is mapped into host coordinates.
                var candidates = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                // With no bounding box there is no prefilter, and every non-type element in the
                // host is tested.
                var bb = se.get_BoundingBox(null);
                if (bb != null)
                {
                    // The pad of 1 on each axis widens the outline so elements touching the room's
                    // edge still pass the filter.
                    XYZ pad = new XYZ(1, 1, 1), min = bb.Min, max = bb.Max;
                    if (scope.IsLink)
                    {
                        // The bits of i pick min or max per axis; for example, i = 5 (binary 101)
                        // gives (Max.X, Min.Y, Max.Z). All eight corners are mapped because a
                        // rotated link transform can move the extremes to other corners.
                        var corners = Enumerable.Range(0, 8).Select(i => scope.ToHost.OfPoint(new XYZ(
                            ((i & 1) == 0) ? bb.Min.X : bb.Max.X,
                            ((i & 2) == 0) ? bb.Min.Y : bb.Max.Y,
                            ((i & 4) == 0) ? bb.Min.Z : bb.Max.Z))).ToList();
                        // Rebuilds an axis-aligned host box that encloses every mapped corner.
                        min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
                        max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
                    }
                    candidates = candidates.WherePasses(new BoundingBoxIntersectsFilter(new Outline(min - pad, max + pad)));
                }

                var matches = new List<JObject>();
                foreach (var e in candidates)
                {
                    // An element IS its own room/space in the document that owns it; in a link that
                    // id belongs to a different document, so the exclusion would hit an unrelated element.
                    if (!scope.IsLink && e.Id == se.Id) continue;    // exclude the room itself
                    if (e is SpatialElement) continue;               // rooms/areas/spaces are not "contents"
                    if (!includeAll && !(e is FamilyInstance)) continue;  // family instances only, unless opted in
                    if (wantCats != null)
                    {
                        // When a category filter is given, elements with no category are dropped.
                        long? catId = e.Category?.Id.GetIdValue();
                        if (catId == null || !wantCats.Contains(catId.Value)) continue;
                    }
                    var matchedBy = Contained(se, room, loops, e, scope);
                    if (matchedBy == null) continue;
                    var item = new JObject
                    {
                        ["elementId"]   = e.Id.GetIdValue(),
                        ["name"]        = RoomToolsShared.SafeName(e),
                        ["category"]    = e.Category?.Name ?? "",
                        ["matchedBy"]   = matchedBy,
                    };
                    // The reported location is the representative point in host coordinates and is
                    // left out when none exists.
                    var p = CandidatePoint(e);
                    if (p != null) item["location"] = RoomToolsShared.XyzToJson(p);
                    matches.Add(item);
                }

                // Category, then name — number blocks and the like sort by value, not alphabetically.
                using (var cmp = McpSort.New())
                    matches = matches.OrderBy(m => (string)m["category"], cmp)
                                     .ThenBy(m => (string)m["name"], cmp)
                                     .ThenBy(m => (long)m["elementId"])
                                     .ToList();
                // count reflects every match, but only the first maxResults are listed.
                var shown = new JArray();
                foreach (var m in matches.Take(maxResults)) shown.Add(m);

                var r = new JObject
                {
                    ["roomId"]   = se.Id.GetIdValue(),
                    ["kind"]     = RoomToolsShared.KindOf(se),
                    ["count"]    = matches.Count,
                    ["elements"] = shown,
                };
                if (scope.IsLink) { r["linkInstanceId"] = scope.InstanceIdValue; r["linkedDocumentTitle"] = scope.Doc.Title;
                    r["note"] = "The room is in the linked model; the elements are this project's, tested by location against it."; }
                if (wantCats != null) r["requestedCategories"] = new JArray(wantCats.ToArray());
                // The total and shown counts let the helper flag truncation together with a hint
                // on narrowing the query.
                ArgParse.AttachTruncation(r, matches.Count, shown.Count, "Narrow with `categories` (or drop includeAllElements).");
                return (JToken)r;
            });
        }

        // ── Containment ────────────────────────────────────────────────────────────

        /// <summary>How an element qualifies as inside the room, or null if it isn't.</summary>
        private static string Contained(SpatialElement se, Room room, List<List<UV>> loops, Element e,
                                        LinkScope scope)
        {
            // Trust the host's own room membership first — FamilyInstance.Room/.Space in a
            // LINKED model name that model's ids, never the host's.
            if (e is FamilyInstance fi && !scope.IsLink)
            {
                // The Room property is checked only when se is a Room, and Space only when it is
                // not. A mismatch or exception falls through to the geometric test rather than
                // rejecting the element.
                try { if (room != null && fi.Room != null && fi.Room.Id == se.Id) return "room-property"; } catch { }
                try { if (room == null && fi.Space != null && fi.Space.Id == se.Id) return "space-property"; } catch { }
            }

            XYZ p = CandidatePoint(e);
            if (p == null) return null;                  // no position to test
            // In host mode this mapping is expected to leave the point unchanged.
            p = scope.PointFromHost(p);                  // link mode: test in the link's own coordinates
            if (room != null)
            {
                // Revit's own test.
                try { if (room.IsPointInRoom(p)) return "point-in-room"; } catch { }
                // For rooms, a false result or an exception from IsPointInRoom ends the test;
                // there is no polygon fallback.
                return null;
            }
            // Spaces are tested in plan only, so the point's Z is ignored.
            if (loops != null && loops.Count > 0 && RoomToolsShared.PointInPolygonXY(loops, new UV(p.X, p.Y)))
                return "point-in-polygon";
            return null;
        }

        /// <summary>A representative position: the placement point, else the curve midpoint,
        /// else the bbox centre. Host coordinates — the caller maps them.</summary>
        private static XYZ CandidatePoint(Element e)
        {
            try
            {
                // A placement point wins over everything else.
                if (e.Location is LocationPoint lp) return lp.Point;
                // Evaluate with normalized true takes the curve's midpoint.
                if (e.Location is LocationCurve lc) return lc.Curve?.Evaluate(0.5, true);
            }
            catch { }
            // Exceptions from Location are swallowed so the bounding-box centre can still be
            // tried.
            try
            {
                var bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        // ── Args ───────────────────────────────────────────────────────────────────

        private static HashSet<long> ParseCategories(JToken tok)
        {
            // A missing, non-array or empty value means no category filter.
            if (!(tok is JArray arr) || arr.Count == 0) return null;
            var ids = new HashSet<long>();
            foreach (var v in arr)
            {
                string s = v?.ToString();
                if (string.IsNullOrWhiteSpace(s)) continue;
                // Names match case-insensitively, and numeric strings also parse. The stored id is
                // the enum's value, compared with Category.Id values.
                if (Enum.TryParse(s, true, out BuiltInCategory bic)) ids.Add((long)bic);
                else throw new McpException(McpErrors.InvalidParams, $"Unknown BuiltInCategory '{s}'.");
            }
            // A list of only blank entries also means no filter.
            return ids.Count == 0 ? null : ids;
        }
    }
}
