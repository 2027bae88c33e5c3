using System;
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
    /// Enumerate referenceable faces of any element (hosted doc or loaded Revit link) so another tool can attach a
    /// `host` by face. Each face is identified with a `faceId` in the stable representation that `create_reference_plane` accepts,
    /// so the ids can be passed straight through: {"host": {"kind": "face", "faceId": "...", "linkInstanceId": L, "linkFaceRef": R}}.
    /// This reports the exact, already-stable ids — the agent never reverse-engineers a faceId.
    /// <para>Basis: for each geometry Face whose <c>Reference</c> is non-null it builds the ConvertToStableRepresentation
    /// string (local, and for a link via <c>Reference.CreateLinkReference</c>) and reports the face's
    /// normal/area/isPlanar plus centerUV/plane (planar faces), a world bbox, materialId, and — when <c>nearPoint</c> is given — the
    /// projection distance and point; the result is sorted by ascending distance. Host-space (link geometry is mapped through the
    /// link's total transform). Faces with no Reference are skipped (nothing to grab). Read-only; no transaction.</para></summary>
    internal static class GetFaceReferencesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long elementId = ((JToken)args)?.Value<long?>("elementId")
                ?? throw new McpException(JsonRpc.InvalidParams, "elementId is required.", null);
            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            bool verticalOnly = args.Value<bool?>("verticalOnly") ?? false;
            XYZ nearPoint = ArgParse.ReadPoint(args["nearPoint"] as JObject, "nearPoint", false, 0, false);
            double? maxDistance = McpUnits.ReadLength(args["maxDistance"], "maxDistance");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document host = DocumentTarget.Resolve(uiapp, args).Document; // resolved for caller context; the element query uses the doc owning it
                                                                              // Resolve the query document + element (hosted by default; linked when linkInstanceId given).
                Document queryDoc = host;
                RevitLinkInstance linkInst = null;
                Transform toHost = null; // link -> host
                if (linkInstanceId != null)
                {
                    if (!(host.GetElement(linkInstanceId.Value.MakeElementId()) is RevitLinkInstance li))
                        throw new McpException(McpErrorCodes.NotFound, $"linkInstanceId {linkInstanceId.Value} is not a RevitLinkInstance.",
                            new JObject { ["kind"] = "NotALinkInstance" });
                    linkInst = li;
                    Document ld = linkInst.GetLinkDocument();
                    if (ld == null) throw new McpException(McpErrorCodes.StateConflict,
                        $"Linked document for link instance {linkInstanceId.Value} is not loaded; load/reload the link first.",
                        new JObject { ["kind"] = "LinkNotLoaded" });
                    queryDoc = ld;
                    toHost = linkInst.GetTotalTransform();
                }
                Element el = queryDoc.GetElement(elementId.MakeElementId());
                if (el == null) throw new McpException(McpErrorCodes.NotFound,
                    $"Element {elementId} not found{(linkInst != null ? $" in linked document '{queryDoc.Title}'" : "")}.",
                    new JObject { ["kind"] = "NotFound" });

                // ComputeReferences must be true, otherwise Face.Reference is null for every face
                // and nothing would be listed.
                GeometryElement geom = el.get_Geometry(new Autodesk.Revit.DB.Options { ComputeReferences = true, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine });
                if (geom == null) throw new McpException(McpErrorCodes.StateConflict, $"Element {elementId} has no geometry (Options.ComputeReferences returned null).",
                    new JObject { ["kind"] = "NoGeometry" });

                // Gather all solid faces, descending into geometry instances.
                List<Face> faces = new List<Face>();
                CollectFaces(geom, faces);

                // nearPoint comes in host space; for a link face the call is in link space, so map it in.
                XYZ nearLinkP = (nearPoint == null) ? null : (toHost == null ? nearPoint : toHost.Inverse.OfPoint(nearPoint));

                var rows = new List<Tuple<double, JObject>>();
                foreach (Face face in faces)
                {
                    if (face.Reference == null) continue; // non-referenceable
                    bool planar = face is PlanarFace;
                    XYZ n; UV mid;
                    // A face whose UV bounds or normal cannot be computed is skipped, so every
                    // reported face has both a normal and a centre.
                    try
                    {
                        BoundingBoxUV bb = face.GetBoundingBox();
                        // The centre is the midpoint of the UV bounding box, e.g. U 0..4 and V
                        // 2..6 give (2, 4); on a trimmed face this point may lie outside the face.
                        mid = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
                        n = planar ? ((PlanarFace)face).FaceNormal : face.ComputeNormal(mid);
                    }
                    catch { continue; }
                    // Normals are vectors: OfVector ignores the link translation, and the result
                    // is renormalized so the reported normal and the vertical test use a unit
                    // vector.
                    XYZ nOut = (toHost == null) ? n : toHost.OfVector(n).Normalize();
                    // A unit normal with |Z| above 0.5 is tilted more than 30 degrees from
                    // horizontal, so the face is dropped as not vertical; walls (Z near 0) stay.
                    if (verticalOnly && Math.Abs(nOut.Z) > 0.5) continue;

                    // Build the host-side reference (composite for links) and its stable id.
                    Reference refOut = face.Reference;
                    if (linkInst != null)
                    {
                        // A linked face reference must be wrapped with CreateLinkReference before
                        // the host can use it; faces whose wrap throws or yields null are left
                        // out.
                        try { refOut = face.Reference.CreateLinkReference(linkInst); } catch { continue; }
                        if (refOut == null) continue;
                    }
                    string stableId;
                    // The id is always converted against the host document, even for a linked
                    // face, because the composite link reference is only meaningful from the host
                    // side.
                    try { stableId = refOut.ConvertToStableRepresentation(host); } catch { continue; }

                    var face2 = new JObject
                    {
                        ["faceId"] = stableId,
                        ["normal"] = McpGeom.Direction(nOut),
                        ["area"] = McpGeom.Area(face.Area),
                        ["isPlanar"] = planar,
                    };
                    face2["centerUV"] = planar ? (JToken)new JObject { ["u"] = McpGeom.Len(mid.U), ["v"] = McpGeom.Len(mid.V) }
                                               : new JObject { ["u"] = mid.U, ["v"] = mid.V };

                    JObject bboxJ;
                    if (face is PlanarFace pf)
                    {
                        try { face2["plane"] = new JObject { ["origin"] = Xyz(ToHostPoint(pf.Origin, toHost)), ["normal"] = McpGeom.Direction(nOut) }; } catch { }
                    }
                    // centerPoint is optional: evaluation failures drop only this field, not the
                    // face.
                    try { face2["centerPoint"] = Xyz(ToHostPoint(face.Evaluate(mid), toHost)); } catch { }
                    bboxJ = WorldBBox(face, toHost);
                    if (bboxJ != null) face2["bbox"] = bboxJ;
                    ElementId matId = face.MaterialElementId;
                    if (matId != null && matId != ElementId.InvalidElementId) face2["materialId"] = matId.GetIdValue();

                    // Distance stays 0 when no nearPoint is given; the sort below only runs when
                    // there is a nearPoint, so the 0 never orders anything.
                    double dist = 0;
                    if (nearLinkP != null)
                    {
                        IntersectionResult proj = null;
                        try { proj = face.Project(nearLinkP); } catch { }
                        // With nearPoint given, a face that cannot be projected is skipped
                        // entirely rather than listed without a distance.
                        if (proj == null) continue; // projection failed
                        double d = proj.Distance;
                        // maxDistance is compared in the face's own space; this matches host units
                        // only while the link transform does not scale.
                        if (maxDistance != null && d > maxDistance.Value) continue;
                        face2["distanceToNearPoint"] = McpGeom.Len(d);
                        face2["projectedPoint"] = Xyz(ToHostPoint(proj.XYZPoint, toHost));
                        dist = d;
                    }
                    rows.Add(Tuple.Create(dist, face2));
                }

                // Without nearPoint the faces keep the order CollectFaces produced them in.
                IEnumerable<JObject> ordered = (nearLinkP != null)
                    ? rows.OrderBy(e => e.Item1).Select(e => e.Item2)
                    : rows.Select(e => e.Item2);
                var arr = new JArray(ordered.Cast<object>().ToArray());
                var result2 = new JObject { ["elementId"] = elementId, ["count"] = arr.Count, ["faces"] = arr };
                if (linkInst != null) { result2["linkInstanceId"] = linkInst.Id.GetIdValue(); result2["linkedDocumentTitle"] = queryDoc.Title; result2["coordinates"] = "host"; }
                if (nearPoint != null) result2["nearPoint"] = Xyz(nearPoint);
                if (verticalOnly) result2["verticalOnly"] = true;
                return (JToken)result2;
            });
        }

        private static JObject Xyz(XYZ p) => McpGeom.Point(p);
        private static XYZ ToHostPoint(XYZ p, Transform toHost) => toHost == null ? p : toHost.OfPoint(p);

        /// <summary>World-space bbox of a face (in host coordinates), via its triangulation. null if it can't triangulate.</summary>
        private static JObject WorldBBox(Face face, Transform toHost)
        {
            try
            {
                // The box comes from triangulated vertices, so on curved faces it can be slightly
                // smaller than the exact surface.
                Mesh m = face.Triangulate();
                if (m == null || m.Vertices.Count == 0) return null;
                // Starting at the extreme doubles lets the first vertex set both min and max; an
                // empty mesh returns null before this.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (XYZ vIn in m.Vertices)
                {
                    // Each vertex is mapped to host space before comparing, so the box is
                    // axis-aligned in host coordinates even for a rotated link.
                    XYZ v = ToHostPoint(vIn, toHost);
                    if (v.X < minX) minX = v.X; if (v.Y < minY) minY = v.Y; if (v.Z < minZ) minZ = v.Z;
                    if (v.X > maxX) maxX = v.X; if (v.Y > maxY) maxY = v.Y; if (v.Z > maxZ) maxZ = v.Z;
                }
                return new JObject
                {
                    ["minXYZ"] = Xyz(new XYZ(minX, minY, minZ)),
                    ["maxXYZ"] = Xyz(new XYZ(maxX, maxY, maxZ)),
                };
            }
            catch { return null; }
        }

        /// <summary>Recursive flatten of solid faces from a GeometryElement (descending into GeometryInstances).</summary>
        private static void CollectFaces(GeometryElement geom, List<Face> faces)
        {
            foreach (GeometryObject go in geom)
            {
                // Solids with no faces are passed over; any other object that is not a
                // GeometryInstance, such as curves, is ignored.
                if (go is Solid so && so.Faces.Size > 0)
                {
                    foreach (Face f in so.Faces) faces.Add(f);
                    continue;
                }
                if (go is GeometryInstance gi)
                    CollectFaces(gi.GetInstanceGeometry(), faces);
            }
        }
    }
}
