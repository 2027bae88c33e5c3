/*
 * Looks up sheets, title-block types, viewport types and revisions by numeric id, and throws
 * McpException with a "kind" tag when the id is missing or names the wrong sort of element. It
 * builds the JSON that describes a sheet's title blocks, viewports and schedule placements, using
 * sheet-space boxes from SheetBox, which returns null rather than throwing. Rotation and
 * revision-visibility enums map to lowercase names, and the parse methods read them back ignoring
 * case and surrounding spaces. SetDetailNumber checks the other viewports on the same sheet before
 * it writes. Every member is static and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// Shared helpers for the sheet tools: null-or-throw lookups, the geometry JSON (title-block areas, viewports,
    /// schedule instances) and the revision helpers.
    internal static class SheetShared
    {
        public static ViewSheet RequireSheet(Document doc, long id, string argName)
        {
            // A missing id gives null here, so the message reports "no such element" instead of a
            // type name.
            var e = doc.GetElement(DmExtensions.MakeElementId(id));
            return e as ViewSheet ?? throw new McpException(McpErrorCodes.NotFound,
                $"{argName} {id} is not a sheet (got {e?.GetType().Name ?? "no such element"}).",
                new JObject { ["kind"] = "NotASheet" });
        }

        /// <summary>
        /// The collector is scoped to the sheet's own id, so only title-block instances visible in
        /// that sheet are returned, never their types; a sheet without one gives an empty list.
        /// </summary>
        public static List<FamilyInstance> TitleBlocks(Document doc, ViewSheet sheet)
            => new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>().ToList();

        public static FamilySymbol RequireTitleBlockType(Document doc, long id, string argName)
        {
            var t = doc.GetElement(DmExtensions.MakeElementId(id)) as FamilySymbol;
            // The null check covers both an id that isn't a FamilySymbol (the cast gives null),
            // such as a placed title-block instance, and a symbol with no category.
            if (t?.Category == null || t.Category.GetBuiltInCategory() != BuiltInCategory.OST_TitleBlocks)
                throw new McpException(McpErrors.InvalidParams,
                    $"{argName} {id} is not a title block type (describe_sheet lists titleBlockTypes).",
                    new JObject { ["kind"] = "NotATitleBlockType" });
            return t;
        }

        /// <summary>
        /// Family name and type name are passed to McpSort.ByName as the sort keys, and only types
        /// are collected, not placed instances.
        /// </summary>
        public static List<FamilySymbol> TitleBlockTypes(Document doc)
            => McpSort.ByName(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                .OfType<FamilySymbol>(), s => s.FamilyName, s => ViewToolsShared.NameOf(s));

        /// <summary>
        /// Viewport types are recognised by carrying the show-label parameter. A null element fails
        /// the type test first, so no parameter lookup is made on null.
        /// </summary>
        public static bool IsViewportType(Element e)
            => e is ElementType && e.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL) != null;

        /// <summary>
        /// Scans every ElementType in the document and keeps those passing IsViewportType.
        /// </summary>
        public static List<ElementType> ViewportTypes(Document doc)
            => McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>().Where(IsViewportType),
                t => ViewToolsShared.NameOf(t));

        /// <summary>
        /// Z is dropped. The corners are stored as given and not reordered, so callers must pass
        /// the minimum first.
        /// </summary>
        public static JObject Rect(double x0, double y0, double x1, double y1) => new JObject
        {
            ["min"] = McpGeom.Point2D(new XYZ(x0, y0, 0)),
            ["max"] = McpGeom.Point2D(new XYZ(x1, y1, 0)),
        };

        /// Sheet-space bounding box (feet), or null if unavailable.
        public static (double X0, double Y0, double X1, double Y1)? SheetBox(Element e, View sheet)
        {
            BoundingBoxXYZ b = null;
            // Any exception from the bounding-box query is swallowed and treated the same as no
            // box.
            try { b = e.get_BoundingBox(sheet); } catch { }
            return b == null ? (ValueTuple<double, double, double, double>?)null
                : (b.Min.X, b.Min.Y, b.Max.X, b.Max.Y);
        }

        /// Union of title-block boxes on the sheet, or null when it has none.
        public static (double X0, double Y0, double X1, double Y1)? TitleBlockArea(Document doc, ViewSheet sheet)
        {
            (double X0, double Y0, double X1, double Y1)? area = null;
            foreach (var tb in TitleBlocks(doc, sheet))
            {
                // Title blocks without a box are skipped, so a sheet whose title blocks all lack
                // boxes still returns null.
                var b = SheetBox(tb, sheet);
                if (b == null) continue;
                // Grows the union corner by corner; boxes (0,0)-(3,2) and (2.5,-0.5)-(4,1) give
                // (0,-0.5)-(4,2).
                area = area == null ? b
                    : (Math.Min(area.Value.X0, b.Value.X0), Math.Min(area.Value.Y0, b.Value.Y0),
                       Math.Max(area.Value.X1, b.Value.X1), Math.Max(area.Value.Y1, b.Value.Y1));
            }
            return area;
        }

        /// <summary>
        /// Any value other than the two rotations maps to "none".
        /// </summary>
        public static string ViewportRotationName(ViewportRotation r) => r == ViewportRotation.Clockwise ? "clockwise"
            : r == ViewportRotation.Counterclockwise ? "counterclockwise" : "none";

        public static ViewportRotation ParseRotation(string s)
        {
            // Null becomes empty and falls to the error. " Clockwise " is accepted, but the
            // message echoes the raw input.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "none": return ViewportRotation.None;
                case "clockwise": return ViewportRotation.Clockwise;
                case "counterclockwise": return ViewportRotation.Counterclockwise;
                default: throw new McpException(McpErrors.InvalidParams,
                    $"rotation '{s}' is not none, clockwise or counterclockwise.");
            }
        }

        public static ElementType RequireViewportType(Document doc, long id, string argName)
        {
            var t = doc.GetElement(DmExtensions.MakeElementId(id)) as ElementType;
            // A missing id or a non-type gives t null, which IsViewportType rejects without
            // dereferencing it.
            if (!IsViewportType(t))
                throw new McpException(McpErrors.InvalidParams,
                    $"{argName} {id} is not a viewport type (describe_sheet lists viewportTypes).",
                    new JObject { ["kind"] = "NotAViewportType" });
            return t;
        }

        /// Detail numbers are unique on a sheet: refuse (and name the holder) rather than let Revit reject it.
        public static void SetDetailNumber(Viewport vp, string number)
        {
            var doc = vp.Document;
            var sheet = doc.GetElement(vp.SheetId) as ViewSheet;
            // When the viewport's sheet can't be resolved, the uniqueness check is skipped and
            // only Revit's own check in Set applies.
            if (sheet != null)
                foreach (var id in sheet.GetAllViewports())
                {
                    // Skipping the viewport itself lets a placement be given its current number
                    // again without a false conflict.
                    if (id == vp.Id || !(doc.GetElement(id) is Viewport other)) continue;
                    // The comparison ignores case, so "a1" collides with "A1". The error carries
                    // the holder's placementId so the caller can act on it.
                    if (string.Equals(other.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString(),
                        number, StringComparison.OrdinalIgnoreCase))
                        throw new McpException(McpErrors.InvalidParams,
                            $"Detail number '{number}' is already used on sheet {sheet.SheetNumber} by '{ViewToolsShared.NameOf(doc.GetElement(other.ViewId))}' (placementId {other.Id.GetIdValue()}). Nothing was changed.",
                            new JObject { ["kind"] = "DetailNumberInUse", ["placementId"] = other.Id.GetIdValue() });
                }
            var p = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
            // Any exception from the write is rewrapped as an invalid-params error that keeps
            // Revit's message.
            try { p.Set(number); }
            catch (Exception ex)
            {
                throw new McpException(McpErrors.InvalidParams,
                    $"Could not set detail number '{number}': {ex.Message} (detail numbers must be unique on a sheet).",
                    new JObject { ["kind"] = "DetailNumberRejected" });
            }
        }

        public static JObject ViewportJson(Document doc, Viewport vp)
        {
            var view = doc.GetElement(vp.ViewId) as View;
            // The outline comes from the viewport box on the sheet, and center from GetBoxCenter,
            // both in sheet coordinates.
            var box = vp.GetBoxOutline();
            var j = new JObject
            {
                ["placementId"] = vp.Id.GetIdValue(),
                ["kind"] = "viewport",
                ["viewId"] = vp.ViewId.GetIdValue(),
                ["viewName"] = ViewToolsShared.NameOf(view),
                ["viewType"] = view?.ViewType.ToString(),
                ["center"] = McpGeom.Point2D(vp.GetBoxCenter()),
                ["outline"] = Rect(box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y),
                ["viewportTypeId"] = vp.GetTypeId().GetIdValue(),
                ["viewportTypeName"] = ViewToolsShared.NameOf(doc.GetElement(vp.GetTypeId())),
                ["detailNumber"] = McpJson.StrOrNull(() => vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString()),
                ["rotation"] = ViewportRotationName(vp.Rotation)
            };
            // Scale is added only when the view exists and its scale is positive; a read that
            // throws leaves the key out.
            try { if (view != null && view.Scale > 0) j["scale"] = view.Scale; } catch { }
            return j;
        }

        public static JObject ScheduleInstanceJson(Document doc, ScheduleSheetInstance si, View sheet)
        {
            var j = new JObject
            {
                ["placementId"] = si.Id.GetIdValue(),
                ["kind"] = "schedule",
                ["viewId"] = si.ScheduleId.GetIdValue(),
                ["viewName"] = ViewToolsShared.NameOf(doc.GetElement(si.ScheduleId)),
                ["viewType"] = "Schedule",
                ["rotation"] = ViewportRotationName(si.Rotation)
            };
            // Schedule placements take center and outline from SheetBox; box (1,2)-(3,6) gives
            // center (2,4). Both keys are omitted when no box is available.
            var b = SheetBox(si, sheet);
            if (b.HasValue)
            {
                j["center"] = McpGeom.Point2D(new XYZ((b.Value.X0 + b.Value.X1) / 2, (b.Value.Y0 + b.Value.Y1) / 2, 0));
                j["outline"] = Rect(b.Value.X0, b.Value.Y0, b.Value.X1, b.Value.Y1);
            }
            return j;
        }

        /// <summary>
        /// Revision schedules that belong to title blocks are excluded, leaving only schedules
        /// placed on the sheet.
        /// </summary>
        public static List<ScheduleSheetInstance> ScheduleInstances(Document doc, ViewSheet sheet)
            => new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Where(s => !s.IsTitleblockRevisionSchedule).ToList();

        public static JObject SheetSummary(Document doc, ViewSheet sheet)
        {
            var j = new JObject
            {
                ["sheetId"] = sheet.Id.GetIdValue(),
                ["sheetNumber"] = McpJson.StrOrNull(() => sheet.SheetNumber),
                ["name"] = McpJson.StrOrNull(() => sheet.Name)
            };
            // Each title block gets its instance and type ids; the outline key appears only when
            // SheetBox finds a box.
            var tbs = new JArray();
            foreach (var tb in TitleBlocks(doc, sheet))
            {
                var o = new JObject
                {
                    ["titleBlockId"] = tb.Id.GetIdValue(),
                    ["titleBlockTypeId"] = tb.Symbol?.Id.GetIdValue(),
                    ["familyName"] = McpJson.StrOrNull(() => tb.Symbol?.FamilyName),
                    ["typeName"] = McpJson.StrOrNull(() => tb.Symbol?.Name)
                };
                var b = SheetBox(tb, sheet);
                if (b.HasValue) o["outline"] = Rect(b.Value.X0, b.Value.Y0, b.Value.X1, b.Value.Y1);
                tbs.Add(o);
            }
            j["titleBlocks"] = tbs;
            return j;
        }

        /// <summary>
        /// Uses the same sorted list as TitleBlockTypes, so ids here are valid input for
        /// RequireTitleBlockType.
        /// </summary>
        public static JArray TitleBlockTypesJson(Document doc)
            => new JArray(TitleBlockTypes(doc).Select(s => (JToken)new JObject
            {
                ["id"] = s.Id.GetIdValue(),
                ["familyName"] = s.FamilyName,
                ["typeName"] = ViewToolsShared.NameOf(s)
            }).ToArray());

        /// <summary>
        /// Uses the sorted ViewportTypes list, so these ids pass RequireViewportType.
        /// </summary>
        public static JArray ViewportTypesJson(Document doc)
            => new JArray(ViewportTypes(doc).Select(t => (JToken)new JObject
            {
                ["id"] = t.Id.GetIdValue(),
                ["name"] = ViewToolsShared.NameOf(t)
            }).ToArray());

        /// File-system forbidden characters become '_'.
        public static string SafeFileName(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            // The invalid set comes from the running platform; on Windows "A/B: plan." becomes
            // "A_B_ plan." before trimming.
            var chars = (s ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray();
            // Trailing dots are stripped after the spaces, so "A_B_ plan." ends as "A_B_ plan".
            var name = new string(chars).Trim().TrimEnd('.');
            // Null, empty or all-dots-and-spaces input ends up empty and falls back to "export".
            return name.Length == 0 ? "export" : name;
        }

        // ---------------- revisions ----------------

        public static JObject RevisionJson(Document doc, Revision r)
        {
            // Text fields go through McpJson.StrOrNull; the date is kept as the revision's own
            // string.
            var j = new JObject
            {
                ["revisionId"] = r.Id.GetIdValue(),
                ["sequence"] = r.SequenceNumber,
                ["revisionNumber"] = McpJson.StrOrNull(() => r.RevisionNumber),
                ["description"] = McpJson.StrOrNull(() => r.Description),
                ["date"] = McpJson.StrOrNull(() => r.RevisionDate),
                ["issuedBy"] = McpJson.StrOrNull(() => r.IssuedBy),
                ["issuedTo"] = McpJson.StrOrNull(() => r.IssuedTo),
                ["issued"] = r.Issued,
                ["visibility"] = VisibilityName(r.Visibility)
            };
            try
            {
                // The numbering name is added only when the sequence element resolves, and any
                // failure just leaves the key out.
                var seq = doc.GetElement(r.RevisionNumberingSequenceId);
                if (seq != null) j["numbering"] = ViewToolsShared.NameOf(seq);
            }
            catch { }
            return j;
        }

        /// <summary>
        /// Anything but Hidden or TagVisible maps to "cloudAndTagVisible". ParseVisibility
        /// lowercases its input, so these names parse back.
        /// </summary>
        public static string VisibilityName(RevisionVisibility v)
            => v == RevisionVisibility.Hidden ? "hidden" : v == RevisionVisibility.TagVisible ? "tagVisible" : "cloudAndTagVisible";

        public static RevisionVisibility ParseVisibility(string s)
        {
            // Null becomes empty and falls to the error; case and surrounding spaces are ignored.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "hidden": return RevisionVisibility.Hidden;
                case "tagvisible": return RevisionVisibility.TagVisible;
                case "cloudandtagvisible": return RevisionVisibility.CloudAndTagVisible;
                default: throw new McpException(McpErrors.InvalidParams,
                    $"visibility '{s}' is not hidden, tagVisible or cloudAndTagVisible.");
            }
        }

        /// The sheets a view sits on.
        public static List<ViewSheet> SheetsShowing(Document doc, View view)
        {
            // A sheet counts as showing itself. Other views are matched only through Viewport
            // elements, so a view placed on no sheet gives an empty list.
            if (view is ViewSheet sh) return new List<ViewSheet> { sh };
            return new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(vp => vp.ViewId == view.Id)
                .Select(vp => doc.GetElement(vp.SheetId) as ViewSheet).Where(s => s != null).ToList();
        }

        public static Revision RequireRevision(Document doc, long id, string argName)
        {
            var r = doc.GetElement(DmExtensions.MakeElementId(id)) as Revision;
            // A missing id and a non-revision element both end up here with the same error.
            if (r == null)
                throw new McpException(McpErrors.InvalidParams,
                    $"{argName} {id} is not a revision (list_revisions lists them).",
                    new JObject { ["kind"] = "NotARevision" });
            return r;
        }
    }
}
