/*
 * Runs one of four model-editing operations on the resolved Revit document, chosen by op. "solid"
 * extrudes each given profile into a DirectShape. "pad" measures each piece of equipment's solids
 * in its own frame, draws a rectangular floor under it on its level, tags the floor's Comments
 * with the equipment id, and can lift the equipment onto the pad. "sleeve" and "opening" gather
 * straight MEP runs, intersect their axes with wall, floor and roof solids in this document and in
 * loaded links, drop runs that lie along a host, and give each crossing a sleeve or a cut in its
 * own subtransaction. Comments written on pads and sleeves, and the bounding boxes of existing
 * openings, let a repeat call skip work that is already done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    using Options = Autodesk.Revit.DB.Options;
    /// <summary>
    /// Model geometry: DirectShape solids, floor pads, sleeves and openings.
    ///
    /// ``solid`` — a profile extruded into a DirectShape, for a mass that has no family:
    /// a category, a name and geometry, no type to maintain.
    ///
    /// ``pad`` — a concrete pad under each piece of equipment, sized from the equipment's
    /// solids plus a margin. By default the equipment is raised by the pad's thickness so
    /// its base sits on the top of the pad.
    ///
    /// ``sleeve`` / ``opening`` — where pipes, ducts, conduits and cable trays cross walls,
    /// floors or roofs: a sleeve (a DirectShape, or a given sleeve family) around a round
    /// run, or an opening cut in the host. Comments say what each thing is for.
    /// </summary>
    internal static class EditModelGeometryTool
    {
        /// <summary>
        /// The tool name passed to OpTool.Unhandled when op is not one of the four cases.
        /// </summary>
        public const string Name = "edit_model_geometry";
        /// <summary>
        /// Prefix of the Comments that PadOne writes on every pad and later searches for. The
        /// equipment id follows it, then optionally " (mark)", which makes the Comments the only
        /// link between a pad and its equipment.
        /// </summary>
        private const string PadComment = "Housekeeping pad for ";

        /// <summary>A run lying along a host's face is not crossing it. 15° about covers modelling
        /// noise and a wall a few thousandths off plumb, and no real penetration is tilted that
        /// much.</summary>
        private const double AlongCosine = 0.26; // cos(75°)

        /// <summary>Whether lengths are reported in metric units.</summary>
        private static bool Metric => McpUnits.Current.Length.Metric;
        /// <summary>
        /// Builds a unit-tagged key: "size" becomes "sizeMeters" in metric and "sizeFeet"
        /// otherwise. This lets a reader tell the unit from the key alone.
        /// </summary>
        private static string NamedLengthKey(string stem) => stem + (Metric ? "Meters" : "Feet");
        /// <summary>
        /// Small-size counterpart of NamedLengthKey: "sleeveDiameter" becomes "sleeveDiameterMm" or
        /// "sleeveDiameterInches". It is paired with Small so that key and value agree.
        /// </summary>
        private static string NamedSmallKey(string stem) => stem + (Metric ? "Mm" : "Inches");
        /// <summary>
        /// Converts an internal length in feet to millimetres rounded to 0.1, or to inches rounded
        /// to 0.001. For example, 0.5 ft gives 6 inches.
        /// </summary>
        private static double Small(double internalFeet) => Metric ? Math.Round(internalFeet * MepCurveShared.MmPerFoot, 1) : Math.Round(internalFeet * MepCurveShared.InchesPerFoot, 3);
        /// <summary>
        /// Writes Small(internalFeet) under the unit-tagged key, so callers cannot mismatch the key
        /// and the value.
        /// </summary>
        private static void SetNamedSmall(JObject o, string stem, double internalFeet) => o[NamedSmallKey(stem)] = Small(internalFeet);
        /// <summary>
        /// Human-readable size used in row labels and sleeve Comments. Trailing zeros are dropped
        /// by the format, so 0.25 ft reads 3" in imperial.
        /// </summary>
        private static string SmallLabel(double internalFeet)
            => Metric ? FormattableString.Invariant($"{internalFeet * MepCurveShared.MmPerFoot:0.#} mm") : FormattableString.Invariant($"{internalFeet * MepCurveShared.InchesPerFoot:0.###}\"");

        /// <summary>
        /// Entry point. The work runs through RevitDispatcher, and the target document is resolved
        /// from args before the switch. Sleeve and opening share one path that differs only by the
        /// sleeve flag.
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(string op, JObject args)
            => RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                switch (op)
                {
                    case "solid": return Solids(uiapp, doc, args);
                    case "pad": return Pads(uiapp, doc, args);
                    case "sleeve": return Penetrations(uiapp, doc, args, sleeve: true);
                    case "opening": return Penetrations(uiapp, doc, args, sleeve: false);
                    // Any other op is reported through OpTool.Unhandled as an exception.
                    default: throw OpTool.Unhandled(Name, op);
                }
            });

        // ---- op=solid ----

        private static JToken Solids(UIApplication uiapp, Document doc, JObject args)
        {
            // Each entry must be a profile spec object that ShapeProfiles.Read understands.
            var items = OpArgs.RequireArray(args, "solids");
            // A single category, OST_GenericModel unless args names another, is applied to every
            // solid in the call.
            var category = ShapeProfiles.ProjectCategory(doc, args.Value<string>("category"), "OST_GenericModel");
            var result = new JObject { ["document"] = doc.Title };

            // Every solid is created inside one write scope named "Create solids".
            return McpWriteScope.Write(uiapp, doc, "Create solids", () =>
            {
                var solids = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    // Each spec is built through FamilyDrawingShared.Item with the array name, its
                    // index and the message used when that item fails. Each input item yields one
                    // entry in solids.
                    solids.Add(FamilyDrawingShared.Item("solids", i, () =>
                    {
                        // The cast throws if an entry of "solids" is not a JSON object.
                        JObject spec = (JObject)items[i]!;
                        var profile = ShapeProfiles.Read(spec);
                        DirectShape ds = ShapeProfiles.ProjectSolid(doc, profile, category, spec.Value<string>("name"));
                        // Regenerate so that the bounding box read just below reflects the new
                        // shape.
                        doc.Regenerate();
                        return new JObject
                        {
                            ["id"] = ds.Id.GetIdValue(),
                            ["shape"] = profile.Shape,
                            ["element"] = "DirectShape",
                            ["category"] = ds.Category?.Name,
                            ["boundingBox"] = McpGeom.Bbox(ds.get_BoundingBox(null))
                        };
                    }, "Nothing was created (rolled back)."));
                }
                result["solids"] = solids;
                result["note"] = "DirectShapes: fixed masses with no type or parameters; a solid that must flex or carry connectors belongs in a family.";
                return result;
            });
        }

        // ---- op=pad ----

        private static JToken Pads(UIApplication uiapp, Document doc, JObject args)
        {
            // Duplicate ids are removed, keeping first-seen order, so one call never pads the same
            // equipment twice. An id that is already padded is still caught later by the Comments
            // search.
            var ids = OpArgs.RequireArray(args, "equipmentIds").Select(t => t.Value<long>()).Distinct().ToList();
            // The defaults are 4 in (1/3 ft) of thickness and a 6 in (0.5 ft) margin on every
            // side. All lengths from here on are internal feet.
            double thickness = OpArgs.Length(args, "thickness") ?? (4.0 / MepCurveShared.InchesPerFoot);
            double margin = OpArgs.Length(args, "margin") ?? (6.0 / MepCurveShared.InchesPerFoot);
            // Anything at or under 0.0001 ft counts as zero and is rejected. A zero margin is
            // allowed and gives a pad exactly the size of the footprint.
            if (thickness <= 0.0001) throw new McpException(McpError.InvalidParams, "thickness must be positive.");
            if (margin < 0) throw new McpException(McpError.InvalidParams, "margin cannot be negative.");
            bool raise = args.Value<bool?>("raiseEquipment") ?? true;
            // Subcategory substrings whose solids are left out of the footprint. An absent
            // argument defaults to "Clearance". An explicit empty array ignores nothing. Blank
            // entries are dropped.
            var ignore = (args["ignoreSubcategories"] as JArray)?.Select(t => t.ToString()).Where(s => s.Length > 0).ToList()
                         ?? new List<string> { "Clearance" };

            // The label becomes part of the pad type's name, for example "Housekeeping Pad 4 in"
            // for 1/3 ft. It is metric if thicknessMm was passed or metric units are in force, so
            // a later call with the same thickness and units finds and reuses that type.
            string thicknessLabel = args["thicknessMm"] != null || Metric
                ? FormattableString.Invariant($"{thickness * MepCurveShared.MmPerFoot:0.#} mm")
                : FormattableString.Invariant($"{thickness * MepCurveShared.InchesPerFoot:0.##} in");

            var result = new JObject { ["document"] = doc.Title };

            return McpWriteScope.Write(uiapp, doc, "Create housekeeping pads", () =>
            {
                // One type for all of them (they are all the same concrete slab), so editing a
                // pad means editing the type, not selecting every pad.
                FloorType type = PadType(doc, args.Value<long?>("floorTypeId"), thickness, thicknessLabel, result);
                // The real slab thickness comes from the type's compound structure. It can differ
                // from the requested thickness when floorTypeId was given or a type was reused.
                // Raising, pad bottoms and the reported thickness all use this width, falling back
                // to thickness when there is no structure.
                double width = (type.GetCompoundStructure()?.GetWidth()) ?? thickness;

                var made = new JArray();
                var skipped = new JArray();
                // Each id gets a row. PadOne fills the row, and its return value decides whether
                // the row lands in pads or in skipped.
                foreach (long id in ids)
                {
                    JObject row = new JObject { ["equipmentId"] = id };
                    string? why = PadOne(doc, id, type, width, margin, raise, ignore, row);
                    if (why != null)
                    {
                        row["reason"] = why;
                        skipped.Add(row);
                    }
                    else made.Add(row);
                }

                result["floorTypeId"] = type.Id.GetIdValue();
                result["floorType"] = type.Name;
                // Reports the width that was actually used, not the requested thickness.
                SetNamedSmall(result, "thickness", width);
                result["pads"] = made;
                // The skipped list appears only when something was skipped.
                if (skipped.Count > 0) result["skipped"] = skipped;
                return result;
            });
        }

        /// <summary>
        /// Null if it is done, the reason if not.
        ///
        /// The footprint is the equipment's *solids* (clearance-type subcategories left out),
        /// not its bounding box. Solids are measured in the equipment's own frame, so a rotated
        /// piece gets a pad turned with it rather than an axis-aligned one bigger than it.
        /// </summary>
        private static string? PadOne(Document doc, long id, FloorType type, double thickness, double margin,
                                      bool raise, List<string> ignore, JObject row)
        {
            // Only family instances have a placed symbol and a transform to measure from. Any
            // other element, or a missing id, is skipped.
            if (doc.GetElement(id.MakeElementId()) is not FamilyInstance fi) return "not a family instance";
            row["name"] = fi.Symbol?.FamilyName + ": " + fi.Name;

            // Searches every floor for Comments equal to "Housekeeping pad for <id>" or starting
            // with that text plus a space. The trailing space keeps id 12 from matching a pad
            // written for id 123.
            Floor? existing = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                .FirstOrDefault(f =>
                {
                    string c = f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    return c.StartsWith(PadComment + id + " ", StringComparison.Ordinal) || c == PadComment + id;
                });
            // The existing pad's id is returned in the row so the caller can find it.
            if (existing != null) { row["padId"] = existing.Id.GetIdValue(); return "already has a pad"; }

            var t = fi.GetTotalTransform();
            // The pad is only built when the instance's Z axis is world Z. Rotation about Z is
            // fine, but a tilt or a flip would make the local XY extents meaningless as a plan
            // footprint.
            if (!t.BasisZ.IsAlmostEqualTo(XYZ.BasisZ))
                return "not upright (tilted or upside down), so it has no footprint on a floor";

            // Points come back in model coordinates. Only solids count, with the ignored
            // subcategories already removed.
            var pts = SolidPoints(doc, fi, ignore);
            if (pts.Count == 0) return "no solid geometry to take a footprint from";
            // The inverse transform takes model points into the instance's own frame. X and Y
            // extents are therefore measured along the equipment's own axes, and a rotated unit
            // gets a pad rotated with it.
            var inv = t.Inverse;
            double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue, zMin = double.MaxValue;
            foreach (var p in pts)
            {
                var q = inv.OfPoint(p);
                xMin = Math.Min(xMin, q.X); xMax = Math.Max(xMax, q.X);
                yMin = Math.Min(yMin, q.Y); yMax = Math.Max(yMax, q.Y);
                // zMin uses the model Z directly. This is valid because BasisZ equals world Z, and
                // the lowest solid point is what the pad top is measured from.
                zMin = Math.Min(zMin, p.Z);
            }

            Level? level = LevelOf(doc, fi);
            // Floor.Create needs a level. LevelOf tries the instance's level and then three level
            // parameters.
            if (level == null) return "has no level to put a pad on";
            // With raise, the pad top is the current bottom plus the thickness, because the
            // equipment is moved up by the same amount below. For example, a bottom at 10.0 ft and
            // a 1/3 ft pad give a top at 10.333 ft with the equipment resting on it. Without
            // raise, the pad top sits at the current bottom.
            double topZ = raise ? zMin + thickness : zMin;
            double levelZ = level.ProjectElevation;
            // The corners are built in the local frame at z = 0 with the margin added, mapped to
            // the model by the transform, then flattened to the level's elevation. The floor's
            // height is set through its offset parameter rather than by the curves.
            var corners = new[]
            {
                new XYZ(xMin - margin, yMin - margin, 0), new XYZ(xMax + margin, yMin - margin, 0),
                new XYZ(xMax + margin, yMax + margin, 0), new XYZ(xMin - margin, yMax + margin, 0)
            }.Select(c => { var w = t.OfPoint(c); return new XYZ(w.X, w.Y, levelZ); }).ToList();

            // Four lines, each joining corner i to corner (i + 1) mod 4, so the last line closes
            // the loop back to the first corner.
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
            Floor floor = Floor.Create(doc, new List<CurveLoop> { loop }, type.Id, level.Id);
            // The height above level is topZ minus the level elevation. For example, a level at 0
            // and a top at 0.333 ft give an offset of 0.333 ft.
            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(topZ - levelZ);
            // Marks the pad non-structural. A failure to set this is ignored and the pad is kept.
            try { floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(0); } catch { }
            string? mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            // Writes the Comments in exactly the form the search above looks for, with the
            // equipment's Mark appended in parentheses when it has one.
            floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                ?.Set(PadComment + id + (string.IsNullOrWhiteSpace(mark) ? "" : " (" + mark + ")"));

            if (raise)
            {
                // Moves the equipment up by the slab thickness so its lowest solid point meets the
                // pad top computed above.
                ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(0, 0, thickness));
                McpUnits.SetNamedLength(row, "raised", thickness);
            }

            // Regenerate so the bounding boxes and the re-read geometry below reflect the new
            // floor and the move.
            doc.Regenerate();
            var box = floor.get_BoundingBox(null);
            row["padId"] = floor.Id.GetIdValue();
            row["levelId"] = level.Id.GetIdValue();
            // Reported top and bottom come from the floor's real bounding box, falling back to the
            // computed values if there is none.
            row["padTop"] = McpGeom.Len(box?.Max.Z ?? topZ);
            row["padBottom"] = McpGeom.Len(box?.Min.Z ?? topZ - thickness);
            // The plan size includes the margin on both sides. For example, a 2 × 3 ft footprint
            // with a 0.5 ft margin gives a 3 × 4 ft pad.
            row[NamedLengthKey("size")] = new JObject { ["x"] = McpGeom.Len(xMax - xMin + 2 * margin), ["y"] = McpGeom.Len(yMax - yMin + 2 * margin) };
            if (raise)
            {
                // Re-reads the solids after the move so equipmentBottom shows where the equipment
                // ended up.
                var solidsNow = SolidPoints(doc, fi, ignore);
                if (solidsNow.Count > 0) row["equipmentBottom"] = McpGeom.Len(solidsNow.Min(p => p.Z));
                // Counts connected connectors so the caller is warned that attached runs may need
                // checking.
                int n = ConnectedCount(fi);
                if (n > 0) row["note"] = $"{n} connected run(s) moved with it; check their slopes / fittings.";
            }
            // Null is the success signal that Pads uses to put the row in pads.
            return null;
        }

        /// <summary>Solid vertices with anything ignorable (a clearance is notional space around
        /// the item, not metal) left out, in the element's model frame.</summary>
        private static List<XYZ> SolidPoints(Document doc, Element e, List<string> ignore)
        {
            var pts = new List<XYZ>();
            // Reads fine detail with invisible objects excluded. The same options apply to nested
            // instances through Collect.
            Collect(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false }));
            return pts;

            // Recurses through nested geometry instances. GetInstanceGeometry returns their
            // geometry already placed in the model, so every point collected is in model
            // coordinates.
            void Collect(GeometryElement? ge)
            {
                if (ge == null) return;
                foreach (GeometryObject go in ge)
                {
                    if (go is GeometryInstance gi) { Collect(gi.GetInstanceGeometry()); continue; }
                    // Zero-volume solids, such as leftover empty shells, add nothing and are
                    // skipped.
                    if (go is not Solid s || s.Volume < 1e-9) continue;
                    // A solid is skipped when its graphics style's category name, or else the
                    // style name, contains any ignore entry, ignoring case. "Clearance" therefore
                    // also matches names like "Clearance Zone". Solids with no resolvable style
                    // are always kept.
                    if (ignore.Count > 0 && doc.GetElement(s.GraphicsStyleId) is GraphicsStyle gs)
                    {
                        string cat = gs.GraphicsStyleCategory?.Name ?? gs.Name ?? "";
                        if (ignore.Any(x => cat.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    }
                    // Tessellating the edges adds points along curved edges too, not only at their
                    // ends, so round equipment still gets a full footprint.
                    foreach (Edge ed in s.Edges) pts.AddRange(ed.Tessellate());
                }
            }
        }

        /// <summary>
        /// Returns the instance's own level when set. Otherwise it tries the schedule level, the
        /// reference level and then the family level parameter in that order, skipping any that
        /// throws. It returns null when none gives a Level.
        /// </summary>
        private static Level? LevelOf(Document doc, FamilyInstance fi)
        {
            if (doc.GetElement(fi.LevelId) is Level l) return l;
            foreach (var b in new[] { BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                                      BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                                      BuiltInParameter.FAMILY_LEVEL_PARAM })
            {
                try { if (doc.GetElement(fi.get_Parameter(b)?.AsElementId() ?? ElementId.InvalidElementId) is Level lv) return lv; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Counts connectors that report IsConnected. Elements without an MEP model give 0, and an
        /// exception stops the count at whatever had been reached.
        /// </summary>
        private static int ConnectedCount(FamilyInstance fi)
        {
            int n = 0;
            try
            {
                var cm = fi.MEPModel?.ConnectorManager;
                if (cm == null) return 0;
                foreach (Connector c in cm.Connectors) if (c.IsConnected) n++;
            }
            catch { }
            return n;
        }

        /// <summary>The given floor type, else the project's pad type of this thickness, else a
        /// new one copied from an existing floor type with a single concrete layer.</summary>
        private static FloorType PadType(Document doc, long? floorTypeId, double thickness, string label, JObject result)
        {
            // A given floor type is used as it is, whatever its name or structure. Its thickness
            // then comes from its compound structure in Pads.
            if (floorTypeId != null)
            {
                if (doc.GetElement(floorTypeId.Value.MakeElementId()) is not FloorType given)
                    throw new McpException(McpError.InvalidParams, $"floorTypeId {floorTypeId} is not a floor type.",
                        new JObject { ["kind"] = "NotAFloorType" });
                return given;
            }

            // A type is reused when its name matches "Housekeeping Pad <label>", ignoring case, so
            // pads of one thickness share a single type across calls.
            string wanted = "Housekeeping Pad " + label;
            var types = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            FloorType? reuse = types.FirstOrDefault(t => string.Equals(t.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (reuse != null) return reuse;

            // The base for a new type is the first floor type by name that is not a foundation
            // slab and has a compound structure. Duplicating it carries over its other type
            // settings.
            FloorType? baseType = types
                .Where(t => !t.IsFoundationSlab && t.GetCompoundStructure() != null)
                .OrderBy(t => t.Name)
                .FirstOrDefault();
            if (baseType == null)
                throw new McpException(McpErrorCodes.StateConflict, "This project has no floor type to make a pad type from; pass floorTypeId.",
                    new JObject { ["kind"] = "NoFloorType" });

            // Concrete is searched for in four steps: the exact name "Concrete"; any
            // "Cast-in-Place" or "Cast in Place" material; concrete excluding masonry, block, CMU
            // and precast; and then any concrete. At each step the shortest name wins. If nothing
            // matches, the layer gets no material.
            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            Material? concrete =
                materials.FirstOrDefault(m => string.Equals(m.Name, "Concrete", StringComparison.OrdinalIgnoreCase))
                ?? materials.Where(m => NameContains(m, "Cast-in-Place") || NameContains(m, "Cast in Place")).OrderBy(m => m.Name.Length).FirstOrDefault()
                ?? materials.Where(m => NameContains(m, "Concrete") && !NameContains(m, "Masonry") && !NameContains(m, "Block") && !NameContains(m, "CMU") && !NameContains(m, "Precast")).OrderBy(m => m.Name.Length).FirstOrDefault()
                ?? materials.Where(m => NameContains(m, "Concrete")).OrderBy(m => m.Name.Length).FirstOrDefault();

            var type = (FloorType)baseType.Duplicate(wanted);
            // The duplicate's structure is replaced by one structural layer of the requested
            // thickness.
            var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, concrete?.Id ?? ElementId.InvalidElementId);
            var src = baseType.GetCompoundStructure()!;
            // End cap and opening wrapping are copied from the base structure. A failure to copy
            // the wrapping is ignored.
            cs.EndCap = src.EndCap;
            try { cs.OpeningWrapping = src.OpeningWrapping; } catch { }
            type.SetCompoundStructure(cs);

            // The new type's details are reported only when a type was actually created.
            result["createdFloorType"] = new JObject { ["id"] = type.Id.GetIdValue(), ["name"] = wanted, ["material"] = concrete?.Name, ["copiedFrom"] = baseType.Name };
            return type;
        }

        /// <summary>
        /// Case-insensitive substring test on a material's name, used by the concrete search.
        /// </summary>
        internal static bool NameContains(Material m, string s) => m.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

        // ---- op=sleeve / op=opening ----

        private static JToken Penetrations(UIApplication uiapp, Document doc, JObject args, bool sleeve)
        {
            // A dry run happens only when dryRun is explicitly true.
            bool dryRun = args.Value<bool?>("dryRun") == true;
            // At most maxResults crossings (200 by default) are handled. The rest are only
            // counted.
            int maxResults = ArgParse.ReadMaxResults(args, 200);
            bool includeLinks = args.Value<bool?>("includeLinks") ?? true;
            var kinds = ReadHosts(args);
            // Clearance is added on each side of the run. The default is 1/24 ft (0.5 in) for
            // sleeves and 1/12 ft (1 in) for openings, and zero is allowed.
            double clearance = OpArgs.Length(args, "clearance") ?? (sleeve ? 1.0 / 24.0 : 1.0 / 12.0);
            if (clearance < 0) throw new McpException(McpError.InvalidParams, "clearance cannot be negative.");
            // Extend and roundUpTo apply only to sleeves. For openings they are forced to 0
            // whatever args hold.
            double extend = sleeve ? (OpArgs.Length(args, "extend") ?? 0) : 0;
            if (extend < 0) throw new McpException(McpError.InvalidParams, "extend cannot be negative.");
            double roundUp = sleeve ? (OpArgs.Length(args, "roundUpTo") ?? 0) : 0;
            if (roundUp < 0) throw new McpException(McpError.InvalidParams, "roundUpToInches / roundUpToMm cannot be negative.");

            var runs = Runs(doc, args);
            var skipped = new JArray();
            var alongExamples = new List<JObject>();
            int runningAlong;
            // FindCrossings also adds non-straight runs to skipped and fills the along count and
            // examples through the out and list arguments.
            var crossings = FindCrossings(doc, runs, kinds, includeLinks, skipped, out runningAlong, alongExamples);
            int totalFound = crossings.Count;
            // totalFound is taken before truncation so that penetrationCount and notHandledCount
            // show the full number.
            if (crossings.Count > maxResults) crossings = crossings.Take(maxResults).ToList();

            var result = new JObject
            {
                ["document"] = doc.Title,
                ["runsChecked"] = runs.Count,
                ["penetrationCount"] = totalFound,
                ["dryRun"] = dryRun
            };
            if (runningAlong > 0)
            {
                result["runningAlongInsideCount"] = runningAlong;
                // At most five examples are listed, while the count covers every run found lying
                // along a host.
                result["runningAlongInsideExamples"] = new JArray(alongExamples.Cast<object>().ToArray());
                result["runningAlongInsideNote"] = "Runs lying inside a wall or floor (crossing its face at under ~15°) are not penetrations and get nothing; they are counted here because they usually mean a run modelled in the wrong place.";
            }
            if (totalFound > crossings.Count) result["notHandledCount"] = totalFound - crossings.Count;

            // For sleeves, exactly one of symbol and dsCategory ends up set. Sleeve relies on
            // this, using dsCategory only when symbol is null.
            FamilySymbol? symbol = null;
            ElementId? dsCategory = null;
            if (sleeve)
            {
                long? typeId = args.Value<long?>("familyTypeId");
                if (typeId != null)
                {
                    symbol = doc.GetElement(typeId.Value.MakeElementId()) as FamilySymbol;
                    if (symbol == null)
                        throw new McpException(McpError.InvalidParams, $"familyTypeId {typeId} is not a family type.",
                            new JObject { ["kind"] = "NotAFamilySymbol" });
                }
                else dsCategory = ShapeProfiles.ProjectCategory(doc, args.Value<string>("category"), "OST_GenericModel");
            }
            // Names of the family parameters that receive the sleeve diameter and length. They are
            // only used when a family type is given.
            string diaName = args.Value<string>("diameterParameter") ?? "Diameter";
            string lenName = args.Value<string>("lengthParameter") ?? "Length";

            // Shared by the dry-run and write paths. It appends to the same skipped list that
            // already holds the non-straight runs.
            JArray HandleCrossings()
            {
                var made = new JArray();
                foreach (var c in crossings)
                {
                    JObject row = Describe(c);
                    string? why = sleeve
                        ? Sleeve(doc, c, row, dryRun, clearance, extend, roundUp, symbol, dsCategory!, diaName, lenName)
                        : Opening(doc, c, row, dryRun, clearance);
                    if (why != null)
                    {
                        row["reason"] = why;
                        skipped.Add(row);
                    }
                    else made.Add(row);
                }
                return made;
            }

            // A dry run returns without opening a write scope. Sleeve and Opening return before
            // creating anything when dryRun is set, while still filling sizes and existing-element
            // checks.
            if (dryRun)
            {
                result[sleeve ? "sleeves" : "openings"] = HandleCrossings();
                AttachSkipped(result, skipped);
                result["note"] = "Dry run: nothing was changed. The listed rows are what would be made.";
                return result;
            }

            // Every sleeve or opening in one call lives in a single write scope, each inside its
            // own subtransaction.
            return McpWriteScope.Write(uiapp, doc, sleeve ? "Place sleeves" : "Cut openings", () =>
            {
                result[sleeve ? "sleeves" : "openings"] = HandleCrossings();
                AttachSkipped(result, skipped);
                if (sleeve && symbol == null) result["note"] = "Sleeves are DirectShapes named 'Sleeve' (Comments say what each is for). Pass familyTypeId to place your own sleeve family instead.";
                return result;
            });
        }

        /// <summary>
        /// The skipped list is capped at 100 rows, while skippedCount gives the full number.
        /// </summary>
        private static void AttachSkipped(JObject result, JArray skipped)
        {
            if (skipped.Count == 0) return;
            result["skippedCount"] = skipped.Count;
            result["skipped"] = skipped.Count <= 100 ? skipped : new JArray(skipped.Take(100).ToArray());
        }

        // ---- finding them ----

        private static HashSet<string> ReadHosts(JObject args)
        {
            // Entries are trimmed, lower-cased and stripped of every trailing "s", so "Walls",
            // "floor" and "ROOFS" are all accepted. A missing or empty array defaults to walls and
            // floors only, so roofs are checked only when asked for.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (args["hosts"] is JArray arr && arr.Count > 0)
                foreach (var t in arr)
                {
                    string k = t.ToString().Trim().ToLowerInvariant().TrimEnd('s');
                    if (k != "wall" && k != "floor" && k != "roof")
                        throw new McpException(McpError.InvalidParams, $"hosts entry '{t}' must be walls, floors or roofs.");
                    s.Add(k);
                }
            else { s.Add("wall"); s.Add("floor"); }
            return s;
        }

        /// <summary>The runs to check: the given ids, or every run of the given categories
        /// (optionally on one level).</summary>
        private static List<MEPCurve> Runs(Document doc, JObject args)
        {
            // Explicit ids are kept in the given order, duplicates included. Any id that is not a
            // rigid pipe, duct, conduit or cable tray fails the whole call.
            var runs = new List<MEPCurve>();
            if (args["elementIds"] is JArray ids && ids.Count > 0)
                foreach (var t in ids)
                {
                    long id = t.Value<long>();
                    Element e = doc.GetElement(id.MakeElementId());
                    if (e is not MEPCurve curve || e is FlexPipe || e is FlexDuct)
                        throw new McpException(McpError.InvalidParams, $"elementIds: {id} is not a pipe, duct, conduit or cable tray.",
                            new JObject { ["kind"] = "NotARun" });
                    runs.Add(curve);
                }
            else
            {
                // Category names may omit the "OST_" prefix and are parsed ignoring case. The
                // default is all four run categories.
                var cats = (args["categories"] as JArray)?.Select(t => t.ToString()).ToList()
                           ?? new List<string> { "OST_PipeCurves", "OST_DuctCurves", "OST_Conduit", "OST_CableTray" };
                var bics = new List<BuiltInCategory>();
                foreach (var c in cats)
                {
                    string name = c.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? c : "OST_" + c;
                    if (!Enum.TryParse(name, true, out BuiltInCategory bic))
                        throw new McpException(McpError.InvalidParams, $"categories: '{c}' is not a BuiltInCategory name.");
                    bics.Add(bic);
                }
                long? levelId = args.Value<long?>("levelId");
                foreach (Element e in new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(bics))
                    .WhereElementIsNotElementType())
                {
                    if (e is not MEPCurve curve || e is FlexPipe || e is FlexDuct) continue;
                    // With levelId, only runs whose reference level has that id are kept. Runs
                    // with no reference level are then dropped.
                    if (levelId != null && curve.ReferenceLevel?.Id.GetIdValue() != levelId.Value) continue;
                    runs.Add(curve);
                }
                // Sorting by id keeps the order of results stable from call to call.
                runs = runs.OrderBy(m => m.Id.GetIdValue()).ToList();
            }
            return runs;
        }

        /// <summary>The cross-section of a run: round (a diameter) or rectangular.</summary>
        private sealed class Section
        {
            public bool Round;
            public double Width;   // diameter for round runs, width otherwise
            public double Height;  // equal to Width for round
            /// <summary>
            /// Width and height directions come from the first End connector's coordinate system.
            /// They stay null if none can be read.
            /// </summary>
            public XYZ? WDir;
            public XYZ? HDir;
            public bool Insulated;
        }

        private static Section SectionOf(Document doc, MEPCurve run)
        {
            var s = new Section();
            // Reads a length parameter, treating a missing, empty or unreadable value as 0 so the
            // fallbacks below can take over.
            double Param(BuiltInParameter b)
            {
                try { var p = run.get_Parameter(b); return p != null && p.HasValue ? p.AsDouble() : 0; } catch { return 0; }
            }
            if (run is Pipe)
            {
                s.Round = true;
                // Outer diameter is preferred, since a sleeve must fit round the pipe wall. The
                // nominal diameter is used only when no outer diameter is available.
                s.Width = Param(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (s.Width <= 0) s.Width = Param(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            }
            else if (run is Conduit)
            {
                s.Round = true;
                s.Width = Param(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                if (s.Width <= 0) s.Width = Param(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            }
            else if (run is CableTray)
            {
                s.Width = Param(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                s.Height = Param(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            }
            else // Duct
            {
                // A positive duct diameter means a round duct. Otherwise the width and height
                // parameters are read.
                double d = Param(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (d > 0) { s.Round = true; s.Width = d; }
                else
                {
                    s.Width = Param(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    s.Height = Param(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                }
            }
            if (s.Round) s.Height = s.Width;
            // Insulation is not part of the run's own size; add its thickness when there is one.
            try
            {
                // Only the first insulation with a positive thickness is added, on both sides. For
                // example, a 0.25 ft pipe with 1/12 ft insulation becomes about 0.417 ft.
                foreach (ElementId id in InsulationLiningBase.GetInsulationIds(doc, run.Id))
                {
                    double th = (doc.GetElement(id) as InsulationLiningBase)?.Thickness ?? 0;
                    if (th > 0) { s.Width += 2 * th; s.Height += 2 * th; s.Insulated = true; break; }
                }
            }
            catch { }
            try
            {
                foreach (Connector c in run.ConnectorManager.Connectors)
                {
                    if (c.ConnectorType != ConnectorType.End) continue;
                    s.WDir = c.CoordinateSystem.BasisX;
                    s.HDir = c.CoordinateSystem.BasisY;
                    break;
                }
            }
            catch { }
            return s;
        }

        private sealed class Crossing
        {
            public MEPCurve Run = null!;
            /// <summary>
            /// The straight location line of the run, taken from the open document.
            /// </summary>
            public Line Axis = null!;          // in host coordinates
            public Section Sec = null!;
            /// <summary>
            /// The element is taken from the scope's document, so its id is only meaningful
            /// together with the scope.
            /// </summary>
            public Element Host = null!;       // in the scope's own document
            public LinkScope Scope = null!;
            public string Kind = null!;        // wall | floor | roof
            /// <summary>
            /// Entry and exit are converted back from the scope's frame before being stored.
            /// </summary>
            public XYZ Entry = null!;          // host coordinates
            public XYZ Exit = null!;
        }

        /// <summary>The wall's orientation when it is a straight wall; null for any other wall
        /// or when it cannot be read.</summary>
        private static XYZ? SafeOrientation(Wall w)
        {
            // Only straight walls have a single face normal to judge a run against. Curved walls
            // and read failures give null, which makes every pass through them count as a
            // crossing.
            try { return w.Location is LocationCurve lc && lc.Curve is Line ? w.Orientation : null; }
            catch { return null; }
        }

        /// <summary>
        /// Where each run goes through a host. The host's solids are read in its own document,
        /// and the run's axis is projected into that frame, so a crossing range means the same
        /// thing whether the host is in this document or a linked one.
        /// </summary>
        private static List<Crossing> FindCrossings(Document doc, List<MEPCurve> runs, HashSet<string> kinds, bool includeLinks, JArray skipped, out int alongCount, List<JObject> alongExamples)
        {
            alongCount = 0;
            // The open document is always searched. Loaded links are added when includeLinks is
            // set.
            var scopes = new List<LinkScope> { LinkScope.Open(doc) };
            if (includeLinks) scopes.AddRange(LinkScope.AllLoaded(doc));

            var cats = new List<BuiltInCategory>();
            if (kinds.Contains("wall")) cats.Add(BuiltInCategory.OST_Walls);
            if (kinds.Contains("floor")) cats.Add(BuiltInCategory.OST_Floors);
            if (kinds.Contains("roof")) cats.Add(BuiltInCategory.OST_Roofs);
            // Host solids are read with fine detail and invisible objects excluded.
            var opts = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };

            var result = new List<Crossing>();
            // Each host's solids are read once and reused for every run near it.
            var solidCache = new Dictionary<string, List<Solid>>();

            foreach (var run in runs)
            {
                // Only straight location lines can be intersected as one axis. Other runs are
                // skipped with a reason.
                if (run.Location is not LocationCurve lc || lc.Curve is not Line axis)
                {
                    skipped.Add(new JObject { ["mepElementId"] = run.Id.GetIdValue(), ["reason"] = "not a straight run" });
                    continue;
                }
                Section sec = SectionOf(doc, run);
                // The search box grows by half the larger section size plus 0.1 ft. For example, a
                // 1 ft duct adds 0.6 ft on every side.
                double reach = Math.Max(sec.Width, sec.Height) / 2.0 + 0.1; // bbox search margin, generous

                foreach (var scope in scopes)
                {
                    // Run endpoints are mapped into the scope's frame so they can be compared with
                    // that document's geometry.
                    XYZ a = scope.PointFromHost(axis.GetEndPoint(0));
                    XYZ b = scope.PointFromHost(axis.GetEndPoint(1));
                    var lo = new XYZ(Math.Min(a.X, b.X) - reach, Math.Min(a.Y, b.Y) - reach, Math.Min(a.Z, b.Z) - reach);
                    var hi = new XYZ(Math.Max(a.X, b.X) + reach, Math.Max(a.Y, b.Y) + reach, Math.Max(a.Z, b.Z) + reach);
                    var line = Line.CreateBound(a, b);
                    var filter = new ElementMulticategoryFilter(cats);

                    // The bounding-box filter is only a rough prefilter. The solid intersection
                    // below decides whether a run really crosses a host.
                    foreach (Element host in new FilteredElementCollector(scope.Doc)
                        .WherePasses(filter)
                        .WhereElementIsNotElementType()
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(lo, hi))))
                    {
                        // Curtain walls are not modelled as solids with faces a run could be judged
                        // against in this pass; leave them out rather than guess.
                        if (host is Wall wall && wall.WallType is { Kind: WallKind.Curtain }) continue;
                        // The category filter admits only walls, floors and roofs, so anything
                        // that is not a wall or roof is a floor.
                        string kind = host is Wall ? "wall" : host is RoofBase ? "roof" : "floor";
                        string cacheKey = (scope.InstanceIdValue ?? 0) + ":" + host.Id.GetIdValue();
                        if (!solidCache.TryGetValue(cacheKey, out var solids)) solidCache[cacheKey] = solids = HostSolids(host, opts);

                        var spans = new List<(double t0, double t1)>();
                        // Each span is measured as a distance in feet from endpoint a along this
                        // unit direction.
                        XYZ dir = (b - a).Normalize();
                        foreach (var s in solids)
                        {
                            SolidCurveIntersection hits;
                            try
                            {
                                // CurveSegmentsInside returns the parts of the axis inside the
                                // solid. A solid whose intersection throws is skipped, not the
                                // whole host.
                                hits = s.IntersectWithCurve((Curve)line,
                                    new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                            }
                            catch { continue; }
                            for (int i = 0; i < hits.SegmentCount; i++)
                            {
                                var seg = hits.GetCurveSegment(i);
                                // Projecting each segment end onto dir turns it into a distance
                                // from a. Min and max keep each span ordered.
                                double t0 = (seg.GetEndPoint(0) - a).DotProduct(dir);
                                double t1 = (seg.GetEndPoint(1) - a).DotProduct(dir);
                                spans.Add((Math.Min(t0, t1), Math.Max(t0, t1)));
                            }
                        }
                        // A run lying inside a wall or floor (at a shallow angle to its face) is not
                        // a penetration: it is counted, with a few examples, and gets nothing.
                        Wall? hostWall = host as Wall;
                        // For a straight wall, its orientation is the face normal. For floors and
                        // roofs it is world Z. A null value, from a curved or unreadable wall,
                        // means along is never true.
                        XYZ? across = hostWall != null ? SafeOrientation(hostWall) : XYZ.BasisZ;
                        // For example, a horizontal pipe inside a floor gives |dir·Z| = 0, which
                        // counts as along. A vertical riser gives 1, which counts as a crossing.
                        bool along = across != null && Math.Abs(dir.DotProduct(across)) < AlongCosine;
                        foreach (var (t0, t1) in Merge(spans))
                        {
                            if (t1 - t0 < 0.001) continue; // tangency, not a crossing
                            if (along)
                            {
                                alongCount++;
                                // Every along span is counted, but only the first five are kept as
                                // examples.
                                if (alongExamples.Count < 5)
                                {
                                    var ex = new JObject { ["mepElementId"] = run.Id.GetIdValue(), ["hostElementId"] = host.Id.GetIdValue(), ["kind"] = kind, ["linkInstanceId"] = scope.InstanceIdValue };
                                    McpUnits.SetNamedLength(ex, "lengthInside", t1 - t0);
                                    alongExamples.Add(ex);
                                }
                                continue;
                            }
                            // Each merged span becomes one crossing, so a run passing through the
                            // same host twice yields two.
                            result.Add(new Crossing
                            {
                                Run = run, Axis = axis, Sec = sec, Host = host, Scope = scope, Kind = kind,
                                Entry = scope.PointToHost(a + dir * t0),
                                Exit = scope.PointToHost(a + dir * t1)
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Sorted and merged, so overlapping solids of one host give a single crossing
        /// for each pass of the run through it.</summary>
        private static List<(double t0, double t1)> Merge(List<(double t0, double t1)> spans)
        {
            // Spans are sorted by start and joined when the next one starts within 0.001 ft of the
            // current end. For example, (0, 0.5) and (0.5005, 0.8) become (0, 0.8).
            var merged = new List<(double t0, double t1)>();
            foreach (var s in spans.OrderBy(x => x.t0))
            {
                if (merged.Count > 0 && s.t0 <= merged[merged.Count - 1].t1 + 0.001)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].t0, Math.Max(merged[merged.Count - 1].t1, s.t1));
                else
                    merged.Add((s.t0, s.t1));
            }
            return merged;
        }

        private static List<Solid> HostSolids(Element host, Options opts)
        {
            var list = new List<Solid>();
            // A host whose geometry cannot be read yields no solids and so no crossings, without
            // failing the search.
            try { Collect(host.get_Geometry(opts)); } catch { }
            return list;

            void Collect(GeometryElement? ge)
            {
                if (ge == null) return;
                foreach (GeometryObject go in ge)
                {
                    if (go is GeometryInstance gi) { Collect(gi.GetInstanceGeometry()); continue; }
                    // Only solids with volume count. Nested instances are expanded first, as in
                    // SolidPoints.
                    if (go is Solid s && s.Volume > 1e-9) list.Add(s);
                }
            }
        }

        /// <summary>
        /// Builds the report row for one crossing. The size includes any insulation added in
        /// SectionOf, for example 2" OD or 12" x 8".
        /// </summary>
        private static JObject Describe(Crossing c)
        {
            var row = new JObject
            {
                ["mepElementId"] = c.Run.Id.GetIdValue(),
                ["mepCategory"] = c.Run.Category?.Name,
                ["size"] = c.Sec.Round ? SmallLabel(c.Sec.Width) + " OD" : SmallLabel(c.Sec.Width) + " x " + SmallLabel(c.Sec.Height),
                ["host"] = new JObject { ["elementId"] = c.Host.Id.GetIdValue(), ["kind"] = c.Kind, ["name"] = c.Host.Name },
                ["entry"] = McpGeom.Point(c.Entry),
                ["exit"] = McpGeom.Point(c.Exit)
            };
            McpUnits.SetNamedLength(row, "lengthThrough", c.Entry.DistanceTo(c.Exit));
            if (c.Sec.Insulated) row["insulationIncluded"] = true;
            // Linked hosts also carry the link instance id and document title, since their element
            // id alone is ambiguous.
            if (c.Scope.IsLink)
            {
                row["host"]["linkInstanceId"] = c.Scope.InstanceIdValue;
                row["host"]["linkDocument"] = c.Scope.Doc.Title;
            }
            return row;
        }

        // ---- sleeves ----

        /// <summary>A DirectShape cylinder, or an instance of the given sleeve family. Whatever is
        /// made gets Comments saying what it is for, so what to delete is never a judgement call.</summary>
        private static string? Sleeve(Document doc, Crossing c, JObject row, bool dryRun, double clearance,
                                      double extend, double roundUp, FamilySymbol? symbol, ElementId dsCategory,
                                      string diaName, string lenName)
        {
            // Rectangular runs get no sleeve. They are left for the opening operation.
            if (!c.Sec.Round) return "rectangular run — use op opening";
            // Diameter is the run's width plus clearance on both sides, then rounded up to a
            // multiple of roundUp. For example, 2.375 in plus 2 × 0.5 in is 3.375 in, which rounds
            // up to 4 in with a 1 in step. The 1e-9 tolerance keeps an exact multiple from rising
            // one step through float noise.
            double diameter = c.Sec.Width + 2 * clearance;
            if (roundUp > 1e-9) diameter = Math.Ceiling(diameter / roundUp - 1e-9) * roundUp;
            XYZ along = (c.Exit - c.Entry).Normalize();
            // The sleeve starts extend before the entry point, and its length adds extend at both
            // ends.
            XYZ start = c.Entry - along * extend;
            double length = c.Entry.DistanceTo(c.Exit) + 2 * extend;
            // The midpoint of the crossing is used to look for an existing sleeve.
            XYZ mid = (c.Entry + c.Exit) / 2.0;

            // Sizes are written before the existing-sleeve and dry-run exits, so every row shows
            // what the sleeve would be.
            SetNamedSmall(row, "sleeveDiameter", diameter);
            McpUnits.SetNamedLength(row, "sleeveLength", length);

            // Checked before the dry-run return, so a dry run also reports crossings that are
            // already sleeved.
            Element? already = ExistingSleeve(doc, mid);
            if (already != null) { row["sleeveId"] = already.Id.GetIdValue(); return "already sleeved"; }
            if (dryRun) return null;

            string part = $" for {c.Run.Category?.Name} {c.Run.Id.GetIdValue()} through {c.Kind} {c.Host.Id.GetIdValue()}";
            // The Comments text starts with "Sleeve ", which is what ExistingSleeve looks for on a
            // later call.
            string purpose = $"Sleeve {SmallLabel(diameter)}{part}" + (c.Scope.IsLink ? $" (link {c.Scope.InstanceIdValue})" : "");

            // A subtransaction lets one failed sleeve be rolled back without undoing the others in
            // the same write scope.
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    Element sl;
                    ReferencePlane? workPlane = null;
                    if (symbol == null)
                    {
                        // A cylinder profile at the start point, with its normal along the run and
                        // its depth equal to the full sleeve length.
                        var profile = new ShapeProfiles.Profile { Shape = "cylinder", Origin = start, Normal = along, Depth = length,
                            Curves = ShapeProfiles.Circle(start, diameter / 2.0, along) };
                        sl = ShapeProfiles.ProjectSolid(doc, profile, dsCategory!, "Sleeve");
                    }
                    else
                    {
                        // A family type must be active before it can be placed.
                        if (!symbol.IsActive) symbol.Activate();
                        FamilyInstance made;
                        if (symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                        {
                            // A work plane through the start of the sleeve, normal to the run, so
                            // the family follows the run's direction.
                            ReferencePlane wp = InsertFamilyInstanceTool.WorkPlaneThrough(doc, start, along);
                            // The family's X direction is horizontal and perpendicular to the run
                            // (world Z crossed with along). For a vertical run that cross product
                            // vanishes, so world X is used instead.
                            XYZ xdir = Math.Abs(along.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(along).Normalize();
                            made = doc.Create.NewFamilyInstance(wp.GetReference(), start, xdir, symbol);
                            try { wp.Name = $"Sleeve work plane {made.Id.GetIdValue()}"; } catch { }
                            workPlane = wp;
                        }
                        else if (Math.Abs(along.Z) > 0.999 && c.Run.ReferenceLevel != null)
                        {
                            // For a near-vertical run with a non-work-plane family, the instance
                            // goes at the lower end of the sleeve. That is start when along points
                            // up, and otherwise start plus along times length.
                            XYZ basePoint = along.Z > 0 ? start : start + along * length;
                            made = doc.Create.NewFamilyInstance(basePoint, symbol, c.Run.ReferenceLevel, StructuralType.NonStructural);
                        }
                        else
                        {
                            // The subtransaction is rolled back before returning, so nothing is
                            // left behind for this crossing.
                            sub.RollBack();
                            return $"'{symbol.FamilyName}' is {symbol.Family.FamilyPlacementType}: only a work plane-based sleeve family can follow a horizontal or sloped run";
                        }
                        // Parameters that could not be set are listed in the row instead of
                        // failing the sleeve.
                        var missing = new List<string>();
                        if (!SetLength(made, diaName, diameter)) missing.Add(diaName);
                        if (!SetLength(made, lenName, length)) missing.Add(lenName);
                        if (missing.Count > 0) row["parametersNotSet"] = new JArray(missing.ToArray());
                        sl = made;
                    }
                    sl.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(purpose);
                    doc.Regenerate();
                    sub.Commit();
                    row["sleeveId"] = sl.Id.GetIdValue();
                    if (workPlane != null) { row["workPlaneId"] = workPlane.Id.GetIdValue(); row["workPlaneName"] = workPlane.Name; }
                    return null;
                }
                catch (McpException) { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); throw; }
                catch (Exception ex) { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); return "Revit refused: " + ex.Message; }
            }
        }

        private static bool SetLength(Element e, string name, double v)
        {
            Parameter? p = e.LookupParameter(name);
            // Returns false for a missing, read-only or non-length parameter, or when Set fails,
            // so the caller can list it as not set.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            try { return p.Set(v); } catch { return false; }
        }

        /// <summary>A previous sleeve through the same point, found by the Comments this writes.</summary>
        private static Element? ExistingSleeve(Document doc, XYZ mid)
        {
            // A 0.02 ft cube round the crossing's midpoint. Any DirectShape or family instance
            // touching it whose Comments start with "Sleeve " counts as the existing sleeve. Only
            // the open document is searched.
            var tiny = new Outline(mid - new XYZ(0.01, 0.01, 0.01), mid + new XYZ(0.01, 0.01, 0.01));
            foreach (Element e in new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(tiny)))
            {
                if (e is not DirectShape && e is not FamilyInstance) continue;
                string cm = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                if (cm.StartsWith("Sleeve ", StringComparison.Ordinal)) return e;
            }
            return null;
        }

        // ---- openings ----

        private static string? Opening(Document doc, Crossing c, JObject row, bool dryRun, double clearance)
        {
            // Openings can only be cut in the open document, so crossings in a linked host are
            // skipped with a reason.
            if (c.Scope.IsLink)
                return $"the {c.Kind} is in the linked model '{c.Scope.Doc.Title}' — an opening has to be cut there (or place a sleeve with op sleeve)";

            XYZ along = (c.Exit - c.Entry).Normalize();
            // Samples round the run's section at both ends set the extent of the opening.
            var samples = SectionSamples(c, along);

            CurveArray? profile = null;
            XYZ? p0 = null, p1 = null;
            if (c.Host is Wall wall)
            {
                // A wall opening needs a straight location line to measure along. Curved walls are
                // refused.
                if (wall.Location is not LocationCurve lc || lc.Curve is not Line wl)
                    return "curved wall — cut it by hand";
                // The opening spans the run's section along the wall's line and in height.
                XYZ horiz = new XYZ(wl.Direction.X, wl.Direction.Y, 0).Normalize();
                XYZ wOrigin = wl.GetEndPoint(0);
                double u0 = samples.Min(p => (p - wOrigin).DotProduct(horiz)) - clearance;
                double u1 = samples.Max(p => (p - wOrigin).DotProduct(horiz)) + clearance;
                double z0 = samples.Min(p => p.Z) - clearance;
                double z1 = samples.Max(p => p.Z) + clearance;
                p0 = new XYZ(wOrigin.X + horiz.X * u0, wOrigin.Y + horiz.Y * u0, z0);
                p1 = new XYZ(wOrigin.X + horiz.X * u1, wOrigin.Y + horiz.Y * u1, z1);
                row[NamedSmallKey("openingSize")] = new JObject { ["width"] = Small(u1 - u0), ["height"] = Small(z1 - z0) };
            }
            else
            {
                // A floor or roof opening is a plan profile at the top of the crossing: a circle
                // for a round, near-vertical run, otherwise a rectangle round the run's section.
                double zTop = Math.Max(c.Entry.Z, c.Exit.Z);
                // 0.996 allows a run about 5° off vertical to count as vertical for a circular
                // cut.
                if (c.Sec.Round && Math.Abs(along.Z) > 0.996)
                {
                    // Radius is half the (possibly insulated) width plus clearance.
                    double rr = c.Sec.Width / 2.0 + clearance;
                    XYZ centre = (c.Entry + c.Exit) / 2.0;
                    profile = new CurveArray();
                    foreach (Curve ci in ShapeProfiles.Circle(new XYZ(centre.X, centre.Y, zTop), rr, XYZ.BasisZ)) profile.Append(ci);
                    SetNamedSmall(row, "openingDiameter", 2 * rr);
                }
                else
                {
                    // For a near-vertical run, the rectangle is aligned with the section's width
                    // direction flattened to plan. Otherwise, or when that direction is nearly
                    // vertical, world X is used.
                    XYZ wDir = c.Sec.WDir != null ? new XYZ(c.Sec.WDir.X, c.Sec.WDir.Y, 0) : XYZ.BasisX;
                    if (wDir.GetLength() < 0.1 || Math.Abs(along.Z) < 0.996) wDir = XYZ.BasisX;
                    wDir = wDir.Normalize();
                    XYZ hDir = XYZ.BasisZ.CrossProduct(wDir).Normalize();
                    // Sample extents are measured along the two horizontal plan axes, with
                    // clearance added on every side.
                    double minA = samples.Min(p => p.DotProduct(wDir)) - clearance;
                    double maxA = samples.Max(p => p.DotProduct(wDir)) + clearance;
                    double minB = samples.Min(p => p.DotProduct(hDir)) - clearance;
                    double maxB = samples.Max(p => p.DotProduct(hDir)) + clearance;
                    // Because wDir and hDir are horizontal, orthogonal and of unit length, s·wDir
                    // + t·hDir rebuilds the plan point, which is then lifted to zTop.
                    XYZ At(double s, double t) { var q = wDir * s + hDir * t; return new XYZ(q.X, q.Y, zTop); }
                    var corners = new[] { At(minA, minB), At(maxA, minB), At(maxA, maxB), At(minA, maxB) };
                    profile = new CurveArray();
                    for (int i = 0; i < 4; i++) profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                    row[NamedSmallKey("openingSize")] = new JObject { ["a"] = Small(maxA - minA), ["b"] = Small(maxB - minB) };
                }
            }

            // Checked before the dry-run return, so a dry run also reports crossings that are
            // already opened.
            Element? already = ExistingOpening(doc, c.Host, (c.Entry + c.Exit) / 2.0);
            if (already != null) { row["openingId"] = already.Id.GetIdValue(); return "already inside an opening"; }
            if (dryRun) return null;

            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // Walls use the two-corner overload, while floors and roofs use the plan
                    // profile. Exactly one of these was set above, depending on the host type.
                    Opening o = c.Host is Wall w ? doc.Create.NewOpening(w, p0!, p1!) : doc.Create.NewOpening(c.Host, profile!, true);
                    doc.Regenerate();
                    sub.Commit();
                    row["openingId"] = o.Id.GetIdValue();
                    return null;
                }
                catch (Exception ex) { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); return "Revit refused: " + ex.Message; }
            }
        }

        /// <summary>Points round the run's section where it enters and leaves the host, used for
        /// an opening's limits.</summary>
        private static List<XYZ> SectionSamples(Crossing c, XYZ dir)
        {
            var pts = new List<XYZ>();
            XYZ? w0 = c.Sec.WDir, h0 = c.Sec.HDir;
            // The connector directions are used when both exist and the width direction is square
            // to the run (|dot| at most 0.001). Otherwise a frame is built with a horizontal width
            // axis and a height axis equal to dir × width.
            if (w0 == null || h0 == null || Math.Abs(w0.DotProduct(dir)) > 0.001)
            {
                w0 = Math.Abs(dir.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(dir).Normalize();
                h0 = dir.CrossProduct(w0).Normalize();
            }
            foreach (var ptx in new[] { c.Entry, c.Exit })
            {
                if (c.Sec.Round)
                {
                    double r = c.Sec.Width / 2.0;
                    // A round section gives 24 points round each end, 48 in all.
                    for (int i = 0; i < 24; i++)
                    {
                        double th = 2 * Math.PI * i / 24.0;
                        pts.Add(ptx + w0 * (r * Math.Cos(th)) + h0 * (r * Math.Sin(th)));
                    }
                }
                else
                {
                    double a = c.Sec.Width / 2.0, b = c.Sec.Height / 2.0;
                    // A rectangular section gives its four corners at each end, 8 in all.
                    foreach (var (sa, sb) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                        pts.Add(ptx + w0 * (sa * a) + h0 * (sb * b));
                }
            }
            return pts;
        }

        private static Element? ExistingOpening(Document doc, Element host, XYZ mid)
        {
            // Scans every opening in the document. A match must have the same host and contain the
            // midpoint within 0.001 ft in plan and 0.5 ft in height. Openings whose host or box
            // cannot be read are passed over.
            foreach (Opening op in new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>())
            {
                try
                {
                    if (op.Host?.Id != host.Id) continue;
                    var bb = op.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (mid.X >= bb.Min.X - 1e-3 && mid.X <= bb.Max.X + 1e-3
                        && mid.Y >= bb.Min.Y - 1e-3 && mid.Y <= bb.Max.Y + 1e-3
                        && mid.Z >= bb.Min.Z - 0.5 && mid.Z <= bb.Max.Z + 0.5)
                        return op;
                }
                catch { }
            }
            return null;
        }
    }
}
