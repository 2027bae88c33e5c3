/*
 * Turns a JSON shape request holding exactly one of box, cylinder or prism into a Profile: a
 * closed loop of curves in one plane, a point and unit normal for that plane, and an extrusion
 * depth. Read checks the input and builds the loop with Rectangle, Circle or straight segments.
 * FamilyExtrusion and ProjectSolid extrude that same Profile, as a family extrusion or as a
 * DirectShape solid, inside a transaction the caller already holds. Faces, PlanarFaces and
 * FaceToward read back planar faces from the top-level solids of an element's geometry, and
 * ProjectCategory resolves the DirectShape's category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shape parsing for the <c>box</c>, <c>cylinder</c> and <c>prism</c> profiles.
    /// Prism bottom and top are Z heights in the current length unit;
    /// cylinder length is measured along the axis.
    /// </summary>
    internal static class ShapeProfiles
    {
        /// <summary>
        /// JSON-RPC's invalid-params error code, used for every input rejection in this class.
        /// </summary>
        private const int InvalidParams = -32602;

        public static Profile Read(JObject o)
        {
            // Counts the shape keys that are present, so a request with none or with several is
            // rejected before any parsing.
            int n = (o["box"] != null ? 1 : 0) + (o["cylinder"] != null ? 1 : 0) + (o["prism"] != null ? 1 : 0);
            if (n != 1) throw new McpException(InvalidParams, "pass exactly one of box, cylinder or prism.", null);
            Profile p = new Profile();

            if (o["box"] is JObject box)
            {
                p.Shape = "box";
                XYZ a = FamilyDrawingShared.Pt(box["min"], "box.min"), b = FamilyDrawingShared.Pt(box["max"], "box.max");
                // Sorts each axis so min and max may come in either order, e.g. min (2,0,5) and
                // max (0,3,1) give lo (0,0,1) and hi (2,3,5).
                XYZ lo = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), hi = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
                // Each extent must be at least 1e-4, so neither the rectangle nor the depth is
                // degenerate.
                if (hi.X - lo.X < 1e-4 || hi.Y - lo.Y < 1e-4 || hi.Z - lo.Z < 1e-4) throw new McpException(InvalidParams, "box min and max must differ in x, y and z.", null);
                // The rectangle is drawn at z = lo.Z, so any point at that height serves as the
                // plane origin; the solid rises by Depth along +Z.
                p.Origin = new XYZ(0, 0, lo.Z);
                p.Normal = XYZ.BasisZ;
                p.Depth = hi.Z - lo.Z;
                p.Curves = Rectangle(lo.X, lo.Y, hi.X, hi.Y, lo.Z);
            }
            else if (o["cylinder"] is JObject cyl)
            {
                p.Shape = "cylinder";
                p.Origin = FamilyDrawingShared.Pt(cyl["base"], "cylinder.base");
                double r = FamilyDrawingShared.Positive(cyl, "radius", "cylinder");
                p.Depth = FamilyDrawingShared.Positive(cyl, "length", "cylinder");
                // The axis is optional and defaults to +Z.
                XYZ n2 = cyl["axis"] is JObject ax ? FamilyDrawingShared.Dir(ax, "cylinder.axis") : XYZ.BasisZ;
                // Checked before Normalize, which cannot give a direction for a zero vector.
                if (n2.GetLength() < 1e-9) throw new McpException(InvalidParams, "cylinder.axis must not be zero.", null);
                p.Normal = n2.Normalize();
                // The circle lies in the plane through the base, perpendicular to the axis, and
                // Depth extrudes it along the axis.
                p.Curves = Circle(p.Origin, r, p.Normal);
            }
            else
            {
                p.Shape = "prism";
                JObject pr = (JObject)o["prism"];
                JArray pts = pr["points"] as JArray;
                if (pts == null || pts.Count < 3) throw new McpException(InvalidParams, "prism.points needs at least 3 {x,y} corners.", null);
                // ReadLength yields null when the value is absent, and the ?? turns that into a
                // required-field error.
                double bottom = McpUnits.ReadLength(pr["bottom"], "prism.bottom") ?? throw new McpException(InvalidParams, "prism.bottom (z, in the document's length unit: ft or m) is required.", null);
                double top = McpUnits.ReadLength(pr["top"], "prism.top") ?? throw new McpException(InvalidParams, "prism.top (z, in the document's length unit: ft or m) is required.", null);
                if (top - bottom < 1e-4) throw new McpException(InvalidParams, "prism.top must be above prism.bottom.", null);
                // Every corner is set at z = bottom, so the whole loop lies in the plane through
                // Origin.
                List<XYZ> corners = pts.Select((t, i) =>
                {
                    JObject jo = t as JObject ?? throw new McpException(InvalidParams, $"prism.points[{i}] must be an {{x,y}} object.", null);
                    return new XYZ(McpUnits.ReadLength(jo["x"], $"prism.points[{i}].x") ?? throw new McpException(InvalidParams, $"prism.points[{i}].x is required.", null),
                        McpUnits.ReadLength(jo["y"], $"prism.points[{i}].y") ?? throw new McpException(InvalidParams, $"prism.points[{i}].y is required.", null), bottom);
                }).ToList();
                // If the caller closed the polygon explicitly, the repeated corner is dropped, so
                // the wrap-around segment below is not zero-length; five points whose last equals
                // the first leave four corners.
                if (corners[0].IsAlmostEqualTo(corners[corners.Count - 1])) corners.RemoveAt(corners.Count - 1);  // first corner repeated as closure
                // Each corner joins the next, and the modulo closes the loop; with 3 corners the
                // segments are 0→1, 1→2 and 2→0.
                p.Curves = Enumerable.Range(0, corners.Count).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % corners.Count])).ToList();
                p.Origin = new XYZ(0, 0, bottom);
                p.Normal = XYZ.BasisZ;
                p.Depth = top - bottom;
            }
            return p;
        }

        /// <summary>
        /// Four segments in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1) and back. With x1 &gt; x0
        /// and y1 &gt; y0, which Read ensures, this runs counterclockwise seen from +Z.
        /// </summary>
        public static List<Curve> Rectangle(double x0, double y0, double x1, double y1, double z) =>
            Enumerable.Range(0, 4).Select(i =>
            {
                var pts = new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };
                return (Curve)Line.CreateBound(pts[i], pts[(i + 1) % 4]);
            }).ToList();

        public static List<Curve> Circle(XYZ c, double r, XYZ normal)
        {
            // u must be perpendicular to the normal. Near ±Z the cross product with Z is almost
            // zero, so X is used instead. For normal (1,0,0), Z×X gives u = (0,1,0) and then v =
            // X×Y = (0,0,1).
            XYZ u = Math.Abs(normal.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(normal).Normalize();
            XYZ v = normal.CrossProduct(u).Normalize();
            // Two semicircles, from 0 to π and from π to 2π, meet end to end to close the loop.
            return new List<Curve> { Arc.Create(c, r, 0, Math.PI, u, v), Arc.Create(c, r, Math.PI, 2 * Math.PI, u, v) };
        }

        /// <summary>Extrusion of a family Profile (the caller has already opened the transaction).</summary>
        public static Extrusion FamilyExtrusion(Document doc, Profile p, bool isSolid)
        {
            // The sketch plane comes from the Profile's normal and origin, and NewExtrusion
            // extends the loop from it by Depth.
            SketchPlane sp = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(p.Normal, p.Origin));
            CurveArray loop = new CurveArray();
            foreach (Curve c in p.Curves) loop.Append(c);
            CurveArrArray prof = new CurveArrArray();
            prof.Append(loop);
            return doc.FamilyCreate.NewExtrusion(isSolid, prof, sp, p.Depth);
        }

        /// <summary>A DirectShape for the project document (the caller has already opened
        /// the transaction).</summary>
        public static DirectShape ProjectSolid(Document doc, Profile p, ElementId category, string name)
        {
            // CurveLoop.Create needs the curves joined end to end in order, as Read builds them;
            // the solid is extruded from the loop's own position along Normal by Depth.
            Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { CurveLoop.Create(p.Curves) }, p.Normal, p.Depth);
            DirectShape ds = DirectShape.CreateElement(doc, category);
            ds.SetShape(new List<GeometryObject> { s });
            // Naming is best-effort: a rejected name is ignored, and the shape is still returned.
            if (!string.IsNullOrWhiteSpace(name)) { try { ds.Name = name; } catch { } }
            return ds;
        }

        /// <summary>An element's planar faces as area plus a point and an outward normal,
        /// in the current units.</summary>
        public static JArray PlanarFaces(Element e)
        {
            JArray arr = new JArray();
            // Uses the area unit's metric flag when an area unit is set, and otherwise the length
            // unit's flag, to pick the key name.
            string areaKey = McpUnits.Current.Area?.Metric ?? McpUnits.Current.Length.Metric ? "areaSqM" : "areaSqFt";
            foreach (PlanarFace f in Faces(e))
            {
                BoundingBoxUV bb = f.GetBoundingBox();
                // The point reported as the centre is the face evaluated at the midpoint of its UV
                // bounding box.
                XYZ p = f.Evaluate((bb.Min + bb.Max) / 2);
                arr.Add(new JObject { ["normal"] = McpGeom.Direction(f.FaceNormal), ["center"] = McpGeom.Point(p), [areaKey] = McpGeom.Area(f.Area) });
            }
            return arr;
        }

        /// <summary>An element's planar faces from the solids at the top level of its
        /// GeometryElement.</summary>
        public static List<PlanarFace> Faces(Element e)
        {
            var faces = new List<PlanarFace>();
            // ComputeReferences makes faces carry the References that FaceToward filters on.
            GeometryElement geom = e.get_Geometry(new Autodesk.Revit.DB.Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
            if (geom == null) return faces;
            foreach (GeometryObject go in geom)
            {
                // Skips anything that is not a solid, as well as solids with no faces.
                if (!(go is Solid s) || s.Faces.Size == 0) continue;
                foreach (Face f in s.Faces) if (f is PlanarFace pf) faces.Add(pf);
            }
            return faces;
        }

        /// <summary>The element's largest planar face whose outward normal points along
        /// <paramref name="n"/>, or null; only faces that carry a pickable reference.</summary>
        public static PlanarFace FaceToward(Element e, XYZ n) =>
            Faces(e).Where(f => f.Reference != null && f.FaceNormal.DotProduct(n) > 0.999).OrderByDescending(f => f.Area).FirstOrDefault();

        /// <summary>The project solid's category: a BuiltInCategory name (the "OST_" prefix may
        /// be left out; <paramref name="dflt"/> when none is given). Rejects categories a
        /// DirectShape cannot be of.</summary>
        public static ElementId ProjectCategory(Document doc, string categoryName, string dflt)
        {
            // A blank name falls back to dflt, and a given name is trimmed.
            string name = string.IsNullOrWhiteSpace(categoryName) ? dflt : categoryName.Trim();
            // Adds the prefix when it is missing, so "GenericModel" becomes "OST_GenericModel";
            // the parse below ignores case.
            if (!name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) name = "OST_" + name;
            if (!Enum.TryParse(name, true, out BuiltInCategory bic) || bic == BuiltInCategory.INVALID)
                throw new McpException(InvalidParams, "category '" + categoryName + "' is not a BuiltInCategory name (e.g. OST_GenericModel, OST_MechanicalEquipment).", new JObject { ["kind"] = "UnknownCategory" });
            ElementId id = new ElementId(bic);
            // A real BuiltInCategory may still be refused for DirectShapes, which gives the second
            // error kind.
            if (!DirectShape.IsValidCategoryId(id, doc))
                throw new McpException(InvalidParams, "A project solid cannot be of category " + name + "; use a model category such as OST_GenericModel or OST_MechanicalEquipment.", new JObject { ["kind"] = "CategoryNotAllowed" });
            return id;
        }

        /// <summary>
        /// Built by Read and used by both extrusion methods; Curves must stay contiguous and closed
        /// for CurveLoop.Create and NewExtrusion.
        /// </summary>
        public sealed class Profile
        {
            public string Shape;                       // box | cylinder | prism
            public List<Curve> Curves;                 // closed, coplanar section
            public XYZ Origin;                         // a point in the section plane
            public XYZ Normal;                         // unit normal of the section plane
            public double Depth;                       // extent along Normal
        }

    }
}
