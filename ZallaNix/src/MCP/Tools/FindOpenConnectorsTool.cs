/*
 * Lists open MEP connectors, meaning end connectors joined to nothing, either on elements given by
 * id or on every element in the categories that match the requested domains, optionally limited to
 * one level. All open connectors are gathered first so that a grid of NearFeet cells can be built
 * over their origins. Each one is then checked against the surrounding cells for the closest open
 * connector of another element in the same domain. Rows are counted by category and by near miss
 * before the list is cut to the result limit.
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
    /// <summary>'Un-safed' ends: real service connectors (<see cref="ConnectorType.End"/>) joined to nothing.
    ///  Also reports near-miss pairs - an open end whose nearest other open end is within 1 ft,
    ///  i.e. probably meant to be connected.</summary>
    internal static class FindOpenConnectorsTool
    {
        /// <summary>
        /// This is both the near-miss radius and the grid cell edge, in internal feet, so changing
        /// it resizes the cells and the three-cell search stays exact.
        /// </summary>
        const double NearFeet = 1.0;

        public static Task<JToken> ExecuteAsync(JObject args) {
            // Every argument is optional, so a missing request is treated as an empty one and the
            // whole model is searched.
            if (args == null) args = new JObject();
            string domain = MepConnectivity.ReadDomain(args);
            long? levelId = args.Value<long?>("levelId");
            List<long> ids = ArgParse.ReadIdList(args["elementIds"]);
            bool includeEquipment = args.Value<bool?>("includeEquipment") ?? false;
            int max = ArgParse.ReadMaxResults(args, 100);
            return RevitDispatcher.RunAsync(uiapp => {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                List<Domain> domains = MepConnectivity.Domains(domain);
                Level levelFilter = null;
                if (levelId.HasValue) { if (!(doc.GetElement(levelId.Value.MakeElementId()) is Level l)) throw new McpException(McpErrorCodes.NotFound, $"levelId {levelId.Value} is not a Level (got {AnnotationShared.Describe(doc, levelId.Value)}).", new JObject { ["kind"] = "NotALevel" }); levelFilter = l; }

                List<Element> candidates = new List<Element>();
                // Explicit ids replace the category search entirely, but the domain still limits
                // which connectors of those elements are examined.
                if (ids.Count > 0) foreach (long id in ids) candidates.Add(MepCurveShared.RequireElement(doc, id, "elementIds entry"));
                else {
                    var cats = new List<BuiltInCategory>();
                    if (domains.Contains(Domain.DomainPiping)) cats.AddRange(MepConnectivity.PipeNetworkCats);
                    if (domains.Contains(Domain.DomainHvac)) cats.AddRange(MepConnectivity.DuctNetworkCats);
                    if (domains.Contains(Domain.DomainCableTrayConduit)) cats.AddRange(MepConnectivity.ConduitNetworkCats);
                    if (includeEquipment) cats.AddRange(MepConnectivity.EquipmentCats);
                    candidates.AddRange(new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(cats.Distinct().ToList())).ToElements());
                }

                // collect every OPEN connector once, so the near-miss search can look at all of them
                var found = new List<(Element owner, Connector c)>();
                var seen = new HashSet<ElementId>();
                foreach (Element e in candidates) {
                    // An id repeated in elementIds is examined only once.
                    if (!seen.Add(e.Id)) continue;
                    // An MEP curve is matched by its reference level, and any element whose level
                    // id is null or different is skipped.
                    if (levelFilter != null) { ElementId lid = e is MEPCurve lc ? lc.ReferenceLevel?.Id : e.LevelId; if (lid != levelFilter.Id) continue; }
                    foreach (Domain dom in domains) foreach (Connector c in MepConnectivity.Connectors(e, dom)) if (MepConnectivity.IsOpen(c)) found.Add((e, c));
                }

                // near-miss: each open connector's nearest other open connector, within NearFeet
                // (bucketed on NearFeet so the search stays near-linear even with a few thousand open ends)
                var pts = found.Select(o => o.c.Origin).ToArray();
                var doms = found.Select(o => o.c.Domain).ToArray();
                var buckets = new Dictionary<(long, long, long), List<int>>();
                for (int i = 0; i < found.Count; i++) {
                    var k = Cell(pts[i]);
                    if (!buckets.TryGetValue(k, out List<int> idx)) buckets[k] = idx = new List<int>();
                    idx.Add(i);
                }
                var rows = new List<JObject>();
                var byCat = new Dictionary<string, int>();
                int nearMiss = 0;
                for (int i = 0; i < found.Count; i++) {
                    var pair = found[i]; Element e = pair.owner; Connector c = pair.c;
                    string cat = e.Category?.Name ?? "?"; byCat[cat] = byCat.TryGetValue(cat, out int n) ? n + 1 : 1;
                    var o = MepConnectivity.ConnectorRow(doc, e, c);
                    if (e is MEPCurve mc && MepCurveShared.KindOfCurve(mc) is MepCurveKind kind && MepCurveShared.IsPlaceholder(kind, mc)) o["isPlaceholder"] = true;
                    // best starts at the radius and bi at -1, so the first candidate within range
                    // is taken unconditionally.
                    double best = NearFeet; int bi = -1; var (ax, ay, az) = Cell(pts[i]);
                    // A point within NearFeet of another differs by at most one cell index on each
                    // axis, so the 27 surrounding cells cover every candidate. For example, x =
                    // 0.9 lands in cell 0 and x = 1.8 lands in the adjacent cell 1.
                    for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++) {
                        if (!buckets.TryGetValue((ax + dx, ay + dy, az + dz), out List<int> idx)) continue;
                        // Connectors on the same element or in a different domain are never near
                        // misses, and an exact distance tie goes to the later index.
                        foreach (int j in idx) { if (j == i || found[j].owner.Id == e.Id || doms[j] != doms[i]) continue; double d = pts[j].DistanceTo(pts[i]); if (d <= NearFeet && (bi < 0 || d < best || (d == best && j > bi))) { best = d; bi = j; } }
                    }
                    // nearMissCount counts connectors that have a neighbour, so two open ends
                    // facing each other count once each, giving 2.
                    if (bi >= 0) { nearMiss++; var near = new JObject { ["elementId"] = found[bi].owner.Id.GetIdValue(), ["category"] = found[bi].owner.Category?.Name, ["connectorId"] = found[bi].c.Id }; McpUnits.SetNamedLength(near, "distance", best); o["nearOpenConnector"] = near; }
                    rows.Add(o);
                }

                // count and openConnectors reflect the limit, while totalCount, byCategory and
                // nearMissCount cover every open connector found.
                JToken result = new JObject { ["count"] = Math.Min(max, rows.Count), ["totalCount"] = rows.Count, ["byCategory"] = JObject.FromObject(byCat), ["nearMissCount"] = nearMiss, ["openConnectors"] = new JArray(rows.Take(max).Cast<object>().ToArray()) };
                if (rows.Count > max) ((JObject) result)["truncated"] = true;
                return result; });
        }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in their own cells, so x = -0.2
        /// falls in cell -1, not cell 0.
        /// </summary>
        static (long, long, long) Cell(XYZ p) => ((long) Math.Floor(p.X / NearFeet), (long) Math.Floor(p.Y / NearFeet), (long) Math.Floor(p.Z / NearFeet));
    }
}
