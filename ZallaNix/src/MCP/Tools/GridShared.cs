/*
 * Groups the grids of a host or linked document by name, with each group's plan curves, element
 * ids and the vertical range of its extents. Collect is the entry point: it resolves each grid's
 * name, moves its curve into host coordinates, flattens it to Z 0, and returns the groups that
 * have at least one readable curve. Intersect takes two such groups and finds their plan crossing
 * from the extended curves, using the RawIntersections, LineLine, LineCircle and CircleCircle
 * helpers. CurveJson and Label format results for callers, and LinkedGridSources points to loaded
 * links that contain grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Grid lines grouped by name and flattened to plan. Intersections are found on the
    /// extended curves, not only within their bounds.</summary>
    internal static class GridShared
    {
        /// <summary>
        /// One entry per grid name. Ids gets every segment found under that name, including
        /// segments whose curve could not be read, while Curves gets only readable ones. Bottom and
        /// Top stay null until some segment's extents are read.
        /// </summary>
        internal sealed class GridInfo
        {
            public string Name;
            public double? Bottom, Top;
            public bool IsCurved;
            public List<long> Ids = new List<long>();
            public List<Curve> Curves = new List<Curve>();
        }

        public static List<GridInfo> Collect(LinkScope scope)
        {
            // Names are compared case-insensitively, so grids named "A" and "a" are merged into
            // one entry.
            var byName = new Dictionary<string, GridInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Grid g in new FilteredElementCollector(scope.Doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                string name = NameOf(g);
                try
                {
                    // A segment of a multi-segment grid takes the parent's name, so all its
                    // segments land in one entry. If the lookup throws or no parent exists, the
                    // grid's own name is kept.
                    ElementId msid = MultiSegmentGrid.GetMultiSegementGridId(g);
                    if (msid != null && msid != ElementId.InvalidElementId
                        && scope.Doc.GetElement(msid) is MultiSegmentGrid mg)
                        name = NameOf(mg);                 // All segments share the multi-segment grid's name
                }
                catch { }

                if (!byName.TryGetValue(name, out GridInfo info))
                {
                    info = new GridInfo { Name = name };
                    byName[name] = info;
                }
                info.Ids.Add(g.Id.GetIdValue());
                Curve c = null;
                try { c = g.Curve; } catch { }
                if (c == null) continue;
                // The link transform is applied before flattening, so the stored plan coordinates
                // are in the host's frame.
                if (scope.IsLink) c = c.CreateTransformed(scope.ToHost);
                info.Curves.Add(Flatten(c));
                try { if (g.IsCurved) info.IsCurved = true; } catch { }

                try
                {
                    Outline o = g.GetExtents();
                    double b = scope.PointToHost(o.MinimumPoint).Z, t = scope.PointToHost(o.MaximumPoint).Z;
                    // The first extents read set Bottom and Top, and later segments can only lower
                    // Bottom or raise Top.
                    info.Bottom = info.Bottom.HasValue ? Math.Min(info.Bottom.Value, b) : b;
                    info.Top = info.Top.HasValue ? Math.Max(info.Top.Value, t) : t;
                }
                catch { }
            }
            // Entries whose curves all failed to read are dropped here, even though their ids were
            // collected.
            return McpSort.ByName(byName.Values.Where(i => i.Curves.Count > 0), i => i.Name);
        }

        /// <summary>
        /// Returns an empty string, not null, both for a null element and when reading the name
        /// throws.
        /// </summary>
        public static string NameOf(Element e) { try { return e?.Name ?? ""; } catch { return ""; } }

        private static XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, 0);
        public static Curve Flatten(Curve c)
        {
            // Only lines and arcs are rebuilt at Z 0; an arc keeps its shape by passing through
            // its point at normalised parameter 0.5. Any other curve type is returned unchanged.
            if (c is Line l) return Line.CreateBound(Flat(l.GetEndPoint(0)), Flat(l.GetEndPoint(1)));
            if (c is Arc a)  return Arc.Create(Flat(a.GetEndPoint(0)), Flat(a.GetEndPoint(1)), Flat(a.Evaluate(0.5, true)));
            return c;
        }
        public static JObject CurveJson(Curve c)
        {
            JObject o = new JObject { ["kind"] = c is Arc ? "arc" : "line",
                                      ["start"] = McpGeom.Point2D(c.GetEndPoint(0)), ["end"] = McpGeom.Point2D(c.GetEndPoint(1)) };
            McpUnits.SetNamedLength(o, "length", c.Length);
            if (c is Line line) o["direction"] = McpGeom.Direction(line.Direction);
            if (c is Arc arc) { o["center"] = McpGeom.Point2D(arc.Center); McpUnits.SetNamedLength(o, "radius", arc.Radius); }
            return o;
        }

        /// <summary>Where two grids meet in plan, or null if parallel. Host feet, Z 0.</summary>
        /// <param name="withinExtents">True when the point lies on both grids' own curves
        /// (within 0.01 ft), not only on their extensions.</param>
        public static XYZ Intersect(GridInfo a, GridInfo b, out bool withinExtents)
        {
            withinExtents = false;
            XYZ best = null;
            double bestDist = double.MaxValue;
            foreach (Curve ca in a.Curves)
                foreach (Curve cb in b.Curves)
                    foreach (XYZ p in RawIntersections(ca, cb))
                    {
                        // Each candidate lies on both extended curves, and the one with the
                        // smallest summed distance to the two bounded curves wins. Because the
                        // comparison is strict, the first candidate wins a tie. If either distance
                        // is double.MaxValue, the sum is not below the initial bestDist, so that
                        // point is never chosen.
                        double da = DistanceToBound(ca, p), db = DistanceToBound(cb, p);
                        double total = da + db;
                        if (total < bestDist)
                        {
                            bestDist = total;
                            best = p;
                            // withinExtents describes only the chosen point, and it needs both
                            // distances under 0.01 ft.
                            withinExtents = da < 0.01 && db < 0.01;
                        }
                    }
            // Null when no curve pair produced any candidate, for example when all lines are
            // parallel or the circles are apart.
            return best;
        }

        private static double DistanceToBound(Curve c, XYZ p)
        {
            // A failed distance call counts as infinitely far, which keeps that candidate from
            // being selected.
            try { return c.Distance(p); } catch { return double.MaxValue; }
        }

        private static IEnumerable<XYZ> RawIntersections(Curve a, Curve b)
        {
            if (a is Line la && b is Line lb)
            {
                XYZ p = LineLine(la, lb);
                if (p != null) yield return p;
                yield break;
            }
            // Normalise to line-vs-circle by swapping.
            if (a is Arc && b is Line) { var t = a; a = b; b = t; }
            if (a is Line ll1 && b is Arc ar1)
            {
                foreach (XYZ p in LineCircle(ll1, ar1.Center, ar1.Radius)) yield return p;
                yield break;
            }
            // Arcs are treated as full circles, so crossings beyond an arc's ends are still
            // candidates. Curve types other than lines and arcs give no points.
            if (a is Arc arc1 && b is Arc arc2)
            {
                foreach (XYZ p in CircleCircle(arc1.Center, arc1.Radius, arc2.Center, arc2.Radius)) yield return p;
            }
        }

        /// <summary>Line vs line as infinite lines - extended, no parameter range.</summary>
        private static XYZ LineLine(Line a, Line b)
        {
            XYZ p1 = a.GetEndPoint(0), d1 = a.Direction, p2 = b.GetEndPoint(0), d2 = b.Direction;
            // denom is the plan cross product of the directions, and t solves p1 + t·d1 = p2 +
            // s·d2. Example: p1 (0,0), d1 (1,0), p2 (5,-3), d2 (0,1) gives denom 1, w (5,-3), t 5,
            // so the point is (5,0).
            double denom = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(denom) < 1e-9) return null;
            XYZ w = p2 - p1;
            double t = (w.X * d2.Y - w.Y * d2.X) / denom;
            return new XYZ(p1.X + t * d1.X, p1.Y + t * d1.Y, 0);
        }

        /// <summary>Infinite line vs full circle; points where the line crosses the circumference.</summary>
        private static IEnumerable<XYZ> LineCircle(Line l, XYZ c, double r)
        {
            XYZ p = l.GetEndPoint(0), d = l.Direction;
            double fx = p.X - c.X, fy = p.Y - c.Y;
            // Line.Direction is a unit vector, so the quadratic's leading coefficient is 1.
            // Example: start (0,0), direction (1,0), centre (3,0), r 2 gives B -6, C 5, disc 16, t
            // 1 and 5, so the points are (1,0) and (5,0).
            double B = 2 * (fx * d.X + fy * d.Y), C = fx * fx + fy * fy - r * r;
            double disc = B * B - 4 * C;
            if (disc < 0) yield break;
            double s = Math.Sqrt(disc);
            double t1 = (-B - s) / 2, t2 = (-B + s) / 2;
            yield return new XYZ(p.X + d.X * t1, p.Y + d.Y * t1, 0);
            // A tangent line (s near zero) yields just one point.
            if (s > 1e-9) yield return new XYZ(p.X + d.X * t2, p.Y + d.Y * t2, 0);
        }

        private static IEnumerable<XYZ> CircleCircle(XYZ c0, double r0, XYZ c1, double r1)
        {
            double dx = c1.X - c0.X, dy = c1.Y - c0.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Concentric circles, circles too far apart, and one circle inside the other all give
            // no points.
            if (d < 1e-9 || d > r0 + r1 || d < Math.Abs(r0 - r1)) yield break;
            // a is the distance from c0 to the chord's midpoint along the centre line, and h is
            // half the chord. Example: (0,0) r 5 with (8,0) r 5 gives a 4, h 3, so the points are
            // (4,-3) and (4,3). Math.Max guards against a tiny negative caused by rounding.
            double a = (r0 * r0 - r1 * r1 + d * d) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, r0 * r0 - a * a));
            double mx = c0.X + a * dx / d, my = c0.Y + a * dy / d;
            yield return new XYZ(mx + h * dy / d, my - h * dx / d, 0);
            if (h > 1e-9) yield return new XYZ(mx - h * dy / d, my + h * dx / d, 0);
        }

        /// <summary>Intersection label with the lettered grid first, the numbered grid second.</summary>
        public static string Label(string a, string b)
        {
            // Swaps only when a starts with a digit and b does not: ("3","B") and ("B","3") both
            // give "B-3", while ("1","2") stays "1-2".
            bool aDigit = a.Length > 0 && char.IsDigit(a[0]), bDigit = b.Length > 0 && char.IsDigit(b[0]);
            return aDigit && !bDigit ? b + "-" + a : a + "-" + b;
        }

        /// <summary>Grid lines in loaded links, reported so the caller can pass that link's
        /// linkInstanceId; null when no link has any.</summary>
        public static string LinkedGridSources(Document host)
        {
            var msgs = new List<string>();
            foreach (LinkScope link in LinkScope.AllLoaded(host))
            {
                int n = 0;
                // A link whose grids cannot be counted is treated as having none.
                try { n = new FilteredElementCollector(link.Doc).OfClass(typeof(Grid)).GetElementCount(); } catch { }
                if (n > 0) msgs.Add($"'{link.Doc.Title}' (linkInstanceId {link.InstanceIdValue}) has {n} grid line(s)");
            }
            return msgs.Count == 0 ? null
                : "This project has no grids of its own. " + string.Join("; ", msgs)
                + ". Pass that linkInstanceId to use them (coordinates come back in this project's).";
        }
    }
}
