/*
 * Finds geometric clashes between two element sets, A and B, in a Revit host project and its
 * links, and returns a JSON report without changing the model. ExecuteAsync validates arguments
 * first, then inside RevitDispatcher.RunAsync turns each set into a SetSpec with ReadSet and
 * gathers set A with Collect. For every A element it reads solids in host coordinates and asks
 * Candidates for B elements in each B scope. Each pair is then classed as a hard clash (measured
 * by Overlap) or a clearance hit (located by NearRow against the Grow volume). All geometry is
 * compared in host coordinates, using each LinkScope's ToHost transform and its inverse. Rows are
 * deduplicated with an order-independent pair key, sorted with hard clashes first, counted per
 * category pair, and paged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    using Options = Autodesk.Revit.DB.Options;
    /// <summary>
    /// find_clashes: compare set A against set B and report collisions. Two sets, each "categories and/or explicit elementIds", on the host project and/or on chosen link ids; candidates are bbox-prefiltered and ElementIntersectsSolidFilter-confirmed, with booleans for the reported pairs; default clearance 0; connected or hosted elements ignored by default. UNITS: inches / mm in, feet out. Modifies nothing.
    /// </summary>
    internal static class FindClashesTool
    {
        /// <summary>
        /// Intersection volume below this, in Revit's internal cubic feet, counts as a face touch
        /// rather than a hard clash: two boxes that only share a face intersect in roughly zero
        /// volume and fall under it.
        /// </summary>
        private const double TouchVolume = 1e-05;

        /// <summary>
        /// Parsed form of one set. Categories and ids both filter, so an element must pass both
        /// when both are given. Scopes lists the documents searched, host and/or links.
        /// </summary>
        sealed class SetSpec
        {
            public string Name;
            public List<BuiltInCategory> Cats;
            /// <summary>
            /// Raw id values; ReadSet allows them only when Scopes holds exactly one document.
            /// </summary>
            public List<long> Ids;
            public List<LinkScope> Scopes;
        }

        /// <summary>
        /// Argument checks run before dispatch, so bad input fails without any Revit API call; all
        /// model access happens inside the RunAsync lambda.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "setA and setB are required.");
            var aObj = args["setA"] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "setA is required: {categories?, elementIds?, source?, linkInstanceIds?}.");
            var bObj = args["setB"] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "setB is required: {categories?, elementIds?, source?, linkInstanceIds?}.");
            double? inches = args.Value<double?>("clearanceInches");
            double? mm = args.Value<double?>("clearanceMm");
            if (inches.HasValue && mm.HasValue) throw new McpException(McpErrorCodes.InvalidParams, "Pass clearanceInches OR clearanceMm, not both.");
            // Converts the clearance to feet, Revit's internal length unit; when neither value is
            // given it is 0, which turns clearance checking off.
            double clearance = inches.HasValue ? inches.Value / MepCurveShared.InchesPerFoot : (mm.HasValue ? mm.Value / MepCurveShared.MmPerFoot : 0.0);
            if (clearance < 0) throw new McpException(McpErrorCodes.InvalidParams, "Clearance cannot be negative.");
            int maxResults = ArgParse.ReadMaxResults(args, 100);
            // Caps only the size of set A, checked after collection; B is bounded by per-solid
            // candidate searches instead.
            int maxElements = args.Value<int?>("maxElements") ?? 3000;
            // When true, pairs where one element hosts the other, or where an MEP connector of A
            // references B, are dropped (see Related).
            bool ignoreConnected = args.Value<bool?>("ignoreConnected") ?? true;
            var regionObj = args["boundingBox"] as JObject;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document host = DocumentTarget.Resolve(uiapp, args).Document;
                var setA = ReadSet(host, aObj, "setA");
                var setB = ReadSet(host, bObj, "setB");

                Outline regionHost = null;
                if (regionObj != null)
                {
                    XYZ mn = ArgParse.ReadPoint(regionObj["minXYZ"] as JObject, "boundingBox.minXYZ");
                    XYZ mx = ArgParse.ReadPoint(regionObj["maxXYZ"] as JObject, "boundingBox.maxXYZ");
                    // Orders each axis so min and max may be given either way round: minXYZ
                    // (10,0,5) and maxXYZ (0,4,1) give the box (0,0,1)–(10,4,5). The region
                    // narrows only set A collection.
                    regionHost = new Outline(
                        new XYZ(Math.Min(mn.X, mx.X), Math.Min(mn.Y, mx.Y), Math.Min(mn.Z, mx.Z)),
                        new XYZ(Math.Max(mn.X, mx.X), Math.Max(mn.Y, mx.Y), Math.Max(mn.Z, mx.Z)));
                }

                var setAElems = Collect(setA, regionHost);
                // The element count is also returned in the error data so the caller can narrow
                // the set and retry.
                if (setAElems.Count > maxElements)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"setA has {setAElems.Count} elements, more than maxElements ({maxElements}). Narrow it (fewer categories, elementIds, a boundingBox region, or one link), or raise maxElements.",
                        new JObject { ["kind"] = "TooManyElements", ["count"] = setAElems.Count });
                // Fine detail asks Revit for its most detailed geometry; references are not
                // computed because the solids feed only filters and booleans.
                var geomOpts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };

                var rows = new List<JObject>();
                // Keys are order-independent, so a pair reached twice (for example when A and B
                // overlap as sets) yields a single row.
                var seenPairs = new HashSet<string>();
                int checkedCount = 0, noGeometry = 0;

                foreach (var a in setAElems)
                {
                    // A elements with no usable solids are counted in noGeometryCount and skipped;
                    // checkedCount counts those actually tested.
                    var tool = SolidsInHost(a, geomOpts);
                    if (tool.Count == 0) { noGeometry++; continue; }
                    checkedCount++;
                    // Item1 is the grown volume; Item2 is true when it is the bounding-box
                    // approximation rather than a profile extrusion.
                    var grownTool = clearance > 0 ? Grow(a, tool, clearance) : null;
                    foreach (var scope in setB.Scopes)
                    {
                        // hard holds B elements intersecting the real solids; near holds those
                        // intersecting the grown volume, and stays empty without clearance.
                        var hard = Candidates(scope, setB, tool);
                        var near = grownTool != null ? Candidates(scope, setB, grownTool.Item1) : new Dictionary<long, Element>();
                        // Union of both maps, keeping the hard entry for ids found by both, so
                        // such a pair takes the hard branch below.
                        var all = hard.Concat(near.Where(kv => !hard.ContainsKey(kv.Key)));
                        foreach (var kv in all)
                        {
                            var b = new Item { Scope = scope, Elem = kv.Value };
                            if (Same(a, b) || (ignoreConnected && Related(a, b))) continue;
                            // Each key pairs the link key (0 for the host) with the element id,
                            // because ids can repeat across documents. For host 123 against link
                            // 456's element 789, ordinal ordering gives "0:123|456:789" from
                            // either side.
                            string ka = $"{a.LinkKey}:{a.Elem.Id.GetIdValue()}", kb = $"{b.LinkKey}:{b.Elem.Id.GetIdValue()}";
                            string pair = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
                            // Checked before any solid or boolean work, so repeats cost only this
                            // lookup.
                            if (seenPairs.Contains(pair)) continue;

                            // B solids in host coordinates, matching the tool solids.
                            var boolSolids = SolidsInHost(b, geomOpts);
                            JObject row;
                            if (hard.ContainsKey(kv.Key))
                            {
                                row = Overlap(tool, boolSolids, out double vol, out bool measured);
                                // If no boolean call succeeded (measured false), the pair stays a
                                // hard row with an approximate location.
                                if (measured && vol < TouchVolume)
                                {
                                    // Flush/face touch only: report it as a clearance row when a
                                    // clearance was asked for, otherwise not at all.
                                    if (grownTool == null) continue;
                                    row = NearRow(grownTool.Item1, boolSolids);
                                    row["kind"] = "clearance";
                                }
                                else row["kind"] = "hard";
                            }
                            else
                            {
                                // Reached only for near-only ids, which exist only when grownTool
                                // is non-null.
                                row = NearRow(grownTool.Item1, boolSolids);
                                row["kind"] = "clearance";
                            }
                            // Clearance rows built from the box fallback of Grow are flagged as
                            // approximate.
                            if ((string)row["kind"] == "clearance" && grownTool.Item2) row["clearanceApproximate"] = true;
                            // Recorded only once a row is produced; a skipped face touch can still
                            // be evaluated when reached again.
                            seenPairs.Add(pair);
                            row["a"] = Describe(a);
                            row["b"] = Describe(b);
                            rows.Add(row);
                        }
                    }
                }

                // Deterministic order before paging: hard rows first, then by A link (host as 0),
                // A id, B link, B id.
                var sorted = rows
                    .OrderBy(c => (string)c["kind"] == "hard" ? 0 : 1)  // hard clashes first
                    .ThenBy(c => (long?)c["a"]["linkInstanceId"] ?? 0).ThenBy(c => (long)c["a"]["elementId"])
                    .ThenBy(c => (long?)c["b"]["linkInstanceId"] ?? 0).ThenBy(c => (long)c["b"]["elementId"])
                    .ToList();

                // Counts every row, not only the returned page, keyed "category of A × category of
                // B", so the same two categories can appear under two keys depending on which set
                // each came from.
                var byPair = sorted
                    .GroupBy(c => $"{c["a"]["category"]} × {c["b"]["category"]}")
                    .OrderByDescending(g => g.Count())
                    .ToDictionary(g => g.Key, g => g.Count());

                var summary = new JObject
                {
                    ["setACount"] = setAElems.Count,
                    ["checkedCount"] = checkedCount,
                    ["clashCount"] = sorted.Count,
                    ["hardCount"] = sorted.Count(c => (string)c["kind"] == "hard"),
                    ["clearanceCount"] = sorted.Count(c => (string)c["kind"] == "clearance"),
                    ["byCategoryPair"] = JObject.FromObject(byPair),
                    ["searchedForB"] = new JArray(setB.Scopes.Select(s => s.IsLink ? $"link '{s.Doc.Title}' ({s.InstanceIdValue})" : "this project").ToArray()),
                };
                if (clearance > 0) McpUnits.SetNamedSize(summary, "clearance", clearance);
                if (noGeometry > 0) summary["noGeometryCount"] = noGeometry;

                // Totals in the summary cover all rows; only the clashes list is cut to
                // maxResults.
                var page = sorted.Take(maxResults).ToArray();
                summary["clashes"] = new JArray(page.Cast<object>().ToArray());
                ArgParse.AttachTruncation(summary, sorted.Count, page.Length,
                    "Hard clashes are listed first. Narrow setA (elementIds, a boundingBox region) to see a part of the model.");
                return summary;
            });
        }

        /// <summary>
        /// Rules enforced: at least one of categories or elementIds; source is exactly 'host',
        /// 'links' or 'hostAndLinks' (case-sensitive after trimming); linkInstanceIds need a
        /// non-host source; elementIds need exactly one scope.
        /// </summary>
        static SetSpec ReadSet(Document host, JObject o, string name)
        {
            var set = new SetSpec { Name = name, Cats = new List<BuiltInCategory>() };
            if (o["categories"] is JArray cats)
                foreach (var c in cats)
                    if (!Enum.TryParse(c?.ToString(), true, out BuiltInCategory bic))
                        throw new McpException(McpErrorCodes.InvalidParams, $"{name}.categories: unknown BuiltInCategory '{c}'.");
                    else set.Cats.Add(bic);
            set.Ids = ArgParse.ReadIdList(o["elementIds"]);
            if (set.Cats.Count == 0 && set.Ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, name + " needs categories or elementIds.");

            string source = (o.Value<string>("source") ?? "host").Trim();
            var linkIds = ArgParse.ReadIdList(o["linkInstanceIds"]);
            if (source != "host" && source != "links" && source != "hostAndLinks")
                throw new McpException(McpErrorCodes.InvalidParams, name + ".source must be 'host', 'links' or 'hostAndLinks'.");
            if (source == "host" && linkIds.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, name + ".linkInstanceIds needs source 'links' or 'hostAndLinks'.");
            set.Scopes = new List<LinkScope>();
            // Every source except 'links' includes the host, opened as a scope with no link id.
            if (source != "links") set.Scopes.Add(LinkScope.Open(host, null));
            if (source != "host")
            {
                // Duplicate link ids are collapsed; with no ids given, every link returned by
                // AllLoaded is searched.
                if (linkIds.Count > 0) set.Scopes.AddRange(linkIds.Distinct().Select(id => LinkScope.Open(host, id)));
                else set.Scopes.AddRange(LinkScope.AllLoaded(host));
            }
            // Zero scopes arise only with source 'links', no linkInstanceIds, and nothing returned
            // by AllLoaded.
            if (set.Scopes.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict, name + ": this project has no loaded links to search.",
                    new JObject { ["kind"] = "NoLoadedLinks" });
            // Element ids belong to one document: 'hostAndLinks' with elementIds has at least two
            // scopes and is rejected here.
            if (set.Ids.Count > 0 && set.Scopes.Count != 1)
                throw new McpException(McpErrorCodes.InvalidParams, name + ".elementIds are ids in ONE document: use source 'host', or 'links' with exactly one linkInstanceIds entry.");
            return set;
        }

        /// <summary>
        /// An element paired with the scope it came from; LinkKey is 0 for the host (no instance
        /// id) and is used in pair keys, Same and Related.
        /// </summary>
        sealed class Item
        {
            public LinkScope Scope;
            public Element Elem;
            public long LinkKey => Scope.InstanceIdValue ?? 0L;
        }

        /// <summary>
        /// For each scope, starts from the listed ids or the whole document, keeps non-type
        /// elements, applies categories, and applies the region mapped into that scope's
        /// coordinates.
        /// </summary>
        static List<Item> Collect(SetSpec set, Outline regionHost)
        {
            var list = new List<Item>();
            foreach (var scope in set.Scopes)
            {
                FilteredElementCollector col;
                if (set.Ids.Count > 0)
                {
                    // Ids absent from this document are dropped quietly; the request fails only
                    // when none remain.
                    var ids = set.Ids.Select(DmExtensions.MakeElementId).Where(id => scope.Doc.GetElement(id) != null).ToList();
                    if (ids.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, set.Name + ".elementIds: none of them is an element in " + (scope.IsLink ? $"link '{scope.Doc.Title}' ({scope.InstanceIdValue})" : "this project") + ".",
                        new JObject { ["kind"] = "ElementsNotFound" });
                    col = new FilteredElementCollector(scope.Doc, ids);
                }
                else col = new FilteredElementCollector(scope.Doc);
                col = col.WhereElementIsNotElementType();
                if (set.Cats.Count > 0) col = col.WherePasses(new ElementMulticategoryFilter(set.Cats));
                if (regionHost != null)
                {
                    // The region is given in host coordinates, so for a link it is mapped into
                    // link coordinates first.
                    var inScope = ToScope(regionHost, scope);
                    col = col.WherePasses(new BoundingBoxIntersectsFilter(inScope));
                }
                foreach (var e in col)
                    if (e.Category != null && !(e is ElementType)) list.Add(new Item { Scope = scope, Elem = e });
            }
            return list;
        }

        /// <summary>The host region as an axis-aligned box in the scope's link coordinates.</summary>
        static Outline ToScope(Outline hostOutline, LinkScope scope)
        {
            // A host scope needs no mapping. For a link, the eight corners are mapped by the
            // inverse of ToHost and re-boxed, because a rotated link turns the box: with a 45°
            // rotation about Z, a 10×10 square maps to a box about 14.14 wide.
            if (!scope.IsLink) return hostOutline;
            var sInv = scope.ToHost.Inverse;
            return Hull(Corners(hostOutline.MinimumPoint, hostOutline.MaximumPoint).Select(p => sInv.OfPoint(p)));
        }

        static IEnumerable<XYZ> Corners(XYZ mn, XYZ mx)
        {
            // Bit 0 of i picks X, bit 1 picks Y, bit 2 picks Z: i=5 (binary 101) gives (mx.X,
            // mn.Y, mx.Z).
            for (int i = 0; i < 8; i++)
                yield return new XYZ((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z);
        }

        static Outline Hull(IEnumerable<XYZ> pts)
        {
            // Starting at the extremes lets the first point set the bounds; an empty input would
            // leave min above max.
            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            foreach (var p in pts)
            {
                minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y); minz = Math.Min(minz, p.Z);
                maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y); maxz = Math.Max(maxz, p.Z);
            }
            return new Outline(new XYZ(minx, miny, minz), new XYZ(maxx, maxy, maxz));
        }

        /// <summary>The element's solids, transformed to host coordinates when the element sits in a link.</summary>
        static List<Solid> SolidsInHost(Item it, Options opts)
        {
            var list = new List<Solid>();
            GeometryElement ge = null;
            // Geometry errors yield an empty list, which makes an A element count as having no
            // geometry.
            try { ge = it.Elem.get_Geometry(opts); } catch { }
            if (ge == null) return list;
            CollectSolids(ge, list);
            if (!it.Scope.IsLink) return list;
            // Link solids are moved into host coordinates; any solid whose transform throws is
            // dropped rather than failing the element.
            return list.Select(s => { try { return SolidUtils.CreateTransformed(s, it.Scope.ToHost); } catch { return null; } })
                       .Where(s => s != null).ToList();
        }

        /// <summary>Collects the solids with volume, descending into geometry instances.</summary>
        static void CollectSolids(GeometryElement ge, List<Solid> into)
        {
            foreach (GeometryObject go in ge)
            {
                // The volume test skips empty or degenerate solids, and a Volume read that throws
                // skips just that solid.
                if (go is Solid s) { try { if (s.Volume > 1e-9) into.Add(s); } catch { } }
                else if (go is GeometryInstance gi)
                {
                    GeometryElement ig = null;
                    // Instance geometry comes back already placed by the instance's transform, so
                    // the recursion adds no transform of its own.
                    try { ig = gi.GetInstanceGeometry(); } catch { }
                    if (ig != null) CollectSolids(ig, into);
                }
            }
        }

        /// <summary>
        /// Each host-space tool solid is mapped into the scope's coordinates, prefiltered by
        /// bounding box and categories, then checked exactly with ElementIntersectsSolidFilter.
        /// Results are keyed by id value, so an element hit by several solids appears once.
        /// </summary>
        static Dictionary<long, Element> Candidates(LinkScope scope, SetSpec set, List<Solid> solidsHost)
        {
            var found = new Dictionary<long, Element>();
            ICollection<ElementId> restrict = null;
            if (set.Ids.Count > 0)
            {
                restrict = set.Ids.Select(DmExtensions.MakeElementId).Where(id => scope.Doc.GetElement(id) != null).ToList();
                // No listed id exists in this document, so it has no candidates.
                if (restrict.Count == 0) return found;
            }
            foreach (var solidH in solidsHost)
            {
                var solidS = solidH;
                if (scope.IsLink)
                {
                    // Inverse of ToHost takes host coordinates into link coordinates; a solid that
                    // fails to transform is skipped.
                    try { solidS = SolidUtils.CreateTransformed(solidH, scope.ToHost.Inverse); }
                    catch { continue; }
                }
                BoundingBoxXYZ bb;
                try { bb = solidS.GetBoundingBox(); } catch { continue; }
                // A solid's bounding box is defined in its own Transform, so the eight corners are
                // mapped and re-boxed to get an axis-aligned box in document coordinates.
                var inflated = Hull(Corners(bb.Min, bb.Max).Select(p => bb.Transform.OfPoint(p)));
                var bbF = restrict != null ? new FilteredElementCollector(scope.Doc, restrict) : new FilteredElementCollector(scope.Doc);
                bbF = bbF.WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(inflated));
                if (set.Cats.Count > 0) bbF = bbF.WherePasses(new ElementMulticategoryFilter(set.Cats));
                try
                {
                    // The exact solid filter runs last, after the cheaper filters have narrowed
                    // the set; an exception loses this solid's hits but keeps those found from
                    // earlier solids.
                    foreach (var e in bbF.WherePasses(new ElementIntersectsSolidFilter(solidS)))
                        found[e.Id.GetIdValue()] = e;
                }
                catch { /* filter can fail on odd geometry; skip */ }
            }
            return found;
        }

        /// <summary>
        /// Same element in the same document, with link key 0 standing for the host.
        /// </summary>
        static bool Same(Item a, Item b) => a.LinkKey == b.LinkKey && a.Elem.Id == b.Elem.Id;

        /// <summary>True when one element hosts the other, or an MEP connector of the first references the second.</summary>
        static bool Related(Item a, Item b)
        {
            // Hosting and connector references are only compared within one document.
            if (a.LinkKey != b.LinkKey) return false;
            if (a.Elem is FamilyInstance fa && fa.Host != null && fa.Host.Id == b.Elem.Id) return true;
            if (b.Elem is FamilyInstance fb && fb.Host != null && fb.Host.Id == a.Elem.Id) return true;
            // Only A's connectors are walked; each AllRefs entry is a connector joined to c, so a
            // fitting at a duct's end makes the pair related.
            var cm = MepCurveShared.Manager(a.Elem);
            if (cm == null) return false;
            try
            {
                foreach (Connector c in cm.Connectors)
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner != null && r.Owner.Id == b.Elem.Id) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Pair overlap location (booleans, summed across solid pairs) + overlap volume.</summary>
        static JObject Overlap(List<Solid> a, List<Solid> b, out double volume, out bool measured)
        {
            // Intersects every A solid with every B solid, sums the volumes, and weights the
            // centroid by volume: pieces of 0.2 and 0.6 ft³ centred at x=0 and x=4 give
            // x=(0·0.2+4·0.6)/0.8=3.
            volume = 0;
            measured = false;
            XYZ centroidSum = XYZ.Zero;
            foreach (var sa in a)
                foreach (var sb in b)
                {
                    try
                    {
                        Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                        // Set once any boolean call returns, even with an empty result, so a
                        // measured zero volume lets the caller treat the pair as a touch.
                        measured = true;
                        if (inter == null || inter.Volume <= 0) continue;
                        volume += inter.Volume;
                        centroidSum += inter.ComputeCentroid() * inter.Volume;
                    }
                    catch { /* booleans fail on degenerate solids; this pair is skipped */ }
                }
            var row = new JObject();
            // A measured zero overlap also takes the box-based location, but locationApproximate
            // is set only when no boolean succeeded.
            if (measured && volume > 0)
            {
                row["location"] = McpGeom.Point(centroidSum / volume);
                row["overlap"] = McpUnits.SmallVolume(volume);
            }
            else
            {
                // No measured overlap: fall back to the bounding-box overlap center.
                row["location"] = McpGeom.Point(BoxOverlapCenter(a, b));
            }
            if (!measured) row["locationApproximate"] = true;
            return row;
        }

        /// <summary>Location-only row (no volume) for a clearance gap — never carries an overlap figure.</summary>
        static JObject NearRow(List<Solid> grown, List<Solid> b)
        {
            // Uses the grown volume's box so the location falls near the gap that caused the
            // clearance hit.
            return new JObject { ["location"] = McpGeom.Point(BoxOverlapCenter(grown, b)) };
        }

        /// <summary>Bounding-box overlap center — ONLY for reporting coarse proximity (clearance rows / unmeasurable pairs), never for measured hard-clash locations.</summary>
        static XYZ BoxOverlapCenter(List<Solid> a, List<Solid> b)
        {
            // Intersects the two outlines and takes the centre. When the boxes are apart, min
            // exceeds max on that axis and the centre lands in the gap: A at x 0–2 and B at x 3–5
            // give x 2.5.
            var oa = SolidsOutline(a);
            var ob = SolidsOutline(b);
            // When one side has no readable box, the other side's minimum point is used, or the
            // origin when neither has one.
            if (oa == null || ob == null) return (oa ?? ob)?.MinimumPoint ?? XYZ.Zero;
            var mn = new XYZ(Math.Max(oa.MinimumPoint.X, ob.MinimumPoint.X), Math.Max(oa.MinimumPoint.Y, ob.MinimumPoint.Y), Math.Max(oa.MinimumPoint.Z, ob.MinimumPoint.Z));
            var mx = new XYZ(Math.Min(oa.MaximumPoint.X, ob.MaximumPoint.X), Math.Min(oa.MaximumPoint.Y, ob.MaximumPoint.Y), Math.Min(oa.MaximumPoint.Z, ob.MaximumPoint.Z));
            return (mn + mx) * 0.5;
        }

        /// <summary>Combined axis-aligned outline of the solids' bounding boxes, or null when none could be read.</summary>
        static Outline SolidsOutline(List<Solid> solids)
        {
            // Each solid's box corners are mapped by its Transform before the hull is taken, so
            // rotated boxes are fully covered.
            var pts = new List<XYZ>();
            foreach (var s in solids)
            {
                try
                {
                    var bb = s.GetBoundingBox();
                    pts.AddRange(Corners(bb.Min, bb.Max).Select(p => bb.Transform.OfPoint(p)));
                }
                catch { }
            }
            return pts.Count == 0 ? null : Hull(pts);
        }

        /// <summary>A grown volume around the tool element for clearance checks. For a straight MEP curve with an end connector, its profile (round or rectangular) grown by the clearance and extruded along the run, past both ends (flag false); otherwise the outline of its solids grown by the clearance on every side (flag true, approximate).</summary>
        static Tuple<List<Solid>, bool> Grow(Item a, List<Solid> aSolidsHost, double c)
        {
            // Extrudes from clearance c before the start point for the run length plus 2c: a 10 ft
            // duct with c=0.5 gets an 11 ft solid ending 0.5 ft past its far end. The location
            // line is in the element's own document, so link results are moved to host coordinates
            // afterwards.
            Line line = null;
            try
            {
                if (a.Elem is MEPCurve mc && mc.Location is LocationCurve lc && lc.Curve is Line ln)
                {
                    line = ln;
                    var cm = MepCurveShared.Manager(mc);
                    var conn = cm?.Connectors.Cast<Connector>().FirstOrDefault(x => { try { return x.ConnectorType == ConnectorType.End; } catch { return false; } });
                    if (conn != null)
                    {
                        XYZ p0 = ln.GetEndPoint(0), dir = ln.Direction;
                        var cs = conn.CoordinateSystem;
                        XYZ bx = cs.BasisX, by = cs.BasisY;
                        // use a basis perpendicular to the run when the connector's is not
                        if (Math.Abs(bx.DotProduct(dir)) > 1e-06 || Math.Abs(by.DotProduct(dir)) > 1e-06)
                        {
                            bx = dir.CrossProduct(XYZ.BasisZ);
                            if (bx.GetLength() < 1e-06) bx = dir.CrossProduct(XYZ.BasisX);
                            bx = bx.Normalize();
                            by = dir.CrossProduct(bx).Normalize();
                        }
                        XYZ loc = p0 - dir * c; // reach past the end
                        Solid solid;
                        if (conn.Shape == ConnectorProfileType.Round)
                        {
                            double radius = conn.Radius + c;
                            var plane = Plane.CreateByOriginAndBasis(loc, bx, by);
                            var arcs = new CurveLoop();
                            // The profile circle is closed with two half arcs of radius plus
                            // clearance.
                            arcs.Append(Arc.Create(plane, radius, 0, Math.PI));
                            arcs.Append(Arc.Create(plane, radius, Math.PI, 2 * Math.PI));
                            solid = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { arcs }, dir, line.Length + 2 * c);
                        }
                        else
                        {
                            // A 2×1 ft duct with c=0.5 ft gives half sizes 1.5 and 1.0, a 3×2 ft
                            // profile.
                            double halfW = conn.Width / 2 + c, halfH = conn.Height / 2 + c;
                            XYZ[] v = { loc - bx * halfW - by * halfH, loc + bx * halfW - by * halfH,
                                        loc + bx * halfW + by * halfH, loc - bx * halfW + by * halfH };
                            var loop = new CurveLoop();
                            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(v[i], v[(i + 1) % 4]));
                            solid = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, dir, line.Length + 2 * c);
                        }
                        if (a.Scope.IsLink) solid = SolidUtils.CreateTransformed(solid, a.Scope.ToHost);
                        return Tuple.Create(new List<Solid> { solid }, false);
                    }
                }
            }
            catch { }
            // Fallback box: the outline of all tool solids grown by c on every side and extruded
            // upward from its bottom, so a 0–2 box with c=0.5 becomes −0.5 to 2.5. It is built
            // from host-space solids, so it needs no transform.
            var ob = SolidsOutline(aSolidsHost);
            var mn = ob.MinimumPoint - new XYZ(c, c, c);
            var mx = ob.MaximumPoint + new XYZ(c, c, c);
            var cl = new CurveLoop();
            XYZ[] p = { new XYZ(mn.X, mn.Y, mn.Z), new XYZ(mx.X, mn.Y, mn.Z), new XYZ(mx.X, mx.Y, mn.Z), new XYZ(mn.X, mx.Y, mn.Z) };
            for (int i = 0; i < 4; i++) cl.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            var grownSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { cl }, XYZ.BasisZ, mx.Z - mn.Z);
            return Tuple.Create(new List<Solid> { grownSolid }, true);
        }

        /// <summary>
        /// Builds the element summary: id, category name, link instance id only for link elements,
        /// family and type names for family instances or the type name via GetTypeId otherwise, and
        /// the level name when ResolveLevelName returns one.
        /// </summary>
        static JObject Describe(Item it)
        {
            var e = it.Elem;
            var o = new JObject
            {
                ["elementId"] = e.Id.GetIdValue(),
                ["category"] = e.Category?.Name
            };
            if (it.Scope.IsLink) o["linkInstanceId"] = it.Scope.InstanceIdValue;
            if (e is FamilyInstance fi) { o["familyName"] = fi.Symbol?.FamilyName; o["typeName"] = fi.Symbol?.Name; }
            else { try { o["typeName"] = it.Scope.Doc.GetElement(e.GetTypeId())?.Name; } catch { } }
            string lvl = ArgParse.ResolveLevelName(it.Scope.Doc, e);
            if (!string.IsNullOrEmpty(lvl)) o["levelName"] = lvl;
            return o;
        }
    }
}
