using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // ------------------------------------------------------------------
    // Shared plumbing for the room tools: both "get_room_at_point" and
    // "list_rooms" report the same shape for a Room or MEP Space, both
    // run inside an optional domain (target that document, or one of
    // its linked models), and both need the same 3-way detail switch.
    // ------------------------------------------------------------------

    internal static class RoomToolsShared
    {
        /// <summary>Stable "kind" label for a SpatialElement: an MEP Space is "space", anything else is "room".</summary>
        public static string KindOf(SpatialElement se)
        {
            // Any other SpatialElement, not only a Room, reports as "room".
            return se is Space ? "space" : "room";
        }

        /// <summary>
        /// JSON summary of one SpatialElement. Standard adds level / placed / area; Complete adds bbox;
        /// Ids is id+kind+name+number only.
        /// If <paramref name="linkXf"/> is given, bbox is expressed in HOST coordinates.
        /// </summary>
        public static JObject SpatialToJson(Document doc, SpatialElement se, RoomDetail detail = RoomDetail.Complete, Transform linkXf = null)
        {
            JObject o = new JObject
            {
                ["id"] = se.Id.GetIdValue(),
                ["kind"] = KindOf(se),
                ["name"] = ParamStr(se, BuiltInParameter.ROOM_NAME) ?? SafeName(se),
                ["number"] = ParamStr(se, BuiltInParameter.ROOM_NUMBER) ?? "",
            };

            // Ids detail stops here, so level, placed, area and bbox are never computed for it.
            if (detail == RoomDetail.Ids) return o;

            ElementId lvlId = se.LevelId;
            // An element with no valid level, or whose level is not a Level in doc, gets no
            // levelId/levelName keys rather than nulls.
            if (lvlId != null && lvlId != ElementId.InvalidElementId && doc.GetElement(lvlId) is Level lvl)
            {
                o["levelId"] = lvl.Id.GetIdValue();
                o["levelName"] = SafeName(lvl);
            }

            bool placed = false;
            // Reading Location can throw. Treating that as unplaced keeps one bad element from
            // failing the whole response.
            try { placed = se.Location != null; } catch { }
            o["placed"] = placed;

            // If area formatting throws, the "area" key is left out rather than written as zero.
            try { o["area"] = McpUnits.Q(SpecTypeId.Area, se.Area, ParamValueStr(se, BuiltInParameter.ROOM_AREA)); } catch { }

            if (detail == RoomDetail.Complete)
            {
                try
                {
                    BoundingBoxXYZ bb = se.get_BoundingBox(null);
                    JObject bboxJ = linkXf == null ? McpGeom.Bbox(bb) : BboxInHost(bb, linkXf);
                    // A missing bounding box yields no "bbox" key.
                    if (bboxJ != null) o["bbox"] = bboxJ;
                }
                catch { }
            }
            return o;
        }

        /// <summary>Host-coordinate bbox of a linked element: all eight corners are run through the bbox's own
        /// transform and the link transform, and the min/max of the results is taken.</summary>
        private static JObject BboxInHost(BoundingBoxXYZ bb, Transform linkXf)
        {
            if (bb == null) return null;
            // The MaxValue/MinValue seeds are always replaced, since the loop sees eight real
            // points.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            // Transforming only Min and Max is not enough, because a rotated link can swap or mix
            // axes. Taking the min/max over all eight transformed corners keeps the host box
            // enclosing the element.
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z, with 0 meaning Min and 1
                // meaning Max. So i = 5 (binary 101) gives (Max.X, Min.Y, Max.Z), and i = 0..7
                // covers every corner exactly once.
                XYZ corner = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X, (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                // The bbox's own transform must be applied before the link transform. Swapping the
                // two would place the corners in the wrong frame.
                XYZ w = bb.Transform != null ? bb.Transform.OfPoint(corner) : corner;
                w = linkXf.OfPoint(w);
                if (w.X < minX) minX = w.X; if (w.X > maxX) maxX = w.X;
                if (w.Y < minY) minY = w.Y; if (w.Y > maxY) maxY = w.Y;
                if (w.Z < minZ) minZ = w.Z; if (w.Z > maxZ) maxZ = w.Z;
            }
            return new JObject { ["minXYZ"] = new JObject { ["x"] = McpGeom.Len(minX), ["y"] = McpGeom.Len(minY), ["z"] = McpGeom.Len(minZ) },
                                 ["maxXYZ"] = new JObject { ["x"] = McpGeom.Len(maxX), ["y"] = McpGeom.Len(maxY), ["z"] = McpGeom.Len(maxZ) } };
        }

        public static JObject XyzToJson(XYZ p) => McpGeom.Point(p);

        /// <summary>Parses the detail argument ("ids" | "standard" | "complete", case-insensitive, null/empty = "standard") or throws McpException(-32602).</summary>
        public static RoomDetail ParseRoomDetail(string detail)
        {
            // Null, empty or whitespace falls back to Standard, matching the default described in
            // the error text.
            if (string.IsNullOrWhiteSpace(detail)) return RoomDetail.Standard;
            // The value is trimmed and lowercased, so " Complete " is accepted.
            switch (detail.Trim().ToLowerInvariant())
            {
                case "ids": return RoomDetail.Ids;
                case "standard": return RoomDetail.Standard;
                case "complete": return RoomDetail.Complete;
                default: throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown detail '" + detail + "'. Use 'ids' (id/kind/name/number only), 'standard' (default — adds level, placed, area), or 'complete' (adds bbox).");
            }
        }

        /// <summary>
        /// Resolves the optional phaseId to a Phase element in `doc`, or null if not given (callers then use the
        /// phase-less query). Throws McpException if a phaseId is given but doesn't resolve to a Phase in this
        /// document — silently dropping a caller's requested filter would be worse than a clear rejection.
        /// </summary>
        public static Phase ResolvePhase(Document doc, JObject args)
        {
            // Null args or an absent phaseId both mean no phase filter.
            long? phaseIdVal = args?.Value<long?>("phaseId");
            if (phaseIdVal == null) return null;
            Phase phase = doc.GetElement(phaseIdVal.Value.MakeElementId()) as Phase;
            if (phase == null)
                throw new McpException(McpErrorCodes.NotFound,
                    string.Format("phaseId {0} is not a Phase in this document. Call list_phases to see valid ids, or omit phaseId for the default phase.", phaseIdVal.Value),
                    new JObject { ["kind"] = "NotAPhase" });
            return phase;
        }

        /// <summary>Enumerates SpatialElements (Rooms and/or MEP Spaces) in `doc`, in Revit's own collector order.</summary>
        public static IEnumerable<SpatialElement> CollectSpatial(Document doc, bool includeRooms, bool includeSpaces)
        {
            // Rooms are yielded before spaces, and each group keeps collector order. Callers
            // needing a stable order sort afterwards.
            if (includeRooms)
                foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                    if (e is SpatialElement se) yield return se;
            if (includeSpaces)
                foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType())
                    if (e is SpatialElement se) yield return se;
        }

        /// <summary>
        /// The room's enclosing polygon(s) in plan (XY of the element's own document), built by tessellating
        /// Revit's own boundary segments: one ring per boundary loop, rings with fewer than three vertices
        /// dropped. Empty list if the room has no computable boundary.
        /// </summary>
        public static List<List<UV>> BuildBoundaryLoops(SpatialElement se)
        {
            List<List<UV>> loops = new List<List<UV>>();
            try
            {
                // Any exception from boundary computation ends in the catch, which returns
                // whatever loops were built so far. The result is empty if the failure came first.
                IList<IList<BoundarySegment>> segGroups = se.GetBoundarySegments(new SpatialElementBoundaryOptions());
                if (segGroups == null) return loops;
                foreach (IList<BoundarySegment> segs in segGroups)
                {
                    List<UV> ring = new List<UV>();
                    foreach (BoundarySegment bs in segs)
                    {
                        Curve c = bs.GetCurve();
                        if (c == null) continue;
                        foreach (XYZ p in c.Tessellate()) ring.Add(new UV(p.X, p.Y));
                    }
                    // A ring with fewer than three points encloses no area. Skipping it keeps
                    // degenerate loops out of the point-in-polygon test.
                    if (ring.Count >= 3) loops.Add(ring);
                }
            }
            catch { }
            return loops;
        }

        /// <summary>Even-odd (ray-casting) point-in-polygon test across all loops — a point inside a hole loop
        /// correctly counts as outside the room even though it's inside that loop's own polygon.</summary>
        public static bool PointInPolygonXY(List<List<UV>> loops, UV pt)
        {
            bool inside = false;
            foreach (List<UV> loop in loops)
            {
                int n = loop.Count;
                // j trails i by one, so the first pass pairs the last vertex with the first and
                // closes the ring without repeating a point.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    UV a = loop[i], b = loop[j];
                    // An edge only counts if it straddles the horizontal line through pt. That
                    // also guarantees a.V != b.V, so the division is never by zero. Duplicate
                    // vertices where tessellated segments meet give flat edges that never
                    // straddle, so they do not flip the result.
                    if ((a.V > pt.V) != (b.V > pt.V) && pt.U < (b.U - a.U) * (pt.V - a.V) / (b.V - a.V) + a.U)
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>A Z to run a GetRoomAtPoint-style query at: the element's own bounding-box mid-height when
        /// it has one, otherwise the given fallback Z + 1 ft.</summary>
        public static double InteriorTestZ(SpatialElement se, double fallbackZ)
        {
            try
            {
                BoundingBoxXYZ bb = se.get_BoundingBox(null);
                // Mid-height of the element's own box, e.g. Min.Z 0 and Max.Z 10 give 5.
                if (bb != null) return (bb.Min.Z + bb.Max.Z) / 2.0;
            }
            catch { }
            // Without a box, this sits 1 ft above the fallback, the same offset the level-based
            // point uses.
            return fallbackZ + 1.0;
        }

        private static string ParamStr(Element e, BuiltInParameter bip)
        {
            try { return e.get_Parameter(bip)?.AsString(); } catch { return null; }
        }

        private static string ParamValueStr(Element e, BuiltInParameter bip)
        {
            try { return e.get_Parameter(bip)?.AsValueString(); } catch { return null; }
        }

        public static string SafeName(Element e)
        {
            // A null element or a throwing Name both give "", so name sorting and matching never
            // see null.
            try { return e?.Name ?? ""; } catch { return ""; }
        }
    }

    // ------------------------------------------------------------------
    // list_rooms: enumerate the active document's Rooms and/or MEP
    // Spaces. Reports Rooms and Spaces together by default (kind
    // controls which), sorted by name for stable output. nameFilter is a
    // case-insensitive substring match against both name and number.
    //
    // Rooms are often owned by a linked architectural model rather than living in the host document at
    // all. When the host document turns up no rooms, the warnings name any linked model that has some,
    // so an agent asking "what rooms does this project have?" doesn't have to already know to go look
    // for a linked model on its own.
    // ------------------------------------------------------------------
    internal static class ListRoomsTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            string kindArg = (args?.Value<string>("kind") ?? "all").Trim().ToLowerInvariant();
            // Singular and plural spellings are both accepted. Anything else leaves both flags
            // false and is rejected below.
            bool includeRooms = kindArg == "all" || kindArg == "room" || kindArg == "rooms";
            bool includeSpaces = kindArg == "all" || kindArg == "space" || kindArg == "spaces";
            if (!includeRooms && !includeSpaces)
                throw new McpException(McpErrorCodes.InvalidParams, "kind must be 'room', 'space', or 'all'.");

            long? levelFilter = args?.Value<long?>("levelId");
            bool includeUnplaced = args?.Value<bool?>("includeUnplaced") ?? false;
            RoomDetail detail = RoomToolsShared.ParseRoomDetail(args?.Value<string>("detail"));
            long? linkInstanceId = args?.Value<long?>("linkInstanceId");
            string nameFilter = args?.Value<string>("nameFilter");
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document hostDoc = DocumentTarget.Resolve(uiapp, args).Document;
                LinkScope scope = LinkScope.Open(hostDoc, linkInstanceId);
                Document doc = scope.Doc;
                // With a link, bboxes are converted to host coordinates. The output then says so
                // via "coordinates":"host".
                Transform linkXf = scope.IsLink ? scope.ToHost : null;
                string linkedTitle = scope.IsLink ? doc.Title : null;

                JArray arr = new JArray();
                int roomCount = 0, spaceCount = 0;

                // Sorting happens before filtering and capping, so a truncated list always holds
                // the first matches by name rather than collector order.
                List<SpatialElement> spatial = McpSort.ByName(RoomToolsShared.CollectSpatial(doc, includeRooms, includeSpaces),
                    s => RoomToolsShared.SafeName(s));
                foreach (SpatialElement se in spatial)
                {
                    // Unplaced or level-less elements carry an invalid LevelId, so any levelId
                    // filter drops them.
                    if (levelFilter != null && se.LevelId.GetIdValue() != levelFilter.Value) continue;

                    bool placed = false;
                    try { placed = se.Location != null; } catch { }
                    // Unplaced elements are skipped unless asked for. A Location that throws
                    // counts as unplaced.
                    if (!includeUnplaced && !placed) continue;

                    if (!string.IsNullOrWhiteSpace(nameFilter))
                    {
                        string name = RoomToolsShared.SafeName(se) ?? "";
                        string number = null;
                        try { number = se.Number; } catch { }
                        // Both name and number are matched case-insensitively. For example, "101"
                        // finds a room numbered 101 whatever its name.
                        string q = nameFilter.Trim();
                        if (name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 &&
                            (number ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }

                    if (RoomToolsShared.KindOf(se) == "space") spaceCount++; else roomCount++;
                    // Counting continues after the cap so that roomCount, spaceCount and the
                    // truncation total reflect every match. Only the JSON output is limited to
                    // maxResults.
                    if (arr.Count >= maxResults) continue;
                    arr.Add(RoomToolsShared.SpatialToJson(doc, se, detail, linkXf));
                }

                JObject result = new JObject { ["count"] = arr.Count, ["detail"] = detail.ToString().ToLowerInvariant(), ["roomCount"] = roomCount, ["spaceCount"] = spaceCount };
                if (linkInstanceId != null)
                {
                    result["linkInstanceId"] = linkInstanceId.Value;
                    result["linkedDocumentTitle"] = linkedTitle ?? "";
                    result["coordinates"] = "host";
                }
                JArray warnings = RoomsWarnings(uiapp, hostDoc, roomCount, spaceCount, includeRooms, includeSpaces, linkInstanceId);
                if (warnings != null) result["warnings"] = warnings;
                result["rooms"] = arr;
                ArgParse.AttachTruncation(result, roomCount + spaceCount, arr.Count, "Narrow with levelId, kind ('room' / 'space'), or nameFilter (matches name OR number); detail:'ids' also shrinks each entry.");
                return (JToken)result;
            });
        }

        /// <summary>Read-path transparency notes: mixed room/space output that looks duplicated, and the
        /// architect's-room blind spot — when the host doc turns up zero rooms, saying so, naming any
        /// rooms sitting in a linked model, stops an agent from reporting an MEP space as the room its
        /// user asked about.</summary>
        private static JArray RoomsWarnings(Autodesk.Revit.UI.UIApplication uiapp, Document hostDoc, int rooms, int spaces, bool askedRooms, bool askedSpaces, long? linkInstanceId)
        {
            JArray w = new JArray();
            if (rooms > 0 && spaces > 0)
                w.Add(string.Format("{0} room(s) + {1} MEP space(s). MEP spaces commonly mirror the rooms one-for-one ", rooms, spaces) +
                      "(same name and extents), so this list can look duplicated; pass kind:'room' or kind:'space' to get just one set.");

            // The blind-spot warning only appears when the host itself was queried. If the caller
            // already targeted a link, pointing at links again would not help.
            if (askedRooms && rooms == 0 && linkInstanceId == null)
            {
                string linkedNote = DescribeLinkedRoomSources(uiapp, hostDoc);
                string what = spaces > 0 ? string.Format("This document contains {0} MEP space(s) and NO rooms", spaces)
                                        : (askedSpaces ? "This document contains no rooms and no MEP spaces"
                                                       : "This document contains no rooms (MEP spaces were excluded by kind:'room', so this says nothing about them)");
                w.Add(what + ". Rooms are commonly owned by a linked ARCHITECTURAL model, and MEP spaces are not rooms — " +
                      "do not report spaces as rooms. " + linkedNote);
            }
            // Returning null, not an empty array, lets the caller omit the "warnings" key
            // entirely.
            return w.Count == 0 ? null : w;
        }

        /// <summary>Plain-English "Rooms were found in a linked model: ..." / "contains none either" detail
        /// for the warning above — takes each RevitLinkInstance's linked Document, counts rooms +
        /// spaces, and lists the ones that have any rooms so the caller (and its user) can decide whether
        /// to retry with that linkInstanceId.</summary>
        private static string DescribeLinkedRoomSources(Autodesk.Revit.UI.UIApplication uiapp, Document hostDoc)
        {
            List<string> withRooms = new List<string>();
            int linksChecked = 0;
            try
            {
                foreach (RevitLinkInstance li in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    // Every link instance is counted, including ones whose document is not loaded,
                    // so "links N model(s)" reflects the instances in the host.
                    linksChecked++;
                    Document linkDoc = null;
                    // An unloaded link returns no document and contributes no rooms, but it stays
                    // in linksChecked.
                    try { linkDoc = li.GetLinkDocument(); } catch { }
                    if (linkDoc == null) continue;

                    int rooms = 0, spaces = 0;
                    try
                    {
                        rooms = new FilteredElementCollector(linkDoc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().GetElementCount();
                        spaces = new FilteredElementCollector(linkDoc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType().GetElementCount();
                    }
                    catch { }

                    // Links holding only spaces are not listed, because the note is about where
                    // rooms live.
                    if (rooms > 0)
                        withRooms.Add(string.Format("'{0}' (linkInstanceId {1}) contains {2} room(s) and {3} space(s)", linkDoc.Title, li.Id.GetIdValue(), rooms, spaces));
                }
            }
            catch { }

            if (withRooms.Count > 0)
                return "Rooms were found in a linked model: " + string.Join("; ", withRooms) +
                       ". Pass that linkInstanceId to read them (bboxes come back in HOST coordinates).";
            if (linksChecked > 0)
                return string.Format("This project links {0} model(s), none of which contains rooms either.", linksChecked);
            return "This project has no linked models, so there are genuinely no rooms to find.";
        }
    }

    // ------------------------------------------------------------------
    // get_room_at_point: given a host-coordinate XYZ (if a level is
    // given, its elevation + 1 ft replaces z), find the enclosing Room
    // or MEP Space (default: Room) via Document's own
    // GetRoomAtPoint/GetSpaceAtPoint. phaseId optional. If nothing
    // encloses the point, return found:false — plus a note when the
    // host document has no rooms at all — not a made-up result.
    // ------------------------------------------------------------------
    internal static class RoomAtPointTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // The args check runs before ReadPoint so a missing object gives the same "point is
            // required" error.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "point is required.");
            XYZ pt = ArgParse.ReadPoint(args["point"], "point", required: true);

            string kind = (args.Value<string>("kind") ?? "room").Trim().ToLowerInvariant();
            // Unlike list_rooms, only singular kinds are accepted here and there is no "all".
            if (kind != "room" && kind != "space") throw new McpException(McpErrorCodes.InvalidParams, "kind must be 'room' or 'space'.");
            string wantLevel = args.Value<string>("level");
            long? linkInstanceId = args.Value<long?>("linkInstanceId");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document hostDoc = DocumentTarget.Resolve(uiapp, args).Document;
                LinkScope scope = LinkScope.Open(hostDoc, linkInstanceId);
                Document doc = scope.Doc;

                if (!string.IsNullOrWhiteSpace(wantLevel))
                {
                    Level lvl = ResolveLevel(hostDoc, wantLevel);
                    if (lvl == null) throw new McpException(McpErrorCodes.InvalidParams, "No level matches '" + wantLevel + "'. Call list_levels to see them.");
                    // The level is resolved in the host document. ProjectElevation is used so the
                    // Z is in internal coordinates, and the 1 ft offset lifts the point off the floor so it
                    // lands inside the room volume.
                    pt = new XYZ(pt.X, pt.Y, lvl.ProjectElevation + 1.0);
                }

                // A phaseId must name a Phase in the linked document when a link is targeted. A
                // host phase id is rejected there.
                Phase phase = RoomToolsShared.ResolvePhase(doc, args); // in the doc being queried, not necessarily the host
                // The query runs in the queried document's own coordinates. The reported "point"
                // stays in host coordinates as the caller gave it.
                XYZ queryPt = scope.PointFromHost(pt);
                SpatialElement found = null;
                if (kind == "room")
                    found = phase != null ? doc.GetRoomAtPoint(queryPt, phase) : doc.GetRoomAtPoint(queryPt);
                else
                    found = phase != null ? doc.GetSpaceAtPoint(queryPt, phase) : doc.GetSpaceAtPoint(queryPt);

                JObject ok = new JObject
                {
                    ["found"] = found != null,
                    ["kind"] = kind,
                    ["point"] = RoomToolsShared.XyzToJson(pt),
                };
                scope.Stamp(ok);
                if (found != null)
                    ok["room"] = RoomToolsShared.SpatialToJson(doc, found, RoomDetail.Complete, scope.IsLink ? scope.ToHost : null);
                else if (kind == "room" && !scope.IsLink && !new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Any())
                    ok["note"] = "This project has no rooms; the rooms are usually in the architect's linked model — pass its linkInstanceId (list_rooms' warnings name it).";
                return (JToken)ok;
            });
        }

        /// <summary>Resolves a user-supplied level identifier — numeric id or name (case-insensitive) — to
        /// the document's Level, or null.</summary>
        private static Level ResolveLevel(Document doc, string want)
        {
            // A numeric string is tried as an element id first. If it does not resolve to a Level,
            // it is matched by name, so a level literally named "123" is still found.
            if (long.TryParse(want, out long id) && doc.GetElement(id.MakeElementId()) is Level byId) return byId;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => string.Equals(RoomToolsShared.SafeName(l), want, StringComparison.OrdinalIgnoreCase));
        }
    }
}
