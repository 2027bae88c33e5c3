/*
 * Builds a JSON description of a one-line diagram view for an MCP tool call. The output covers the
 * view's symbols, its feeder and branch-circuit groups with ordered segments, the symbols and
 * circuits whose links are missing, and the remaining drawn content. ExecuteAsync checks the
 * arguments, then runs Describe through RevitDispatcher inside three scoped caches. Describe makes
 * one pass for symbols and groups circuit segments by a breadth-first walk over Link_Feeder ids.
 * It then gathers view-owned elements that are neither items nor their labels, either as single
 * items or as merged proximity regions. The symbols, feeders and otherContent arrays are capped at
 * max, while the counts stay complete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using DmUtil = ZallaNix.DMUtil;
using Item = ZallaNix.MCP.Tools.OneLineViewShared.Item;

namespace ZallaNix.MCP.Tools
{
    internal static class DescribeOneLineViewTool
    {
        /// <summary>
        /// Fallback handed to ArgParse.ReadMaxResults. The resulting max caps the symbols, feeders
        /// and otherContent arrays separately, not their total.
        /// </summary>
        const int DefaultMax = 500;

        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            var max = ArgParse.ReadMaxResults(args, DefaultMax);
            var includeFeeders = args?.Value<bool?>("includeFeeders") ?? true;
            var includeOther = args?.Value<bool?>("includeOtherContent") ?? true;
            // A missing value becomes "regions", and the value is trimmed and lowercased, so "
            // Items " is accepted as "items".
            var otherDetail = (args?.Value<string>("otherContentDetail") ?? "regions").Trim().ToLowerInvariant();
            var includeConnections = args?.Value<bool?>("includeConnections") ?? false;
            // Checked before dispatch, so a bad value throws before any document is resolved.
            if (otherDetail != "regions" && otherDetail != "items")
                throw new McpException(McpErrorCodes.InvalidParams, "otherContentDetail must be 'regions' (default) or 'items'.", null);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                // Runs before any one-line data is read from the resolved document.
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                var view = OneLineViewShared.ResolveView(doc, args, true);
                // The three using blocks dispose their caches when Describe returns or throws, so
                // cached data lasts for this one call only.
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(true))
                using (McpConnectionCache.Use(doc))
                    return Describe(doc, view, max, includeFeeders, includeOther, otherDetail, includeConnections);
            });
        }

        static JObject Describe(Document doc, View view, int max, bool includeFeeders, bool includeOther, string otherDetail, bool includeConnections)
        {
            // Keyed by ElementId; the lookups below use it to test whether a linked id is drawn on
            // this view.
            var items = OneLineViewShared.ItemsOnView(view);

            var symbols = new JArray();
            var unlinked = new JArray();
            int symbolCount = 0, unlinkedSymbols = 0;

            // Ordering by element id keeps the output stable from call to call.
            foreach (var item in items.Values.Where(i => i.IsSymbol).OrderBy(i => i.Fi.Id.GetIdValue()))
            {
                symbolCount++;
                var model = OneLineViewShared.LinkedModel(item);
                // End-of-line wins over every other kind, then a missing model gives "unlinked",
                // and only a resolved model is tested for panel versus device.
                var kind = item.IsEol ? "endOfLine" : model == null ? "unlinked" : DistributionEquipment.IsPanel(model) ? "panel" : "device";
                // An end-of-line symbol never counts as unlinked, even when it has no model.
                var noLink = !item.IsEol && model == null;
                if (noLink) unlinkedSymbols++;
                var box = OneLineViewShared.BoxWithLabels(item.Fi, view);
                var obj = new JObject
                {
                    ["symbolId"] = item.Fi.Id.GetIdValue(),
                    ["kind"] = kind,
                    ["linked"] = !noLink,
                    ["modelElementId"] = model == null ? JValue.CreateNull() : (JToken)model.Id.GetIdValue(),
                    ["modelName"] = OneLineViewShared.ModelName(model),
                    ["family"] = OneLineViewShared.FamilyName(item.Fi),
                    ["type"] = OneLineViewShared.TypeName(item.Fi),
                    ["graphicFile"] = item.Info.GetString("Graphic_File"),
                    ["insertionPoint"] = McpGeom.Point2D(DmUtil.InsertionPoint(item.Fi)),
                    ["boxWithLabels"] = OneLineViewShared.Box2D(box),
                    ["feederCircuitsIn"] = FeederCircuits(items, item, "Link_FeederUpstream"),
                    ["feederCircuitsOut"] = FeederCircuits(items, item, "Link_FeederDownstream"),
                    ["labelIds"] = OneLineViewShared.TagIds(item.Fi),
                };
                if (includeConnections && model != null)
                    obj["connections"] = Connections(item.Fi, model);
                // The reason is "ModelElementDeleted" when the idOneLineDevice link is recorded as
                // deleted, and "NoLink" otherwise.
                if (noLink) unlinked.Add(new JObject
                {
                    ["elementId"] = item.Fi.Id.GetIdValue(),
                    ["kind"] = "symbol",
                    ["reason"] = OneLineViewShared.LinkDeleted(item.Info, "idOneLineDevice") ? "ModelElementDeleted" : "NoLink",
                });
                // Counting and the unlinked list go on past the cap; only this array stops
                // growing.
                if (symbols.Count < max) symbols.Add(obj);
            }

            var feeders = new JArray();
            // Holds every feeder and branch-circuit segment on the view; its Count is reported as
            // feederSegments.
            var circuitGroups = items.Values.Where(i => i.IsFeeder || i.IsBranchCircuit).ToList();
            int circuitCount = 0;
            int unlinkedSegs = 0;

            // Shared by all start segments, so each segment lands in exactly one group, and the
            // ToDictionary calls below never meet a duplicate id.
            var emitted = new HashSet<ElementId>();
            foreach (var start in circuitGroups.OrderBy(i => i.Fi.Id.GetIdValue()))
            {
                if (emitted.Contains(start.Fi.Id)) continue;

                var group = new List<Item> { start };
                emitted.Add(start.Fi.Id);
                var queue = new Queue<Item>(group);
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    // Breadth-first over Link_Feeder ids, skipping ids not on this view or not
                    // feeder or branch-circuit items. For example, with segments 10, 12 and 15
                    // linked in a chain, starting at 10 collects 12 and then 15, and the outer
                    // loop later skips 12 and 15 at the emitted check.
                    foreach (var id in OneLineViewShared.IdList(cur.Info, "Link_Feeder"))
                    {
                        if (emitted.Contains(id)) continue;
                        if (!items.TryGetValue(id, out var o) || !o.IsFeeder && !o.IsBranchCircuit) continue;
                        emitted.Add(id);
                        group.Add(o);
                        queue.Enqueue(o);
                    }
                }

                circuitCount++;
                var circuitId = OneLineViewShared.IdOrNull(start.Info, "idCircuit");
                var circuit = OneLineViewShared.LinkedCircuit(start);
                // Unlinked when the idCircuit link is recorded as deleted, or when an id is stored
                // but no circuit resolves. A group with no circuit id at all counts as linked.
                var circuitLinked = !OneLineViewShared.LinkDeleted(start.Info, "idCircuit") &&
                                    (circuit != null || circuitId == null);
                if (!circuitLinked)
                {
                    // Every segment of the group is counted, not just the start segment.
                    unlinkedSegs += group.Count;
                    unlinked.Add(new JObject
                    {
                        ["elementId"] = start.Fi.Id.GetIdValue(),
                        ["kind"] = start.IsBranchCircuit ? "branchCircuit" : "feeder",
                        ["reason"] = "CircuitDeleted",
                        ["segmentIds"] = McpJson.Ids(group.Select(g => g.Fi.Id.GetIdValue())),
                    });
                }

                // circuitCount and the unlinked entries are updated above this check, so they stay
                // complete when feeders are excluded or the array is full.
                if (!includeFeeders || feeders.Count >= max) continue;

                var upstreamId = OneLineViewShared.IdOrNull(start.Info, "Link_Upstream");
                // With no upstream link the lookup is skipped and Order keeps the grouping order.
                var ordered = Order(group, upstreamId == null ? null : doc.GetElement(upstreamId) as FamilyInstance, circuitId);

                // When the recorded path covers the whole group, use its order and ends.
                var path = OneLineFeederPath.Of(start.Fi);
                var byId = group.ToDictionary(g => g.Fi.Id);
                // The recorded path is used only if it is a chain with exactly as many segments as
                // the group and every one of them belongs to the group. Otherwise the Order result
                // stands.
                var chainDrawn = path.IsChain && path.Segments.Count == group.Count &&
                    path.Segments.All(ps => byId.ContainsKey(ps.Fi.Id));
                if (chainDrawn)
                    ordered = path.Segments.Select(ps => byId[ps.Fi.Id]).ToList();

                var segs = new JArray();
                Autodesk.Revit.DB.XYZ prevEnd = null;
                foreach (var item in ordered)
                {
                    // A segment whose points cannot be read is left out of the output and does not
                    // move prevEnd.
                    if (!OneLineDiagram.GetFeederPoints(item.Fi, out var s, out var e)) continue;
                    var rec = chainDrawn ? path.Find(item.Fi.Id) : null;
                    // Recorded path endpoints are used as they are. Otherwise a segment whose end
                    // touches the previous end, while its start does not, is flipped so the
                    // segments read head to tail. For example, if the previous end is (5,0) and
                    // s=(8,0), e=(5,0), the swap gives s=(5,0), e=(8,0).
                    if (rec != null) { s = rec.Start; e = rec.End; }
                    else if (prevEnd != null && e.IsAlmostEqualTo(prevEnd, 1e-6) &&
                             !s.IsAlmostEqualTo(prevEnd, 1e-6))
                        { var t = s; s = e; e = t; }
                    // Taken after any flip, so the next segment is compared with the oriented end.
                    prevEnd = e;
                    var gdist = rec?.GraphicDistance;
                    bool isOcp = item.Info.GetBool("IsOCPSegment");
                    bool isSegId = item.Info.GetBool("IsFeederIdSegment");
                    // A segment without the IsDefaultSegment flag is treated as a default segment.
                    bool isDefSeg = !item.Info.ContainsBool("IsDefaultSegment") || item.Info.GetBool("IsDefaultSegment");
                    // The graphic precedence is ocp, then feederId, then line, and
                    // "segmentGraphic" only when none of the three flags apply.
                    segs.Add(new JObject
                    {
                        ["segmentId"] = item.Fi.Id.GetIdValue(),
                        ["start"] = McpGeom.Point2D(s),
                        ["end"] = McpGeom.Point2D(e),
                        ["length"] = McpGeom.Len(s.DistanceTo(e)),
                        ["startDistance"] = rec == null ? JValue.CreateNull() : (JToken)McpGeom.Len(rec.StartDistance),
                        ["graphic"] = isOcp ? "ocp" : isSegId ? "feederId" : isDefSeg ? "line" : "segmentGraphic",
                        ["graphicDistance"] = gdist == null ? JValue.CreateNull() : (JToken)McpGeom.Len(gdist.Value),
                        ["family"] = OneLineViewShared.FamilyName(item.Fi),
                        ["type"] = OneLineViewShared.TypeName(item.Fi),
                        ["graphicFile"] = item.Info.GetString("Graphic_File"),
                        ["labelIds"] = OneLineViewShared.TagIds(item.Fi),
                    });
                }

                // circuitNumber is null when no circuit resolved, even if circuitId is set.
                feeders.Add(new JObject
                {
                    ["kind"] = start.IsBranchCircuit ? "branchCircuit" : "feeder",
                    ["circuitId"] = OneLineViewShared.IdValue(circuitId),
                    ["circuitNumber"] = circuit == null ? null : (JToken)PanelConnectivityShared.CircuitNumber(circuit),
                    ["linked"] = circuitLinked,
                    ["connectionNumber"] = OneLineViewShared.ConnectionNumber(start),
                    ["upstreamSymbolId"] = OneLineViewShared.IdValue(upstreamId),
                    ["downstreamSymbolId"] = OneLineViewShared.IdValue(OneLineViewShared.IdOrNull(start.Info, "Link_Downstream")),
                    ["upstreamModelId"] = OneLineViewShared.IdValue(OneLineViewShared.IdOrNull(start.Info, "idPanelUpstream")),
                    ["downstreamModelId"] = OneLineViewShared.IdValue(OneLineViewShared.IdOrNull(start.Info, "idDeviceDownstream")),
                    ["segments"] = segs,
                });
            }

            // boxes collects only the other content, while extents grows over every view-owned
            // element that has a box, including symbols, segments and labels.
            var boxes = new List<(Element m, BoundingBoxXYZ box)>();
            BoundingBoxXYZ extents = null;

            // Tags that depend on any item are collected so that labels are not reported as other
            // content. A failing GetDependentElements call only skips that item.
            var labelIds = new HashSet<ElementId>();
            foreach (var item in items.Values)
                try { foreach (var id in item.Fi.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) labelIds.Add(id); } catch { }

            // Only non-type elements owned by this view are visited.
            foreach (var e in new FilteredElementCollector(doc, view.Id)
                         .OwnedByView(view.Id)
                         .WhereElementIsNotElementType())
            {
                // Items get their box with labels. Everything else falls back to get_BoundingBox,
                // and a throw there leaves the box null.
                var box = items.ContainsKey(e.Id) ? OneLineViewShared.BoxWithLabels(e, view) : null;
                if (box == null) { try { box = e.get_BoundingBox(view); } catch { } }

                // The first Union call copies the box, and later calls widen that copy, so no
                // element's own box is changed.
                if (box != null) extents = Union(extents, box);
                if (items.ContainsKey(e.Id) || labelIds.Contains(e.Id)) continue;
                if (box == null) continue;
                boxes.Add((e, box));
            }

            // Taken before any cap, so the count is complete in both detail modes.
            int otherCount = boxes.Count;
            var otherContent = new JArray();
            if (includeOther && otherDetail == "items")
            {
                foreach (var (e, box) in boxes.Take(max))
                    otherContent.Add(new JObject
                    {
                        ["elementId"] = e.Id.GetIdValue(),
                        ["category"] = McpJson.StrOrNull(() => e.Category?.Name),
                        ["name"] = McpJson.StrOrNull(() => e.Name),
                        ["box"] = OneLineViewShared.Box2D(box),
                    });
            }
            else if (includeOther)
            {
                // Regions returns the largest groups first, so Take(max) keeps the regions with
                // the most elements.
                foreach (var region in Regions(boxes).Take(max))
                {
                    var obj = new JObject
                    {
                        ["box"] = OneLineViewShared.Box2D(region.box),
                        ["elementCount"] = region.members.Count,
                        ["categories"] = new JArray(region.members
                            .Select(m => m.Category?.Name ?? "?").Distinct().OrderBy(s => s).Cast<object>().ToArray()),
                    };
                    // Member ids are listed only for regions of at most 10 elements; larger
                    // regions report just their count and categories.
                    if (region.members.Count <= 10)
                        obj["elementIds"] = McpJson.Ids(region.members.Select(m => m.Id.GetIdValue()));
                    otherContent.Add(obj);
                }
            }

            var result = new JObject
            {
                ["viewId"] = view.Id.GetIdValue(),
                ["viewName"] = view.Name,
                ["scale"] = view.Scale,
                ["extents"] = OneLineViewShared.Box2D(extents),
                ["counts"] = new JObject
                {
                    ["symbols"] = symbolCount,
                    ["unlinkedSymbols"] = unlinkedSymbols,
                    ["feeders"] = circuitCount,
                    ["feederSegments"] = circuitGroups.Count,
                    ["unlinkedFeederSegments"] = unlinkedSegs,
                    ["otherContent"] = otherCount,
                },
                ["otherContentDetail"] = otherDetail,
                ["symbols"] = symbols,
            };
            if (includeFeeders) result["feeders"] = feeders;
            result["unlinked"] = unlinked;
            if (includeOther) result["otherContent"] = otherContent;

            // The truncation total is the largest list count. Feeders count only when included,
            // and otherContent only in items mode, because in regions mode otherCount counts
            // elements, not regions.
            ArgParse.AttachTruncation(result,
                Math.Max(symbolCount,
                    Math.Max(includeFeeders ? circuitCount : 0,
                             includeOther && otherDetail == "items" ? otherCount : 0)), max,
                "Each list (symbols, feeders, otherContent) is capped separately; counts are complete.");
            return result;
        }

        /// <summary>
        /// Returns the group unchanged when it has fewer than two segments or no upstream symbol.
        /// Otherwise it follows SortFeederSegments, drops nulls, duplicates and segments outside
        /// the group, and appends in original order any segment the sort left out. Any exception
        /// returns the group unchanged, and a missing circuit id is passed as InvalidElementId.
        /// </summary>
        static List<Item> Order(List<Item> group, FamilyInstance upstreamSymbol, ElementId circuitId)
        {
            if (group.Count < 2 || upstreamSymbol == null) return group;
            try
            {
                var sorted = OneLineDiagram.SortFeederSegments(group.Select(g => g.Fi).ToList(), upstreamSymbol,
                    circuitId ?? ElementId.InvalidElementId);
                var byId = group.ToDictionary(g => g.Fi.Id);
                var ordered = sorted.Where(fi => fi != null && byId.ContainsKey(fi.Id)).Select(fi => byId[fi.Id]).Distinct().ToList();
                foreach (var item in group)
                    if (!ordered.Contains(item)) ordered.Add(item);
                return ordered;
            }
            catch { return group; }
        }

        /// <summary>
        /// Uses the first feeder found for the model and returns null when no connection info comes
        /// back. A throw is turned into an error object, so one symbol cannot fail the whole
        /// description.
        /// </summary>
        static JObject Connections(FamilyInstance symbol, FamilyInstance model)
        {
            try
            {
                var circuit = DistributionEquipment.FindFeeders(model).FirstOrDefault();
                var info = OneLineDiagram.GetPanelConnectionInfo(symbol, circuit, true);
                if (info == null) return null;
                var buses = new JObject();
                foreach (var (key, bc) in new[]
                         { ("toAbove", info.ToAbove), ("toBelow", info.ToBelow), ("toLeft", info.ToLeft), ("toRight", info.ToRight) })
                {
                    // A bus side with no data is left out of the buses object rather than written
                    // as null.
                    if (bc == null) continue;
                    buses[key] = new JObject { ["p1"] = McpGeom.Point2D(bc.p1), ["p2"] = McpGeom.Point2D(bc.p2) };
                }
                return new JObject
                {
                    ["feedersIn"] = new JArray(info.DownstreamConnections.OrderBy(kv => kv.Key)
                        .Select(kv => (object)new JObject
                        {
                            // Entries are sorted by connection number, while the feedersOut
                            // entries below keep the order the info gives them.
                            ["connectionNumber"] = kv.Key,
                            ["point"] = McpGeom.Point2D(kv.Value.pEnd),
                            ["name"] = kv.Value.sDownstreamInName,
                        }).ToArray()),
                    ["feedersOut"] = new JArray(info.UpstreamConnections.Select(u => (object)new JObject
                        {
                            ["point"] = McpGeom.Point2D(u.pUpstreamOutLocation),
                            ["name"] = u.sUpstreamOutName,
                        }).ToArray()),
                    ["buses"] = buses,
                    ["branchCircuits"] = new JArray(info.BranchCircuitConnections.Select(p => (object)McpGeom.Point2D(p)).ToArray()),
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["error"] = ex.Message };
            }
        }

        // All circuits the symbol's feeder/branch-circuit links point at.
        static JArray FeederCircuits(Dictionary<ElementId, Item> items, Item symbol, string key)
        {
            // The sorted set removes duplicate circuits and orders them by id value. Linked ids
            // not drawn on the view, or lacking idCircuit, are skipped.
            var circuits = new SortedSet<long>();
            foreach (var id in OneLineViewShared.IdList(symbol.Info, key))
            {
                if (!items.TryGetValue(id, out var o)) continue;
                var c = OneLineViewShared.IdOrNull(o.Info, "idCircuit");
                if (c != null) circuits.Add(c.GetIdValue());
            }
            return new JArray(circuits.Cast<object>().ToArray());
        }

        // Every non-item view content, grouped into composite drawings. Elements whose
        // bounding boxes come within 0.25 ft of each other form one group, so overlapping
        // groups are unioned iteratively.
        static List<(BoundingBoxXYZ box, List<Element> members)> Regions(
            List<(Element m, BoundingBoxXYZ box)> boxes)
        {
            // Each region starts as a copy of one element's box, so the merging Union calls never
            // change the boxes held in the list passed in.
            var regions = boxes.Select(b => (box: new BoundingBoxXYZ { Min = b.box.Min, Max = b.box.Max },
                                             members: new List<Element> { b.m })).ToList();
            bool IsNear(BoundingBoxXYZ a, BoundingBoxXYZ b)
            {
                const double g = 0.25;
                // Overlap test in X and Y only, with each box widened by the gap. For example, a
                // box spanning X 0 to 1 and one starting at X 1.2 are near, because 1.2 minus 0.25
                // gives 0.95, which is at most 1.
                return a.Min.X - g <= b.Max.X && b.Min.X - g <= a.Max.X
                    && a.Min.Y - g <= b.Max.Y && b.Min.Y - g <= a.Max.Y;
            }
            bool merged;
            do
            {
                merged = false;
                // j runs downward so that RemoveAt(j) never shifts an index still to be visited.
                for (int i = 0; i < regions.Count; i++)
                    for (int j = regions.Count - 1; j > i; j--)
                    {
                        if (!IsNear(regions[i].box, regions[j].box)) continue;
                        Union(regions[i].box, regions[j].box);
                        regions[i].members.AddRange(regions[j].members);
                        regions.RemoveAt(j);
                        merged = true;
                    }
            } while (merged);
            return regions.OrderByDescending(r => r.members.Count).ToList();
        }

        /// <summary>
        /// A null first box yields a fresh copy of the second. Otherwise the first box is widened
        /// in place and returned, with Z set to 0, so all results are flat in the view plane.
        /// </summary>
        static BoundingBoxXYZ Union(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null) return new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
            a.Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), 0);
            a.Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), 0);
            return a;
        }
    }
}
