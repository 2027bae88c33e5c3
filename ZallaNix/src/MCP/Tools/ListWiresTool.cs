/*
 * Lists the wires that belong to electrical circuits, grouped first by circuit and then by the
 * view that owns each wire. Arguments are checked before `RevitDispatcher.RunAsync`, so a bad
 * request fails without reading the document. Wires come either from the connectors of one device
 * or from a collector narrowed by view and by circuit number. `WireCircuits` then maps each wire
 * to its circuits, and the wires are bucketed into circuit → view → wires. Finally the buckets
 * become JSON rows, sorted naturally by panel and circuit number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // ==== Circuits: list_wires ==================================================================

    internal static class ListWiresTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected here, ahead of the check that at least one selector is
            // given.
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            var circuitIds = args["circuitIds"] != null ? ArgParse.ReadIdList(args["circuitIds"]) : new List<long>();
            var viewId = args.Value<long?>("viewId");
            var deviceId = args.Value<long?>("deviceId");
            // The selectors combine. `deviceId` chooses where the wires come from, and `viewId`
            // and `circuitIds` narrow that set further.
            if (circuitIds.Count == 0 && !viewId.HasValue && !deviceId.HasValue)
                throw new McpException(McpErrors.InvalidParams, "Pass at least one of circuitIds, viewId or deviceId (they combine).");

            // The value is trimmed and lowercased, so " Complete " is accepted. A missing value
            // means "summary".
            var detail = (args.Value<string>("detail") ?? "summary").Trim().ToLowerInvariant();
            if (detail != "summary" && detail != "complete")
                throw new McpException(McpErrors.InvalidParams, $"Unknown detail '{detail}'. Use 'summary' (default) or 'complete'.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                View view = null;
                if (viewId.HasValue)
                {
                    // The pattern fails both for an id that names nothing and for a non-view
                    // element, so both cases give NotAView.
                    if (!(doc.GetElement(viewId.Value.MakeElementId()) is View resolvedView))
                    {
                        throw new McpException(McpErrorCodes.NotFound,
                            $"viewId {viewId.Value} is not a View (got {AnnotationShared.Describe(doc, viewId.Value)}).",
                            new JObject { ["kind"] = "NotAView" });
                    }
                    view = resolvedView;
                }

                // The circuits the caller named, resolved up front: their details are wanted even when nothing
                // routes to them, and an id that names nothing is reported rather than dropped.
                var requested = new Dictionary<long, ElectricalSystem>();
                var notFound = new List<long>();
                // `Distinct` resolves a repeated id only once. A missing element is only recorded,
                // but an element of the wrong type throws and ends the whole call.
                foreach (long cid in circuitIds.Distinct())
                {
                    var element = doc.GetElement(cid.MakeElementId());
                    if (element is ElectricalSystem circuit) requested[cid] = circuit;
                    else if (element == null) notFound.Add(cid);
                    else throw CircuitToolsShared.Fail(McpErrorCodes.NotFound, "NotACircuit", $"circuitId {cid} is not an ElectricalSystem (got {AnnotationShared.Describe(doc, cid)}).");
                }

                IEnumerable<Wire> Wires;
                if (deviceId.HasValue)
                {
                    var device = WireToolsShared.ResolveDevice(doc, deviceId.Value, "deviceId");
                    // Keyed by wire id, so a wire reached through two connectors of the same
                    // device is kept once.
                    var wiresById = new Dictionary<ElementId, Wire>();
                    foreach (Connector c in WireToolsShared.ElectricalConnectors(device))
                    {
                        try
                        {
                            foreach (Connector r in c.AllRefs)
                            {
                                if (r.Owner is Wire w) wiresById[w.Id] = w;
                            }
                        }
                        catch { /* connector not in a circuit */ }
                    }
                    Wires = wiresById.Values;
                }
                else
                {
                    // The collector path runs only without `deviceId`. In that case the view
                    // filter here and the check at 169 give the same result.
                    FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(Wire));
                    if (view != null) col = col.WherePasses(new ElementOwnerViewFilter(view.Id));
                    // A null filter leaves the collector unfiltered. The exact circuit check at
                    // 174 still limits the result to the named circuits.
                    ElementFilter byCircuit = requested.Count > 0 ? CircuitNumberFilter(requested.Values) : null;
                    if (byCircuit != null) col = col.WherePasses(byCircuit);
                    Wires = col.Cast<Wire>();
                }

                var wc = new WireCircuits();
                var groups = new Dictionary<long, Dictionary<long, List<Wire>>>(); // circuitId(or long.MinValue for none) → viewId → wires
                int totalPlaced = 0;
                foreach (Wire w in Wires)
                {
                    // On the device path nothing has filtered by view yet, so this check is what
                    // applies `viewId` there.
                    if (view != null && w.OwnerViewId != view.Id) continue;
                    var circuitIdsForWire = new List<long>();
                    foreach (ElectricalSystem c in wc.Of(w)) circuitIdsForWire.Add(c.Id.GetIdValue());
                    // `long.MinValue` stands for "no circuit". That row survives only when no
                    // circuits were named, because `requested` never holds this key.
                    if (circuitIdsForWire.Count == 0) circuitIdsForWire.Add(long.MinValue);
                    // When the caller named circuits, only those among this wire's circuits are kept.
                    if (circuitIds.Count > 0) circuitIdsForWire = circuitIdsForWire.Where(requested.ContainsKey).ToList();
                    if (circuitIdsForWire.Count == 0) continue;

                    // A wire in several circuits is added to each circuit's group but counted once
                    // in `totalPlaced`. For example, a wire shared by circuits 5 and 7 lands in
                    // two lists, and the total rises by one.
                    long viewKey = w.OwnerViewId.GetIdValue();
                    foreach (long cid in circuitIdsForWire)
                    {
                        if (!groups.TryGetValue(cid, out var byView)) groups[cid] = byView = new Dictionary<long, List<Wire>>();
                        if (!byView.TryGetValue(viewKey, out var list)) byView[viewKey] = list = new List<Wire>();
                        list.Add(w);
                    }
                    totalPlaced++;
                }

                // Every circuit the caller named comes back, empty if it has no wires in this set.
                // An id naming nothing is in `notFoundCircuitIds`.
                foreach (long cid in requested.Keys)
                {
                    // This fills in empty groups for named circuits, so their rows show `wired`
                    // false and zero counts.
                    if (!groups.ContainsKey(cid)) groups[cid] = new Dictionary<long, List<Wire>>();
                }

                var rows = new List<JObject>();
                foreach (var kv in groups)
                {
                    // A named circuit is reused from `requested`. Other ids are fetched again, and
                    // this gives null if the element is not an `ElectricalSystem`.
                    ElectricalSystem circuit = kv.Key == long.MinValue ? null : (requested.TryGetValue(kv.Key, out var resolved) ? resolved : doc.GetElement(kv.Key.MakeElementId()) as ElectricalSystem);

                    var views = new JArray();
                    int wiredCount = 0, homerunCount = 0;
                    // Views are listed in ascending id order. The counts add up wires and homeruns
                    // across all views of this circuit.
                    foreach (var vkv in kv.Value.OrderBy(x => x.Key))
                    {
                        var homeruns = vkv.Value.Where(WireToolsShared.IsHomerun).ToList();
                        wiredCount += vkv.Value.Count; homerunCount += homeruns.Count;

                        // `sharedWireIds` holds the wires that `wc.Of` assigns to more than one
                        // circuit.
                        var vMark = new JObject
                        {
                            ["viewId"] = vkv.Key,
                            ["viewName"] = (doc.GetElement(vkv.Key.MakeElementId()) as View)?.Name,
                            ["wireCount"] = vkv.Value.Count,
                            ["homerunWireIds"] = McpJson.Ids(homeruns.Select(w => w.Id.GetIdValue())),
                            ["sharedWireIds"] = McpJson.Ids(vkv.Value.Where(w => wc.Of(w).Count > 1).Select(w => w.Id.GetIdValue())),
                        };
                        // "complete" embeds each wire's full JSON from `WireToJson`, while
                        // "summary" gives only the ids.
                        if (detail == "complete") vMark["wires"] = new JArray(vkv.Value.Select(w => WireToolsShared.WireToJson(w, wc)).ToArray());
                        else vMark["wireIds"] = McpJson.Ids(vkv.Value.Select(w => w.Id.GetIdValue()));
                        views.Add(vMark);
                    }

                    rows.Add(new JObject
                    {
                        ["circuitId"] = kv.Key == long.MinValue ? (JToken)JValue.CreateNull() : kv.Key,
                        ["circuitNumber"] = circuit != null ? McpJson.StrOrNull(() => circuit.CircuitNumber) : JValue.CreateNull(),
                        ["panelName"] = circuit != null ? McpJson.StrOrNull(() => circuit.BaseEquipment != null ? circuit.PanelName : null) : JValue.CreateNull(),
                        // Wired vs never wired, and whether a homerun exists, so a caller can tell what still needs routing.
                        ["wired"] = wiredCount > 0,
                        ["hasHomerun"] = homerunCount > 0,
                        ["wireCount"] = wiredCount,
                        ["homerunCount"] = homerunCount,
                        ["views"] = views,
                    });
                }

                List<JObject> sorted;
                using (McpSort.NaturalStringComparer natural = McpSort.New())
                {
                    // Rows with a circuit come first and the no-circuit row comes last. Then rows
                    // are sorted by panel name and circuit number, with the natural comparer
                    // putting "2" before "10".
                    sorted = rows.OrderBy(r => r["circuitId"].Type == JTokenType.Null ? 1 : 0)
                                 .ThenBy(r => (string)r["panelName"] ?? "", natural)
                                 .ThenBy(r => (string)r["circuitNumber"] ?? "", natural).ToList();
                }

                var result = new JObject { ["detail"] = detail };
                result["circuitCount"] = sorted.Count(r => r["circuitId"].Type != JTokenType.Null);  // the row of wires without a circuit isn't a circuit
                // This counts distinct wires placed, not the sum of per-circuit wire counts, which
                // may be larger for shared wires.
                result["wireCount"] = totalPlaced;
                result["circuits"] = new JArray(sorted.Cast<JToken>().ToArray());
                result["notFoundCircuitIds"] = McpJson.Ids(notFound);
                if (view != null) { result["viewId"] = view.Id.GetIdValue(); result["viewName"] = view.Name; }
                if (deviceId.HasValue) result["deviceId"] = deviceId.Value;
                // `WireCircuits` sets a truncation note when it has one, and this copies it into
                // `notes`.
                if (wc.TruncationNote != null) result["notes"] = new JArray(wc.TruncationNote);
                return (JToken)result;
            });
        }

        /// <summary>
        /// An ElementFilter for "circuit number contains one of these" — the OR of contains rules on the
        /// circuit-number parameter, one per comma-separated part of each circuit's number.
        /// Returns null when no circuit is given or any circuit has no usable number, so the caller searches unfiltered.
        /// </summary>
        private static ElementFilter CircuitNumberFilter(IEnumerable<ElectricalSystem> circuits)
        {
            // A circuit number such as "1,3" yields the parts "1" and "3". The case-insensitive
            // set keeps repeated parts across circuits only once.
            var paramId = new ElementId(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ElectricalSystem c in circuits)
            {
                string num = null;
                try { num = c.CircuitNumber; } catch { /* defensive */ }
                var parts = string.IsNullOrWhiteSpace(num)
                    ? new List<string>()
                    : num.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // If any circuit has no usable number, the whole filter is dropped. Filtering on
                // the other circuits' numbers would silently exclude that circuit's wires.
                if (parts.Count == 0) return null;
                names.UnionWith(parts);
            }

            // `names` can be empty here only if no circuits were passed in.
            if (names.Count == 0) return null;
            var rules = names.Select(n => (ElementFilter)new ElementParameterFilter(
                    QueryModelTool.StrContainsRule(paramId, n))).ToList();
            // The rules are "contains" tests, so "1" also matches "11". The exact circuit check in
            // the caller removes such extra matches.
            return rules.Count == 1 ? rules[0] : new LogicalOrFilter(rules);
        }
    }
}
