using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Which circuits a wire actually carries.
    ///
    /// The wire's primary system always counts. When the wire's circuits parameter lists circuit numbers,
    /// the circuits found in the wire's connected network are matched against those numbers, each circuit
    /// claiming its own poles from the list, so a wire shared between circuits reports all of them.
    ///
    /// The network walk goes over wires and through device connectors but never through a panel,
    /// and is bounded by <see cref="MaxNetworkWires"/>. Results are cached per wire.</summary>
    internal sealed class WireCircuits
    {
        /// <summary>Wires walked before the answer is declared incomplete.</summary>
        private const int MaxNetworkWires = 20000;

        /// <summary>Set when a network walk stopped at its bound, so the answer may be missing circuits.</summary>
        public bool NetworkTruncated { get; private set; }

        public string? TruncationNote => NetworkTruncated
            ? string.Format("A wire network larger than {0} wires was only partly traced, so wires shared between circuits in it may be under-reported.", MaxNetworkWires)
            : null;

        private readonly Dictionary<ElementId, List<ElectricalSystem>> _byWire = new Dictionary<ElementId, List<ElectricalSystem>>();
        private readonly Dictionary<ElementId, Dictionary<long, ElectricalSystem>> _networkOf = new Dictionary<ElementId, Dictionary<long, ElectricalSystem>>();

        public List<ElectricalSystem> Of(Wire w)
        {
            if (_byWire.TryGetValue(w.Id, out var cached)) return cached;

            var list = new List<ElectricalSystem>();
            ElectricalSystem? primary = null;
            try { primary = w.MEPSystem as ElectricalSystem; } catch { }
            // A deleted or otherwise invalid system is left out rather than reported.
            if (primary != null && primary.IsValidObject) list.Add(primary);

            // With no circuit numbers on the wire, only the primary system is reported and the
            // network is never walked.
            var claim = SplitList(ReadString(w, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, "Circuits"));
            if (claim.Count > 0)
            {
                var wp = ReadString(w, BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, "Panel") ?? "";
                var atEnds = new HashSet<ElementId>();
                foreach (var end in WireToolsShared.EndOwners(w))
                {
                    if (end == null) continue;
                    foreach (var c in WireToolsShared.CircuitsOf(end).Values) atEnds.Add(c.Id);
                }
                var unclaimed = new List<string>(claim);

                // A circuit counts only if every one of its poles is still unclaimed; a partial
                // match claims nothing, leaving the list as it was.
                bool Take(ElectricalSystem es)
                {
                    var poles = SplitList(SafeNumber(es));
                    if (poles.Count == 0) return false;
                    var left = new List<string>(unclaimed);
                    foreach (var pole in poles)
                    {
                        // Each pole removes one matching entry only, so a number listed twice can
                        // be claimed by two circuits.
                        var i = left.FindIndex(n => string.Equals(n, pole, System.StringComparison.OrdinalIgnoreCase));
                        if (i < 0) return false;
                        left.RemoveAt(i);
                    }
                    unclaimed = left;
                    return true;
                }

                // The primary system claims its poles first; the other circuits follow, those with more poles first,
                // then those at the wire's ends, then those on the wire's panel, then by id.
                if (primary != null && primary.IsValidObject) Take(primary);
                // Ordering matters because poles are consumed greedily: a three-pole circuit
                // claims "1,3,5" before a single-pole one can take "1" and block it.
                foreach (var c in NetworkCircuits(w).Values
                             .Where(c => primary == null || c.Id != primary.Id)
                             .OrderByDescending(c => SplitList(SafeNumber(c)).Count)
                             .ThenBy(c => atEnds.Contains(c.Id) ? 0 : 1)
                             .ThenBy(c => string.Equals(SafePanel(c), wp, System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                             .ThenBy(c => c.Id.GetIdValue()))
                {
                    if (Take(c)) list.Add(c);
                }
            }

            // Cached result is returned to every later caller as the same list object, so callers
            // must not change it.
            _byWire[w.Id] = list;
            return list;
        }

        public bool Carries(Wire w, ElementId circuitId)
            => Of(w).Any(c => c.Id == circuitId);

        /// <summary>
        /// The circuits anywhere in the connected wire network a wire is part of, keyed by circuit id.
        ///
        /// The walk reaches every wire attached to a device a member wire touches and never passes through
        /// a panel. The result is shared by every wire the walk reached.
        /// </summary>
        private Dictionary<long, ElectricalSystem> NetworkCircuits(Wire start)
        {
            if (_networkOf.TryGetValue(start.Id, out var cached)) return cached;

            var found = new Dictionary<long, ElectricalSystem>();
            var seenWires = new HashSet<ElementId> { start.Id };
            var atFixture = new HashSet<ElementId>();
            var queue = new Queue<Wire>();
            queue.Enqueue(start);

            void AddWire(Wire wire)
            {
                if (seenWires.Add(wire.Id)) queue.Enqueue(wire);
            }

            // The bound counts wires seen, not dequeued, so the walk stops once 20000 distinct
            // wires are known even if some were never expanded.
            while (queue.Count > 0 && seenWires.Count < MaxNetworkWires)
            {
                var w = queue.Dequeue();
                foreach (var e in Neighbours(w))
                {
                    if (e is Wire nw)
                    {
                        AddWire(nw);
                        continue;
                    }
                    // A device is expanded once; panels are skipped so the walk does not spread
                    // across every circuit the panel feeds.
                    if (!(e is FamilyInstance dev) || !atFixture.Add(dev.Id) || DistributionEquipment.IsPanel(dev)) continue;

                    // Circuits the device is not fed by are the ones it carries through.
                    foreach (var c in WireToolsShared.CircuitsOf(dev).Values)
                        if (!WireToolsShared.IsFedBy(c, dev)) found[c.Id.GetIdValue()] = c;

                    // Every wire on any of the device's electrical connectors joins the walk.
                    foreach (var conn in WireToolsShared.ElectricalConnectors(dev))
                    {
                        try
                        {
                            foreach (Connector r in conn.AllRefs)
                                if (r.Owner is Wire rw) AddWire(rw);
                        }
                        catch { }
                    }
                }
            }
            // Wires still queued mean the walk stopped early; the flag stays set for this instance
            // once any walk is truncated.
            if (queue.Count > 0) NetworkTruncated = true;
            // Every wire reached shares the one result dictionary, so later calls from any of them
            // skip the walk; with truncation those unexpanded wires also get the partial result.
            foreach (var id in seenWires) _networkOf[id] = found;
            return found;
        }

        private static IEnumerable<Element> Neighbours(Wire w)
        {
            var list = new List<Element>();
            try
            {
                // Any connector that throws is skipped and the rest are still read, so a broken
                // connector shrinks the network instead of failing the call.
                foreach (Connector c in w.ConnectorManager.Connectors)
                {
                    try
                    {
                        foreach (Connector r in c.AllRefs)
                            if (r.Owner != null && r.Owner.Id != w.Id) list.Add(r.Owner);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        private static string? ReadString(Element e, BuiltInParameter bip, string name)
        {
            try
            {
                var p = e.get_Parameter(bip) ?? e.LookupParameter(name);
                if (p == null || !p.HasValue) return null;
                // Non-string parameters fall back to their display text, so a numeric value still
                // yields something to split.
                return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Null, blank or comma-only text gives an empty list; entries are trimmed, so "1, 3" gives
        /// "1" and "3".
        /// </summary>
        private static List<string> SplitList(string? s)
            => string.IsNullOrWhiteSpace(s)
                ? new List<string>()
                : s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        private static string? SafeNumber(ElectricalSystem c) { try { return c.CircuitNumber; } catch { return null; } }
        /// <summary>
        /// A circuit with no base equipment reports no panel, so it never matches the wire's panel
        /// in ordering.
        /// </summary>
        private static string? SafePanel(ElectricalSystem c) { try { return c.BaseEquipment != null ? c.PanelName : null; } catch { return null; } }
    }
}
