/*
 * Places up to 50 views and schedules on one sheet in a single call, refusing the whole batch if
 * any item cannot be placed. ExecuteAsync first checks every item against the document and the
 * sheet's current detail numbers, then settles on a layout region. Inside the write scope it
 * records the boxes of everything already on the sheet. Each item is created at the region centre,
 * measured, and moved to a caller-given centre or to the first free spot FindSpot finds. Each
 * placed box joins the shared occupied list, so later items in the same call avoid earlier ones.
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
    /// `PlaceOnSheet` — place views on a sheet, batched, with automatic layout.
    /// </summary>
    internal static class PlaceOnSheetTool
    {
        /// <summary>
        /// The default gap the layout tries to keep between placed items (feet).
        /// </summary>
        private const double DefaultGap = 0.5 / MepCurveShared.InchesPerFoot;

        /// <summary>
        /// The default inset from the title block's sheet outline to the layout region (feet).
        /// </summary>
        private const double DefaultInset = 1.0 / MepCurveShared.InchesPerFoot;

        /// <summary>
        /// The step the layout search moves by, feet (1/4").
        /// </summary>
        private const double Step = 1.0 / 48.0;

        /// <summary>
        /// Runs the `PlaceOnSheet` MCP tool.
        /// </summary>
        /// <param name="args">The validated tool arguments.</param>
        /// <returns>The asynchronous task for the operation.</returns>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpException.InvalidParams, "request is required.");
            // A missing or null sheetId throws at once, before any Revit work; only later
            // placeability problems are gathered into one error.
            long sheetId = args.Value<long?>("sheetId") ?? throw new McpException(McpException.InvalidParams, "sheetId is required.");
            JArray items = args["items"] as JArray;
            if (items == null || items.Count == 0) throw new McpException(McpException.InvalidParams, "items is required: [{viewId, center?, viewportTypeId?, detailNumber?, rotation?}, ...].");
            // The 50-item cap is checked before any document access, so an oversized batch costs
            // nothing.
            if (items.Count > 50) throw new McpException(McpException.InvalidParams, "items: at most 50 per call.");
            // When ReadNamedLength gives null, DefaultGap applies; the gap is used only by
            // FindSpot, not by the overlap test for caller-given centres.
            double gap = ArgParse.ReadNamedLength(args, "gap") ?? DefaultGap;
            // Everything that touches the document runs inside the callback handed to
            // RevitDispatcher.RunAsync, whose task is what this method returns.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                ViewSheet sheet = SheetShared.RequireSheet(doc, sheetId, "sheetId");
                Dictionary<ElementId, List<ViewToolsShared.Placement>> placements = ViewToolsShared.PlacementMap(doc);

                // Validate every item first; a bad item fails the whole call before anything changes.
                var plan = new List<(JObject Item, View View, bool IsSchedule)>();
                var problems = new JArray();
                var seenViews = new HashSet<ElementId>();
                // Detail numbers already on the sheet, each mapped to the id of the viewport
                // holding it; used to reject requested numbers that collide.
                Dictionary<string, long> usedDetailNumbers = PlaceOnSheetTool.DetailNumbers(doc, sheet);
                // Requested detail numbers seen so far in this call; case-insensitive like the
                // sheet map, so "A1" and "a1" count as the same number.
                var reserved = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < items.Count; i++)
                {
                    // Malformed items throw immediately rather than being gathered into problems,
                    // so the caller sees the first shape error only.
                    JObject item = items[i] as JObject ?? throw new McpException(McpException.InvalidParams, $"items[{i}] must be an object.");
                    long viewId = item.Value<long?>("viewId") ?? throw new McpException(McpException.InvalidParams, $"items[{i}].viewId is required.");
                    View view = ViewToolsShared.RequireView(doc, viewId, $"items[{i}].viewId");
                    if (item["viewportTypeId"] != null) SheetShared.RequireViewportType(doc, item.Value<long>("viewportTypeId"), $"items[{i}].viewportTypeId");
                    // Rotation is parsed here only so an unparseable value fails during
                    // validation; the parsed value is discarded and parsed again at placement.
                    if (item["rotation"] != null) SheetShared.ParseRotation(item.Value<string>("rotation"));
                    // The branches below are exclusive: a schedule skips the duplicate and
                    // CanAddViewToSheet checks, and a sheet is refused before any other test.
                    bool isSchedule = view is ViewSchedule;
                    if (isSchedule)
                    {
                        var vs = (ViewSchedule)view;
                        if (vs.IsTitleblockRevisionSchedule || vs.IsInternalKeynoteSchedule)
                            problems.Add(Problem(i, view, "NotPlaceable",
                                "a revision or keynote schedule that lives in a title block cannot be placed"));
                        if (item["viewportTypeId"] != null || item["detailNumber"] != null)
                            problems.Add(Problem(i, view, "NotAViewport", "a schedule has no viewport type or detail number"));
                    }
                    else if (view is ViewSheet)
                        problems.Add(Problem(i, view, "NotPlaceable", "a sheet cannot be placed on a sheet"));
                    else if (view.ViewType != ViewType.Legend && !seenViews.Add(view.Id))
                        problems.Add(Problem(i, view, "DuplicateItem", "listed twice; a view can be placed once"));
                    else if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    {
                        // Say where it already is and how its placementId connects to the tools that need one.
                        JArray existing = ViewToolsShared.PlacementsJson(doc, placements, view.Id);
                        // AlreadyOnSheet is reported only when the view has an existing placement
                        // and is not a legend; otherwise Revit's refusal is reported as
                        // NotPlaceable.
                        problems.Add(existing.Count > 0 && view.ViewType != ViewType.Legend
                            ? Problem(i, view, "AlreadyOnSheet",
                                $"already on sheet {existing[0]["sheetNumber"]} (placementId {existing[0]["placementId"]}); a view can be on one sheet only — edit_views op duplicate it, or edit_sheets op viewports sheetId to move it")
                            : Problem(i, view, "NotPlaceable",
                                "Revit refuses it (a view that shows nothing cannot be placed, nor can a browser or system view)"));
                    }
                    // Schedules are skipped here because a schedule with a detailNumber was
                    // already reported as NotAViewport above.
                    if (!isSchedule && item["detailNumber"] != null)
                    {
                        string detailNumber = item.Value<string>("detailNumber");
                        // Whitespace-only numbers are refused; an empty number is not reserved, so
                        // it cannot clash with later items.
                        if (string.IsNullOrWhiteSpace(detailNumber))
                            problems.Add(Problem(i, view, "DetailNumberRejected", "detailNumber is empty"));
                        else if (!reserved.Add(detailNumber))
                            problems.Add(Problem(i, view, "DuplicateDetailNumber",
                                $"detail number '{detailNumber}' is given to more than one item; detail numbers are unique on a sheet"));
                        else if (usedDetailNumbers.TryGetValue(detailNumber, out long usedBy))
                        {
                            // The reply carries the conflicting placement's id so the caller can
                            // renumber that viewport instead.
                            var p = Problem(i, view, "DetailNumberInUse", $"detail number '{detailNumber}' is already used on sheet {sheet.SheetNumber} (placementId {usedBy}); renumber that one with edit_sheets op viewports, or pick another");
                            p["usedByPlacementId"] = usedBy;
                            problems.Add(p);
                        }
                    }
                    // Every item is added to the plan even when it has problems; the plan is used
                    // only if the problems list stays empty.
                    plan.Add((item, view, isSchedule));
                }
                // One error lists all problems, so a caller can fix every item in a single retry.
                if (problems.Count > 0) throw new McpException(McpException.InvalidParams, $"{problems.Count} item(s) cannot be placed; nothing was placed.",
                    new JObject { ["kind"] = "NotPlaceable", ["problems"] = problems });

                // The layout region: an explicit one, else the sheet's title block outline less the
                // inset, else a default 36x24 sheet.
                var obj = args["region"] as JObject;
                string regionSource;
                double rx0, ry0, rx1, ry1;
                if (obj != null)
                {
                    // Corners may be given in any order; for example min (2,2) and max (0,0) still
                    // yield the region 0..2 by 0..2.
                    XYZ corner1 = ArgParse.ReadPoint(obj["min"] as JObject, "region.min");
                    XYZ corner2 = ArgParse.ReadPoint(obj["max"] as JObject, "region.max");
                    rx0 = System.Math.Min(corner1.X, corner2.X); ry0 = System.Math.Min(corner1.Y, corner2.Y);
                    rx1 = System.Math.Max(corner1.X, corner2.X); ry1 = System.Math.Max(corner1.Y, corner2.Y);
                    regionSource = "region";
                }
                else
                {
                    (double x0, double y0, double x1, double y1)? box = SheetShared.TitleBlockArea(doc, sheet);
                    // The inset shrinks the title block box on all four sides, so the region is
                    // two insets narrower and two insets shorter than the outline.
                    if (box != null)
                    {
                        rx0 = box.Value.x0 + DefaultInset;
                        ry0 = box.Value.y0 + DefaultInset;
                        rx1 = box.Value.x1 - DefaultInset;
                        ry1 = box.Value.y1 - DefaultInset;
                        regionSource = "titleBlock";
                    }
                    else { rx0 = 0; ry0 = 0; rx1 = 3; ry1 = 2; regionSource = "default36x24"; }
                }

                // Counts items flagged as overlapping; it lives outside the write callback, which
                // updates it.
                int outside = 0;
                // The whole placement runs as the callback given to McpWriteScope.Write under the
                // name "Place on sheet", and the callback's JObject becomes the tool's result.
                return McpWriteScope.Write(uiapp, doc, "Place on sheet", () =>
                {
                    // Where things already on the sheet are (world boxes). The layout both avoids and
                    // ADDS to this list, so items placed in this call do not pile on each other.
                    var occupied = new List<(double x0, double y0, double x1, double y1)>();
                    // Viewport boxes from GetBoxOutline are in sheet coordinates, the same space
                    // as the layout region.
                    foreach (ElementId vpId in sheet.GetAllViewports())
                    {
                        if (doc.GetElement(vpId) is Viewport vp)
                        {
                            Outline box = vp.GetBoxOutline();
                            occupied.Add((box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y));
                        }
                    }
                    foreach (ScheduleSheetInstance schedule in SheetShared.ScheduleInstances(doc, sheet))
                    {
                        (double x0, double y0, double x1, double y1)? box = SheetShared.SheetBox(schedule, sheet);
                        // A schedule instance with no box from SheetBox is simply not treated as
                        // an obstacle.
                        if (box != null) occupied.Add(box.Value);
                    }

                    var created = new JArray();
                    // Every new element starts at this point; the real position is decided only
                    // after its size is known.
                    var center = new XYZ((rx0 + rx1) / 2, (ry0 + ry1) / 2, 0);
                    foreach (var entry in plan)
                    {
                        JObject item = entry.Item;
                        View view = entry.View;
                        bool isSchedule = entry.IsSchedule;

                        JObject centerObj = item["center"] as JObject;
                        // A caller-given centre is used exactly; it is not clamped to the region
                        // and skips FindSpot.
                        XYZ desired = centerObj != null ? ArgParse.ReadPoint(centerObj, "center") : null;

                        // Place at the region centre, measure the placed box, then move it where it should go.
                        Element placedEl;
                        (double x0, double y0, double x1, double y1) w;
                        if (isSchedule)
                        {
                            ScheduleSheetInstance si = ScheduleSheetInstance.Create(doc, sheet.Id, view.Id, center);
                            if (item["rotation"] != null) si.Rotation = SheetShared.ParseRotation(item.Value<string>("rotation"));
                            // Regenerating after the rotation is set lets SheetBox measure the
                            // rotated extent rather than the unrotated one.
                            doc.Regenerate();
                            (double x0, double y0, double x1, double y1)? box = SheetShared.SheetBox(si, sheet);
                            // If no box can be measured, a zero-size box at the centre is used, so
                            // FindSpot looks for a free point.
                            w = box ?? (center.X, center.Y, center.X, center.Y);
                            placedEl = si;
                        }
                        else
                        {
                            Viewport vp = Viewport.Create(doc, sheet.Id, view.Id, center);
                            // The type is changed before measuring, since the viewport type can
                            // affect the box outline.
                            if (item["viewportTypeId"] != null) vp.ChangeTypeId(DmExtensions.MakeElementId(item.Value<long>("viewportTypeId")));
                            if (item["rotation"] != null) vp.Rotation = SheetShared.ParseRotation(item.Value<string>("rotation"));
                            if (item["detailNumber"] != null)
                                SheetShared.SetDetailNumber(vp, item.Value<string>("detailNumber"));
                            else if (reserved.Count > 0)
                            {
                                // Revit may hand this viewport a detail number that a later item in this call
                                // has reserved — mint around those reservations, and any sheet-held number, too.
                                string given = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                                // Only a Revit-assigned number that a reservation in this call
                                // will later need is replaced; other assigned numbers are kept.
                                if (given != null && reserved.Contains(given))
                                {
                                    // Re-read after each placement so numbers given to viewports
                                    // earlier in this call are also avoided.
                                    Dictionary<string, long> held = PlaceOnSheetTool.DetailNumbers(doc, sheet);
                                    int number = 1;
                                    while (reserved.Contains(number.ToString()) || held.ContainsKey(number.ToString())) number++;
                                    SheetShared.SetDetailNumber(vp, number.ToString());
                                }
                            }
                            // The box is measured only after type, rotation and detail number are
                            // set, so it matches the viewport as placed.
                            doc.Regenerate();
                            Outline box = vp.GetBoxOutline();
                            w = (box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y);
                            placedEl = vp;
                        }

                        // Width and height come from the measured box, which includes any rotation
                        // and viewport title.
                        double width = w.x1 - w.x0, height = w.y1 - w.y0;
                        bool autoPlaced = centerObj == null;
                        bool fits = true;
                        XYZ spot = desired;
                        if (autoPlaced)
                        {
                            spot = FindSpot(rx0, ry0, rx1, ry1, width, height, occupied, gap);
                            // When nothing fits, the item stays at the region centre and is
                            // counted as overlapping.
                            if (spot == null) { fits = false; spot = center; } // left at the region centre, flagged
                        }
                        // Offset moves the box centre onto the spot; for example box
                        // (1,0.5)-(2,1.5) with spot (0.5,1.75) gives offset (-1,0.75).
                        var offset = new XYZ(spot.X - (w.x0 + w.x1) / 2, spot.Y - (w.y0 + w.y1) / 2, 0);

                        // Move the placed box's centre onto the chosen spot.
                        if (!offset.IsZeroLength()) ElementTransformUtils.MoveElement(doc, placedEl.Id, offset);
                        // The moved box is computed from the measured one plus the offset rather
                        // than re-measured.
                        var nb = (w.x0 + offset.X, w.y0 + offset.Y, w.x1 + offset.X, w.y1 + offset.Y);
                        // An item at a caller-given center is flagged when it lands on something already there.
                        if (!autoPlaced) fits = !occupied.Any(r => Overlaps((nb.Item1, nb.Item2, nb.Item3, nb.Item4), r, 0));

                        // Added even when it overlaps, so later auto-placed items still steer
                        // clear of it.
                        occupied.Add(nb); // the next item's layout avoids this one, too
                        if (!fits) outside++;
                        doc.Regenerate();
                        // The second regeneration makes the reported JSON reflect the moved
                        // position.
                        JObject row = placedEl is Viewport pvp ? SheetShared.ViewportJson(doc, pvp) : SheetShared.ScheduleInstanceJson(doc, (ScheduleSheetInstance)placedEl, sheet);
                        row["autoPlaced"] = autoPlaced;
                        if (!fits) row["overlaps"] = true; // no free space this big left, or the center the caller gave overlaps
                        created.Add(row);
                    }
                    var result = new JObject
                    {
                        ["sheetId"] = sheet.Id.GetIdValue(),
                        ["sheetNumber"] = sheet.SheetNumber,
                        ["layoutRegion"] = SheetShared.Rect(rx0, ry0, rx1, ry1),
                        ["layoutRegionSource"] = regionSource,
                        ["placedCount"] = created.Count,
                        ["placed"] = created,
                    };
                    // Only counts are reported here; each affected row carries its own "overlaps"
                    // flag.
                    if (outside > 0) result["note"] = $"{outside} item(s) overlap something already on the sheet (no free space big enough, or the center you gave). Move them with edit_sheets op viewports, use a smaller view scale, or another sheet.";
                    // Added only when the region came from the title block outline, since then the
                    // layout may cover the title block's own strip.
                    if (regionSource == "titleBlock") result["layoutNote"] = "Auto-layout used the title block's whole outline less 1\"; it cannot see the title block's own info strip. export_view_image of the sheet shows the result; pass region to keep items clear of the strip.";
                    return result;
                });
            });
        }

        /// <summary>
        /// Reads every viewport already on the sheet, for the collision check and the next-free number.
        /// </summary>
        private static Dictionary<string, long> DetailNumbers(Document doc, ViewSheet sheet)
        {
            // Case-insensitive so detail numbers differing only in case map to one entry.
            var map = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in sheet.GetAllViewports())
            {
                // Elements that are not viewports, or have no detail number parameter, yield null
                // and are skipped.
                string number = (doc.GetElement(id) as Viewport)?.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                // If two viewports share a number, the later one overwrites the map entry.
                if (!string.IsNullOrEmpty(number)) map[number] = id.GetIdValue();
            }
            return map;
        }

        /// <summary>
        /// One refused item in diagnostic form.
        /// </summary>
        private static JObject Problem(int index, View view, string kind, string reason) => new JObject
        {
            ["index"] = index,
            ["viewId"] = view.Id.GetIdValue(),
            ["viewName"] = ViewToolsShared.NameOf(view),
            ["kind"] = kind,
            ["reason"] = reason,
        };

        /// <summary>
        /// Whether two (minX, minY, maxX, maxY) rectangles overlap, optionally keeping a gap between them.
        /// </summary>
        private static bool Overlaps((double x0, double y0, double x1, double y1) a, (double x0, double y0, double x1, double y1) b, double gap)
            => a.x0 < b.x1 + gap && b.x0 < a.x1 + gap && a.y0 < b.y1 + gap && b.y0 < a.y1 + gap;

        /// <summary>
        /// Finds a free spot for a w-by-h item in the layout region, keeping the given gap to obstacles.
        /// Scans top-to-bottom, left-to-right in quarter-inch steps; returns null when nothing fits.
        /// </summary>
        private static XYZ FindSpot(double rx0, double ry0, double rx1, double ry1, double w, double h, List<(double x0, double y0, double x1, double y1)> obstacles, double gap)
        {
            // An item larger than the region in either direction can never fit, so the scan is
            // skipped.
            if (w > rx1 - rx0 || h > ry1 - ry0) return null;
            // Top edges move down from the region top in Step increments; the 1e-9 tolerance keeps
            // the last row when repeated subtraction drifts slightly past the region's bottom.
            for (double top = ry1; top - h >= ry0 - 1e-9; top -= Step)
            {
                // Left edges move right from the region's left side, so the first free candidate
                // packs items toward the top-left corner.
                for (double left = rx0; left + w <= rx1 + 1e-9; left += Step)
                {
                    var candidate = (left, top - h, left + w, top);
                    // Returns the candidate's centre; for example region 0..3 by 0..2 with a 1 by
                    // 0.5 item and no obstacles gives (0.5, 1.75).
                    if (!obstacles.Any(o => Overlaps(candidate, o, gap)))
                        return new XYZ(left + w / 2, top - h / 2, 0);
                }
            }
            // Null tells the caller that no gap-respecting position exists in the region.
            return null;
        }
    }
}
