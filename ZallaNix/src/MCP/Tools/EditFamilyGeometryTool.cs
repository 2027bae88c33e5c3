/*
 * Runs the edit_family_geometry ops on an open family document: each request resolves a writable
 * family, dispatches on the op name, and does its work inside a named McpWriteScope.Write call
 * whose result starts from FamilyManagerCommon.Header. Parametric boxes and clearance zones follow
 * one path: draw an extrusion, create or reuse length family parameters, lock faces to reference
 * planes in the floor plan chosen by PlanView, label dimensions, then try each driving parameter
 * in a rolled-back subtransaction and report the outcome as flex rows. Connector ops find or draw
 * a face and hand the settings to FamilyConnectorSettings, while edit_extrusion changes start and
 * end offsets or moves a side face through a temporary lock. Faces are keyed by their outward axis
 * through Key, so LockedPlanes, the clearance zone and PushSideFace all name the same face the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Family editor geometry: fixed extrusions, a parametric box locked to reference
    /// planes, clearance zones beside a solid, connectors on faces, and later edits to
    /// connectors and extrusions. Each op returns the ids of what it made.</summary>
    internal static class EditFamilyGeometryTool
    {
        /// <summary>
        /// Tool name passed to OpTool.Unhandled when the op string matches none of the cases.
        /// </summary>
        public const string Name = "edit_family_geometry";

        /// <summary>
        /// The family is resolved and checked as writable before the switch runs, so a read-only
        /// family fails before any op-specific argument is read. Op names are matched exactly, and
        /// case matters.
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(string op, JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(doc);
                switch (op)
                {
                    case "extrusion": return Extrusions(uiapp, doc, args);
                    case "parametric_box": return ParametricBox(uiapp, doc, args);
                    case "clearance_zone": return ClearanceZone(uiapp, doc, args);
                    case "connector": return Connectors(uiapp, doc, args);
                    case "edit_connector": return EditConnector(uiapp, doc, args);
                    case "edit_extrusion": return EditExtrusion(uiapp, doc, args);
                    default: throw OpTool.Unhandled(Name, op);
                }
            });
        }

        /* ------------------------------ extrusion ------------------------------ */

        private static JToken Extrusions(UIApplication uiapp, Document doc, JObject args)
        {
            // solids must be an array. Each entry is cast to JObject and its profile fields are
            // read by ShapeProfiles.Read.
            var items = OpArgs.RequireArray(args, "solids");
            // The header is built outside the write scope; the solids rows and the note are added
            // to it inside.
            var result = FamilyManagerCommon.Header(doc);
            return McpWriteScope.Write(uiapp, doc, "Create extrusions", () =>
            {
                var created = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    // The loop variable is copied so the lambda captures this iteration's index
                    // and not the shared counter.
                    int index = i;
                    // Each entry goes through FamilyDrawingShared.Item with the array name, its
                    // index and the text used for an entry that fails, and whatever Item returns
                    // becomes that entry's row.
                    created.Add(FamilyDrawingShared.Item("solids", index, () =>
                    {
                        var item = (JObject)items[index];
                        var p = ShapeProfiles.Read(item);
                        // isSolid defaults to true; false draws a void extrusion instead.
                        bool solid = item.Value<bool?>("isSolid") ?? true;
                        var ext = ShapeProfiles.FamilyExtrusion(doc, p, solid);
                        // Style runs before the regenerate, so the bounding box and faces that Row
                        // reads come from the solid as styled.
                        Style(doc, ext, item);
                        doc.Regenerate();
                        return Row(ext, p.Shape);
                    }, "Nothing was created (rolled back)."));
                }
                result["solids"] = created;
                // The faces listed in each row are what op connector needs: the solid's id plus
                // one face's outward normal.
                result["note"] = "Fixed sizes. Faces are listed with their outward normals: op connector takes the solid's id and a face normal.";
                return result;
            });
        }

        /// <summary>
        /// One result row per extrusion. element tells a void from a solid through IsSolid, and
        /// faces lists the planar faces with their normals.
        /// </summary>
        private static JObject Row(Extrusion ext, string shape) => new JObject
        {
            ["id"] = ext.Id.GetIdValue(),
            ["shape"] = shape,
            ["element"] = ext.IsSolid ? "Extrusion" : "Extrusion (void)",
            ["boundingBox"] = McpGeom.Bbox(ext.get_BoundingBox(null)),
            ["faces"] = ShapeProfiles.PlanarFaces(ext),
        };

        /// <summary>
        /// Each of visibleParameter, subcategory and material is optional. A blank subcategory or
        /// material is skipped, and the subcategory must already exist because create is false.
        /// </summary>
        private static void Style(Document doc, Element e, JObject o)
        {
            FamilyDrawingShared.AssociateVisible(doc, e, o.Value<string>("visibleParameter"));
            string sub = o.Value<string>("subcategory");
            if (!string.IsNullOrWhiteSpace(sub)) SetSubcategory(doc, e, sub, false);
            string mat = o.Value<string>("material");
            if (!string.IsNullOrWhiteSpace(mat)) SetMaterial(doc, e, mat);
        }

        /// <summary>
        /// Looks the name up case-insensitively among the subcategories of the family's own
        /// category. With create true a missing one is added, otherwise it is an error. The matched
        /// Category is returned so callers can report its exact name.
        /// </summary>
        private static Category SetSubcategory(Document doc, Element e, string name, bool create)
        {
            var fam = doc.OwnerFamily?.FamilyCategory;
            if (fam == null) throw new McpException(McpErrorCodes.StateConflict, "This family has no category to take a subcategory.",
                                                    new JObject { ["kind"] = "NoFamilyCategory" });
            var cat = (Category)fam;
            var sub = cat.SubCategories.Cast<Category>()
                         .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (sub == null && create) sub = doc.Settings.Categories.NewSubcategory(cat, name);
            if (sub == null)
            {
                // The error lists every existing subcategory name in sorted order, so the caller
                // can pick a valid one.
                string have = string.Join(", ", cat.SubCategories.Cast<Category>().Select(c => c.Name).OrderBy(x => x));
                throw new McpException(McpErrorCode.InvalidParams, "subcategory '" + name + "' is not a subcategory of " + cat.Name + ". Available: " + have + ".",
                                       new JObject { ["kind"] = "SubcategoryNotFound" });
            }
            var p = e.get_Parameter(BuiltInParameter.FAMILY_ELEMENT_SUBCATEGORY);
            // A missing parameter, a read-only one and a rejected Set all end in the same
            // StateConflict error.
            if (p == null || p.IsReadOnly || !p.Set(sub.Id))
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Revit would not put element {0} on subcategory '{1}'.", e.Id.GetIdValue(), name),
                    new JObject { ["kind"] = "SubcategoryRejected" });
            return sub;
        }

        /// <summary>
        /// Takes the first material in this family document whose name matches case-insensitively;
        /// materials that exist only in a project are not searched.
        /// </summary>
        private static void SetMaterial(Document doc, Element e, string name)
        {
            var mat = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>()
                         .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (mat == null)
                throw new McpException(McpErrorCode.InvalidParams, "material '" + name + "' is not in this family.",
                                       new JObject { ["kind"] = "MaterialNotFound" });
            var p = e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (p == null || p.IsReadOnly || !p.Set(mat.Id))
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Revit would not set material '{0}' on element {1}.", name, e.Id.GetIdValue()),
                    new JObject { ["kind"] = "MaterialRejected" });
        }

        /* ------------------------------ parametric_box ------------------------------ */

        private static JToken ParametricBox(UIApplication uiapp, Document doc, JObject args)
        {
            // Each of the three sizes must be positive; FamilyDrawingShared.Positive reports the
            // op name with a bad value.
            double w = FamilyDrawingShared.Positive(args, "width", "parametric_box");
            double d = FamilyDrawingShared.Positive(args, "depth", "parametric_box");
            double h = FamilyDrawingShared.Positive(args, "height", "parametric_box");
            // bottom is the elevation of the box's base and defaults to 0 when absent.
            double bottom = McpUnits.ReadLength(args["bottom"], "bottom") ?? 0d;
            // Blank or missing names fall back to Width, Depth and Height, trimmed by Nz.
            string wName = Nz(args.Value<string>("widthParameter"), "Width");
            string dName = Nz(args.Value<string>("depthParameter"), "Depth");
            string hName = Nz(args.Value<string>("heightParameter"), "Height");
            // Names are compared case-insensitively, so Width, width and Height count as only two
            // parameters and are refused.
            if (new[] { wName, dName, hName }.Distinct(StringComparer.OrdinalIgnoreCase).Count() < 3)
                throw new McpException(McpErrorCode.InvalidParams,
                    "widthParameter, depthParameter and heightParameter must be three different parameters.");
            // This flag only applies to parameters that are newly added; a reused parameter keeps
            // its own instance or type kind.
            bool instance = args.Value<bool?>("instanceParameters") ?? false;
            // prefix starts each face plane name, for example Box Left or Box Back, before
            // UniqueName adds a number if needed.
            string prefix = Nz(args.Value<string>("name"), "Box");

            var result = FamilyManagerCommon.Header(doc);
            return McpWriteScope.Write(uiapp, doc, "Create parametric box", () =>
            {
                // Each pair of face planes is kept symmetric about a centre plane by an
                // equality dimension and sized by a labelled one.
                var (cl, cf) = CenterPlanes(doc, PlanView(doc));

                var created = new JArray();
                var overwritten = new JArray();
                // Each call either reuses an existing Length parameter or adds one, sets it to the
                // requested size on every type, and records it in created or overwritten.
                var fw = LengthParameter(doc, wName, instance, w, created, overwritten);
                var fd = LengthParameter(doc, dName, instance, d, created, overwritten);
                var fh = LengthParameter(doc, hName, instance, h, created, overwritten);

                // The rectangle is centred on the origin: width 4 and depth 2 give x from -2 to 2
                // and y from -1 to 1 at z = bottom, extruded h upward along Z.
                var p = new ShapeProfiles.Profile
                {
                    Shape = "box",
                    Origin = new XYZ(0, 0, bottom),
                    Normal = XYZ.BasisZ,
                    Depth = h,
                    Curves = ShapeProfiles.Rectangle(-w / 2, -d / 2, w / 2, d / 2, bottom),
                };
                var ext = ShapeProfiles.FamilyExtrusion(doc, p, true);
                // The same args carry the box's own visibleParameter, subcategory and material.
                Style(doc, ext, args);

                // The end offset follows the height parameter.
                doc.Regenerate();
                doc.FamilyManager.AssociateElementParameterToFamilyParameter(
                    ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), fh);

                // Plane lines run this far each side of the axis so they cross the whole box: w 4
                // and d 2 give margin 4, so the left plane runs from (-2, -4) to (-2, 4).
                double margin = Math.Max(w, d) / 2 + 2;
                // Each face plane is vertical and sits at the face's present position, so the
                // later alignment locks do not move any geometry.
                var left = Plane(doc, PlanView(doc), UniqueName(doc, prefix + " Left"),
                                 new XYZ(-w / 2, -margin, 0), new XYZ(-w / 2, margin, 0));
                var right = Plane(doc, PlanView(doc), UniqueName(doc, prefix + " Right"),
                                  new XYZ(w / 2, -margin, 0), new XYZ(w / 2, margin, 0));
                var front = Plane(doc, PlanView(doc), UniqueName(doc, prefix + " Front"),
                                  new XYZ(-margin, -d / 2, 0), new XYZ(margin, -d / 2, 0));
                var back = Plane(doc, PlanView(doc), UniqueName(doc, prefix + " Back"),
                                 new XYZ(-margin, d / 2, 0), new XYZ(margin, d / 2, 0));
                // Regenerated so the new planes and the extrusion's faces are current before Lock
                // looks them up.
                doc.Regenerate();

                // Each face is chosen by its outward normal and locked to the plane at the same
                // position, for example the -X face to the left plane.
                var locks = new JArray
                {
                    Lock(doc, PlanView(doc), left, ext, -XYZ.BasisX),
                    Lock(doc, PlanView(doc), right, ext, XYZ.BasisX),
                    Lock(doc, PlanView(doc), front, ext, -XYZ.BasisY),
                    Lock(doc, PlanView(doc), back, ext, XYZ.BasisY),
                };
                var dims = new JArray();
                // The equality dimensions sit 1 ft outside the box, and the labelled ones another
                // 1 ft further out, so the lines do not overlap.
                double yBelow = -d / 2 - 1;
                double xAside = w / 2 + 1;
                // Equality dimensions across face, centre and face keep the two faces at equal
                // distances from the centre plane.
                dims.Add(ZallaNix.Utilities.Extensions.DmExtensions.GetIdValue(
                    Dim(doc, PlanView(doc), new[] { left, cl, right }, new XYZ(0, yBelow, 0), XYZ.BasisX, true).Id));
                dims.Add(ZallaNix.Utilities.Extensions.DmExtensions.GetIdValue(
                    Dim(doc, PlanView(doc), new[] { front, cf, back }, new XYZ(xAside, 0, 0), XYZ.BasisY, true).Id));
                // Labelled dimensions between opposite faces measure the full width and depth.
                var wDim = Dim(doc, PlanView(doc), new[] { left, right }, new XYZ(0, yBelow - 1, 0), XYZ.BasisX, false);
                var dDim = Dim(doc, PlanView(doc), new[] { front, back }, new XYZ(xAside + 1, 0, 0), XYZ.BasisY, false);
                // Once labelled, the width parameter drives the distance from left to right, and
                // the equality dimension splits it evenly: Width 4 puts the planes at x = -2 and x
                // = 2.
                wDim.FamilyLabel = fw;
                dDim.FamilyLabel = fd;
                dims.Add(ZallaNix.Utilities.Extensions.DmExtensions.GetIdValue(wDim.Id));
                dims.Add(ZallaNix.Utilities.Extensions.DmExtensions.GetIdValue(dDim.Id));

                doc.Regenerate();
                result["id"] = ext.Id.GetIdValue();
                result["element"] = "Extrusion";
                result["parameters"] = new JObject
                {
                    ["width"] = ParamRow(fw, w),
                    ["depth"] = ParamRow(fd, d),
                    ["height"] = ParamRow(fh, h),
                };
                // These keys appear only when something was added or reused.
                if (created.Count > 0) result["createdParameters"] = created;
                if (overwritten.Count > 0) result["overwrittenParameters"] = overwritten;
                result["referencePlanes"] = new JObject
                {
                    ["left"] = left.Id.GetIdValue(),
                    ["right"] = right.Id.GetIdValue(),
                    ["front"] = front.Id.GetIdValue(),
                    ["back"] = back.Id.GetIdValue(),
                    ["centerLeftRight"] = cl.Id.GetIdValue(),
                    ["centerFrontBack"] = cf.Id.GetIdValue(),
                };
                result["alignmentIds"] = locks;
                result["dimensionIds"] = dims;
                result["planViewId"] = PlanView(doc).Id.GetIdValue();
                // Width and depth are also checked for staying centred on the origin; height on z
                // is only checked for size.
                result["flexes"] = Flex(doc,
                    new[] { (fw, "x"), (fd, "y"), (fh, "z") },
                    () => ext.get_BoundingBox(null), true);
                result["boundingBox"] = McpGeom.Bbox(ext.get_BoundingBox(null));
                result["faces"] = ShapeProfiles.PlanarFaces(ext);
                result["note"] = "Set the size with edit_family op set_parameter (or per type). Add a clearance_zone beside it, or a connector on a face.";
                return result;
            });
        }

        /// <summary>
        /// Returns the default for null, empty or whitespace input, and the trimmed input
        /// otherwise.
        /// </summary>
        private static string Nz(string s, string dflt) => string.IsNullOrWhiteSpace(s) ? dflt : s.Trim();

        /// <summary>
        /// value is the size that was requested, not a value read back from the family.
        /// </summary>
        private static JObject ParamRow(FamilyParameter fp, double v) => new JObject { ["name"] = fp.Definition.Name, ["isInstance"] = fp.IsInstance, ["value"] = McpGeom.Len(v) };

        /// <summary>
        /// Only non-template floor plans count. The one whose level elevation is nearest zero wins,
        /// and a plan with no level sorts as if it were 1e9 away. When no floor plan exists the
        /// method throws NoPlanView.
        /// </summary>
        private static ViewPlan PlanView(Document doc)
        {
            var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                        .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan).ToList();
            var v0 = plans.OrderBy(v => Math.Abs(v.GenLevel?.Elevation ?? 1e9)).FirstOrDefault();
            if (v0 == null)
            {
                v0 = plans.FirstOrDefault();
                if (v0 == null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "This family has no floor plan view to lay the reference planes and dimensions out in (2D families cannot take 3D solids).",
                        new JObject { ["kind"] = "NoPlanView" });
            }
            return v0;
        }

        /// <summary>
        /// Finds or makes the two centre planes through the origin: one facing X, which splits left
        /// from right, and one facing Y, which splits front from back.
        /// </summary>
        private static (ReferencePlane, ReferencePlane) CenterPlanes(Document doc, View plan)
        {
            var planes = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
            // A plane qualifies when its normal is parallel to n within a 0.9999 dot product and
            // its bubble end lies on the plane through the origin with that normal. Among those, a
            // plane whose location-locked parameter reads 1 is preferred.
            ReferencePlane cached(XYZ n) => planes
                .Where(p => Math.Abs(p.Normal.DotProduct(n)) > 0.9999 && Math.Abs(p.BubbleEnd.DotProduct(n)) < 1e-6)
                .OrderByDescending(p => p.get_Parameter(BuiltInParameter.DATUM_LOCATION_IS_LOCKED_PARAM)?.AsInteger() ?? 0)
                .FirstOrDefault();
            // When no plane qualifies, a new one is drawn through the origin, 10 ft long, with a
            // unique name.
            var cl = cached(XYZ.BasisX) ?? Plane(doc, plan, UniqueName(doc, "Center (Left/Right)"), new XYZ(0, -5, 0), new XYZ(0, 5, 0));
            var cf = cached(XYZ.BasisY) ?? Plane(doc, plan, UniqueName(doc, "Center (Front/Back)"), new XYZ(-5, 0, 0), new XYZ(5, 0, 0));
            return (cl, cf);
        }

        /// <summary>
        /// BasisZ as the cut vector makes a vertical plane that contains the line from-to, drawn in
        /// the given view.
        /// </summary>
        private static ReferencePlane Plane(Document doc, View view, string name, XYZ from, XYZ to)
        {
            var rp = doc.FamilyCreate.NewReferencePlane(from, to, XYZ.BasisZ, view);
            rp.Name = name;
            return rp;
        }

        /// <summary>
        /// Names are compared case-insensitively against every reference plane name. When Box Left
        /// is taken, Box Left 2 is tried next, then Box Left 3, and so on.
        /// </summary>
        private static string UniqueName(Document doc, string want)
        {
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
                                                                             .Select(e => e.Name),
                                            StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(want)) return want;
            // The loop ends because only a finite number of names are taken.
            for (int i = 2; ; i++)
            {
                string s = string.Format("{0} {1}", want, i);
                if (!taken.Contains(s)) return s;
            }
        }

        /// <summary>A length family parameter set to the value on every family type. An
        /// existing Length parameter without a formula is reused (its previous values are
        /// listed in overwritten); otherwise one is added to the Geometry group.</summary>
        private static FamilyParameter LengthParameter(Document doc, string name, bool instance, double value,
                                                       JArray created, JArray overwritten = null)
        {
            var fm = doc.FamilyManager;
            var existing = FamilyManagerCommon.FindParameter(doc, name);
            if (existing != null)
            {
                // A reused parameter must have the Length spec, so it can label a length
                // dimension.
                if (!FamilyGraphicsShared.IsSpec(existing, Autodesk.Revit.DB.SpecTypeId.Length))
                    throw new McpException(McpErrorCode.InvalidParams,
                        "Family parameter '" + name + "' exists but is not a Length parameter.",
                        new JObject { ["kind"] = "WrongParameterType" });
                // A formula-driven parameter cannot label a dimension, so it is refused rather
                // than overwritten.
                if (!string.IsNullOrEmpty(FamilyManagerCommon.FormulaOf(existing)))
                    throw new McpException(McpErrorCode.InvalidParams,
                        "Family parameter '" + name + "' is driven by a formula, so it cannot label a dimension here; pick another name.",
                        new JObject { ["kind"] = "ParameterHasFormula" });
                // overwritten is null when the caller does not want previous values recorded; the
                // clearance zone passes null.
                if (overwritten != null)
                {
                    var previous = new JArray();
                    foreach (var ft in FamilyManagerCommon.TypeList(doc))
                    {
                        // Each family type gets a row. If a type has no value or reading it
                        // throws, the row keeps value null and no display text.
                        JToken v = JValue.CreateNull(); string display = null;
                        try
                        {
                            if (ft.HasValue(existing))
                            {
                                if (ft.AsDouble(existing) is double d) v = McpGeom.Len(d);
                                display = ft.AsValueString(existing);
                            }
                        }
                        catch { /* no readable value on this type */ }
                        var row = new JObject { ["familyType"] = FamilyManagerCommon.NameOf(ft), ["value"] = v };
                        if (!string.IsNullOrEmpty(display)) row["display"] = display;
                        previous.Add(row);
                    }
                    overwritten.Add(new JObject { ["name"] = name, ["isInstance"] = existing.IsInstance, ["previousValues"] = previous });
                }
                // The reused parameter is set on every type, replacing the values recorded above.
                SetOnAllTypes(doc, existing, value);
                return existing;
            }
            // A new parameter goes in the Geometry group, and its instance or type kind comes from
            // the caller's flag.
            var fp = fm.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, instance);
            SetOnAllTypes(doc, fp, value);
            created.Add(new JObject { ["name"] = name, ["isInstance"] = instance, ["spec"] = "Length" });
            return fp;
        }

        /// <summary>Sets the parameter's value on every family type, and leaves the family
        /// on the type it started on. A family with no types gets one named after its title.</summary>
        private static void SetOnAllTypes(Document doc, FamilyParameter fp, double value)
        {
            var fm = doc.FamilyManager;
            // The starting type is saved so the loop below can put it back after switching through
            // every type.
            var current = fm.CurrentType;
            var types = FamilyManagerCommon.TypeList(doc);
            // With no types to loop over, the value is set once on the current type, which is
            // first created under the document title when there is none.
            if (types.Count == 0)
            {
                if (fm.CurrentType == null) fm.NewType(doc.Title);
                fm.Set(fp, value);
                return;
            }
            foreach (var t in types)
            {
                // FamilyManager.Set writes to the current type, so each type is made current in
                // turn before setting it.
                fm.CurrentType = t;
                fm.Set(fp, value);
            }
            if (current != null) fm.CurrentType = current;
        }

        /// <summary>
        /// Tests whether each parameter really drives the geometry. It sets a trial value,
        /// regenerates, measures the bounding box on the given axis, and compares the measured size
        /// with the trial value.
        /// </summary>
        private static JArray Flex(Document doc, IEnumerable<(FamilyParameter fp, string axis)> ps,
                                   Func<BoundingBoxXYZ> measure, bool centred)
        {
            var fm = doc.FamilyManager;
            var rows = new JArray();
            foreach (var (fp, axis) in ps)
            {
                // Any exception during a trial, including one from a missing current type, becomes
                // a row with ok false and the exception message, and the remaining parameters are
                // still tried.
                var row = new JObject { ["parameter"] = fp.Definition.Name };
                try
                {
                    // A type with no value counts as 0, which gives a trial value of 0.5.
                    double current = fm.CurrentType.AsDouble(fp) ?? 0;
                    // The trial value always differs from a positive current value: 2 ft is tried
                    // as 3.5 ft.
                    double tried = current * 1.5 + 0.5;
                    row["tried"] = McpGeom.Len(tried);
                    // The subtransaction is rolled back in finally, so the trial value never stays
                    // in the family, whether the measurement passed or failed.
                    using (var st = new SubTransaction(doc))
                    {
                        st.Start();
                        try
                        {
                            fm.Set(fp, tried);
                            doc.Regenerate();
                            var b = measure();
                            // lo and hi are the bounding box limits along the tested axis.
                            double lo = axis == "x" ? b.Min.X : axis == "y" ? b.Min.Y : b.Min.Z;
                            double hi = axis == "x" ? b.Max.X : axis == "y" ? b.Max.Y : b.Max.Z;
                            row["measured"] = McpGeom.Len(hi - lo);
                            // The size must match within 1e-4 ft. For centred x and y, lo and hi
                            // must also be mirror images: a 3.5 ft width should give -1.75 and
                            // 1.75, so hi + lo is near 0.
                            bool ok = Math.Abs(hi - lo - tried) < 1e-4
                                      && (!(centred && axis != "z") || Math.Abs(hi + lo) < 1e-4);
                            row["ok"] = ok;
                            // When both checks fail, the centring failure is the one reported.
                            if (!ok) row["reason"] = centred && axis != "z" && Math.Abs(hi + lo) >= 1e-4
                                ? "the box did not stay centred" : "the box did not follow the parameter";
                        }
                        finally { st.RollBack(); }
                    }
                }
                catch (Exception ex) { row["ok"] = false; row["reason"] = ex.Message; }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Dimensions the planes in the order given. When Revit refuses, the exception becomes a
        /// StateConflict that names the planes.
        /// </summary>
        private static Dimension Dim(Document doc, View view, ReferencePlane[] planes, XYZ at, XYZ along, bool equal)
        {
            // A short line along the run places the dimension across every plane given.
            var refs = new ReferenceArray();
            // The reference order follows the array, so left, centre, right gives two segments for
            // the equality constraint.
            foreach (var p in planes) refs.Append(p.GetReference());
            Dimension dim;
            try { dim = doc.FamilyCreate.NewDimension(view, Line.CreateBound(at, at + along), refs); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit would not dimension planes " + string.Join(", ", planes.Select(p => p.Name)) + ": " + ex.Message,
                    new JObject { ["kind"] = "CannotDimension" });
            }
            // AreSegmentsEqual turns a multi-segment dimension into an EQ constraint.
            if (equal) dim.AreSegmentsEqual = true;
            return dim;
        }

        /// <summary>Locks a face of the solid to a reference plane with an alignment constraint
        /// and returns the constraint's id.</summary>
        private static long Lock(Document doc, View view, ReferencePlane plane, Element solid, XYZ n)
        {
            // FaceToward picks the solid's face whose outward direction is n; no such face throws
            // FaceNotFound.
            var face = ShapeProfiles.FaceToward(solid, n);
            if (face == null)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Element {0} has no face toward ({1:0.##}, {2:0.##}, {3:0.##}) to lock.",
                                  solid.Id.GetIdValue(), n.X, n.Y, n.Z),
                    new JObject { ["kind"] = "FaceNotFound" });
            }
            Dimension dim;
            // The alignment takes the plane's reference first and the face's second, and it is
            // drawn in the given view.
            try  { dim = doc.FamilyCreate.NewAlignment(view, plane.GetReference(), face.Reference); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Revit would not lock the face toward ({0:0.##}, {1:0.##}, {2:0.##}) to plane '{3}': {4}",
                                  n.X, n.Y, n.Z, plane.Name, ex.Message),
                    new JObject { ["kind"] = "CannotAlign" });
            }
            return dim.Id.GetIdValue();
        }

        /* ------------------------------ clearance_zone ------------------------------ */

        private static JToken ClearanceZone(UIApplication uiapp, Document doc, JObject args)
        {
            // The clearance object gathers the validated inputs before the write scope starts; its
            // Build method does all the document work inside the scope.
            var zone = new clearance { doc = doc, args = args };
            // elementId is required; whether it is an extrusion is only checked inside Build.
            zone.hostId = args.Value<long?>("elementId")
                          ?? throw new McpException(McpErrorCode.InvalidParams, "elementId (the solid the zone goes beside) is required.");
            // side is trimmed and lower-cased. It decides dir, the outward direction from the host
            // toward the zone.
            zone.side = (args.Value<string>("side") ?? "").Trim().ToLowerInvariant();
            switch (zone.side)
            {
                case "front": zone.dir = -XYZ.BasisY; break;
                case "back": zone.dir = XYZ.BasisY; break;
                case "left": zone.dir = -XYZ.BasisX; break;
                case "right": zone.dir = XYZ.BasisX; break;
                case "top": zone.dir = XYZ.BasisZ; break;
                default: throw new McpException(McpErrorCode.InvalidParams, "side must be front, back, left, right or top.");
            }
            zone.depth = FamilyDrawingShared.Positive(args, "depth", "clearance_zone");
            // height is optional. It fixes a side zone's height instead of letting the zone follow
            // the host.
            zone.fixedHeight = McpUnits.ReadLength(args["height"], "height");
            if (zone.fixedHeight.HasValue && zone.side == "top")
                throw new McpException(McpErrorCode.InvalidParams, "height applies to side zones; a top zone's height is its depth.");
            // A height of 1e-6 ft or less is refused as zero.
            if (zone.fixedHeight.HasValue && zone.fixedHeight.Value <= 1e-6)
                throw new McpException(McpErrorCode.InvalidParams, "height must be greater than 0.");
            // Capitalises the side for names: front becomes Front, which gives the default depth
            // parameter Front Clearance.
            zone.sideTitle = char.ToUpperInvariant(zone.side[0]) + zone.side.Substring(1);
            zone.depthName = Nz(args.Value<string>("depthParameter"), zone.sideTitle + " Clearance");
            // The zone goes on the Clearance subcategory by default, and the Yes/No Show Clearance
            // parameter controls its visibility by default.
            zone.subName = Nz(args.Value<string>("subcategory"), "Clearance");
            zone.visName = Nz(args.Value<string>("visibleParameter"), "Show Clearance");
            zone.result = FamilyManagerCommon.Header(doc);
            // zone.Build is passed as the delegate, so it runs inside the write scope named here.
            return McpWriteScope.Write(uiapp, doc, "Create clearance zone", zone.Build);
        }

        /// <summary>
        /// Adds 2, 3 and so on to the name until no family parameter of that name exists.
        /// </summary>
        private static string UniqueParamName(Document doc, string want)
        {
            if (FamilyManagerCommon.FindParameter(doc, want) == null) return want;
            for (int i = 2; ; i++)
            {
                string s = string.Format("{0} {1}", want, i);
                if (FamilyManagerCommon.FindParameter(doc, s) == null) return s;
            }
        }

        /// <summary>
        /// Reduces a direction to its dominant axis, testing X, then Y, then Z with a 0.5
        /// threshold: (0.7, 0.7, 0) becomes +x and (0, 0, -1) becomes -z.
        /// </summary>
        private static string Key(XYZ n) => n.X > 0.5 ? "+x" : n.X < -0.5 ? "-x" : n.Y > 0.5 ? "+y" : n.Y < -0.5 ? "-y" : n.Z > 0.5 ? "+z" : "-z";

        /// <summary>The clearance_zone request, built inside the transaction.</summary>
        private sealed class clearance
        {
            /// <summary>
            /// The fields are filled by ClearanceZone before Build runs and are read only by Build
            /// and IsLateral.
            /// </summary>
            public Document doc;
            public long hostId;
            public string side;
            public double depth;
            /// <summary>
            /// A null fixedHeight lets a side zone follow the host's height, or use the host's
            /// bounding box height when the host has no height parameter.
            /// </summary>
            public double? fixedHeight;
            /// <summary>
            /// Unit vector from the host toward the zone, set from side.
            /// </summary>
            public XYZ dir;
            public string depthName, sideTitle, subName, visName;
            /// <summary>
            /// result starts as the header and receives every output key in Build.
            /// </summary>
            public JObject args, result;

            /// <summary>
            /// Draws the zone box against the chosen face of the host's bounding box. It ties the
            /// zone's height to the host's height parameter when there is one, locks the zone to
            /// the host's locked planes, and labels a depth dimension to a far plane. It then
            /// reports what follows the host and flexes every driving parameter.
            /// </summary>
            public JObject Build()
            {
                // The host must be an Extrusion; any other element, or none, throws
                // NotAnExtrusion.
                var ins = doc.GetElement(ZallaNix.Utilities.Extensions.DmExtensions.MakeElementId(hostId)) as Extrusion
                       ?? throw new McpException(McpErrorCode.InvalidParams,
                              string.Format("elementId {0} is not an extrusion in this family.", hostId),
                              new JObject { ["kind"] = "NotAnExtrusion" });
                var plan = PlanView(doc);
                var fm = doc.FamilyManager;
                var b = ins.get_BoundingBox(null);
                var made = new JArray();
                // Maps each of the host's locked faces, by axis key, to its reference plane; the
                // zone reuses those planes for its own locks.
                var locked = LockedPlanes(doc, ins);
                // The family parameter that drives the host's extrusion end, or null when the end
                // offset is a fixed number.
                var hostHeight = FamilyConnectorCommon.AssociatedOf(fm, ins.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM));
                // ct is the host's sketch plane elevation, and hostBase is true when the host was
                // sketched on a horizontal plane facing up. Both are needed before the zone can
                // share the host's offsets.
                double ct = ins.Sketch.SketchPlane.GetPlane().Origin.Z;
                bool hostBase = ins.Sketch.SketchPlane.GetPlane().Normal.IsAlmostEqualTo(XYZ.BasisZ);
                // The zone starts as the host's bounding box with one side moved out by depth. For
                // the front, a host at y from -1 to 1 with depth 0.5 gives a zone at y from -1.5
                // to -1.
                double minX = b.Min.X, maxX = b.Max.X, minY = b.Min.Y, maxY = b.Max.Y, minZ = b.Min.Z, maxZ = b.Max.Z;
                switch (side)
                {
                    case "front": maxY = minY; minY -= depth; break;
                    case "back": minY = maxY; maxY += depth; break;
                    case "left": maxX = minX; minX -= depth; break;
                    case "right": minX = maxX; maxX += depth; break;
                    default: minZ = maxZ; maxZ += depth; break;        // top
                }
                // A fixed height measures up from the box bottom: a host bottom at 0 with height 2
                // gives a zone from 0 to 2.
                if (fixedHeight is double fh) maxZ = minZ + fh;
                // A depth parameter is only worth making when something can measure it. For a top
                // zone that needs a host sketched facing up whose end is driven; for a side zone
                // it needs the host face toward dir to be locked to a plane.
                bool measured = side == "top" ? hostBase && hostHeight != null : locked.ContainsKey(Key(dir));
                // The depth parameter is added as a type parameter, and a reused one's previous
                // values are not recorded.
                var depthParam = measured ? LengthParameter(doc, depthName, false, depth, made, null) : null;
                // By default the profile sits at the zone's bottom, with depth equal to its full
                // height.
                var p = new ShapeProfiles.Profile
                {
                    Shape = "box", Normal = XYZ.BasisZ,
                    Origin = new XYZ(0, 0, minZ), Depth = maxZ - minZ,
                    Curves = ShapeProfiles.Rectangle(minX, minY, maxX, maxY, minZ),
                };
                // A side zone follows the host's height only when the host is sketched facing up,
                // its end is driven, and no fixed height was given.
                bool followsHost = hostBase && hostHeight != null && fixedHeight == null && side != "top";
                // A top zone can sit on a driven host top when the host is sketched facing up.
                // Because measured uses the same test, depthParam is never null when zoneAtTop is
                // true.
                bool zoneAtTop = hostBase && hostHeight != null && side == "top";
                if (followsHost || zoneAtTop) p.Origin = new XYZ(0, 0, ct);
                // When following, the profile is drawn at the host's sketch elevation, so its
                // start and end offsets are measured from the same plane as the host's.
                if (followsHost || zoneAtTop) { p.Curves = ShapeProfiles.Rectangle(minX, minY, maxX, maxY, ct); p.Depth = maxZ - ct; }
                var ext = ShapeProfiles.FamilyExtrusion(doc, p, true);
                if (followsHost)
                {
                    // Copying the start offset and driving the end by the host's parameter keeps
                    // the zone's bottom and top level with the host's.
                    ext.StartOffset = ins.StartOffset;
                    fm.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), hostHeight);
                }
                else if (zoneAtTop)
                {
                    // The top zone runs from the host's height to a Top parameter equal to host
                    // height plus depth. For example, Height 3 and Top Clearance 1 give a zone
                    // from 3 to 4. A parameter already named Top Clearance is reused and its
                    // formula is replaced.
                    var top = FamilyManagerCommon.FindParameter(doc, sideTitle + " Clearance Top")
                              ?? fm.AddParameter(UniqueParamName(doc, sideTitle + " Clearance Top"), GroupTypeId.Geometry, SpecTypeId.Length, false);
                    fm.SetFormula(top, hostHeight.Definition.Name + " + " + depthParam.Definition.Name);
                    fm.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), hostHeight);
                    fm.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), top);
                    made.Add(new JObject { ["name"] = top.Definition.Name, ["formula"] = FamilyManagerCommon.FormulaOf(top) });
                }
                // With create true, the subcategory is added when missing.
                var sub = SetSubcategory(doc, ext, subName, true);
                var vis = FamilyManagerCommon.FindParameter(doc, visName);
                if (vis == null)
                {
                    // A new visibility parameter is an instance Yes/No, set to true on each type,
                    // with the current type put back after each set.
                    vis = fm.AddParameter(visName, GroupTypeId.Graphics, SpecTypeId.Boolean.YesNo, true);
                    foreach (var ft in FamilyManagerCommon.TypeList(doc)) { var cur = fm.CurrentType; fm.CurrentType = ft; fm.Set(vis, 1); if (cur != null) fm.CurrentType = cur; }
                    made.Add(new JObject { ["name"] = visName, ["isInstance"] = true, ["spec"] = "Yes/No", ["value"] = true });
                }
                FamilyDrawingShared.AssociateVisible(doc, ext, visName);
                string mat = args.Value<string>("material");
                if (!string.IsNullOrWhiteSpace(mat)) SetMaterial(doc, ext, mat);
                // Regenerated so the zone's faces exist before they are locked.
                doc.Regenerate();

                var locks = new JArray(); var missing = new List<string>();
                // A top zone locks all four plan faces. A side zone locks only the two faces
                // across dir, because its faces along dir are handled below.
                var sides = side == "top" ? new XYZ[] { -XYZ.BasisX, XYZ.BasisX, -XYZ.BasisY, XYZ.BasisY }
                                            : new[] { -XYZ.BasisX, XYZ.BasisX, -XYZ.BasisY, XYZ.BasisY }.Where(IsLateral).ToArray();
                foreach (var n in sides)
                {
                    // A face locks only where the host's matching face is locked; otherwise its
                    // key is listed as missing.
                    if (locked.TryGetValue(Key(n), out var pl)) locks.Add(Lock(doc, plan, pl, ext, n));
                    else missing.Add(Key(n));
                }
                ReferencePlane far = null;
                if (side != "top")
                {
                    // near is the plane that holds the host's face toward the zone. The zone's
                    // inner face, pointing to -dir, is locked to it, so the zone stays against the
                    // host.
                    if (locked.TryGetValue(Key(dir), out var near))
                    {
                        locks.Add(Lock(doc, plan, near, ext, -dir));
                        // v is the zone's outer coordinate: a right zone on a host with maxX 2 and
                        // depth 0.5 gets a far plane at x = 2.5.
                        double v = dir.X > 0 ? maxX : dir.X < 0 ? minX : dir.Y > 0 ? maxY : minY;
                        // The far plane runs past the farthest plan coordinate by 2 ft on both
                        // ends.
                        double span = Math.Max(Math.Max(Math.Abs(minX), Math.Abs(maxX)), Math.Max(Math.Abs(minY), Math.Abs(maxY))) + 2;
                        far = Math.Abs(dir.X) > 0.5 ? Plane(doc, plan, UniqueName(doc, sideTitle + " Clearance"), new XYZ(v, -span, 0), new XYZ(v, span, 0))
                                                    : Plane(doc, plan, UniqueName(doc, sideTitle + " Clearance"), new XYZ(-span, v, 0), new XYZ(span, v, 0));
                        doc.Regenerate();
                        // The far plane holds the zone's outer face, and the dimension between
                        // near and far then sets the depth.
                        locks.Add(Lock(doc, plan, far, ext, dir));
                        var uvec = Math.Abs(dir.X) > 0.5 ? XYZ.BasisX : XYZ.BasisY;
                        // The depth dimension sits 1.5 ft beyond the zone and host, below them for
                        // an x run and to their right for a y run.
                        var at = Math.Abs(dir.X) > 0.5 ? new XYZ(0, Math.Min(minY, b.Min.Y) - 1.5, 0)
                                                      : new XYZ(Math.Max(maxX, b.Max.X) + 1.5, 0, 0);
                        var d = Dim(doc, plan, new[] { near, far }, at, uvec, false);
                        // depthParam is set here, because measured used the same lookup of dir in
                        // locked.
                        d.FamilyLabel = depthParam;
                        result["depthDimensionId"] = d.Id.GetIdValue();
                    }
                    else missing.Add(Key(dir));
                }
                doc.Regenerate();
                // The zone follows the host only when every needed face was locked, and, for a top
                // zone, when it sits on the host's height parameter.
                bool follows = missing.Count == 0 && (side == "top" ? zoneAtTop : true);

                result["id"] = ext.Id.GetIdValue();
                result["hostElementId"] = hostId;
                result["side"] = side;
                result["subcategory"] = sub.Name;
                result["visibleParameter"] = visName;
                // depthParameter is null when no depth parameter was made.
                result["depthParameter"] = depthParam?.Definition.Name;
                result["followsHost"] = follows;
                result["followsHostHeight"] = followsHost || zoneAtTop;
                if (made.Count > 0) result["createdParameters"] = made;
                if (locks.Count > 0) result["alignmentIds"] = locks;
                if (far != null) result["farPlaneId"] = far.Id.GetIdValue();
                // The note explains each missing lock, or the unparameterised height of a top
                // zone, and says when no depth parameter exists.
                if (missing.Count > 0 || (side == "top" && !zoneAtTop))
                    result["note"] = (missing.Count > 0
                        ? "The host's " + string.Join(", ", missing) + " face" + (missing.Count > 1 ? "s are" : " is") + " not locked to a reference plane, so the zone keeps its present size there instead of following the host. "
                        : "The host's height is not a parameter, so the zone sits at its present top and does not follow it. ")
                        + "A parametric_box host is locked on all four sides and its height is a parameter."
                        + (depthParam == null ? " No depth parameter was made (nothing would measure it); edit_extrusion changes the depth." : "");
                // The depth parameter would also turn up among the plan labels through the near
                // plane. It is removed there and added back once with the depth axis, so FlexZone
                // measures the zone's depth for it.
                var drives = DrivingParameters(doc, ins, locked);
                drives.RemoveAll(x => depthParam != null && x.Item1.Id == depthParam.Id);
                if (depthParam != null) drives.Add((depthParam, "depth"));
                result["flexes"] = FlexZone(doc, drives, ins, ext, side, followsHost || zoneAtTop);
                result["boundingBox"] = McpGeom.Bbox(ext.get_BoundingBox(null));
                return result;
            }

            /// <summary>
            /// True for directions that are neither dir nor its opposite, which are the zone's two
            /// side faces across dir.
            /// </summary>
            internal bool IsLateral(XYZ n) => !n.IsAlmostEqualTo(dir) && !n.IsAlmostEqualTo(-dir);
        }

        /// <summary>The reference plane each face of the solid is locked to, by the face's
        /// outward direction; where a face carries more than one lock the last one found wins.</summary>
        private static Dictionary<string, ReferencePlane> LockedPlanes(Document doc, Element solid)
        {
            // Later constraints with the same face key replace earlier ones.
            var map = new Dictionary<string, ReferencePlane>();
            foreach (var dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                // Only dimensions in the constraints category are read, which is where the
                // alignment locks are.
                if (dim.Category?.Id.GetIdValue() != (long)Autodesk.Revit.DB.BuiltInCategory.OST_Constraints) continue;
                var refs = new List<Reference>();
                // A constraint whose references cannot be listed is skipped.
                try { foreach (Reference r in dim.References) refs.Add(r); }
                catch { continue; }
                var onSolid = refs.FirstOrDefault(r => r.ElementId == solid.Id);
                // The first ReferencePlane among the references counts as the plane that holds the
                // face.
                var plane = refs.Select(r => doc.GetElement(r.ElementId)).OfType<ReferencePlane>().FirstOrDefault();
                if (onSolid == null || plane == null) continue;
                PlanarFace face = null;
                // The face comes from the solid's own reference; anything that is not planar, or
                // fails to resolve, is skipped.
                try { face = solid.GetGeometryObjectFromReference(onSolid) as PlanarFace; } catch { }
                if (face == null) continue;
                map[Key(face.FaceNormal)] = plane;
            }
            return map;
        }

        /// <summary>The family parameters that drive the solid: the labels of single-segment
        /// dimensions on its locked planes, then the parameter on its extrusion end.</summary>
        private static List<(FamilyParameter, string)> DrivingParameters(Document doc, Element host,
                                                                          Dictionary<string, ReferencePlane> locked)
        {
            // Ids of the planes that hold the host's faces; a labelled dimension on any of them
            // counts as driving the host's plan size.
            var onSolid = new HashSet<ElementId>(locked.Values.Select(p => p.Id));
            var ps = new List<(FamilyParameter, string)>();
            foreach (var dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                FamilyParameter label = null;
                // Only single-segment dimensions count, so multi-segment equality dimensions are
                // passed over, and reading the label can throw without stopping the scan.
                try { if (dim.NumberOfSegments <= 1) label = dim.FamilyLabel; } catch { }
                // Each parameter is listed once, even when several dimensions carry the same
                // label.
                if (label == null || ps.Any(x => x.Item1.Id == label.Id)) continue;
                bool driven = false;
                try { foreach (Reference r in dim.References) if (onSolid.Contains(r.ElementId)) { driven = true; break; } }
                catch { }
                if (driven) ps.Add((label, "plan"));
            }
            // The host's end offset parameter comes last, tagged height, unless it is already
            // listed.
            var end = FamilyConnectorCommon.AssociatedOf(doc.FamilyManager, host.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM));
            if (end != null && !ps.Any(x => x.Item1.Id == end.Id)) ps.Add((end, "height"));
            return ps;
        }

        /// <summary>
        /// Flexes each driving parameter like Flex does, then checks that the zone still sits
        /// against the host. A side zone must touch the host face and match its width or depth
        /// across dir; a top zone must match the host's plan and, when followsHeight is true, sit
        /// on its top.
        /// </summary>
        private static JArray FlexZone(Document doc, List<(FamilyParameter, string)> ps, Element host,
                                              Element zone, string side, bool followsHeight)
        {
            var fm = doc.FamilyManager;
            var rows = new JArray();
            foreach (var (fp, axis) in ps)
            {
                var row = new JObject { ["parameter"] = fp.Definition.Name };
                try
                {
                    double current = fm.CurrentType.AsDouble(fp) ?? 0;
                    // Same trial value as Flex: a current value of 2 is tried as 3.5, and no value
                    // gives 0.5.
                    double tried = current * 1.5 + 0.5;
                    row["tried"] = McpGeom.Len(tried);
                    using (var st = new SubTransaction(doc))
                    {
                        st.Start();
                        try
                        {
                            fm.Set(fp, tried);
                            doc.Regenerate();
                            var bh = host.get_BoundingBox(null);
                            var bz = zone.get_BoundingBox(null);
                            var fails = new List<string>();
                            // The reasons collected for each failed check are joined with
                            // semicolons into one reason text.
                            switch (side)
                            {
                                case "front": if (!Same(bz.Max.Y, bh.Min.Y)) fails.Add("not against the front face");
                                               if (!Same(bz.Min.X, bh.Min.X) || !Same(bz.Max.X, bh.Max.X)) fails.Add("width does not match"); break;
                                case "back": if (!Same(bz.Min.Y, bh.Max.Y)) fails.Add("not against the back face");
                                              if (!Same(bz.Min.X, bh.Min.X) || !Same(bz.Max.X, bh.Max.X)) fails.Add("width does not match"); break;
                                case "left": if (!Same(bz.Max.X, bh.Min.X)) fails.Add("not against the left face");
                                              if (!Same(bz.Min.Y, bh.Min.Y) || !Same(bz.Max.Y, bh.Max.Y)) fails.Add("depth does not match"); break;
                                case "right": if (!Same(bz.Min.X, bh.Max.X)) fails.Add("not against the right face");
                                               if (!Same(bz.Min.Y, bh.Min.Y) || !Same(bz.Max.Y, bh.Max.Y)) fails.Add("depth does not match"); break;
                                default:      if (!(Same(bz.Min.X, bh.Min.X) && Same(bz.Max.X, bh.Max.X) && Same(bz.Min.Y, bh.Min.Y) && Same(bz.Max.Y, bh.Max.Y))) fails.Add("plan size does not match");
                                              if (followsHeight && !Same(bz.Min.Z, bh.Max.Z)) fails.Add("not on top of the solid"); break;
                            }
                            // Side zones that follow the host must also end at the host's top.
                            if (followsHeight && side != "top" && !Same(bz.Max.Z, bh.Max.Z)) fails.Add("height does not match");
                            if (axis == "depth")
                            {
                                // For depth, the size is measured along dir: y for front and back,
                                // z for top, x for left and right.
                                double d = side == "front" || side == "back" ? bz.Max.Y - bz.Min.Y
                                         : side == "top" ? bz.Max.Z - bz.Min.Z : bz.Max.X - bz.Min.X;
                                row["measured"] = McpGeom.Len(d);
                                // A top zone not tied to the host's height has a depth parameter
                                // that nothing measures, so its depth check is skipped.
                                if (!(side == "top" && !followsHeight) && !Same(d, tried)) fails.Add("depth did not follow the parameter");
                            }
                            row["ok"] = fails.Count == 0;
                            if (fails.Count > 0) row["reason"] = string.Join("; ", fails);
                        }
                        finally { st.RollBack(); }
                    }
                }
                catch (Exception ex) { row["ok"] = false; row["reason"] = ex.Message; }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Coordinates agree within 1e-4 ft, the same tolerance Flex uses.
        /// </summary>
        private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-4;

        private static JToken Connectors(UIApplication uiapp, Document doc, JObject args)
        {
            // connectors must be an array; each entry becomes one AddConnector call.
            var items = OpArgs.RequireArray(args, "connectors");
            var result = FamilyManagerCommon.Header(doc);
            return McpWriteScope.Write(uiapp, doc, "Add family connectors", () =>
            {
                var created = new JArray();
                // Each entry goes through FamilyDrawingShared.Item like the solids, with the index
                // copied for the lambda.
                for (int i = 0; i < items.Count; i++)
                {
                    int index = i;
                    created.Add(FamilyDrawingShared.Item("connectors", index,
                        () => AddConnector(doc, (JObject)items[index]), "Nothing was created (rolled back)."));
                }
                result["connectors"] = created;
                result["note"] = "list_family_connectors reads them back; op edit_connector changes one later (settings, links, primary, flip, another face). manage_families op load_into_project takes the change to the project.";
                return result;
            });
        }

        /* ------------------------------ connector ------------------------------ */

        private static T ParseEnum<T>(string s, string what, T dflt) where T : struct
        {
            // A blank value gives the default system type.
            if (string.IsNullOrWhiteSpace(s)) return dflt;
            // Spaces are removed and case is ignored, so Supply Air parses as SupplyAir.
            if (Enum.TryParse(s.Trim().Replace(" ", ""), true, out T v)) return v;
            // The error lists every name of the enum, whichever domain was asked for.
            throw new McpException(McpErrorCode.InvalidParams, what + " '" + s + "' is not one of: " + string.Join(", ", Enum.GetNames(typeof(T))) + ".",
                                   new JObject { ["kind"] = "BadSystemType" });
        }

        /// <summary>Where a connector goes: a planar face of the chosen element, or the end
        /// face of a thin disc drawn on it at a requested point.</summary>
        private sealed class Placement
        {
            public Element Host;          // the element named by elementId
            public PlanarFace Face;
            public Edge Circle;           // the face's circular edge, when its only loop is made of arcs
            public Extrusion Disc;        // the disc made for a connector placed at a point
        }

        /// <summary>Finds the face for a connector: the planar face of elementId whose outward
        /// normal is faceNormal, nearest 'point' (or 'at'), else the largest. With 'at', a thin
        /// disc is drawn on that face at the point and its end face is used instead.</summary>
        private static Placement PlaceOnFace(Document doc, JObject o, double? discRadius)
        {
            // elementId must name an element in this family; whether it has the needed face is
            // checked below.
            long id = o.Value<long?>("elementId")
                      ?? throw new McpException(McpErrorCode.InvalidParams, "elementId (the solid whose face takes the connector) is required.");
            var host = doc.GetElement(ZallaNix.Utilities.Extensions.DmExtensions.MakeElementId(id));
            if (host == null)
                throw new McpException(McpErrorCodes.NotFound, string.Format("elementId {0} is not in this family.", id),
                                       new JObject { ["kind"] = "NotFound" });
            // faceNormal must be a JSON object; a missing or zero-length vector is refused, and
            // any other is normalised.
            var n = o["faceNormal"] is JObject normalArg ? FamilyDrawingShared.Dir(normalArg, "faceNormal") : null;
            if (n == null || n.GetLength() < 1e-9)
                throw new McpException(McpErrorCode.InvalidParams, "faceNormal {x,y,z} is required: the outward normal of the face to put the connector on.");
            n = n.Normalize();
            var near = o["point"] is JObject pointArg ? FamilyDrawingShared.Pt(pointArg, "point") : null;
            var at = o["at"] is JObject atArg ? FamilyDrawingShared.Pt(atArg, "at") : null;
            // When only at is given, it is also used to pick the nearest face.
            if (near == null) near = at;

            PlanarFace best = null;
            double bestScore = double.MaxValue;
            foreach (PlanarFace f in ShapeProfiles.Faces(host))
            {
                // Only faces with a reference whose normal matches the requested one within a
                // 0.999 dot product are candidates.
                if (f.Reference == null || f.FaceNormal.DotProduct(n) < 0.999) continue;
                double score;
                // With no point, the score is negative area, so the largest matching face wins.
                if (near == null) score = -f.Area;
                else
                {
                    var hit = f.Project(near);
                    // A point that projects onto the face scores its distance. One that does not
                    // scores its distance to the face's plane plus 1e6, so any face it lands on
                    // beats every face it misses.
                    score = hit == null ? Math.Abs((near - f.Origin).DotProduct(f.FaceNormal)) + 1e6 : hit.Distance;
                }
                if (score < bestScore) { bestScore = score; best = f; }
            }
            if (best == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Element {0} has no planar face whose outward normal is ({1:0.###}, {2:0.###}, {3:0.###}). Its faces: {4}",
                                  id, n.X, n.Y, n.Z, ShapeProfiles.PlanarFaces(host)),
                    new JObject { ["kind"] = "FaceNotFound" });

            var where = new Placement { Host = host, Face = best };
            // With at, a thin disc is drawn on the chosen face at the point, and the connector
            // goes on the disc's end face instead of the host's.
            if (at != null)
            {
                // at must land inside the chosen face; the projected point becomes the disc
                // centre.
                var hit = best.Project(at)
                          ?? throw new McpException(McpErrorCode.InvalidParams,
                                 "at (" + McpUnits.Inv(McpGeom.Len(at.X)) + ", " + McpUnits.Inv(McpGeom.Len(at.Y)) + ", " + McpUnits.Inv(McpGeom.Len(at.Z))
                                 + ") does not project onto the chosen face (it lies outside the face).",
                                 new JObject { ["kind"] = "PointOffFace" });
                double radius = discRadius ?? 1.0 / MepCurveShared.InchesPerFoot;   // 1 in
                var profile = new ShapeProfiles.Profile
                {
                    Shape = "cylinder",
                    Origin = hit.XYZPoint,
                    Normal = best.FaceNormal,
                    Depth = 1.0 / 192,                     // 1/16 in
                    Curves = ShapeProfiles.Circle(hit.XYZPoint, radius, best.FaceNormal),
                };
                // The disc is extruded from the face outward along its normal, so its end face has
                // the same normal.
                var disc = ShapeProfiles.FamilyExtrusion(doc, profile, true);
                try
                {
                    // The disc takes the host's subcategory when it can; failure leaves it as it
                    // is.
                    disc.get_Parameter(BuiltInParameter.FAMILY_ELEMENT_SUBCATEGORY)?.Set(
                        host.get_Parameter(BuiltInParameter.FAMILY_ELEMENT_SUBCATEGORY)?.AsElementId() ?? ElementId.InvalidElementId);
                }
                catch { /* the disc keeps its default subcategory */ }
                // Regenerated so the disc's faces exist before FaceToward looks for its end face.
                doc.Regenerate();
                where.Disc = disc;
                where.Face = ShapeProfiles.FaceToward(disc, best.FaceNormal)
                             ?? throw new McpException(McpErrorCodes.ServerError, "The disc for the off-centre connector has no end face.",
                                                       new JObject { ["kind"] = "RevitApiFailed" });
            }
            try
            {
                // A face whose single loop is made only of arcs gets its first edge stored as
                // Circle, so the connector can be centred on it; any error reading edges leaves
                // Circle null.
                if (where.Face.EdgeLoops.Size == 1)
                {
                    var loop = where.Face.EdgeLoops[0];
                    bool allArcs = true;
                    foreach (Edge edge in loop)
                    {
                        if (!(edge.AsCurve() is Arc)) { allArcs = false; break; }
                    }
                    if (allArcs && loop.Size > 0) where.Circle = loop[0];
                }
            }
            catch { where.Circle = null; }
            return where;
        }

        /// <summary>The size spec a connector domain's sizes are read in, or null for other domains.</summary>
        private static ForgeTypeId SizeSpecForDomain(string domain)
        {
            // Maps a domain word, case-insensitively, to the size spec its sizes are read in;
            // electrical and unknown domains return null.
            switch ((domain ?? "").Trim().ToLowerInvariant())
            {
                case "piping": case "pipe": return SpecTypeId.PipeSize;
                case "duct": case "hvac": return SpecTypeId.DuctSize;
                case "conduit": return SpecTypeId.ConduitSize;
                case "cabletray": case "cable tray": case "cable_tray": return SpecTypeId.CableTraySize;
            }
            return null;
        }

        /// <summary>The disc radius from 'diameter', or from the larger of 'width' and 'height';
        /// null when none is given.</summary>
        private static double? DiscRadius(JObject o, ForgeTypeId sizeSpec)
        {
            // All three are read in the domain's size spec when it has one.
            double? d = OpArgs.Length(o, "diameter", sizeSpec);
            double? w = OpArgs.Length(o, "width", sizeSpec);
            double? h = OpArgs.Length(o, "height", sizeSpec);
            // diameter wins. Otherwise half the larger of width and height is used: width 4 in and
            // height 2 in give a 2 in radius.
            if (d != null) return d.Value / 2;
            if (w != null || h != null) return Math.Max(w ?? 0, h ?? 0) / 2;
            return null;
        }

        /// <summary>Adds one connector on the chosen face (centred on its circle when it has
        /// one) and applies the requested settings.</summary>
        private static JObject AddConnector(Document doc, JObject o)
        {
            // domain is lower-cased, so cableTray matches the cabletray case below.
            string domain = (o.Value<string>("domain") ?? "").Trim().ToLowerInvariant();
            // The disc radius follows the connector's size, so a disc drawn at a point matches it.
            double? disc = DiscRadius(o, SizeSpecForDomain(domain));
            var where = PlaceOnFace(doc, o, disc);
            var face = where.Face;
            var circle = where.Circle;
            var created = new JArray();
            ConnectorElement ce;
            switch (domain)
            {
                case "piping":
                case "pipe":
                {
                    var st = ParseEnum(o.Value<string>("systemType"), "systemType (piping)", Autodesk.Revit.DB.Plumbing.PipeSystemType.OtherPipe);
                    // With a circle, the edge overload places the pipe connector at the circle's
                    // centre; without one, the face reference alone is used.
                    ce = circle != null
                        ? ConnectorElement.CreatePipeConnector(doc, st, face.Reference, circle)
                        : ConnectorElement.CreatePipeConnector(doc, st, face.Reference);
                    break;
                }
                case "duct":
                case "hvac":
                {
                    var st = ParseEnum(o.Value<string>("systemType"), "systemType (duct)", Autodesk.Revit.DB.Mechanical.DuctSystemType.SupplyAir);
                    // shape defaults to round on a circular face and rectangular otherwise. The
                    // edge overload is only used for a round duct on a circle.
                    string shapeName = (o.Value<string>("shape") ?? (circle != null ? "round" : "rectangular")).Trim().ToLowerInvariant();
                    var shape = FamilyConnectorSettings.ParseShape(shapeName);
                    ce = circle != null && shape == ConnectorProfileType.Round
                        ? ConnectorElement.CreateDuctConnector(doc, st, shape, face.Reference, circle)
                        : ConnectorElement.CreateDuctConnector(doc, st, shape, face.Reference);
                    break;
                }
                case "electrical":
                {
                    var st = ParseEnum(o.Value<string>("systemType"), "systemType (electrical)", Autodesk.Revit.DB.Electrical.ElectricalSystemType.PowerBalanced);
                    // Electrical, conduit and cable tray connectors are created from the face
                    // reference alone, with no circle edge.
                    ce = ConnectorElement.CreateElectricalConnector(doc, st, face.Reference);
                    break;
                }
                case "conduit":
                case "cabletray":
                case "cable tray":
                case "cable_tray":
                    ce = domain == "conduit"
                        ? ConnectorElement.CreateConduitConnector(doc, face.Reference)
                        : ConnectorElement.CreateCableTrayConnector(doc, face.Reference);
                    break;
                default:
                    throw new McpException(McpErrorCode.InvalidParams,
                        "domain must be one of: piping, duct, electrical, conduit, cableTray.");
            }
            // Regenerated before the settings are applied to the new connector.
            doc.Regenerate();
            // true marks a newly created connector for Apply, and Apply may add notes to created.
            FamilyConnectorSettings.Apply(doc, ce, o, true, created);
            // A conduit or cable tray given no size gets a note instead of a size.
            if ((domain == "conduit" || domain.StartsWith("cable")) && !DiscRadius(o, SizeSpecForDomain(domain)).HasValue)
                created.Add("No size given: Revit sized it from the face. Pass diameterInches (conduit) or widthInches + heightInches (cable tray), here or with op edit_connector.");
            doc.Regenerate();
            var outRow = FamilyConnectorSettings.Json(doc, ce);
            // hostElementId is filled from the placement only when the settings JSON lacks it.
            if (outRow["hostElementId"] == null) outRow["hostElementId"] = where.Host.Id.GetIdValue();
            if (where.Disc != null) outRow["discElementId"] = where.Disc.Id.GetIdValue();
            // Reports whether the connector was centred on a circular edge.
            outRow["centeredOnCircle"] = circle != null;
            if (created.Count > 0) outRow["notes"] = created;
            return outRow;
        }

        /* ------------------------------ edit_connector ------------------------------ */

        /// <summary>Changes a connector's settings, or deletes it together with the disc made
        /// only for it. Moving it to another face is refused in this Revit version.</summary>
        private static JToken EditConnector(UIApplication uiapp, Document doc, JObject args)
        {
            // connectorId must name a ConnectorElement; any other element throws NotAConnector.
            long id = args.Value<long?>("connectorId") ?? throw new McpException(McpErrorCode.InvalidParams, "connectorId is required (list_family_connectors).");
            var ce = doc.GetElement(ZallaNix.Utilities.Extensions.DmExtensions.MakeElementId(id)) as ConnectorElement;
            if (ce == null)
            {
                throw new McpException(McpErrorCode.InvalidParams, string.Format("connectorId {0} is not a connector in this family (list_family_connectors lists them).", id),
                                       new JObject { ["kind"] = "NotAConnector" });
            }
            bool remove = args.Value<bool?>("remove") == true;
            // Any placement key counts as a request to move the connector, which is refused below.
            bool changesSpot = args["elementId"] != null || args["faceNormal"] != null || args["at"] != null || args["point"] != null;
            // remove must come alone: apart from op, connectorId, familyDocument and
            // revitInstanceId, any key makes it an error.
            if (remove && args.Properties().Any(p => p.Name != "op" && p.Name != "connectorId" && p.Name != "remove"
                                                     && p.Name != "familyDocument"
                                                     && p.Name != "revitInstanceId"))
                throw new McpException(McpErrorCode.InvalidParams, "remove:true deletes the connector; pass no other change with it.");
            if (changesSpot) throw new McpException(McpErrorCodes.StateConflict,
                "Moving a connector to another face needs Revit 2023 or later (ConnectorElement.ChangeHostReference). Remove it and add a new one with op connector.",
                new JObject { ["kind"] = "NotAvailableInThisRevit" });
            return McpWriteScope.Write(uiapp, doc, remove ? "Delete family connector" : "Edit family connector", () =>
            {
                var result = FamilyManagerCommon.Header(doc);
                // The element that carries the connector is looked up first, so the disc check
                // still works after the connector is deleted.
                var host = FamilyConnectorSettings.FindHost(doc, ce, out _);
                // disc is true only when that host is a connector disc, not a solid the caller
                // drew.
                bool disc = host != null && FamilyConnectorSettings.IsConnectorDisc(host);
                if (remove)
                {
                    doc.Delete(ce.Id);
                    doc.Regenerate();
                    result["deletedConnectorId"] = id;
                    // The connection disc only ever served this connector.
                    if (disc && !FamilyConnectorCommon.Connectors(doc).Any(c => FamilyConnectorSettings.FindHost(doc, c, out _)?.Id == host.Id))
                    {
                        result["deletedDiscElementId"] = host.Id.GetIdValue();
                        doc.Delete(host.Id);
                    }
                    return result;
                }
                var created = new JArray();
                // false marks an existing connector for Apply, unlike the true used when one is
                // created.
                FamilyConnectorSettings.Apply(doc, ce, args, false, created);
                doc.Regenerate();
                result["connector"] = FamilyConnectorSettings.Json(doc, ce);
                if (created.Count > 0) result["notes"] = created;
                result["note"] = "manage_families op load_into_project takes the change to the project.";
                return result;
            });
        }

        /* ------------------------------ edit_extrusion ------------------------------ */

        private static JToken EditExtrusion(UIApplication uiapp, Document doc, JObject args)
        {
            // elementId must name an Extrusion; this is checked after the argument shape is
            // validated.
            long id = args.Value<long?>("elementId") ?? throw new McpException(McpErrorCode.InvalidParams, "elementId (the extrusion) is required.");
            bool push = args["faceNormal"] != null || args["distance"] != null;
            bool extents = args["start"] != null || args["end"] != null;
            // push == extents catches both cases: no change at all, and both kinds at once. A
            // distance given alone counts as a push and fails later for want of faceNormal.
            if (push == extents) throw new McpException(McpErrorCode.InvalidParams, "pass exactly one change: faceNormal + distance, or start / end.");

            var ext = doc.GetElement(ZallaNix.Utilities.Extensions.DmExtensions.MakeElementId(id)) as Extrusion
                      ?? throw new McpException(McpErrorCode.InvalidParams,
                             string.Format("elementId {0} is not an extrusion in this family.", id),
                             new JObject { ["kind"] = "NotAnExtrusion" });
            var fm = doc.FamilyManager;
            // The sketch plane's normal decides whether faceNormal points at an end face or a side
            // face.
            var sketchPlane = ext.Sketch.SketchPlane.GetPlane();
            var result = FamilyManagerCommon.Header(doc);
            result["id"] = id;
            // The bounding box is captured before any change, so the caller can compare it with
            // the one returned after.
            result["boundingBoxBefore"] = McpGeom.Bbox(ext.get_BoundingBox(null));
            XYZ n = push ? Normal(args) : null;
            double dist = push ? (McpUnits.ReadLength(args["distance"], "distance")
                                  ?? throw new McpException(McpErrorCode.InvalidParams, "distance is required with faceNormal.")) : 0;
            // A normal within a 0.999 dot product of the sketch normal, either sign, is an end
            // face. A side face must be perpendicular to within 1e-6, and anything between is
            // refused.
            bool endFace = push && Math.Abs(n.DotProduct(sketchPlane.Normal)) > 0.999;
            if (push && !endFace && Math.Abs(n.DotProduct(sketchPlane.Normal)) > 1e-6)
                throw new McpException(McpErrorCode.InvalidParams, "faceNormal must be along the extrusion direction (an end face) or perpendicular to it (a side face).",
                                       new JObject { ["kind"] = "FaceNotFound" });

            return McpWriteScope.Write(uiapp, doc, "Edit extrusion", () =>
            {
                if (extents || endFace)
                {
                    double? s = McpUnits.ReadLength(args["start"], "start");
                    double? e = McpUnits.ReadLength(args["end"], "end");
                    if (endFace)
                    {
                        // The face moved depends on the extrusion's direction. For start 0, end 3
                        // and an upward normal, top and farSide are true, so end becomes 3 +
                        // distance. With start 0 and end -3, the upward face is the start, so
                        // start moves instead.
                        bool top = n.DotProduct(sketchPlane.Normal) > 0;
                        bool farSide = top == (ext.EndOffset >= ext.StartOffset);
                        // The offset is added in the sketch normal's terms, so a downward face
                        // moves by -distance.
                        double d = top ? dist : -dist;
                        // An explicit start or end given with the push is the base the distance is
                        // added to.
                        if (farSide) e = (e ?? ext.EndOffset) + d; else s = (s ?? ext.StartOffset) + d;
                    }
                    // Each extent set is refused when a family parameter drives it.
                    if (s != null) SetExtent(fm, ext, BuiltInParameter.EXTRUSION_START_PARAM, "Extrusion Start", s.Value);
                    if (e != null) SetExtent(fm, ext, BuiltInParameter.EXTRUSION_END_PARAM, "Extrusion End", e.Value);
                    doc.Regenerate();
                    // Equal start and end after regenerating, within 1e-4 ft, is refused as zero
                    // depth.
                    if (Math.Abs(ext.EndOffset - ext.StartOffset) < 1e-4)
                        throw new McpException(McpErrorCode.InvalidParams, "That would leave the extrusion with no depth.",
                                               new JObject { ["kind"] = "ZeroDepth" });
                    result["start"] = McpGeom.Len(ext.StartOffset);
                    result["end"] = McpGeom.Len(ext.EndOffset);
                }
                else
                    PushSideFace(doc, ext, n, dist, result);
                result["boundingBox"] = McpGeom.Bbox(ext.get_BoundingBox(null));
                result["faces"] = ShapeProfiles.PlanarFaces(ext);
                return result;
            });
        }

        /// <summary>Moves a vertical side face: a temporary reference plane is aligned to the
        /// face in the plan view, moved by the distance, and deleted again with its lock. A face
        /// already locked to a reference plane is refused, and a face that did not move is reported.</summary>
        private static void PushSideFace(Document doc, Extrusion ext, XYZ n, double dist, JObject result)
        {
            var locked = LockedPlanes(doc, ext);
            // A face already held by a reference plane is refused. The message names the parameter
            // driving that plane when DriverOf finds one.
            if (locked.TryGetValue(Key(n), out var near))
            {
                string driver = DriverOf(doc, near);
                throw new McpException(McpErrorCodes.StateConflict,
                    "That face is locked to reference plane '" + near.Name + "'"
                    + (driver != null ? ", whose position the parameter '" + driver + "' drives: set it with edit_family op set_parameter instead." : ": move the plane, or delete the lock (delete_elements) first."),
                    new JObject { ["kind"] = "FaceLocked", ["referencePlaneId"] = near.Id.GetIdValue(), ["parameter"] = driver });
            }
            // Only horizontal normals pass, because the face is moved through a plane drawn in the
            // plan view.
            if (Math.Abs(n.Z) > 1e-6)
                throw new McpException(McpErrorCode.InvalidParams,
                    "Only a vertical side face (a horizontal faceNormal) can be pushed: the face is moved through a lock in the plan view.",
                    new JObject { ["kind"] = "FaceNotFound" });
            // Among faces pointing along n, the outermost wins, then the largest, so an inner step
            // of a stepped profile is not moved.
            var face = ShapeProfiles.Faces(ext).Where(f => f.Reference != null && f.FaceNormal.DotProduct(n) > 0.999)
                                     .OrderByDescending(f => f.Origin.DotProduct(n)).ThenByDescending(f => f.Area).FirstOrDefault();
            if (face == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Extrusion {0} has no flat face facing that way (a curved side cannot be pushed). Its faces: {1}", ext.Id.GetIdValue(), ShapeProfiles.PlanarFaces(ext)),
                    new JObject { ["kind"] = "FaceNotFound" });
            // z0 is the face's offset along n, used to check the move afterwards.
            double z0 = face.Origin.DotProduct(n);
            var plan = PlanView(doc);
            // along runs in plan along the face: for n = +X, Z × X gives +Y.
            var along = XYZ.BasisZ.CrossProduct(n).Normalize();
            var at = new XYZ(face.Origin.X, face.Origin.Y, 0);
            var bb = ext.get_BoundingBox(null);
            // The temporary plane reaches the bounding box diagonal plus 1 ft each side of the
            // face origin, so it spans the face.
            double span = (bb.Max - bb.Min).GetLength() + 1;
            var temp = doc.FamilyCreate.NewReferencePlane(at - along * span, at + along * span, XYZ.BasisZ, plan);
            doc.Regenerate();
            Dimension bring;
            // Locking the temporary plane to the face makes the face follow the plane when the
            // plane moves.
            try { bring = doc.FamilyCreate.NewAlignment(plan, temp.GetReference(), face.Reference); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit would not lock that face to move it: " + ex.Message,
                    new JObject { ["kind"] = "CannotAlign" });
            }
            doc.Regenerate();
            // The plane moves by distance along n, and the locked face moves with it.
            ElementTransformUtils.MoveElement(doc, temp.Id, n.Multiply(dist));
            doc.Regenerate();
            // The lock is deleted before its plane, so neither temporary element stays in the
            // family.
            doc.Delete(bring.Id);
            doc.Delete(temp.Id);
            doc.Regenerate();
            // after is the outermost offset along n of the faces pointing along n, or NaN when
            // none is left.
            double after = ShapeProfiles.Faces(ext).Where(f => f.FaceNormal.DotProduct(n) > 0.999)
                                          .Select(f => f.Origin.DotProduct(n)).DefaultIfEmpty(double.NaN).Max();
            // The face must end at z0 + distance within 1e-4 ft: a face at 2 pushed by 0.5 must
            // end at 2.5.
            if (double.IsNaN(after) || Math.Abs(after - (z0 + dist)) > 1e-4)
                throw new McpException(McpErrorCodes.StateConflict,
                    FormattableString.Invariant($"The face did not move by {McpGeom.Len(dist)} {McpUnits.LengthSymbol} (another constraint holds it, or the profile cannot stretch that way). Nothing was changed."),
                    new JObject { ["kind"] = "FaceNotMoved" });
            // moved is written through McpUnits.SetNamedLength, which formats the distance.
            McpUnits.SetNamedLength(result, "moved", dist);
        }

        /* ------------------------------------------------------------------ */

        private static XYZ Normal(JObject args)
        {
            // faceNormal must be a JSON object; a zero vector is refused, and any other is
            // returned normalised.
            if (!(args["faceNormal"] is JObject o))
                throw new McpException(McpErrorCode.InvalidParams, "faceNormal {x,y,z} is required with distance.");
            var n = FamilyDrawingShared.Dir(o, "faceNormal");
            if (n.GetLength() < 1e-9) throw new McpException(McpErrorCode.InvalidParams, "faceNormal must not be zero.");
            return n.Normalize();
        }

        /// <summary>
        /// Sets one extrusion offset directly, after refusing an offset driven by a family
        /// parameter, since that would be overridden by the parameter.
        /// </summary>
        private static void SetExtent(FamilyManager fm, Extrusion ext, BuiltInParameter bip, string label, double v)
        {
            var p = ext.get_Parameter(bip);
            var assoc = FamilyConnectorCommon.AssociatedOf(fm, p);
            if (assoc != null)
                throw new McpException(McpErrorCodes.StateConflict,
                    label + " is driven by the parameter '" + assoc.Definition.Name + "': set it with edit_family op set_parameter instead.",
                    new JObject { ["kind"] = "ExtentDriven", ["parameter"] = assoc.Definition.Name });
            // A Set that Revit rejects throws ParameterNotSet.
            if (!p.Set(v))
                throw new McpException(McpErrorCodes.StateConflict, "Revit would not set " + label + ".", new JObject { ["kind"] = "ParameterNotSet" });
        }

        /// <summary>
        /// Returns the label of the first single-segment labelled dimension that references the
        /// plane, or null when none does. Dimensions whose label or references cannot be read are
        /// skipped.
        /// </summary>
        private static string DriverOf(Document doc, ReferencePlane plane)
        {
            foreach (var dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                FamilyParameter fp = null;
                try { if (dim.NumberOfSegments <= 1) fp = dim.FamilyLabel; } catch { }
                if (fp == null) continue;
                try
                {
                    foreach (Reference r in dim.References) if (r.ElementId == plane.Id) return fp.Definition.Name;
                }
                catch { }
            }
            return null;
        }
    }
}
