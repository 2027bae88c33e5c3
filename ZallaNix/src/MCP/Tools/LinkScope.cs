using System;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// A document an element/point/view may live in: the host project, or a loaded Revit link, plus the transform that maps link coordinates into host coordinates.
    ///
    /// Link geometry is expressed in the link's own coordinates; anything compared against host positions must first be converted with the link's total transform. This type makes that conversion mechanical.
    /// </summary>
    internal sealed class LinkScope
    {
        public Document Host;
        public Document Doc;
        public RevitLinkInstance Instance;
        /// <summary>
        /// Identity is the host default, so a host scope maps points unchanged; Open and AllLoaded
        /// replace it for every link scope.
        /// </summary>
        public Transform ToHost = Transform.Identity;

        public bool IsLink => Instance != null;
        public long? InstanceIdValue => Instance?.Id.GetIdValue();

        /// <summary>A point as this document means it, expressed in host coordinates.</summary>
        public XYZ PointToHost(XYZ p) => IsLink ? ToHost.OfPoint(p) : p;

        /// <summary>A point given in host coordinates, expressed as this document means it.</summary>
        public XYZ PointFromHost(XYZ p) => IsLink ? ToHost.Inverse.OfPoint(p) : p;

        /// <summary>linkInstanceId absent → the host, exactly as before. Present → that link instance's linked document (must be a loaded RevitLinkInstance). A family document has no links, so it is refused here rather than found empty.</summary>
        public static LinkScope Open(Document host, long? linkInstanceId = null)
        {
            // Doc starts as the host, so an absent id returns a scope with no Instance, IsLink is
            // false and both point conversions pass points through.
            var scope = new LinkScope { Host = host, Doc = host };
            if (linkInstanceId == null) return scope;
            if (host.IsFamilyDocument) throw new McpException(McpException.InvalidParams, "linkInstanceId does not apply to a family document — a family cannot host Revit links.", new JObject { ["kind"] = "NotSupportedInFamily" });

            // The cast yields null both for an id that names no element and for an element of
            // another class, so both get the same NotALinkInstance error.
            var link = host.GetElement(linkInstanceId.Value.MakeElementId()) as RevitLinkInstance;
            if (link == null) throw new McpException(McpErrorCodes.NotFound, $"linkInstanceId {linkInstanceId.Value} is not a RevitLinkInstance (list_links lists them).", new JObject { ["kind"] = "NotALinkInstance" });

            // An instance whose link is unloaded returns no document here, which is reported
            // rather than read as an empty model.
            var doc = link.GetLinkDocument();
            if (doc == null) throw new McpException(McpErrorCodes.StateConflict, $"Linked document for link instance {linkInstanceId.Value} is not loaded; load it first (manage_links op reload).", new JObject { ["kind"] = "LinkNotLoaded" });

            scope.Doc = doc;
            scope.Instance = link;
            // The transform is read before the scope is returned, so a failure here throws and no
            // half-filled link scope escapes.
            scope.ToHost = TotalTransform(link);
            return scope;
        }

        /// <summary>Every LOADED link instance (unloaded links are skipped — there is nothing to read), ordered by instance id.</summary>
        public static System.Collections.Generic.List<LinkScope> AllLoaded(Document host)
        {
            var scopes = new System.Collections.Generic.List<LinkScope>();
            var links = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .OrderBy(l => l.Id.GetIdValue());
            foreach (var link in links)
            {
                Document doc = null;
                // An instance that throws while giving its document is skipped like an unloaded
                // one, so one bad link cannot fail the whole list.
                try { doc = link.GetLinkDocument(); } catch { }
                if (doc == null) continue;
                scopes.Add(new LinkScope { Host = host, Doc = doc, Instance = link, ToHost = TotalTransform(link) });
            }
            return scopes;
        }

        private static Transform TotalTransform(RevitLinkInstance link)
        {
            // A null transform is turned into an exception so it is reported with the same
            // LinkTransformUnavailable kind as a thrown error.
            try { return link.GetTotalTransform() ?? throw new InvalidOperationException("Revit returned no transform."); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"Could not read the transform of link instance {link.Id.GetIdValue()} ('{link.Name}'), so its geometry cannot be given in host coordinates: {ex.Message}",
                    new JObject { ["kind"] = "LinkTransformUnavailable", ["linkInstanceId"] = link.Id.GetIdValue() });
            }
        }

        /// <summary>Stamps a result so a linked element is unmistakably told apart from a host element of the same id. Absent on the host branch, which stays identical to its pre-link output.</summary>
        public void Stamp(JObject result)
        {
            // Host results are left untouched, so a host element's output carries no link fields.
            if (!IsLink) return;
            result["linkInstanceId"] = Instance.Id.GetIdValue();
            result["linkedDocumentTitle"] = Doc.Title ?? "";
            // Tells the consumer that positions in this result were already mapped into host
            // coordinates.
            result["coordinates"] = "host";
        }

        /// <summary>A link instance's transform in a shape worth returning: origin, rotation, and the basis vectors. origin/rotationDegrees carry what the common case needs; the basis vectors carry the reflection a bare Z-rotation cannot.</summary>
        public static JObject TransformJson(Transform t)
        {
            if (t == null) return null;
            var o = new JObject
            {
                ["origin"] = McpGeom.Point(t.Origin),
                ["rotationDegrees"] = Math.Round(ArgParse.Degrees(Math.Atan2(t.BasisX.Y, t.BasisX.X)), 4),
                ["basisX"] = McpGeom.Direction(t.BasisX),
                ["basisY"] = McpGeom.Direction(t.BasisY)
            };
            // BasisZ is emitted only when it is not +Z, for example (0,0,-1) under a reflection,
            // so the usual upright link stays compact.
            if (!t.BasisZ.IsAlmostEqualTo(XYZ.BasisZ)) o["basisZ"] = McpGeom.Direction(t.BasisZ);
            // A reflection is the case a rotation alone cannot express — surface it explicitly so a consumer never has to infer it from a determinant.
            try { if (t.HasReflection) o["mirrored"] = true; } catch { }
            return o;
        }
    }
}
