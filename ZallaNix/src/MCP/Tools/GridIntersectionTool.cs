/*
 * Finds where two grid lines cross, from exactly one of three inputs. A combined label is parsed
 * by TrySplit, an explicit name pair is resolved by Find, and for a point every pair of grids is
 * tested to find the nearest crossing. Grids come from the host document or, when linkInstanceId
 * is given, from the linked model through a LinkScope. Names are matched case-insensitively
 * throughout. The Z of each reported crossing is the project elevation of the level given by
 * levelId, or zero without one. Failures throw McpException with a kind in the data so callers can
 * tell the cases apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>intersect_grids</c> — where two grid lines cross. Give it <c>at</c> (two grid names, written
    /// with a separator or back-to-back, like <c>C-4</c> or <c>BF</c>), an explicit <c>grids</c> pair, or a
    /// <c>point</c> and get the nearest crossing and the grids nearest it back, each with its distance.
    /// When <c>at</c> can be read as more than one pair of grids, a GridPairAmbiguous error comes back
    /// with the candidates instead of just taking the first.
    /// </summary>
    internal static class GridIntersectionTool
    {
        /// <summary>
        /// The separators accepted between the two names in "C-4", "4/C", "3 x A", "1,A" and the
        /// like; the empty one lets the names be written back-to-back.
        /// </summary>
        private static readonly string[] Separators = { "-", "/", " ", "x", "X", "&", ",", "+", "|", "" };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass `at` (e.g. 'C-4'), `grids` (two names) or `point`.");

            string at = args.Value<string>("at");
            List<string> gridNames = (args["grids"] as JArray)?.Select(t => t?.ToString()).ToList();
            XYZ point = ArgParse.ReadPoint(args["point"] as JObject, "point", false, 0d, false);
            // Counts the forms supplied. A whitespace-only at counts as absent, while an empty
            // grids array counts as present and then fails the two-name check.
            int forms = (!String.IsNullOrWhiteSpace(at) ? 1 : 0)
                      + (gridNames != null ? 1 : 0)
                      + (point != null ? 1 : 0);
            if (forms != 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass exactly one of `at` (e.g. 'C-4'), `grids` (two names) or `point`.");
            if (gridNames != null && gridNames.Count != 2)
                throw new McpException(McpErrorCodes.InvalidParams, "grids must name exactly two grids.");

            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            long? levelId = args.Value<long?>("levelId");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                LinkScope scope = LinkScope.Open(doc, linkInstanceId);

                List<GridShared.GridInfo> grids = GridShared.Collect(scope);
                if (grids.Count == 0)
                {
                    JObject data = new JObject { ["kind"] = "NoGrids" };
                    // The hint about linked grid sources is offered only when the host itself was
                    // searched.
                    string hint = scope.IsLink ? null : GridShared.LinkedGridSources(doc);
                    throw new McpException(McpErrorCodes.StateConflict,
                        (scope.IsLink ? "The linked model '" + scope.Doc.Title + "' has no grids." : "This project has no grids.")
                        + (hint != null ? " " + hint : ""), data);
                }

                double elevation = 0;
                Level level = null;
                if (levelId.HasValue)
                {
                    level = doc.GetElement(levelId.Value.MakeElementId()) as Level;
                    if (level == null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            String.Format("levelId {0} is not a level of this project (list_levels).", levelId.Value),
                            new JObject { ["kind"] = "NotALevel" });
                    // Only the level's ProjectElevation is kept; it replaces the Z of each
                    // reported crossing.
                    elevation = level.ProjectElevation;
                }

                Dictionary<string, GridShared.GridInfo> byName = grids.ToDictionary(
                    g => g.Name, StringComparer.OrdinalIgnoreCase);

                JObject result = new JObject();
                scope.Stamp(result);

                if (point == null)
                {
                    GridShared.GridInfo a, b;
                    if (gridNames != null)
                    {
                        a = Find(byName, gridNames[0], grids);
                        b = Find(byName, gridNames[1], grids);
                    }
                    else if (!TrySplit(at.Trim(), byName, out a, out b))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "'" + at + "' is not two grid names. Grid names here: "
                            + String.Join(", ", grids.Select(g => g.Name).Take(80)) + ".",
                            new JObject { ["kind"] = "GridNotFound" });

                    // Catches an explicit pair such as ["A", "a"]; TrySplit already excludes
                    // same-grid readings itself.
                    if (String.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase))
                        throw new McpException(McpErrorCodes.InvalidParams, "The two grids are the same grid.");

                    bool insideBoth;
                    // A null hit means no crossing was found. insideBoth is false when the
                    // crossing lies only on the grids' extensions, and that case gets the note
                    // below.
                    XYZ hit = GridShared.Intersect(a, b, out insideBoth);
                    if (hit == null)
                    {
                        // The parallel message is chosen only when both grids are straight. If
                        // either is curved, the never-meet wording is used instead.
                        bool parallel = !a.IsCurved && !b.IsCurved;
                        throw new McpException(McpErrorCodes.StateConflict,
                            parallel
                                ? "Grids " + a.Name + " and " + b.Name + " are parallel and never cross."
                                : "Grids " + a.Name + " and " + b.Name + " never meet, even extended (an arc grid is read as its full circle).",
                            new JObject { ["kind"] = parallel ? "GridsParallel" : "GridsDoNotMeet" });
                    }

                    result["label"] = GridShared.Label(a.Name, b.Name);
                    result["grids"] = new JArray(a.Name, b.Name);
                    result["point"] = McpGeom.Point(new XYZ(hit.X, hit.Y, elevation));
                    result["withinExtents"] = insideBoth;
                    if (!insideBoth)
                        result["note"] = "The grids cross only where their lines are EXTENDED; as drawn they do not reach this point.";
                }
                else
                {
                    // The pairwise search below is quadratic: 400 grids already mean 79,800 pairs,
                    // so anything larger is refused.
                    if (grids.Count > 400)
                        throw new McpException(McpErrorCodes.StateConflict,
                            String.Format("{0} grids is too many to search pairwise; pass linkInstanceId or use list_grids.", grids.Count));

                    // The point's Z is dropped so the point sits at zero height for the distances
                    // below; the original point is still echoed in the result.
                    XYZ p = new XYZ(point.X, point.Y, 0);
                    GridShared.GridInfo na = null;
                    GridShared.GridInfo nb = null;
                    XYZ hit = null;
                    double best = double.MaxValue;
                    bool inside = false;
                    for (int i = 0; i < grids.Count; i++)
                        for (int k = i + 1; k < grids.Count; k++)
                        {
                            bool o;
                            XYZ ix = GridShared.Intersect(grids[i], grids[k], out o);
                            if (ix == null)
                                continue;
                            // A crossing that lies only on extended lines is charged an extra 1e6
                            // length units, so drawn crossings are preferred. For example, a drawn
                            // crossing 50 away scores 50 and beats an extended one 2 away, which
                            // scores 1000002.
                            double d = ix.DistanceTo(p) + (o ? 0 : 1e6);
                            if (d < best)
                            {
                                best = d;
                                hit = ix;
                                na = grids[i];
                                nb = grids[k];
                                inside = o;
                            }
                        }

                    // This echoes the point as passed, Z included.
                    result["point"] = McpGeom.Point(point);
                    if (hit != null)
                    {
                        // The offset runs from the crossing to the point, and its length is
                        // reported as the distance.
                        XYZ offset = p - hit;
                        result["nearestIntersection"] = new JObject
                        {
                            ["label"] = GridShared.Label(na.Name, nb.Name),
                            ["grids"] = new JArray(na.Name, nb.Name),
                            ["point"] = McpGeom.Point(new XYZ(hit.X, hit.Y, elevation)),
                            ["withinExtents"] = inside,
                            ["offset" + (McpUnits.Current.Length.Metric ? "Meters" : "Feet")] = new JObject
                            {
                                ["x"] = McpGeom.Len(offset.X),
                                ["y"] = McpGeom.Len(offset.Y),
                            },
                        };
                        McpUnits.SetNamedLength((JObject)result["nearestIntersection"], "distance", offset.GetLength());
                    }

                    // Ranks every grid by the smallest distance from the point to any of its
                    // curves, each made unbounded. Only the closest four are kept, or fewer when
                    // the model has fewer grids.
                    JToken[] nearestGrids = grids
                        .Select(g => new
                        {
                            g,
                            d = g.Curves.Min(c => Unbound(c).Distance(p)),
                        })
                        .OrderBy(x => x.d)
                        .Take(4)
                        .Select(x =>
                        {
                            JObject o = new JObject { ["name"] = x.g.Name };
                            McpUnits.SetNamedLength(o, "distance", x.d);
                            return (JToken)o;
                        })
                        .ToArray();
                    result["nearestGrids"] = new JArray(nearestGrids);
                }

                if (level != null)
                    result["level"] = new JObject { ["id"] = level.Id.GetIdValue(), ["name"] = level.Name };

                return result;
            });
        }

        /// <summary>
        /// An unbounded copy of a grid curve, so distances are measured to the extended line; the
        /// curve itself when it cannot be made unbound.
        /// </summary>
        private static Curve Unbound(Curve c)
        {
            // Cloning first leaves the grid's own curve unchanged. If any step throws, the bounded
            // curve is returned, and distances are then measured to the drawn segment only.
            try
            {
                Curve u = c.Clone();
                u.MakeUnbound();
                return u;
            }
            catch { return c; }
        }

        private static GridShared.GridInfo Find(Dictionary<string, GridShared.GridInfo> byName, string name, List<GridShared.GridInfo> all)
        {
            GridShared.GridInfo g;
            // The name is trimmed before lookup. A null name, from a null JSON entry, falls
            // through to the error, which lists at most 80 grid names.
            if (name != null && byName.TryGetValue(name.Trim(), out g))
                return g;
            throw new McpException(McpErrorCodes.InvalidParams,
                "No grid named '" + name + "'. Grid names here: "
                + String.Join(", ", all.Select(x => x.Name).Take(80)) + ".",
                new JObject { ["kind"] = "GridNotFound" });
        }

        /// <summary>
        /// Reads <paramref name="s"/> as a known grid name, a separator and another known grid name.
        /// When more than one reading is found, only the pairs whose grids really cross are kept; if
        /// that still leaves more than one, the candidates are reported instead of picking one.
        /// </summary>
        private static bool TrySplit(string s, Dictionary<string, GridShared.GridInfo> byName, out GridShared.GridInfo a, out GridShared.GridInfo b)
        {
            a = b = null;
            List<(GridShared.GridInfo, GridShared.GridInfo)> split = new List<(GridShared.GridInfo, GridShared.GridInfo)>();
            // Every known name that prefixes s is tried, longest first, so candidates are
            // collected and reported in that order. The prefix test ignores case.
            foreach (string name in byName.Keys.OrderByDescending(k => k.Length))
            {
                if (!s.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                string rest = s.Substring(name.Length).TrimStart();
                // The empty separator always matches, so "C4" splits with no separator, and spaces
                // before the separator are trimmed, so "C - 4" is also read.
                foreach (string sep in Separators)
                {
                    // All separators are tried against the remainder. For grids C and 4, the input
                    // "C-4" yields the pair through "-", while the empty separator leaves "-4",
                    // which names no grid.
                    if (!rest.StartsWith(sep, StringComparison.Ordinal))
                        continue;
                    string other = rest.Substring(sep.Length).Trim();
                    GridShared.GridInfo g;
                    // The pair is rejected when the second name is the first grid again or when
                    // the same ordered pair was already collected.
                    if (other.Length > 0 && byName.TryGetValue(other, out g)
                        && !String.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)
                        && !split.Any(x => x.Item1 == byName[name] && x.Item2 == g))
                        split.Add((byName[name], g));
                }
            }
            if (split.Count == 0)
                return false;

            // Only with several readings are the pairs that never cross dropped. For "A12" with
            // grids A, A1, 2 and 12, if only A1 and 2 cross, that pair wins. When none of the
            // pairs cross, all are kept.
            if (split.Count > 1)
            {
                List<(GridShared.GridInfo, GridShared.GridInfo)> real =
                    split.Where(x => GridShared.Intersect(x.Item1, x.Item2, out bool _) != null).ToList();
                if (real.Count > 0)
                    split = real;
            }

            if (split.Count > 1)
            {
                // Several readings still remain here, so the error lists every candidate for the
                // caller to choose with grids.
                List<string> names = split.Select(x => x.Item1.Name + " × " + x.Item2.Name).ToList();
                throw new McpException(McpErrorCodes.InvalidParams,
                    "'" + s + "' could be read as " + String.Join(" or ", names)
                    + ". Pass grids: [first, second] to say which.",
                    new JObject
                    {
                        ["kind"] = "GridPairAmbiguous",
                        ["candidates"] = new JArray(split.Select(x => (JToken)new JArray(x.Item1.Name, x.Item2.Name)).ToArray()),
                    });
            }
            // Exactly one pair remains, and a is the grid written first.
            a = split[0].Item1;
            b = split[0].Item2;
            return true;
        }
    }
}
