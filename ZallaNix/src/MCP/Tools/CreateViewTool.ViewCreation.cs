/*
 * Builds new Revit views of one requested kind and reports what was made. CreateViews first maps
 * the kind to a view family and picks a view family type. It then creates the views for that kind,
 * collecting each view with the part used to name it. A final pass applies scale, template and
 * name to every collected view. SectionBox supplies the oriented box for sections, built from the
 * start and end points and the heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    internal static partial class CreateViewTool
    {
        /// <summary>
        /// Creates the views of one kind inside the caller's write: a plan per level (levelId or
        /// levelIds), a section along start → end, elevations around a marker at point (indices
        /// 0-3), a callout of region in parentViewId, or an isometric 3D view. name may hold
        /// {level} (plans) or {index} (elevations); several views from one plain name get the part
        /// appended. Returns {kind, count, _ids}; the caller strips _ids.
        /// </summary>
        private static JObject CreateViews(UIDocument uidoc, Document doc, JObject args, string kind, long? vftId, string vftName,
            string name, int? scale, long? templateId, JArray notes)
        {
            // Maps the kind to a family, so an unknown kind is rejected before any element is
            // created.
            ViewFamily family;
            switch (kind)
            {
                case "floorPlan": family = ViewFamily.FloorPlan; break;
                case "ceilingPlan": family = ViewFamily.CeilingPlan; break;
                case "structuralPlan": family = ViewFamily.StructuralPlan; break;
                case "section": family = ViewFamily.Section; break;
                case "elevation": family = ViewFamily.Elevation; break;
                case "callout": family = ViewFamily.Detail; break;
                case "threeD": family = ViewFamily.ThreeDimensional; break;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams, "kind '" + kind + "' is not floorPlan, ceilingPlan, structuralPlan, section, elevation, callout or threeD.");
            }
            // With neither vftId nor vftName, the first type of the family the collector returns
            // is used. Otherwise the lookup prefers the id over the name, and a miss throws
            // NotFound listing the available types.
            ViewFamilyType type = vftId == null && string.IsNullOrWhiteSpace(vftName)
                ? ViewToolsShared.TypesOf(doc, family).FirstOrDefault() ?? throw new McpException(McpErrorCodes.StateConflict,
                    "This project has no " + family + " view type, so a " + kind + " view cannot be made.", new JObject { ["kind"] = "NoViewFamilyType" })
                : ViewToolsShared.ResolveViewFamilyType(doc, new[] { family }, vftId, vftName);

            // The token stays null for sections, callouts and 3D views, so their names are never
            // substituted or appended to.
            string token = null;
            // Each entry pairs a view with its naming part: the level name for plans, the marker
            // index for elevations, and null for the other kinds.
            var made = new List<(View View, string Part)>();
            switch (kind)
            {
                case "section":
                    made.Add((ViewSection.CreateSection(doc, type.Id, SectionBox(doc, args)), null));
                    break;
                case "elevation":
                {
                    token = "{index}";
                    ViewPlan plan = ResolveHostPlan(doc, uidoc, args.Value<long?>("planViewId"));
                    XYZ at = ArgParse.ReadPoint(args["point"], "point");
                    // Indices default to [0] when absent. For example, [0,2] makes two elevations
                    // on one marker, while [], [4] or [1,1] are rejected.
                    List<long> indices = args["indices"] != null ? ArgParse.ReadIdList(args["indices"]) : new List<long> { 0 };
                    if (indices.Count == 0 || indices.Any(i => i < 0 || i > 3) || indices.Distinct().Count() != indices.Count)
                        throw new McpException(McpErrorCodes.InvalidParams, "indices: distinct marker sides 0-3.");
                    // The marker takes the given scale, or the host plan's scale, so elevation
                    // views skip the scale assignment later.
                    ElevationMarker marker = ElevationMarker.CreateElevationMarker(doc, type.Id, at, scale ?? plan.Scale);
                    foreach (long i in indices) made.Add((marker.CreateElevation(doc, plan.Id, (int)i), i.ToString()));
                    break;
                }
                case "callout":
                {
                    long? parentId = args.Value<long?>("parentViewId");
                    // An explicit parent goes through RequireView, which rejects templates.
                    // Without one, the active view is used, and a null active view is a
                    // StateConflict.
                    View parent = parentId != null ? ViewToolsShared.RequireView(doc, parentId.Value, "parentViewId")
                        : uidoc.ActiveView ?? throw new McpException(McpErrorCodes.StateConflict, "No active view; pass parentViewId.", new JObject { ["kind"] = "NoActiveView" });
                    // A region is required; ReadBox orders its corners and refuses a box with no
                    // extent in x or y.
                    var (lo, hi) = ViewToolsShared.ReadBox(args["region"] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "region {min, max} is required for a callout."), "region");
                    made.Add((ViewSection.CreateCallout(doc, parent.Id, type.Id, lo, hi), null));
                    break;
                }
                case "threeD":
                {
                    View3D view3D = View3D.CreateIsometric(doc, type.Id);
                    // The section box is applied only when sectionBox is a JSON object; any other
                    // value is ignored.
                    if (args["sectionBox"] is JObject sb)
                    {
                        var (lo, hi) = ViewToolsShared.ReadBox(sb, "sectionBox");
                        view3D.SetSectionBox(new BoundingBoxXYZ { Min = lo, Max = hi });
                        view3D.IsSectionBoxActive = true;
                    }
                    made.Add((view3D, null));
                    break;
                }
                default:
                {
                    token = "{level}";
                    // levelIds wins over levelId, and having neither leaves an empty list, which
                    // is rejected next.
                    List<long> levelIds = args["levelIds"] != null ? ArgParse.ReadIdList(args["levelIds"])
                        : args["levelId"] != null ? new List<long> { args.Value<long>("levelId") } : new List<long>();
                    if (levelIds.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "levelId or levelIds is required for a " + kind + ".");
                    // The limit counts the raw list, duplicates included, but Distinct below makes
                    // one plan per level.
                    if (levelIds.Count > MaxViews) throw new McpException(McpErrorCodes.InvalidParams, "levelIds: at most " + MaxViews + " per call.");
                    foreach (long id in levelIds.Distinct())
                    {
                        // A bad id throws after plans for the earlier ids in the list have already
                        // been created in this call.
                        Level level = doc.GetElement(id.MakeElementId()) as Level
                            ?? throw new McpException(McpErrorCodes.NotFound, "levelId " + id + " is not a level.", new JObject { ["kind"] = "NotALevel" });
                        made.Add((ViewPlan.Create(doc, type.Id, level.Id), level.Name));
                    }
                    break;
                }
            }

            foreach (var (view, part) in made)
            {
                // Elevations are skipped because their marker already received the scale.
                if (scale != null && kind != "elevation") view.Scale = scale.Value;
                if (templateId != null) ViewToolsShared.AssignTemplate(doc, view, templateId.Value.MakeElementId());
                // With no name, the views keep Revit's default names; the template is still
                // applied.
                if (string.IsNullOrWhiteSpace(name)) continue;
                bool hasToken = token != null && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
                // Without the token, several views get " - part" appended. For example, "Plan"
                // with levels L1 and L2 gives "Plan - L1" and "Plan - L2". A single view gets the
                // name unchanged. With the token, name, token and part go to ReplaceToken.
                ViewToolsShared.SetName(view, hasToken ? ReplaceToken(name, token, part) : made.Count > 1 ? name + " - " + part : name);
            }
            // The note is added only when several views were named from a name without the token.
            if (!string.IsNullOrWhiteSpace(name) && made.Count > 1 && token != null && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0)
                notes.Add("name has no " + token + ", so each view's " + token.Trim('{', '}') + " was appended to it.");
            return new JObject { ["kind"] = kind, ["count"] = made.Count, ["_ids"] = McpJson.Ids(made.Select(m => m.View.Id.GetIdValue())) };
        }

        /// <summary>A section box looking across start → end (plan points), depth deep, from bottom to top.</summary>
        private static BoundingBoxXYZ SectionBox(Document doc, JObject args)
        {
            XYZ start = ArgParse.ReadPoint(args["start"], "start"), end = ArgParse.ReadPoint(args["end"], "end");
            // The direction is flattened to plan, so the z values of start and end do not affect
            // orientation.
            XYZ along = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            // Start and end that coincide in plan, such as (0,0,0) and (0,0,5), are rejected.
            if (along.GetLength() < 1e-6) throw new McpException(McpErrorCodes.InvalidParams, "start and end must differ in plan.");
            // DefaultHeights supplies bottom and top when they are not given.
            var (defBottom, defTop) = DefaultHeights(doc);
            double bottom = McpUnits.ReadLength(args["bottom"], "bottom") ?? defBottom, top = McpUnits.ReadLength(args["top"], "top") ?? defTop;
            double depth = ArgParse.ReadNamedLength(args, "depth") ?? 10.0;
            if (top <= bottom || depth <= 0) throw new McpException(McpErrorCodes.InvalidParams, "top must be above bottom, and depth positive.");
            XYZ dir = along.Normalize();
            // Builds a right-handed frame: the origin is the plan midpoint at z 0, X runs along
            // the line, Y points up, and Z is dir × up. For example, start (0,0) and end (10,0)
            // give origin (5,0,0) and Z (0,-1,0).
            var t = Transform.Identity;
            t.Origin = new XYZ((start.X + end.X) / 2, (start.Y + end.Y) / 2, 0);
            t.BasisX = dir;
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = dir.CrossProduct(XYZ.BasisZ);
            // Local x spans half the length each side of the origin. Local y is world height,
            // because BasisY is world Z from z 0, so bottom and top act as elevations.
            double half = along.GetLength() / 2;
            return new BoundingBoxXYZ { Transform = t, Min = new XYZ(-half, bottom, 0), Max = new XYZ(half, top, depth) };
        }
    }
}
