/*
 * Helpers for the annotation tools that work against a Revit document. They pick the view that
 * receives an annotation, find which elements a view shows and which already carry a tag, place
 * room, space or area tags, choose a tag's orientation and anchor point, and name elements for
 * error messages. ResolveView reports problems as McpException with a "kind" field, while
 * CreateSpatialTag throws InvalidOperationException carrying guidance text. The query helpers
 * swallow Revit exceptions, so callers get a partial or empty set, or a fallback point, instead of
 * a failure. Each method works only on the document and view it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared by the hand-annotation MCP tools: the view target rule, tagging
    /// queries, spatial tags, tag orientation, and element helpers.
    /// </summary>
    internal static class AnnotationShared
    {
        /// <summary>
        /// The view an annotation lands in: viewId when given, else the active
        /// view — which must not be a template, since notes, tags and
        /// dimensions cannot live in one.
        /// </summary>
        public static View ResolveView(UIDocument uidoc, long? viewId)
        {
            var doc = uidoc.Document;
            View view;
            if (viewId.HasValue)
            {
                // The pattern match rejects both a missing element and an element that is not a
                // View. Describe tells the caller which case it was: "no such element" for a
                // missing id, otherwise the type and name, as in "Wall 'Generic'".
                if (!(doc.GetElement(viewId.Value.MakeElementId()) is View v))
                    throw new McpException(McpErrorCodes.NotFound,
                        $"viewId {viewId.Value} is not a View " +
                        $"(got {Describe(doc, viewId.Value)}).",
                        new JObject { ["kind"] = "NotAView" });
                view = v;
            }
            else
            {
                // With no viewId the default view is used. A null result is a state problem rather
                // than a bad argument, so it is reported as StateConflict.
                var active = DocumentTarget.DefaultView(uidoc);
                if (active == null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "No active view; pass viewId.",
                        new JObject { ["kind"] = "NoActiveView" });
                view = active;
            }
            // The template check runs after both branches, so an explicit viewId that names a
            // template is refused in the same way as an active template.
            if (view.IsTemplate)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"View '{view.Name}' is a view template and cannot host annotations. " +
                    "Pass a graphical view's viewId.",
                    new JObject { ["kind"] = "ViewIsTemplate" });
            return view;
        }

        /// <summary>Non-type elements visible in a view.</summary>
        public static HashSet<ElementId> ElementsShownIn(Document doc, View view)
        {
            var ids = new HashSet<ElementId>();
            // The collector is scoped to the view, so only elements shown there are gathered, and
            // element types are excluded. An exception leaves the set with whatever was added
            // before it, possibly empty.
            try
            {
                foreach (var id in new FilteredElementCollector(doc, view.Id)
                             .WhereElementIsNotElementType().ToElementIds())
                    ids.Add(id);
            }
            catch { }
            return ids;
        }

        /// <summary>Elements already carrying a tag in a view.</summary>
        public static HashSet<ElementId> TaggedIn(Document doc, View view)
        {
            var tagged = new HashSet<ElementId>();
            try
            {
                // The first pass covers IndependentTag, and one tag may tag several local
                // elements, each of which is added. Each pass has its own try block, so a failure
                // in one pass keeps the results of the other.
                foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id)
                             .OfClass(typeof(IndependentTag)))
                foreach (var id in tag.GetTaggedLocalElementIds())
                    tagged.Add(id);
            }
            catch { }
            try
            {
                // Room, space and area tags are not IndependentTag. This second pass therefore
                // reads the tagged spatial element from each of these tag kinds.
                var cats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_RoomTags,
                    BuiltInCategory.OST_MEPSpaceTags,
                    BuiltInCategory.OST_AreaTags
                };
                foreach (var tag in new FilteredElementCollector(doc, view.Id)
                             .WherePasses(new ElementMulticategoryFilter(cats))
                             .WhereElementIsNotElementType())
                {
                    ElementId spatialId = null;
                    if (tag is RoomTag rt) spatialId = rt.TaggedLocalRoomId;
                    else if (tag is Autodesk.Revit.DB.Mechanical.SpaceTag st) spatialId = st.Space?.Id;
                    else if (tag is AreaTag at) spatialId = at.Area?.Id;
                    // A tag whose room, space or area is gone yields null or InvalidElementId and
                    // is skipped.
                    if (spatialId != null && spatialId != ElementId.InvalidElementId)
                        tagged.Add(spatialId);
                }
            }
            catch { }
            return tagged;
        }

        /// <summary>A space, room or area tag of the spatial element's own kind.</summary>
        public static SpatialElementTag CreateSpatialTag(
            Document doc, View view, SpatialElement sp, XYZ point, bool leader, string mode)
        {
            // The tag category follows the element's kind: Space gives space tags, Area gives area
            // tags, and anything else gives room tags. A spatial element that is neither a Room
            // nor one of these then reaches the final else and throws.
            var spCat = sp is Autodesk.Revit.DB.Mechanical.Space ? BuiltInCategory.OST_MEPSpaceTags
                : sp is Area ? BuiltInCategory.OST_AreaTags : BuiltInCategory.OST_RoomTags;
            // At least one loaded tag type of that category must exist before creation. Otherwise
            // the message tells the caller how to list and load one.
            var hasFamily = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(spCat).Any();
            if (!hasFamily)
                throw new InvalidOperationException(
                    "no " + (spCat == BuiltInCategory.OST_MEPSpaceTags ? "space"
                        : spCat == BuiltInCategory.OST_AreaTags ? "area" : "room") +
                    " tag family is loaded " +
                    $"(list_family_symbols category {spCat}; load one with manage_families op load_file).");

            // Tags are placed with a 2D point, so the Z of the given point is dropped.
            var uv = new UV(point.X, point.Y);
            SpatialElementTag tag;
            if (sp is Autodesk.Revit.DB.Mechanical.Space space)
                tag = doc.Create.NewSpaceTag(space, uv, view);
            else if (sp is Room room)
                tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), uv, view.Id);
            else if (sp is Area area)
            {
                // An area tag needs a ViewPlan whose ViewType is AreaPlan. The matched plan is
                // then passed straight to NewAreaTag.
                if (!(view is ViewPlan plan && plan.ViewType == ViewType.AreaPlan))
                    throw new InvalidOperationException(
                        "an area tag can only go in an area plan.");
                tag = doc.Create.NewAreaTag(plan, area, uv);
            }
            else
                throw new InvalidOperationException(
                    $"Revit has no tag for a {sp.GetType().Name}.");
            if (tag == null)
                throw new InvalidOperationException(
                    "Revit placed no tag (a space or room tag needs a plan or section that shows it).");
            // Only a true leader flag changes the tag; false leaves its default. Likewise only
            // "vertical", in any case, changes the orientation, and any other mode, including
            // null, keeps the default.
            if (leader) tag.HasLeader = true;
            if (string.Equals(mode, "vertical", StringComparison.OrdinalIgnoreCase))
                tag.TagOrientation = SpatialElementTagOrientation.Vertical;
            return tag;
        }

        /// <summary>alongElement: follows a straight element's direction; the rest are fixed.</summary>
        public static TagOrientation Orientation(Element e, View view, string mode)
        {
            // Any mode other than "vertical" or "alongElement" gives Horizontal.
            if (string.Equals(mode, "vertical", StringComparison.OrdinalIgnoreCase))
                return TagOrientation.Vertical;
            if (!string.Equals(mode, "alongElement", StringComparison.OrdinalIgnoreCase))
                return TagOrientation.Horizontal;
            try
            {
                // Only a straight LocationCurve is measured; arcs, point-based elements and
                // exceptions all fall back to Horizontal. The direction is compared with the
                // view's right and up axes. In a plan with right = X and up = Y, a direction of
                // (0.8, 0.6, 0) gives along 0.8 and across 0.6, so Horizontal. A direction of
                // (0.6, 0.8, 0) gives Vertical. A tie stays Horizontal.
                if (e.Location is LocationCurve lc && lc.Curve is Line line)
                {
                    var dir = line.Direction;
                    var alongView = Math.Abs(dir.DotProduct(view.RightDirection));
                    var across = Math.Abs(dir.DotProduct(view.UpDirection));
                    if (across > alongView) return TagOrientation.Vertical;
                }
            }
            catch { }
            return TagOrientation.Horizontal;
        }

        /// <summary>
        /// The anchor point for a tag is found in this order: a point-based element's location, the
        /// midpoint of its location curve (normalized parameter 0.5), the centre of its bounding
        /// box in the view, and finally the origin. Each step is guarded, so a throwing step falls
        /// through to the next.
        /// </summary>
        public static XYZ TagPoint(Element e, View view)
        {
            try
            {
                var loc = e.Location;
                if (loc is LocationPoint lp) return lp.Point;
                if (loc is LocationCurve lc && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, normalized: true);
            }
            catch { }
            try
            {
                var bb = e.get_BoundingBox(view);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return XYZ.Zero;
        }

        public static string SafeName(Element e)
        {
            // A null element, a null name or an exception from Name all give an empty string.
            try { return e?.Name ?? ""; } catch { return ""; }
        }

        public static string Describe(Document doc, long id)
        {
            // Used only in error text: "no such element" when the id resolves to nothing,
            // otherwise the runtime type name and the quoted name.
            var el = doc.GetElement(id.MakeElementId());
            return el == null ? "no such element" : $"{el.GetType().Name} '{SafeName(el)}'";
        }
    }
}
