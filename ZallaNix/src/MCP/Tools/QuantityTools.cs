/*
 * Provides two MCP tools whose Revit work runs through RevitDispatcher: one creates a batch of
 * grids, the other casts vertical rays from a point and reports what lies above and below.
 * Document-independent arguments are checked before dispatch, and document-dependent checks run
 * inside the dispatched lambda. Grid creation parses and validates every entry first and only then
 * writes, inside one write scope, so a bad entry throws before any grid is made. The above/below
 * search works inside a transaction that is always rolled back, so its temporary view and
 * regenerations leave the model unchanged.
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
    internal static class CreateGridsTool
    {
        /// <summary>
        /// Accepts 1 to 200 grid entries; an empty array, a non-array value or 201 entries is
        /// rejected before Revit is reached.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            JToken raw = args?["grids"];
            if (!(raw is JArray items) || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "grids is required: [{start, end, through?, name?}].");
            if (items.Count > 200) throw new McpException(McpErrorCodes.InvalidParams, "At most 200 grids per call.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Seeded with the names of existing grids, compared case-insensitively, so a
                // project grid "A" blocks "a" in the call; the same set catches a name repeated
                // within the call, because the second Add returns false.
                HashSet<string> used = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(Grid)).Select(g => GridShared.NameOf(g)),
                    System.StringComparer.OrdinalIgnoreCase);
                // Holds the validated curve, name and optional elevations for each entry; nothing
                // is written while this list is built.
                List<(Curve Curve, string Name, double? Min, double? Max)> specs =
                    new List<(Curve, string, double?, double?)>();
                foreach (JToken t in items)
                {
                    if (!(t is JObject o)) throw new McpException(McpErrorCodes.InvalidParams, "Each grids entry must be an object.");
                    XYZ a = ArgParse.ReadPoint(o["start"] as JObject, "start");
                    XYZ b = ArgParse.ReadPoint(o["end"] as JObject, "end");
                    // The optional through point turns the grid into an arc through start, through
                    // and end; without it the grid is a straight line.
                    XYZ th = ArgParse.ReadPoint(o["through"] as JObject, "through", required: false);
                    // Grids live in the plan: keep only the in-plane position; the vertical
                    // extents come from bottomElevation and topElevation.
                    a = new XYZ(a.X, a.Y, 0);
                    b = new XYZ(b.X, b.Y, 0);
                    // Checked after flattening, so only the in-plane distance counts: start
                    // (0,0,5) and end (0.05,0,0) are 0.05 apart and rejected; 0.1 is in internal
                    // length units and the message shows it converted.
                    if (a.DistanceTo(b) < 0.1) throw new McpException(McpErrorCodes.InvalidParams, System.FormattableString.Invariant(
                        $"A grid's start and end must be at least {McpGeom.Len(0.1)} {McpUnits.LengthSymbol} apart."));
                    Curve curve;
                    try
                    {
                        // The through point is flattened like the ends; any exception from
                        // building the curve is reported as InvalidParams with Revit's message
                        // appended.
                        curve = th != null ? (Curve)Arc.Create(a, b, new XYZ(th.X, th.Y, 0)) : Line.CreateBound(a, b);
                    }
                    catch (System.Exception ex) { throw new McpException(McpErrorCodes.InvalidParams, "Cannot make a grid curve from those points: " + ex.Message); }
                    string name = o.Value<string>("name")?.Trim();
                    // A name that is empty after trimming is rejected through the same NameInUse
                    // error as a duplicate.
                    if (name != null && (name.Length == 0 || !used.Add(name)))
                        throw new McpException(McpErrorCodes.InvalidParams, "A grid named '" + name + "' already exists (or is named twice in this call).",
                            new JObject { ["kind"] = "NameInUse" });
                    // Either elevation may be absent, which leaves that end of the grid at its
                    // default extent.
                    specs.Add((curve, name, McpUnits.ReadLength(o["bottomElevation"], "bottomElevation"),
                        McpUnits.ReadLength(o["topElevation"], "topElevation")));
                }
                return McpWriteScope.Write(uiapp, doc, "Create grids", () =>
                {
                    JArray createdList = new JArray();
                    foreach (var spec in specs)
                    {
                        // The curve is always an Arc or a Line, since the spec list is built only
                        // from those two.
                        Grid grid = spec.Curve is Arc arc ? Grid.Create(doc, arc) : Grid.Create(doc, (Line)spec.Curve);
                        if (spec.Name != null) grid.Name = spec.Name;
                        // When only one elevation is given, the other keeps the grid's current
                        // extent: bottomElevation 0 with extents from -10 to 40 gives
                        // SetVerticalExtents(0, 40).
                        if (spec.Min != null || spec.Max != null)
                        {
                            Outline ex = grid.GetExtents();
                            grid.SetVerticalExtents(spec.Min ?? ex.MinimumPoint.Z, spec.Max ?? ex.MaximumPoint.Z);
                        }
                        // Regenerates before the curve is read for the response; if grid.Curve is
                        // still null, the planned curve is reported instead.
                        doc.Regenerate();
                        JObject c = new JObject { ["gridId"] = grid.Id.GetIdValue(), ["name"] = grid.Name };
                        // Curve properties are merged flat into the per-grid object next to gridId
                        // and name.
                        foreach (JProperty p in GridShared.CurveJson(grid.Curve ?? spec.Curve).Properties())
                            c[p.Name] = p.Value;
                        createdList.Add(c);
                    }
                    return new JObject { ["createdCount"] = createdList.Count, ["grids"] = createdList };
                });
            });
        }
    }

    internal static class FindAboveBelowTool
    {
        /// <summary>
        /// Searched when the call gives no categories, or gives an empty list.
        /// </summary>
        private static readonly BuiltInCategory[] DefaultCats =
        {
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_GenericModel
        };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "point is required.");
            XYZ point = ArgParse.ReadPoint(args["point"] as JObject, "point");
            long? levelId = args.Value<long?>("levelId");
            double? heightAboveLevel = ArgParse.ReadNamedLength(args, "heightAboveLevel");
            // The height is measured from a level, so it is meaningless without levelId.
            if (heightAboveLevel != null && levelId == null)
                throw new McpException(McpErrorCodes.InvalidParams, "heightAboveLevel needs levelId.");
            string direction = (args.Value<string>("direction") ?? "both").Trim();
            if (direction != "both" && direction != "up" && direction != "down")
                throw new McpException(McpErrorCodes.InvalidParams, "direction must be 'both', 'up' or 'down'.");
            bool includeLinks = args.Value<bool?>("includeLinks") ?? true;
            long? viewId = args.Value<long?>("viewId");
            // Caps each returned hit list; the ceiling and floor summaries search only these
            // capped lists, so a ceiling beyond maxHits is not named.
            int maxHits = args.Value<int?>("maxHits") ?? 10;
            if (maxHits < 1) throw new McpException(McpErrorCodes.InvalidParams, "maxHits must be at least 1.");
            // A null entry becomes a null string, which fails the enum parse below and is reported
            // as an unknown category.
            List<string> catNames = (args["categories"] as JArray)?.Select(t => t?.ToString()).ToList();
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                Level level = null;
                if (levelId != null)
                {
                    Level lvl = doc.GetElement(levelId.Value.MakeElementId()) as Level;
                    if (lvl == null) throw new McpException(McpErrorCodes.InvalidParams, $"levelId {levelId.Value} is not a level of this project (list_levels).",
                        new JObject { ["kind"] = "NotALevel" });
                    level = lvl;
                    // The level replaces the point's Z with its elevation plus the height,
                    // defaulting to 1 internal length unit: a level at 10 with no height gives Z
                    // 11.
                    point = new XYZ(point.X, point.Y, level.ProjectElevation + (heightAboveLevel ?? 1));
                }
                List<BuiltInCategory> cats = new List<BuiltInCategory>();
                if (catNames == null || catNames.Count == 0) cats.AddRange(DefaultCats);
                else
                {
                    foreach (string n in catNames)
                    {
                        // Parsing ignores case, so "ost_floors" matches OST_Floors.
                        if (!System.Enum.TryParse(n, true, out BuiltInCategory c))
                            throw new McpException(McpErrorCodes.InvalidParams, "Unknown BuiltInCategory '" + n + "'.");
                        cats.Add(c);
                    }
                }
                JObject result = new JObject { ["point"] = McpGeom.Point(point) };
                if (level != null) result["level"] = new JObject
                {
                    ["id"] = level.Id.GetIdValue(), ["name"] = level.Name, ["elevation"] = McpGeom.Len(level.ProjectElevation)
                };

                // The search must leave no marks: the temp view and all changes go inside
                // one transaction that is always rolled back.
                using (Transaction tx = new Transaction(doc, "Find above / below"))
                {
                    // The result JObject is built inside the transaction but is plain JSON, so it
                    // survives the rollback.
                    tx.Start();
                    try
                    {
                        View3D view;
                        if (viewId != null)
                        {
                            // A user view must be a real 3D view, not a template; its visibility
                            // settings then limit what can be hit.
                            view = doc.GetElement(viewId.Value.MakeElementId()) as View3D;
                            if (view == null || view.IsTemplate)
                                throw new McpException(McpErrorCodes.InvalidParams, $"viewId {viewId.Value} is not a 3D view.",
                                    new JObject { ["kind"] = "NotA3DView" });
                            result["viewNote"] = "Searched what this view shows: hidden categories, worksets " +
                                                 "and anything outside its section box are not found.";
                        }
                        else view = TempView(doc, cats);
                        // Restricts hits to the chosen categories; a given view also applies its
                        // own visibility.
                        ElementMulticategoryFilter filter = new ElementMulticategoryFilter(cats.ToList());
                        ReferenceIntersector ri = new ReferenceIntersector(filter, FindReferenceTarget.Face, view)
                        {
                            FindReferencesInRevitLinks = includeLinks
                        };
                        List<Hit> up = null, down = null;
                        // A skipped direction leaves its hit list null and its JSON key absent,
                        // and Summarize handles both.
                        if (direction != "down") result["above"] = Cast(doc, ri, point, XYZ.BasisZ, maxHits, out up);
                        if (direction != "up") result["below"] = Cast(doc, ri, point, -XYZ.BasisZ, maxHits, out down);
                        Summarize(result, point, level, up, down);
                    }
                    finally
                    {
                        // Rollback errors are swallowed so that any exception from the search
                        // itself is the one that propagates.
                        try { tx.RollBack(); } catch { }
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Builds an isometric view from the first 3D view type inside the caller's open
        /// transaction. Each visibility change is in its own try so that one refused setting does
        /// not stop the rest.
        /// </summary>
        private static View3D TempView(Document doc, List<BuiltInCategory> cats)
        {
            ViewFamilyType type = ViewToolsShared.TypesOf(doc, ViewFamily.ThreeDimensional).FirstOrDefault();
            if (type == null) throw new McpException(McpErrorCodes.StateConflict,
                "This project has no 3D view type to search with; pass viewId.",
                new JObject { ["kind"] = "NoViewFamilyType" });
            // Clear the template, section box, hidden categories and hidden worksets so that
            // every searched element, and linked models, can be hit.
            View3D view = View3D.CreateIsometric(doc, type.Id);
            try { if (view.ViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { view.IsSectionBoxActive = false; } catch { }
            try { view.Discipline = ViewDiscipline.Coordination; } catch { }
            // OST_RvtLinks is unhidden too, so linked models can be intersected when includeLinks
            // is set.
            foreach (BuiltInCategory bic in cats.Concat(new[] { BuiltInCategory.OST_RvtLinks }))
                try { ElementId id = new ElementId(bic); if (view.CanCategoryBeHidden(id)) view.SetCategoryHidden(id, false); } catch { }
            if (doc.IsWorkshared)
                foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                    try { view.SetWorksetVisibility(ws.Id, WorksetVisibility.Visible); } catch { }
            // Regenerates so the cleared settings apply before the intersector uses the view.
            doc.Regenerate();
            return view;
        }

        /// <summary>
        /// Returns JSON for the nearest maxHits elements and, through hits, the full list of
        /// distinct elements sorted by nearest distance.
        /// </summary>
        private static JArray Cast(Document doc, ReferenceIntersector ri, XYZ origin, XYZ dir, int maxHits,
            out List<Hit> hits)
        {
            // One element can be found through several references (each its own face), so
            // group by element and keep its nearest proximity.
            Dictionary<string, Hit> byElement = new Dictionary<string, Hit>();
            foreach (ReferenceWithContext rc in ri.Find(origin, dir))
            {
                Reference r = rc.GetReference();
                if (r == null) continue;
                long? link = null;
                long id = r.ElementId.GetIdValue();
                // For a linked hit, ElementId is the link instance and LinkedElementId the element
                // inside the link; the key reads "57:1234" for link 57 and ":1234" for a host
                // element.
                if (r.LinkedElementId != null && r.LinkedElementId != ElementId.InvalidElementId)
                {
                    link = id; id = r.LinkedElementId.GetIdValue();
                }
                string key = $"{link}:{id}";
                // Proximity is the distance along the ray; the nearest and farthest faces are
                // kept, so faces at 2.0 and 2.5 give Near 2.0 and Far 2.5.
                double near = rc.Proximity;
                if (!byElement.TryGetValue(key, out Hit hit))
                    byElement[key] = new Hit { LinkId = link, ElementId = id, Near = near, Far = near };
                else { hit.Near = System.Math.Min(hit.Near, near); hit.Far = System.Math.Max(hit.Far, near); }
            }
            hits = byElement.Values.OrderBy(h => h.Near).ToList();
            JArray arr = new JArray();
            foreach (Hit h in hits.Take(maxHits))
            {
                Document owner = doc;
                // Linked elements are looked up in the link's document, falling back to the host
                // document when the link document is unavailable.
                if (h.LinkId != null) owner = (doc.GetElement(h.LinkId.Value.MakeElementId()) as RevitLinkInstance)?.GetLinkDocument() ?? doc;
                Element el = owner.GetElement(h.ElementId.MakeElementId());
                JObject j = new JObject();
                McpUnits.SetNamedLength(j, "distance", h.Near);
                // dir.Z is +1 or -1, so a downward hit at 1.0 from origin Z 11 reports z 10.
                j["z"] = McpGeom.Len(origin.Z + dir.Z * h.Near);
                j["elementId"] = h.ElementId;
                if (h.LinkId != null) j["linkInstanceId"] = h.LinkId.Value;
                if (el != null)
                {
                    j["category"] = el.Category?.Name;
                    try { j["typeName"] = owner.GetElement(el.GetTypeId())?.Name; } catch { }
                    if (el is FamilyInstance fi) j["familyName"] = fi.Symbol?.FamilyName;
                    string lvl = ArgParse.ResolveLevelName(owner, el);
                    if (!string.IsNullOrEmpty(lvl)) j["levelName"] = lvl;
                }
                // Thickness is reported only when an element's faces spread more than 1e-6: 2.5 -
                // 2.0 gives 0.5.
                if (h.Far - h.Near > 1e-6) McpUnits.SetNamedLength(j, "thickness", h.Far - h.Near);
                arr.Add(j);
            }
            return arr;
        }

        /// <summary>
        /// A class rather than a struct so that an entry fetched with TryGetValue can be updated in
        /// place and the dictionary sees the change.
        /// </summary>
        private sealed class Hit
        {
            public long? LinkId;
            public long ElementId;
            public double Near;
            public double Far;
        }

        // The nearest ceiling above and the nearest floor below become named single answers;
        // the full hit lists stay under "above" and "below" for anything the names miss.
        private static void Summarize(JObject result, XYZ point, Level level, List<Hit> above, List<Hit> below)
        {
            // Hit JSON carries el.Category.Name, so the summaries compare against the display
            // labels of the ceiling and floor categories.
            string ceilingLabel = LabelUtils.GetLabelFor(BuiltInCategory.OST_Ceilings);
            string floorLabel = LabelUtils.GetLabelFor(BuiltInCategory.OST_Floors);
            Hit up = FirstOfCategory(result, above, "above", ceilingLabel);
            double? za = up == null ? (double?)null : point.Z + up.Near;
            if (up != null)
            {
                JObject c = new JObject { ["elementId"] = up.ElementId, ["z"] = McpGeom.Len(za.Value) };
                McpUnits.SetNamedLength(c, "distanceAbovePoint", up.Near);
                if (up.LinkId != null) c["linkInstanceId"] = up.LinkId.Value;
                // The ceiling height above the level is added only when a level was given.
                if (level != null) McpUnits.SetNamedLength(c, "heightAboveLevel", za.Value - level.ProjectElevation);
                result["ceilingAbove"] = c;
            }
            Hit dn = FirstOfCategory(result, below, "below", floorLabel);
            double? zb = dn == null ? (double?)null : point.Z - dn.Near;
            if (dn != null)
            {
                JObject f = new JObject { ["elementId"] = dn.ElementId, ["z"] = McpGeom.Len(zb.Value) };
                McpUnits.SetNamedLength(f, "distanceBelowPoint", dn.Near);
                if (dn.LinkId != null) f["linkInstanceId"] = dn.LinkId.Value;
                result["floorBelow"] = f;
            }
            // Both answers are needed: a ceiling at z 19 over a floor at z 10 gives a clear height
            // of 9.
            if (up != null && dn != null) McpUnits.SetNamedLength(result, "clearHeight", za.Value - zb.Value);
        }

        private static Hit FirstOfCategory(JObject result, List<Hit> hits, string key, string cat)
        {
            // A skipped direction has no array under its key, so there is no answer for it.
            if (!(result[key] is JArray arr)) return null;
            JObject o = arr.OfType<JObject>().FirstOrDefault(x => (string)x["category"] == cat);
            if (o == null || hits == null) return null;
            // Maps the JSON hit back to its Hit by element and link id; two null link ids compare
            // equal, so host elements match.
            long id = (long)o["elementId"]; long? link = (long?)o["linkInstanceId"];
            return hits.FirstOrDefault(h => h.ElementId == id && h.LinkId == link);
        }
    }
}
