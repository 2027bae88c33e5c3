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
    /// get_connected_panels — the connectivity graph of one distribution panel, in either or
    /// both directions.
    ///
    ///   direction = "upstream"   → the panels that feed this one, root-ward.
    ///   direction = "downstream" → everything this panel feeds, and what those feed in turn.
    ///
    /// Reuses DistributionEquipment.FindUpstreamPanels / FindDownstreamPanels for the
    /// per-panel neighbour query.
    /// </summary>
    internal static class GetConnectedPanelsTool
    {
        /// <summary>One direction of the walk — which neighbour query to use, what
        /// to call the result list, and how to find the joining circuit.</summary>
        private sealed class Walk
        {
            public string Key;                                            // JSON key for the child array
            public string CountKey;                                       // JSON key for the total
            /// <summary>
            /// Returns the panels one step away; may return null or throw, both of which Build
            /// treats as no neighbours.
            /// </summary>
            public Func<FamilyInstance, List<FamilyInstance>> Neighbours; // the per-node query
            /// <summary>
            /// Arguments are (current, neighbour); each direction swaps which one is passed as the
            /// child to ConnectingFeeder.
            /// </summary>
            public Func<FamilyInstance, FamilyInstance, ElectricalSystem> Feeder; // the circuit joining parent→child
        }

        // Downstream: the panels this one feeds.
        private static readonly Walk Downstream = new Walk
        {
            Key = "downstream",
            CountKey = "downstreamCount",
            Neighbours = panel => DistributionEquipment.FindDownstreamPanels(panel),
            // The circuit on the neighbour whose BaseEquipment is this panel.
            Feeder = (current, neighbour) => PanelConnectivityShared.ConnectingFeeder(neighbour, current),
        };

        // Upstream: what feeds this panel.
        private static readonly Walk Upstream = new Walk
        {
            Key = "upstream",
            CountKey = "upstreamCount",
            Neighbours = panel => DistributionEquipment.FindUpstreamPanels(panel),
            // The circuit on this panel whose BaseEquipment is the neighbour.
            Feeder = (current, neighbour) => PanelConnectivityShared.ConnectingFeeder(current, neighbour),
        };

        /// <summary>Shared node budget of one walk. The upstream and downstream walks each keep
        /// their own, so a cap applies to the whole tree of a direction rather than node by node.</summary>
        private sealed class Budget
        {
            /// <summary>
            /// Listed never exceeds Max; Total keeps counting past it.
            /// </summary>
            public int Max;
            public int Listed;   // nodes written out so far
            public int Total;    // every panel found in the direction, listed or not
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // ---- 1. Validate the panel id --------------------------------------
            var panelIdToken = args?["panelId"];
            if (panelIdToken == null)
                throw new McpException(McpErrorCodes.InvalidParams, "panelId is required.", null);

            // A present but null token also lands here, so it gets the same "required" message.
            var panelId = panelIdToken.Value<long?>();
            if (panelId == null)
                throw new McpException(McpErrorCodes.InvalidParams, "panelId is required.", null);
            var panelIdFinal = panelId.Value;

            // Missing maxDepth means 0, which Build treats as unlimited.
            var maxDepth = args.Value<int?>("maxDepth") ?? 0;
            var maxResults = ArgParse.ReadMaxResults(args, 200);

            // ---- 2. direction is deliberately required: no default that can be wrong
            // Upstream terminates at the root panel on its own, but downstream from a root panel
            // is the whole distribution system, so a defaulted direction could silently return
            // the wrong half. Make the caller say what they want.
            var direction = (args.Value<string>("direction") ?? "").Trim();
            if (direction.Length == 0)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "direction is required: 'upstream' (what feeds this panel, up to the root), " +
                    "'downstream' (everything it feeds) or 'both'. It has no default on purpose — " +
                    "a root panel's downstream tree can be the whole distribution system, so asking " +
                    "for the wrong half is expensive.",
                    new JObject
                    {
                        ["kind"] = "DirectionRequired",
                        ["validValues"] = new JArray { "upstream", "downstream", "both" }
                    });
            }

            // "both" sets wantUp and wantDown together; matching ignores case, and the echoed
            // direction is lower-cased.
            var wantUp = direction.Equals("upstream", StringComparison.OrdinalIgnoreCase)
                       || direction.Equals("both", StringComparison.OrdinalIgnoreCase);
            var wantDown = direction.Equals("downstream", StringComparison.OrdinalIgnoreCase)
                       || direction.Equals("both", StringComparison.OrdinalIgnoreCase);

            if (!wantUp && !wantDown)
                throw new McpException(McpErrorCodes.InvalidParams, $"Unknown direction '{direction}'. Use 'upstream', 'downstream' or 'both'.",
                    new JObject
                    {
                        ["kind"] = "DirectionInvalid",
                        ["validValues"] = new JArray { "upstream", "downstream", "both" }
                    });

            // ---- 3. Resolve the target panel -----------------------------------
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var root = PanelConnectivityShared.ResolvePanel(doc, panelIdFinal);

                var result = new JObject
                {
                    ["panelId"] = root.Id.GetIdValue(),
                    ["name"] = PanelConnectivityShared.PanelName(root),
                    ["direction"] = direction.ToLowerInvariant(),
                };

                // Each direction gets its own budget so one can't starve the other.
                var totalFound = 0;
                var totalListed = 0;
                var totalOmitted = 0;
                foreach (var walk in Directions(wantUp, wantDown))
                {
                    // Visited starts with the target panel so a walk that loops back to it marks
                    // it alreadyVisited instead of re-expanding it.
                    var visited = new HashSet<long> { root.Id.GetIdValue() };
                    var budget = new Budget { Max = maxResults };

                    // omitted counts only unlisted panels that sit under no listed node; those
                    // under a listed node are in its omittedCount.
                    var tree = Build(walk, root, visited, maxDepth, 1, budget, out var omitted);

                    // The total counts every panel in the direction — listed or not — so a
                    // truncated answer still reports how big the full one is.
                    result[walk.CountKey] = (JToken)budget.Total;
                    result[walk.Key] = tree;

                    totalFound += budget.Total;
                    totalListed += budget.Listed;
                    totalOmitted += omitted;
                }

                // Totals are summed across directions, so with "both" a panel found both ways is
                // counted twice.
                ArgParse.AttachTruncation(result, totalFound, totalListed,
                    "Panels are listed depth-first in name order (per direction), and every one is " +
                    "still counted in upstreamCount / downstreamCount. A listed node's " +
                    "omittedCount is how many panels beneath it are not listed" +
                    (totalOmitted > 0 ? $"; {totalOmitted} are not under any listed node" : "") +
                    ". To see an omitted branch, walk from its listed parent in a call of its own.");

                return result;
            });
        }

        private static IEnumerable<Walk> Directions(bool up, bool down)
        {
            // Upstream is walked first, so with "both" it also shows first in the result object.
            if (up) yield return Upstream;
            if (down) yield return Downstream;
        }

        /// <summary>
        /// Depth-first walk in one direction. Cycle protection comes from `visited` — a panel
        /// can be reached again via another circuit. maxDepth of 0 means unlimited; otherwise
        /// the panel's direct neighbours are depth 1, so maxDepth:1 means "this panel plus its
        /// direct neighbours".
        /// </summary>
        private static JArray Build(Walk walk, FamilyInstance panel, HashSet<long> visited, int maxDepth,
                                    int depth, Budget budget, out int omitted)
        {
            omitted = 0; // panels not listed here anywhere beneath this node — truncated or cycles

            var children = new JArray();
            // Depth counts from 1 for direct neighbours; with maxDepth 2, depth 3 returns empty,
            // so a node at the last level gets an empty array, not null.
            if (maxDepth > 0 && depth > maxDepth)
                return children;

            List<FamilyInstance> neighbours;
            // A failing neighbour query ends only this branch; siblings and the rest of the tree
            // still come back.
            try { neighbours = walk.Neighbours(panel); }
            catch { return children; }
            if (neighbours == null) return children;

            // Sort by name so the same call returns the same tree every time.
            List<FamilyInstance> sorted;
            // The name comparer is scoped to this sort; the id tie-break keeps panels with equal
            // names in the same order on every call.
            using (var nameOrder = McpSort.New())
            {
                sorted = neighbours
                    .Where(n => n != null && n.IsValidObject)
                    .OrderBy(n => PanelConnectivityShared.PanelName(n), nameOrder)
                    .ThenBy(n => n.Id.GetIdValue())
                    .ToList();
            }

            foreach (var neighbour in sorted)
            {
                // Validity is rechecked because the sorted list holds references that could go
                // stale during the recursive calls.
                if (neighbour == null || !neighbour.IsValidObject) continue;

                var id = neighbour.Id.GetIdValue();
                budget.Total++;                              // counted whether or not it is listed
                // Listing is first come, first served in depth-first order; with Max 3, the first
                // branch can take all three slots and later siblings are counted but not listed.
                var listed = budget.Listed < budget.Max;
                JObject node = null;

                if (listed)
                {
                    budget.Listed++;
                    // The feeder is looked up only for listed nodes, so unlisted panels cost no
                    // circuit query.
                    var feeder = walk.Feeder(panel, neighbour);
                    node = new JObject
                    {
                        ["panelId"] = id,
                        ["name"] = PanelConnectivityShared.PanelName(neighbour),
                        ["viaCircuitId"] = feeder != null ? (JToken)feeder.Id.GetIdValue() : JValue.CreateNull(),
                        ["circuitNumber"] = PanelConnectivityShared.CircuitNumber(feeder),
                    };
                    children.Add(node);
                }

                // Visited is shared across the whole direction, so a panel reached by a second
                // path is shown once but not expanded again.
                if (visited.Contains(id))
                {
                    // Shown so a cycle is visible, but not re-walked. Its children belong to
                    // the first visit; only the node itself counts as omitted when unlisted.
                    if (listed) node["alreadyVisited"] = true;
                    else omitted++;
                }
                else
                {
                    // Marked before recursing so a cycle back to this panel stops at the repeated
                    // node.
                    visited.Add(id);
                    // The walk continues under an unlisted panel so its descendants are still
                    // counted in Total and omitted.
                    var kids = Build(walk, neighbour, visited, maxDepth, depth + 1, budget, out var beneath);
                    if (listed)
                    {
                        node[walk.Key] = kids;

                        // How many panels beneath this node are not in the tree — the budget
                        // ran out, or they are only reachable down a cycle.
                        if (beneath > 0) node["omittedCount"] = beneath;
                    }
                    else
                    {
                        // An unlisted panel and everything unlisted under it go up to the nearest
                        // listed ancestor; with 2 beneath, this adds 3.
                        omitted += 1 + beneath;
                    }
                }
            }

            return children;
        }
    }
}
