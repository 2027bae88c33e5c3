/*
 * Rebuilds a branch feeder in a single-line view as an ordered chain of segments measured by
 * distance from the supply end, and answers position questions on it. Of reads the circuit,
 * connection number and linked symbols from the given segment's element info, gathers the feeder's
 * segments in the same view, chooses a starting free end and walks touching ends, laying each
 * segment out with its start distance. At, PointAt and Project convert between distance along the
 * feeder and points in the view. Lone wraps a single segment without a walk, Width measures a
 * graphic symbol, and ToJson reports the segments and their graphics. Ends count as joined when
 * they lie within Tol of each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // One segment of a branch feeder, with the graphic it carries: a customization family
    // (OCP, feeder ID or a non-default segment graphic), or none for a default line.
    internal sealed class OneLineFeederPath
    {
        public const string SymbolLocationParam = "DME_SymbolLocation";
        public const string SymbolWidthParam    = "DME_SymbolWidth";
        /// <summary>
        /// Tolerance in Revit internal length units, used both for joined ends and for distance
        /// boundaries in At.
        /// </summary>
        public const double Tol = 1e-3;

        // One segment: its element info and its points, oriented along the feeder.
        internal sealed class Seg
        {
            public FamilyInstance Fi;
            public DMElementInfo Info;
            public XYZ Start, End;          // supply order
            public double StartDistance;    // distance along the feeder
            public double Length;
            public bool Reversed;           // supply end sits on the curve's End side
            /// <summary>
            /// Read from element info booleans; IsDefault is true when the info has no
            /// IsDefaultSegment flag at all.
            /// </summary>
            public bool IsOcp, IsId, IsDefault;

            public double EndDistance => StartDistance + Length;
            public XYZ Dir => (End - Start).Normalize();
            /// <summary>
            /// A segment that is not default carries a segment graphic even when it is neither OCP
            /// nor ID.
            /// </summary>
            public bool HasGraphic => IsOcp || IsId || !IsDefault;
            /// <summary>
            /// OCP takes precedence over feeder ID, and feeder ID over a segment graphic.
            /// </summary>
            public string Kind => IsOcp ? "ocp" : IsId ? "feederId" : IsDefault ? "line" : "segmentGraphic";

            // DME_SymbolLocation is the distance from the curve's Start.
            public double? GraphicDistance
            {
                get
                {
                    if (!HasGraphic) return null;
                    var p = Fi.LookupParameter(SymbolLocationParam);
                    if (p == null) return null;
                    // When Reversed, the curve's Start is the supply-order End, so the value is
                    // taken from Length: with StartDistance 10, Length 4 and a value of 1, the
                    // result is 13 when reversed and 11 when not.
                    var fromEnd = p.AsDouble();
                    return StartDistance + (Reversed ? Length - fromEnd : fromEnd);
                }
            }
        }

        public bool IsChain;
        public ElectricalSystem Circuit;
        public int ConnectionNumber;
        public FamilyInstance UpstreamSymbol;
        public FamilyInstance DownstreamSymbol;
        public View View;
        /// <summary>
        /// Segments are held in walk order, each starting where the previous one ended in distance.
        /// </summary>
        public List<Seg> Segments = new List<Seg>();
        /// <summary>
        /// Total walked length, or 0 with no segments.
        /// </summary>
        public double Length => Segments.Count == 0 ? 0.0 : Segments.Last().EndDistance;

        // The feeder this segment belongs to, walked from the segment: it starts at a free end
        // (one on the first segment from upstream when that is marked), the one nearest the
        // upstream box or else farthest from the downstream box, and follows the segments end
        // to end. IsChain is false when the walk forks or leaves segments unvisited.
        public static OneLineFeederPath Of(FamilyInstance anySegment)
        {
            var doc  = anySegment.Document;
            var view = doc.GetElement(anySegment.OwnerViewId) as View;
            var path = new OneLineFeederPath { View = view };

            var info   = ElementInfo.GetElementInfoReadOnly(anySegment);
            // A missing id becomes InvalidElementId, for which GetElement returns null, leaving
            // Circuit null.
            path.Circuit = doc.GetElement(OneLineViewShared.IdOrNull(info, "idCircuit") ?? ElementId.InvalidElementId) as ElectricalSystem;
            // A missing or unreadable connection number reads as 0 and is stored as 1.
            int connection = 0; try { connection = info.GetInt("iConnectionNumber"); } catch { }
            path.ConnectionNumber = connection == 0 ? 1 : connection;
            path.UpstreamSymbol   = doc.GetElement(OneLineViewShared.IdOrNull(info, "Link_Upstream")   ?? ElementId.InvalidElementId) as FamilyInstance;
            path.DownstreamSymbol = doc.GetElement(OneLineViewShared.IdOrNull(info, "Link_Downstream") ?? ElementId.InvalidElementId) as FamilyInstance;

            var raw = new List<(FamilyInstance fi, XYZ a, XYZ b)>();
            var seen = new HashSet<ElementId>();
            // Only valid segments in the same view, each taken once and only with readable end
            // points, join the walk.
            foreach (var fi in OneLineDiagram.FeederFromFeederSegment(anySegment))
            {
                if (fi == null || !fi.IsValidObject || fi.OwnerViewId != anySegment.OwnerViewId) continue;
                if (!seen.Add(fi.Id)) continue;
                if (OneLineDiagram.GetFeederPoints(fi, out var a, out var b)) raw.Add((fi, a, b));
            }
            // With no usable segments the path keeps its link info, has no segments and leaves
            // IsChain false.
            if (raw.Count == 0) return path;

            // Counts the other segments that have an end within Tol of p.
            int CountTouching(int i, XYZ p) => raw.Where((r, j) => j != i && Touching(r, p)).Count();

            int start = -1;
            XYZ s1 = null;
            var touching = new List<(int i, XYZ pt)>();
            // A free end is one that no other segment touches; both ends of an isolated segment
            // qualify.
            for (int i = 0; i < raw.Count; i++)
            {
                if (CountTouching(i, raw[i].a) == 0) touching.Add((i, raw[i].a));
                if (CountTouching(i, raw[i].b) == 0) touching.Add((i, raw[i].b));
            }
            // Free ends on segments flagged as first from upstream are preferred over the other
            // free ends.
            var firsts = touching.Where(e => ElementInfo.GetElementInfoReadOnly(raw[e.i].fi).GetBool("IsFirstSegmentFromUpstream")).ToList();
            var anchored = firsts.Count > 0 ? firsts : touching;
            // With no free end at all, as in a closed loop, each segment's first point becomes a
            // candidate.
            if (anchored.Count == 0) anchored = raw.Select((r, i) => (i, r.a)).ToList();
            // The candidate nearest the upstream box, labels included, wins; without that box, the
            // one farthest from the downstream box; otherwise the first. For example, free ends 0
            // and 12 away from the upstream box give the one at 0.
            var upBox = path.UpstreamSymbol == null ? null : OneLineViewShared.BoxWithLabels(path.UpstreamSymbol, path.View);
            var downBox = path.DownstreamSymbol == null ? null : OneLineViewShared.BoxWithLabels(path.DownstreamSymbol, path.View);
            (int i, XYZ pt) first = upBox != null ? anchored.OrderBy(e => BoxDistance(upBox, e.pt)).First()
                : downBox != null ? anchored.OrderByDescending(e => BoxDistance(downBox, e.pt)).First()
                : anchored.First();
            start = first.i;
            s1 = first.pt;

            var used = new HashSet<int>();
            bool forks = false;
            var supply = start;
            var point = s1;
            double distance = 0.0;
            while (supply >= 0)
            {
                used.Add(supply);
                var r = raw[supply];
                // The segment's end nearer the current point becomes its supply-order Start, so
                // the far end continues the walk.
                bool reversed = r.a.DistanceTo(point) > r.b.DistanceTo(point);
                XYZ endPoint = reversed ? r.b : r.a;
                XYZ s2 = reversed ? r.a : r.b;
                var fiInfo = ElementInfo.GetElementInfoReadOnly(r.fi);
                path.Segments.Add(new Seg
                {
                    Fi = r.fi,
                    Info = fiInfo,
                    Start = endPoint,
                    End   = s2,
                    StartDistance = distance,
                    Length = endPoint.DistanceTo(s2),
                    Reversed = reversed,
                    IsOcp = fiInfo.GetBool("IsOCPSegment"),
                    IsId  = fiInfo.GetBool("IsFeederIdSegment"),
                    IsDefault = !fiInfo.ContainsBool("IsDefaultSegment") || fiInfo.GetBool("IsDefaultSegment")
                });
                distance += endPoint.DistanceTo(s2);
                // Next candidates are unused segments touching the far end; the used set keeps a
                // loop from being walked twice.
                var next = Enumerable.Range(0, raw.Count).Where(j => !used.Contains(j) && Touching(raw[j], s2)).ToList();
                // At a fork the walk still continues along the lowest-index branch, and the
                // remaining branches stay unvisited.
                if (next.Count > 1) forks = true;
                supply = next.Count > 0 ? next[0] : -1;
                point = s2;
            }
            // A fork, or a segment the walk never reached, means the segments are not one chain.
            path.IsChain = !forks && used.Count == raw.Count;
            return path;
        }

        // The in-plane distance from a point to a box: 0 inside it.
        private static double BoxDistance(BoundingBoxXYZ bb, XYZ p)
        {
            // Z is ignored, and each axis contributes only its gap outside the box: for a box
            // spanning 0..2 in X and Y, the point (5, 6) gives dx 3, dy 4 and a distance of 5.
            double dx = Math.Max(0, Math.Max(bb.Min.X - p.X, p.X - bb.Max.X));
            double dy = Math.Max(0, Math.Max(bb.Min.Y - p.Y, p.Y - bb.Max.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool Touching((FamilyInstance fi, XYZ a, XYZ b) r, XYZ p)
            => r.a.DistanceTo(p) < Tol || r.b.DistanceTo(p) < Tol;

        /// <summary>
        /// A segment that holds d strictly inside, by more than Tol, is preferred; at a joint the
        /// first segment whose range includes d within Tol is returned, which is the upstream one;
        /// beyond either end by more than Tol the result is null.
        /// </summary>
        public Seg At(double d)
            => Segments.FirstOrDefault(s => d > s.StartDistance + Tol && d < s.EndDistance - Tol)
            ?? Segments.FirstOrDefault(s => d >= s.StartDistance - Tol && d <= s.EndDistance + Tol);

        public XYZ PointAt(double d)
        {
            var s = At(d);
            // Interpolates linearly from the segment's supply-order Start, and returns null when
            // At finds no segment.
            return s == null ? null : s.Start + s.Dir * (d - s.StartDistance);
        }

        public (double d, Seg seg) Project(XYZ p)
        {
            double best = double.MaxValue, bestD = 0.0;
            Seg bestSeg = null;
            foreach (var s in Segments)
            {
                // The projection is clamped to the segment, and the distance is measured in plan
                // by moving p to the segment's Z.
                double t = Math.Max(0.0, Math.Min(s.Length, (p - s.Start).DotProduct(s.Dir)));
                double g = (s.Start + s.Dir * t).DistanceTo(new XYZ(p.X, p.Y, s.Start.Z));
                // Only a strict improvement replaces the best, so ties keep the earlier segment;
                // with no segments the result is (0, null).
                if (g < best - 1e-9) { best = g; bestD = s.StartDistance + t; bestSeg = s; }
            }
            return (bestD, bestSeg);
        }

        public Seg Find(ElementId id) => Segments.FirstOrDefault(s => s.Fi.Id == id);

        /// <summary>
        /// Keeps the curve's own order, with StartDistance 0 and Reversed false, so GraphicDistance
        /// equals the raw parameter value.
        /// </summary>
        public static Seg Lone(FamilyInstance fi)
        {
            if (fi == null || !fi.IsValidObject || !OneLineDiagram.GetFeederPoints(fi, out var a, out var b)) return null;
            var info = ElementInfo.GetElementInfoReadOnly(fi);
            return new Seg
            {
                Fi = fi,
                Info = info,
                Start = a, End = b,
                Length = a.DistanceTo(b),
                IsOcp = info.GetBool("IsOCPSegment"),
                IsId  = info.GetBool("IsFeederIdSegment"),
                IsDefault = !info.ContainsBool("IsDefaultSegment") || info.GetBool("IsDefaultSegment"),
            };
        }

        /// <summary>
        /// Returns 0 for a null or invalid symbol, and also when measuring throws.
        /// </summary>
        public static double Width(FamilySymbol fs, View view)
        {
            if (fs == null || !fs.IsValidObject) return 0.0;
            // The family's authored width, else the measured one.
            var p = fs.LookupParameter(SymbolWidthParam);
            if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
            try { return OneLineDiagram.FamilySymbolWidth(view, fs); } catch { return 0.0; }
        }

        public JObject ToJson()
        {
            var segments = new JArray();
            var graphics = new JArray();
            foreach (var s in Segments)
            {
                segments.Add(new JObject
                {
                    ["segmentId"] = s.Fi.Id.GetIdValue(),
                    ["start"] = McpGeom.Point2D(s.Start),
                    ["end"] = McpGeom.Point2D(s.End),
                    ["startDistance"] = McpGeom.Len(s.StartDistance),
                    ["length"] = McpGeom.Len(s.Length),
                    ["graphic"] = s.Kind,
                    ["labelIds"] = OneLineViewShared.TagIds(s.Fi),
                });
                // Only segments that carry a graphic appear in the graphics list, while every
                // segment appears in the segments list.
                if (!s.HasGraphic) continue;
                graphics.Add(new JObject
                {
                    ["segmentId"] = s.Fi.Id.GetIdValue(),
                    ["kind"] = s.Kind,
                    ["family"] = OneLineViewShared.FamilyName(s.Fi),
                    ["type"] = OneLineViewShared.TypeName(s.Fi),
                    ["graphicFile"] = s.Info.GetString("Graphic_File"),
                    ["distance"] = s.GraphicDistance is double gd ? (JToken)McpGeom.Len(gd) : JValue.CreateNull(),
                    ["width"] = McpGeom.Len(Width(s.Fi.Symbol, View)),
                });
            }

            // The circuit and symbol fields become JSON null when their element was not found.
            return new JObject
            {
                ["circuitId"] = Circuit == null ? JValue.CreateNull() : (JToken)Circuit.Id.GetIdValue(),
                ["circuitNumber"] = Circuit == null ? null : PanelConnectivityShared.CircuitNumber(Circuit),
                ["connectionNumber"] = ConnectionNumber,
                ["upstreamSymbolId"] = UpstreamSymbol == null ? JValue.CreateNull() : (JToken)UpstreamSymbol.Id.GetIdValue(),
                ["downstreamSymbolId"] = DownstreamSymbol == null ? JValue.CreateNull() : (JToken)DownstreamSymbol.Id.GetIdValue(),
                ["length"] = McpGeom.Len(Length),
                ["isChain"] = IsChain,
                ["segments"] = segments,
                ["graphics"] = graphics,
            };
        }
    }
}
