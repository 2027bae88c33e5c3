// Create_Spaces: the "+ create missing spaces" flow. Two modes.
//
// mode 'fromRooms' (default): a Space for every Room in this model (or in a CHOSEN
// linked model - roomIds narrows the set). NewSpace(level, phase, point) places each
// space ON THE ROOM: the room's location point, in the host's coordinates, through the
// link transform. Host levels come from THIS model's ProjectElevation (levels are never
// shared between host and link); when no elevation matches, a level with the room
// level's name is used.
// IDEMPOTENT: a room whose point already has a space (GetSpaceAtPoint hit) is skipped
// and reported. Upper limit comes from the level; offset = the room's unbounded height.
// Name and number are copied from the room unless copyNameAndNumber is false. After,
// reports per new space whether it is ENCLOSED (area 0 = not enclosed - when walls are
// in a LINKED model the link's "Room Bounding" flag must be on, or separation lines
// must be drawn: reported as a note).
//
// mode 'enclosedRegions' over a LEVEL (+ optional viewId): spaces where the walls
// enclose regions. doc.Create.NewSpaces2 then doc.Regenerate, drop any space with
// area 0, report rest. levelId required in this mode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class CreateSpacesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            // The mode is trimmed and matched without regard to case, then rewritten to its exact
            // spelling, so " FROMROOMS " becomes "fromRooms" and every later test can compare
            // exact strings.
            var mode = (args.Value<string>("mode") ?? "fromRooms").Trim();
            if (string.Equals(mode, "fromRooms", StringComparison.OrdinalIgnoreCase)) mode = "fromRooms";
            else if (string.Equals(mode, "enclosedRegions", StringComparison.OrdinalIgnoreCase)) mode = "enclosedRegions";
            if (mode != "fromRooms" && mode != "enclosedRegions")
                throw new McpException(McpErrorCode.InvalidParams, "mode must be 'fromRooms' (default) or 'enclosedRegions'.");

            long? levelId = args.Value<long?>("levelId");
            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            long? viewId = args.Value<long?>("viewId");
            // A roomIds array becomes a set, so duplicate ids collapse into one. Leaving the key
            // out gives null, which means every room is used.
            var roomIds = args["roomIds"] is JArray ids ? new HashSet<long>(ids.Select(x => (long)x)) : null;
            bool copyNames = args.Value<bool?>("copyNameAndNumber") ?? true;
            // This check runs before the work is sent to Revit, so a bad request fails without
            // touching the model.
            if (mode == "enclosedRegions" && !levelId.HasValue)
                throw new McpException(McpErrorCode.InvalidParams, "mode 'enclosedRegions' needs levelId.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The phase is resolved before the modes split, so both modes place their spaces
                // in the same phase.
                var phase = RoomToolsShared.ResolvePhase(doc, args) ?? SpaceShared.LastPhase(doc);
                var hostLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.ProjectElevation).ToList();
                // onlyLevel has a different job in each mode: in 'fromRooms' it only filters, and
                // in 'enclosedRegions' it is the level the regions are searched on.
                Level onlyLevel = null;
                if (levelId.HasValue)
                {
                    onlyLevel = doc.GetElement(levelId.Value.MakeElementId()) as Level
                        ?? throw new McpException(McpErrorCode.NotFound,
                            "levelId " + levelId.Value + " is not a Level (got " + AnnotationShared.Describe(doc, levelId.Value) + ").",
                            new JObject { ["kind"] = "NotALevel" });
                }
                // This branch returns before the link scope is opened, so linkInstanceId, roomIds
                // and copyNameAndNumber play no part in 'enclosedRegions'.
                if (mode == "enclosedRegions")
                    return EnclosedRegions(uiapp, doc, onlyLevel, phase, viewId);

                // Rooms are read from roomDoc, but spaces are created and levels found in doc. xf
                // maps roomDoc coordinates into doc coordinates.
                var scope = LinkScope.Open(doc, linkInstanceId);
                var roomDoc = scope.Doc;
                var xf = scope.ToHost;
                var rooms = new FilteredElementCollector(roomDoc)
                    .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .OfType<Room>().Where(r => roomIds == null || roomIds.Contains(r.Id.GetIdValue())).ToList();
                if (rooms.Count == 0)
                {
                    // The linked-model hint is added only when no link was chosen; with a link
                    // already given it would say nothing new.
                    var linkHint = linkInstanceId == null ? LinksWithRooms(doc) : "";
                    throw new McpException(McpErrorCode.PreconditionFailed,
                        (linkInstanceId != null ? "The linked model has no rooms" + (roomIds != null ? " with those roomIds" : "") + "."
                                                 : "This model has no rooms" + (roomIds != null ? " with those roomIds" : "") + ".")
                        + linkHint + " Or use mode 'enclosedRegions' to place a space in every region its walls enclose.",
                        new JObject { ["kind"] = "NoRooms" });
                }

                return McpWriteScope.Write(uiapp, doc, "Create spaces", () =>
                {
                    var created = new List<(Space space, Room room)>();
                    var skipped = new JArray();
                    // Rooms are processed in number order, with a null number counted as an empty
                    // string. The spaces and skipped rows come out in that same order.
                    foreach (var room in McpSort.ByName(rooms, r => r.Number ?? ""))
                    {
                        var row = new JObject
                        {
                            ["roomId"] = room.Id.GetIdValue(), ["roomName"] = room.Name,
                            ["roomNumber"] = room.Number
                        };
                        // A room with no point location or with no positive area yields no space
                        // and is reported with this reason.
                        if (!(room.Location is LocationPoint lp) || room.Area <= 0)
                        { row["reason"] = "room not placed or not enclosed"; skipped.Add(row); continue; }
                        var p = xf.OfPoint(lp.Point);
                        var roomLevel = roomDoc.GetElement(room.LevelId) as Level;
                        // The level elevation goes through the link transform, so a vertical shift
                        // of the link carries over. For example, a link level at 10.0 with the
                        // link raised 0.5 gives z = 10.5, which matches a host level at 10.52
                        // because the difference of 0.02 is under the 0.1 tolerance (internal
                        // feet). Without a room level, the room point's own Z is used.
                        double z = roomLevel != null ? xf.OfPoint(new XYZ(0, 0, roomLevel.ProjectElevation)).Z : p.Z;
                        var lvl = hostLevels.FirstOrDefault(l => Math.Abs(l.ProjectElevation - z) < 0.1)
                                  ?? hostLevels.FirstOrDefault(l => roomLevel != null
                                      && string.Equals(l.Name, roomLevel.Name, StringComparison.OrdinalIgnoreCase));
                        // Rooms that map to another level, or to no level at all, are dropped
                        // without a skipped row when levelId is set, so skippedCount leaves them
                        // out.
                        if (onlyLevel != null && lvl?.Id != onlyLevel.Id) continue; // levelId can FILTER
                        if (lvl == null)
                        { row["reason"] = "no level in this model at the room's level elevation ("
                                          + McpUnits.Inv(McpGeom.Len(z)) + " " + McpUnits.LengthSymbol + ")";
                          skipped.Add(row); continue; }

                        // The probe sits one foot above the level rather than on it, so it falls
                        // inside any space that rises from that level.
                        var existing = doc.GetSpaceAtPoint(new XYZ(p.X, p.Y, lvl.ProjectElevation + 1), phase);
                        if (existing != null)
                        { row["reason"] = "a space is already there";
                          row["existingSpaceId"] = existing.Id.GetIdValue();
                          row["existingSpaceName"] = existing.Name; skipped.Add(row); continue; }
                        // ON the room's placed point, in host coordinates.
                        var space = doc.Create.NewSpace(lvl, phase, new UV(p.X, p.Y));
                        // The upper limit is the space's own level. The offset takes the room's
                        // unbounded height only when that height is positive, and otherwise keeps
                        // the space's default.
                        try { space.UpperLimit = lvl; space.LimitOffset = room.UnboundedHeight > 0 ? room.UnboundedHeight : space.LimitOffset; } catch { }
                        // The name comes from the room's ROOM_NAME parameter and falls back to
                        // room.Name when that parameter gives null. Each Set is wrapped on its
                        // own, so a failed name does not stop the number from being set.
                        if (copyNames)
                        {
                            try { space.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name); } catch { }
                            try { space.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(room.Number); } catch { }
                        }
                        created.Add((space, room));
                    }
                    // Regenerating here brings each new space's area up to date before SpaceJson
                    // reads it; that area decides whether the space counts as enclosed.
                    doc.Regenerate();
                    var list = new JArray();
                    int notEnclosed = 0;
                    foreach (var (space, fromRoom) in created)
                    {
                        var json = SpaceShared.SpaceJson(doc, space, false, false);
                        json["fromRoomId"] = fromRoom.Id.GetIdValue();
                        // Each space reported as not enclosed is counted, and any count above zero
                        // adds the note below.
                        if (!(bool)json["enclosed"]) notEnclosed++;
                        list.Add(json);
                    }
                    var result = new JObject
                    {
                        ["mode"] = "fromRooms", ["phaseId"] = phase.Id.GetIdValue(), ["phaseName"] = phase.Name,
                        ["createdCount"] = list.Count, ["skippedCount"] = skipped.Count,
                        ["spaces"] = list, ["skipped"] = skipped
                    };
                    // linkInstanceId is echoed only when a link was chosen, so host-model results
                    // carry no such key.
                    if (linkInstanceId.HasValue) result["linkInstanceId"] = linkInstanceId.Value;
                    if (notEnclosed > 0)
                        result["note"] = notEnclosed + " space(s) came out NOT ENCLOSED (area 0): nothing in THIS model bounds them. "
                            + "When the walls are in a " + "linked model, the link's type must have Room Bounding checked (Revit: select the link > Edit Type > Room Bounding), after which the spaces enclose themselves; or draw space separation lines.";
                    return result;
                });
            });
        }

        // Rooms in the model's LINKED documents: the hint when the host has no rooms.
        static string LinksWithRooms(Document doc)
        {
            // One entry is built per link instance whose document is loaded and holds at least one
            // room.
            var bits = new List<string>();
            foreach (var li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = null;
                // A link whose document cannot be read, or comes back null, is passed over
                // quietly, so a hint is still built from the others.
                try { ld = li.GetLinkDocument(); } catch { }
                if (ld == null) continue;
                var rooms = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().GetElementCount();
                if (rooms > 0) bits.Add("'" + ld.Title + "' (linkInstanceId " + li.Id.GetIdValue() + ", " + rooms + " rooms)");
            }
            // An empty string is returned when no link holds rooms, so joining it into the error
            // message adds nothing.
            return bits.Count == 0 ? ""
                : " Rooms are in the linked model " + string.Join(", ", bits) + ": pass that linkInstanceId.";
        }

        static JObject EnclosedRegions(UIApplication uiapp, Document doc, Level level, Phase phase, long? viewId)
        {
            ViewPlan view;
            if (viewId.HasValue)
            {
                view = doc.GetElement(viewId.Value.MakeElementId()) as ViewPlan
                    ?? throw new McpException(McpErrorCode.NotFound, "viewId " + viewId.Value + " is not a plan view.",
                        new JObject { ["kind"] = "NotAView" });
            }
            else
            {
                // With no viewId given, the first non-template plan view generated from the level
                // is used. Floor plans sort ahead of other plan types, such as ceiling plans, by
                // the 0/1 key.
                view = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.GenLevel?.Id == level.Id)
                    .OrderBy(v => v.ViewType == ViewType.FloorPlan ? 0 : 1).FirstOrDefault()
                    ?? throw new McpException(McpErrorCode.PreconditionFailed,
                        "Level '" + level.Name + "' has no plan view to place spaces in; pass viewId or create a plan view first.",
                        new JObject { ["kind"] = "NoPlanView" });
            }

            return McpWriteScope.Write(uiapp, doc, "Create spaces", () =>
            {
                // A null result from NewSpaces2 is treated as an empty list, so the steps below
                // still run and report zero spaces.
                var before = doc.Create.NewSpaces2(level, phase, view) ?? new List<ElementId>();
                // Regenerating brings areas up to date; before this, a new space's area may not
                // yet reflect its bounds.
                doc.Regenerate();
                // Any new space whose area is not positive is collected for removal; the negated
                // test also catches a NaN area. Ids that no longer resolve to a Space are not
                // collected.
                var failed = before.Where(id => doc.GetElement(id) is Space s && !(s.Area > 0)).ToList();
                if (failed.Count > 0)
                {
                    // The removed spaces are deleted inside the same write scope, and the second
                    // Regenerate brings the model up to date after the deletion.
                    doc.Delete(failed);
                    doc.Regenerate();
                }
                var created = new JArray();
                // Only the ids that were kept and still resolve to a Space are reported.
                foreach (var id in before.Except(failed))
                    if (doc.GetElement(id) is Space s)
                        created.Add(SpaceShared.SpaceJson(doc, s, false, false));
                var result = new JObject
                {
                    ["mode"] = "enclosedRegions", ["levelId"] = level.Id.GetIdValue(), ["viewId"] = view.Id.GetIdValue(),
                    ["phaseId"] = phase.Id.GetIdValue(),
                    ["createdCount"] = created.Count, ["spaces"] = created
                };
                // The removed count appears only when at least one space was deleted.
                if (failed.Count > 0) result["redundantRemovedCount"] = failed.Count;
                // The note is written whenever nothing remains, whether NewSpaces2 found nothing
                // or every space it made was removed.
                if (created.Count == 0)
                {
                    result["note"] = "No new region was found: every enclosed region already has " +
                        "a space, or nothing in this model encloses one (walls in a linked model " +
                        "need Room Bounding checked on the link's type).";
                }
                return result;
            });
        }
    }
}
