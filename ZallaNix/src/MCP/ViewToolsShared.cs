/*
 * Helpers shared by the view and sheet tools, each reporting failures as McpException with a kind
 * in its data. They look up and validate views, rename elements, assign templates, find view
 * family types, and convert enum values to and from camelCase names. The box helpers share Corners
 * and Hull to move boxes between a local transform and model coordinates. PlacementMap indexes
 * every sheet placement once, and PlacementsJson reads that map for one view at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>View lookups, names, boxes and sheet placements shared by the view and sheet tools.</summary>
    internal static class ViewToolsShared
    {
        /// <summary>Where a view is placed: the sheet, and the viewport (or schedule instance) holding it.</summary>
        internal sealed class Placement
        {
            /// <summary>
            /// PlacementId is the Viewport id or the ScheduleSheetInstance id, depending on how the
            /// view was placed.
            /// </summary>
            public ElementId SheetId, PlacementId;
        }

        /// <summary>
        /// Treats both null and InvalidElementId as invalid.
        /// </summary>
        public static bool IsValidId(ElementId id) => id != null && id != ElementId.InvalidElementId;

        /// <summary>The element's name, or null when there is none or it cannot be read.</summary>
        public static string NameOf(Element e)
        {
            // Any exception from the Name getter becomes null, as does a null element.
            try { return e?.Name; } catch { return null; }
        }

        /// <summary>{id, name} of an element, or null.</summary>
        public static JObject IdName(Element e) => e == null ? null : new JObject { ["id"] = e.Id.GetIdValue(), ["name"] = NameOf(e) };

        /// <summary>The view with this id; a view template only when allowed.</summary>
        public static View RequireView(Document doc, long id, string what, bool allowViewTemplate = false)
        {
            // A missing id or a non-view element gives NotFound with a list_views hint. A template
            // gives InvalidParams unless allowViewTemplate is true.
            View v = doc.GetElement(id.MakeElementId()) as View
                ?? throw new McpException(McpErrorCodes.NotFound, what + " " + id + " is not a view (list_views).",
                    new JObject { ["kind"] = "NotAView", ["id"] = id });
            if (v.IsTemplate && !allowViewTemplate)
                throw new McpException(McpErrorCodes.InvalidParams, what + " " + id + " ('" + NameOf(v) + "') is a view template, not a view.",
                    new JObject { ["kind"] = "ViewIsTemplate", ["id"] = id });
            return v;
        }

        /// <summary>Renames a view or type; an empty or taken name is refused.</summary>
        public static void SetName(Element e, string name)
        {
            // A blank name is refused before anything changes, and a non-blank name is trimmed
            // before it is set.
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "name must not be empty.", new JObject { ["kind"] = "EmptyName" });
            try { e.Name = name.Trim(); }
            catch (Exception ex) when (!(ex is McpException))
            {
                throw new McpException(McpErrorCodes.InvalidParams, "Revit refused the name '" + name.Trim() + "': " + ex.Message,
                    new JObject { ["kind"] = "NameRejected" });
            }
        }

        /// <summary>Assigns a view template, refusing an id that is no template.</summary>
        public static void AssignTemplate(Document doc, View v, ElementId templateId)
        {
            // The pattern fails for a missing element and for a non-View alike, so both are
            // reported as not a view template.
            if (!(doc.GetElement(templateId) is View t) || !t.IsTemplate)
                throw new McpException(McpErrorCodes.InvalidParams, "viewTemplateId " + templateId.GetIdValue() + " is not a view template.",
                    new JObject { ["kind"] = "NotAViewTemplate" });
            v.ViewTemplateId = templateId;
        }

        // ---- view family types -------------------------------------------------------

        public static IEnumerable<ViewFamilyType> TypesOf(Document doc, params ViewFamily[] families) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(t => families.Contains(t.ViewFamily));

        /// <summary>A view family type of one of <paramref name="families"/>, by id or else by name.</summary>
        public static ViewFamilyType ResolveViewFamilyType(Document doc, ViewFamily[] families, long? id, string name)
        {
            // The list is materialised once, so the lookup and the error listing see the same
            // types.
            List<ViewFamilyType> types = TypesOf(doc, families).ToList();
            // When an id is given, the name is ignored. Names compare case-insensitively after
            // trimming.
            ViewFamilyType hit = id != null
                ? types.FirstOrDefault(t => t.Id.GetIdValue() == id.Value)
                : types.FirstOrDefault(t => string.Equals(NameOf(t), name?.Trim(), StringComparison.OrdinalIgnoreCase));
            // The message lists the type names sorted, while the available array keeps collector
            // order.
            return hit ?? throw new McpException(McpErrorCodes.NotFound,
                "No " + string.Join("/", families) + " view type " + (id != null ? "with id " + id : "named '" + name + "'") + ". Types: "
                + string.Join(", ", McpSort.Names(types.Select(NameOf))) + ".",
                new JObject { ["kind"] = "ViewFamilyTypeNotFound", ["available"] = new JArray(types.Select(NameOf)) });
        }

        // ---- enum names -----------------------------------------------------------------

        private static string Camel(string s) => string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Accepts either the display name from nameOf or the enum's own name, ignoring case. For
        /// example, "hiddenLine" and "HLR" both give DisplayStyle.HLR.
        /// </summary>
        private static T ParseName<T>(string text, string what, Func<T, string> nameOf) where T : struct, Enum
        {
            // Null text becomes empty, which matches no enum name and so throws.
            string s = (text ?? "").Trim();
            // The first match in Enum.GetValues order wins.
            foreach (T v in Enum.GetValues(typeof(T)))
                if (string.Equals(nameOf(v), s, StringComparison.OrdinalIgnoreCase) || string.Equals(v.ToString(), s, StringComparison.OrdinalIgnoreCase))
                    return v;
            // Distinct drops repeated display names from the list in the error.
            throw new McpException(McpErrorCodes.InvalidParams, what + " '" + text + "' is not one of: "
                + string.Join(", ", Enum.GetValues(typeof(T)).Cast<T>().Select(nameOf).Distinct()) + ".",
                new JObject { ["kind"] = "InvalidValue", ["argument"] = what });
        }

        /// <summary>
        /// Both "medium" and "MEDIUM" give ViewDetailLevel.Medium.
        /// </summary>
        public static ViewDetailLevel ParseDetailLevel(string s) => ParseName<ViewDetailLevel>(s, "detailLevel", d => Camel(d.ToString()));

        /// <summary>
        /// HLR is shown as hiddenLine; every other value is camel-cased, so Shading becomes
        /// "shading".
        /// </summary>
        public static string DisplayStyleName(DisplayStyle s) => s == DisplayStyle.HLR ? "hiddenLine" : Camel(s.ToString());

        public static DisplayStyle ParseDisplayStyle(string s) => ParseName<DisplayStyle>(s, "displayStyle", DisplayStyleName);

        /// <summary>The name of a VIEW_DISCIPLINE value (a ViewDiscipline), or the number itself.</summary>
        public static string DisciplineName(int value) =>
            Enum.IsDefined(typeof(ViewDiscipline), value) ? Camel(((ViewDiscipline)value).ToString()) : value.ToString();

        /// <summary>
        /// Returns the int form, the same form DisciplineName takes back.
        /// </summary>
        public static int ParseDiscipline(string s) => (int)ParseName<ViewDiscipline>(s, "discipline", d => Camel(d.ToString()));

        // ---- boxes -------------------------------------------------------------------------

        /// <summary>{min, max} in model coordinates of a box given in its own transform: the hull of its eight corners.</summary>
        public static JObject WorldHull(BoundingBoxXYZ box)
        {
            // Each of the eight corners is mapped through the box transform, or left unchanged
            // when there is none, and then the hull is taken. A rotated box therefore yields a
            // larger axis-aligned world extent.
            var (min, max) = Hull(Corners(box.Min, box.Max).Select(p => box.Transform?.OfPoint(p) ?? p));
            return new JObject { ["min"] = McpGeom.Point(min), ["max"] = McpGeom.Point(max) };
        }

        /// <summary>A box {min, max} from an argument, corners in either order.</summary>
        public static (XYZ min, XYZ max) ReadBox(JObject o, string name)
        {
            // Hull reorders the corners per axis. For example, min (5,0,0) and max (0,3,0) become
            // (0,0,0) and (5,3,0).
            XYZ a = ArgParse.ReadPoint(o["min"], name + ".min"), b = ArgParse.ReadPoint(o["max"], name + ".max");
            var box = Hull(new[] { a, b });
            // Only x and y are checked, so a box that is flat in z is accepted.
            if (box.max.X - box.min.X < 1e-6 || box.max.Y - box.min.Y < 1e-6)
                throw new McpException(McpErrorCodes.InvalidParams, name + ": min and max must differ in x and y.",
                    new JObject { ["kind"] = "EmptyBox", ["argument"] = name });
            return box;
        }

        /// <summary>The box around these elements, grown by <paramref name="margin"/> on every side.</summary>
        public static (XYZ min, XYZ max) ElementsBox(Document doc, IEnumerable<long> ids, double margin, string what)
        {
            // Hull needs at least one point; with no ids, Enumerable.Min throws
            // InvalidOperationException.
            var points = new List<XYZ>();
            foreach (long id in ids)
            {
                // get_BoundingBox(null) gives the model box. A missing element and an element with
                // no box both raise NotFound.
                BoundingBoxXYZ bb = doc.GetElement(id.MakeElementId())?.get_BoundingBox(null)
                    ?? throw new McpException(McpErrorCodes.NotFound, what + ": element " + id + " does not exist or has no extent.",
                        new JObject { ["kind"] = "ElementNotFound", ["id"] = id });
                points.AddRange(Corners(bb.Min, bb.Max).Select(p => bb.Transform?.OfPoint(p) ?? p));
            }
            var (min, max) = Hull(points);
            // The margin is added on all three axes. For example, margin 1 turns (0,0,0)-(4,4,3)
            // into (-1,-1,-1)-(5,5,4).
            var grow = new XYZ(margin, margin, margin);
            return (min - grow, max + grow);
        }

        /// <summary>Sets the view's crop region to cover a model-coordinate box.</summary>
        public static void SetCropToWorldBox(View v, XYZ min, XYZ max)
        {
            BoundingBoxXYZ crop = v.CropBox;
            // The world corners are taken into the crop's own frame by the inverse transform and
            // hulled there. Only the crop's X and Y change; its Z range and transform are kept.
            Transform toView = crop.Transform.Inverse;
            var (lo, hi) = Hull(Corners(min, max).Select(toView.OfPoint));
            v.CropBox = new BoundingBoxXYZ
            {
                Transform = crop.Transform,
                Min = new XYZ(lo.X, lo.Y, crop.Min.Z),
                Max = new XYZ(hi.X, hi.Y, crop.Max.Z),
            };
        }

        /// <summary>
        /// Yields the eight combinations of the two values on each axis, with repeats when a
        /// coordinate matches.
        /// </summary>
        private static IEnumerable<XYZ> Corners(XYZ a, XYZ b)
        {
            foreach (double x in new[] { a.X, b.X })
                foreach (double y in new[] { a.Y, b.Y })
                    foreach (double z in new[] { a.Z, b.Z })
                        yield return new XYZ(x, y, z);
        }

        private static (XYZ min, XYZ max) Hull(IEnumerable<XYZ> points)
        {
            // Materialises the points, because Corners is a lazy iterator and six aggregates run
            // over them.
            List<XYZ> p = points.ToList();
            return (new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }

        // ---- sheet placements -------------------------------------------------------------

        /// <summary>View id → the sheets it is placed on, from viewports and schedule instances.</summary>
        public static Dictionary<ElementId, List<Placement>> PlacementMap(Document doc)
        {
            var map = new Dictionary<ElementId, List<Placement>>();
            // Groups placements by view, so a view shown on several sheets gets several entries.
            void Add(ElementId view, ElementId sheet, ElementId placement)
            {
                if (!map.TryGetValue(view, out var list)) map[view] = list = new List<Placement>();
                list.Add(new Placement { SheetId = sheet, PlacementId = placement });
            }
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)))
                Add(vp.ViewId, vp.SheetId, vp.Id);
            // Title-block revision schedules are skipped, and a schedule's OwnerViewId is recorded
            // as its sheet.
            foreach (ScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                if (!si.IsTitleblockRevisionSchedule) Add(si.ScheduleId, si.OwnerViewId, si.Id);
            return map;
        }

        /// <summary>[{sheetId, sheetNumber, sheetName, placementId}] for one view.</summary>
        public static JArray PlacementsJson(Document doc, Dictionary<ElementId, List<Placement>> map, ElementId viewId)
        {
            var arr = new JArray();
            // A null map, or a view that is not placed, gives an empty array.
            if (map == null || !map.TryGetValue(viewId, out var list)) return arr;
            foreach (Placement p in list)
            {
                // When the owner is not a ViewSheet, sheet is null, and both sheetNumber and
                // sheetName come out null.
                var sheet = doc.GetElement(p.SheetId) as ViewSheet;
                arr.Add(new JObject
                {
                    ["sheetId"] = p.SheetId.GetIdValue(),
                    ["sheetNumber"] = McpJson.StrOrNull(() => sheet?.SheetNumber),
                    ["sheetName"] = NameOf(sheet),
                    ["placementId"] = p.PlacementId.GetIdValue(),
                });
            }
            return arr;
        }
    }
}
