using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Cable tray, the runs and their Revit-built fittings. Separate from conduit because a tray is sized by width and height and draws no sweep radius.
    /// </summary>
    internal static class CableTrayShared
    {
        /// <summary>
        /// Trays count as the same size only when width and height both agree within 1e-6 feet; a
        /// shared diameter does not count.
        /// </summary>
        public static readonly MepCurveKind Kind = new MepCurveKind
        {
            Noun = "cable tray", Key = "cableTray", ListTool = "list_cable_tray_types", ConnectTool = "connect_runs", Domain = Domain.DomainCableTrayConduit,
            SameSize = (a, b) => Math.Abs(a.Width - b.Width) < 1e-6 && Math.Abs(a.Height - b.Height) < 1e-6,
            Break = Break,
            // A cable tray never prefers a tap.
            PrefersTap = _ => false,
            Json = m => TrayJson((CableTray)m)
        };

        /// <summary>A run's width and height fed together, each length a dimensioned value; a null means the run keeps its type's size.</summary>
        public sealed class Size
        {
            public double? Width;
            public double? Height;
            public bool Any => Width.HasValue || Height.HasValue;
        }

        /// <summary>The optional width/height for a tray run.</summary>
        public static Size ReadSize(JObject args)
        {
            // Width defaults to 120 and height to 48 in ReadLengthFeet's own units, and both come
            // back as feet or null.
            return new Size
            {
                Width = MepCurveShared.ReadLengthFeet(args, "width", 120.0, SpecTypeId.CableTraySize),
                Height = MepCurveShared.ReadLengthFeet(args, "height", 48.0, SpecTypeId.CableTraySize)
            };
        }

        /// <summary>Apply the given width and height to a tray, failing where a parameter can't be set.</summary>
        public static void ApplySize(CableTray t, Size s)
        {
            // A null size, or a null dimension within it, leaves the tray at its type's size.
            if (s == null) return;
            if (s.Width.HasValue) MepCurveShared.SetOrFail(t, Kind, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, "the width", p => p.Set(s.Width.Value));
            if (s.Height.HasValue) MepCurveShared.SetOrFail(t, Kind, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, "the height", p => p.Set(s.Height.Value));
        }

        /// <summary>A tray type's shape, read defensively as "ladder", "channel" or "unknown".</summary>
        public static string ShapeName(CableTrayType t)
        {
            // Any shape other than ladder or channel, or a read that throws, is reported as
            // "unknown" so the listing still completes.
            try { return t.ShapeType == CableTrayShape.Ladder ? "ladder" : t.ShapeType == CableTrayShape.Channel ? "channel" : "unknown"; }
            catch { return "unknown"; }
        }

        /// <summary>Resolve a cable tray type from its id, or else the document's default or first one; a wrong kind throws NotACableTrayType</summary>
        public static CableTrayType ResolveType(Document doc, long? id)
        {
            if (id.HasValue)
            {
                // An id that points to some other element is reported together with what that
                // element is, rather than being swapped silently for the default.
                CableTrayType byId = doc.GetElement(id.Value.MakeElementId()) as CableTrayType;
                if (byId == null)
                    throw new McpException(McpErrorCode.ResourceNotFound, "cableTrayTypeId " + id.Value + " is not a CableTrayType (got "
                        + AnnotationShared.Describe(doc, id.Value) + "). See list_cable_tray_types.", new JObject { { "kind", "NotACableTrayType" } });
                return byId;
            }
            ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.CableTrayType);
            // If no default type is set, or it is not a cable tray type, the first cable tray type
            // found is used.
            CableTrayType def = defaultId != null ? doc.GetElement(defaultId) as CableTrayType : null;
            if (def != null) return def;
            CableTrayType any = new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>().FirstOrDefault();
            if (any == null) throw new McpException(McpErrorCode.QuantityUnsatisfiable, "The document has no cable tray types.", new JObject { { "kind", "NoCableTrayType" } });
            return any;
        }

        /// <summary>The document's cable tray sizes as MEPSize rows, empty where the size table can't be read</summary>
        public static List<MEPSize> Sizes(Document doc)
        {
            List<MEPSize> raw = new List<MEPSize>();
            // A size table that cannot be read returns an empty list instead of failing the
            // listing.
            try { foreach (MEPSize s in CableTraySizes.GetCableTraySizes(doc)) raw.Add(s); } catch { }
            // Sizes are ordered by NominalDiameter, which is what MEPSize carries for each row.
            return raw.OrderBy(s => s.NominalDiameter).ToList();
        }

        /// <summary>Split a tray at a point by redrawing its pieces (see MepCurveShared.BreakByRedraw)</summary>
        static MEPCurve Break(Document doc, MEPCurve m, XYZ at)
        {
            // The original size is copied before redrawing so that both pieces keep the width and
            // height of the tray that was split.
            Size size = new Size { Width = m.Width, Height = m.Height };
            return MepCurveShared.BreakByRedraw(doc, Kind, m, at, (a, b, levelId) =>
            {
                // Each piece is drawn with the original type and then resized, because Create uses
                // the type's default size.
                CableTray t = CableTray.Create(doc, m.GetTypeId(), a, b, levelId);
                ApplySize(t, size);
                return t;
            });
        }

        /// <summary>Adds a note to the result when a bend radius was given, which a cable tray ignores</summary>
        public static Action<Document, MEPCurve, JObject> NoteIgnoredBendRadius(JObject args)
        {
            return (doc, tray, result) =>
            {
                // The note is added only when one of the three bend-radius keys was actually
                // passed.
                if (args["bendRadiusInches"] == null && args["bendRadiusMm"] == null && args["bendRadius"] == null) return;
                string existing = result.Value<string>("note");
                // Any existing note is kept and this text is appended to it.
                result["note"] = string.IsNullOrEmpty(existing) ? "bendRadius / bendRadiusInches / bendRadiusMm were ignored: a sweep radius is for conduit only; a cable tray bend is its type's elbow fitting."
                    : existing + " bendRadius / bendRadiusInches / bendRadiusMm were ignored: a sweep radius is for conduit only; a cable tray bend is its type's elbow fitting.";
            };
        }

        /// <summary>One cable tray in the shape get_mep_curves lays out</summary>
        public static JObject TrayJson(CableTray t)
        {
            JObject j = MepCurveShared.BaseJson(t, Kind);
            // Each field is read on its own, so one value that fails to read leaves out only that
            // key.
            try { MepCurveShared.AddLength(j, "width", t.Width, SpecTypeId.CableTraySize); } catch { }
            try { MepCurveShared.AddLength(j, "height", t.Height, SpecTypeId.CableTraySize); } catch { }
            try { j["shape"] = ShapeName((CableTrayType)t.Document.GetElement(t.GetTypeId())); } catch { }
            return j;
        }
    }

    /// <summary>
    /// Runs cable tray (Revit's CableTray.Create, two points and a level), optionally starting and ending on existing elements' cable tray
    /// connectors, joining the drawn runs through their fittings. A cable tray carries its width and height per drawn run, given as lengths.
    /// </summary>
    internal static class InsertCableTraysTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            List<XYZ> points = MepCurveShared.ReadPoints(args["points"], "points");
            long? startElementId = args.Value<long?>("startElementId");
            long? endElementId = args.Value<long?>("endElementId");
            long? typeId = args.Value<long?>("cableTrayTypeId");
            long? levelId = args.Value<long?>("levelId");
            double? offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            CableTrayShared.Size size = CableTrayShared.ReadSize(args);
            // The connectors of the start and end elements count as vertices. For example, one
            // point plus a start element gives 2, which is enough.
            int cornerCount = points.Count + (startElementId.HasValue ? 1 : 0) + (endElementId.HasValue ? 1 : 0);
            if (cornerCount < 2) throw new McpException(McpErrorCode.InvalidParams,
                "A run needs at least 2 points in total (points, plus the start/end element's connector when given).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MepCurveKind kind = CableTrayShared.Kind;
                CableTrayType type = CableTrayShared.ResolveType(doc, typeId);
                Element begin = null; Element finish = null;
                if (startElementId.HasValue) begin = MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId");
                if (endElementId.HasValue) finish = MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId");

                Connector startCon = begin != null
                    ? MepCurveShared.OpenConnector(begin, kind, points.FirstOrDefault() ?? MepCurveShared.PairedStartHint(begin, finish, kind), "startElementId") : null;
                Connector endCon = finish != null
                    ? MepCurveShared.OpenConnector(finish, kind, points.LastOrDefault() ?? startCon?.Origin, "endElementId") : null;
                // The level is chosen by the height of the start connector when there is one,
                // otherwise by the first point.
                double elevation = startCon?.Origin.Z ?? points.First().Z;
                Level level = MepCurveShared.ResolveLevel(doc, levelId, begin ?? finish, elevation);
                List<XYZ> pts = MepCurveShared.RunVertices(points, startCon, endCon, level, offset);
                // Vertices that merge into one place leave no segment to draw, so this is caught
                // before the transaction starts.
                if (pts.Count < 2) throw new McpException(McpErrorCode.InvalidParams, "The points collapse to a single location; a cable tray needs length.");

                return McpWriteScope.Write(uiapp, doc, "Insert cable trays", () =>
                {
                    JArray fittings = new JArray();
                    JArray connections = new JArray();
                    List<MEPCurve> trays = MepCurveShared.DrawRun(doc, kind, pts, (a, b) =>
                    {
                        CableTray t = CableTray.Create(doc, type.Id, a, b, level.Id);
                        // The same size is applied to every segment, so the whole run stays one
                        // size.
                        CableTrayShared.ApplySize(t, size);
                        return t;
                    }, startCon, endCon, fittings, connections);
                    return new JObject
                    {
                        { "cableTrayTypeId", type.Id.GetIdValue() }, { "cableTrayTypeName", type.Name },
                        { "levelId", level.Id.GetIdValue() }, { "levelName", level.Name },
                        { "cableTrayCount", trays.Count }, { "cableTrays", new JArray(trays.Select(t => (JToken)CableTrayShared.TrayJson((CableTray)t)).ToArray()) },
                        { "fittings", fittings }, { "connections", connections }
                    };
                });
            });
        }
    }
}
