using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// revit_trace_mep_network: walks the MEP connector graph from a start element through pipes, ducts, conduits and cable trays and across
    /// fittings and accessories, following each connector's joined references (AllRefs). Equipment is an end unless throughEquipment is set.
    /// The result lists the elements as a tree (each element's parentId), the systems they belong to, and where the network stops. direction
    /// follows only one flow direction from the start; excludeElementIds keeps elements out of the walk; toElementId stops at that element and
    /// returns the path to it.
    /// </summary>
    internal static class TraceMepNetworkTool
    {
        private static readonly Domain[] Domains = { Domain.DomainPiping, Domain.DomainHvac, Domain.DomainCableTrayConduit };

        private static readonly HashSet<long> AccessoryCats = new HashSet<long>(new[]
        {
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctAccessory
        }.Select(c => (long)c));

        // pipe, duct, conduit and cable tray fittings
        private static readonly HashSet<long> FittingCats = new HashSet<long>(new[]
        {
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTrayFitting
        }.Select(c => (long)c));

        // an element is a curve, a fitting, an accessory or equipment, by its class and category
        private static string KindOf(Element e)
        {
            if (e is MEPCurve) return "curve";
            FamilyInstance fi = e as FamilyInstance;
            if (fi != null)
            {
                if (e.Category != null && FittingCats.Contains(e.Category.Id.GetIdValue())) return "fitting";
                if (e.Category != null && AccessoryCats.Contains(e.Category.Id.GetIdValue())) return "accessory";
            }
            // Any element that is not an MEPCurve and not a fitting or accessory family instance
            // counts as equipment, which also covers elements of other categories reached through
            // connectors.
            return "equipment";
        }

        // the element's pipe, duct, conduit and cable tray connectors, without reference connectors
        private static List<Connector> Ports(Element e)
        {
            List<Connector> ports = new List<Connector>();
            ConnectorManager cm = MepCurveShared.Manager(e);
            if (cm == null) return ports;
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    if (c.ConnectorType == ConnectorType.Reference || !Domains.Contains(c.Domain)) continue;
                    ports.Add(c);
                }
                catch { }
            }
            // Connectors that throw while being read are dropped instead of failing the whole
            // trace; the sort gives each element's connectors a fixed order.
            return ports.OrderBy(ConnectorId).ToList();
        }

        // Connectors has no order, so sort by Connector.Id to get the same network for the same model
        private static int ConnectorId(Connector c)
        {
            // A connector whose Id throws sorts last with int.MaxValue rather than breaking the
            // sort.
            try { return c.Id; } catch { return int.MaxValue; }
        }

        // the connectors joined to this one on other elements, sorted by owner id and connector id
        private static List<Connector> Joined(Connector c)
        {
            List<Connector> joined = new List<Connector>();
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    Element o = r.Owner;
                    // Rule: not the connector's own owner, not a system, and not an insulation or lining that hugs the element
                    bool noise = o == null || o.Id == c.Owner.Id || o is MEPSystem || o is InsulationLiningBase;
                    if (noise) continue;
                    // Rule: a reference connector is no joint between elements
                    if (r.ConnectorType == ConnectorType.Reference) continue;
                    joined.Add(r);
                }
            }
            catch { }
            // Sorting by owner id then connector id keeps the queue order, and so the parents and
            // depths, the same from run to run on the same model.
            return joined.OrderBy(r => ZallaNix.Utilities.Extensions.DmExtensions.GetIdValue(r.Owner.Id)).ThenBy(ConnectorId).ToList();
        }

        // the size at the element's first end connector, read off the connector
        private static void AddSize(JObject o, Element e)
        {
            Connector port = Ports(e).FirstOrDefault(p => { try { return p.ConnectorType == ConnectorType.End; } catch { return false; } });
            if (port == null) return;
            MepConnectivity.AddSize(o, port);
        }

        // the MEP technology of a connector, for saying which open ends the walk reached
        private static string DomainName(Connector c)
        {
            return c.Domain == Domain.DomainPiping ? "piping" : c.Domain == Domain.DomainHvac ? "duct" : "conduit / cable tray";
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            long? startIdRaw = args.Value<long?>("startElementId");
            if (!startIdRaw.HasValue) throw new McpException(McpErrorCode.InvalidParams, "startElementId is required.");
            long startId = startIdRaw.GetValueOrDefault();
            string direction = (args.Value<string>("direction") ?? "all").Trim().ToLowerInvariant();
            if (direction != "all" && direction != "downstream" && direction != "upstream")
                throw new McpException(McpErrorCode.InvalidParams, "direction must be 'all', 'downstream' or 'upstream'.");
            HashSet<long> exclude = new HashSet<long>(ArgParse.ReadIdList(args["excludeElementIds"]));
            if (exclude.Contains(startId)) throw new McpException(McpErrorCode.InvalidParams, "startElementId is in excludeElementIds.");
            long? toId = args.Value<long?>("toElementId");
            bool throughEquipment = args.Value<bool?>("throughEquipment").GetValueOrDefault();
            int maxElements = args.Value<int?>("maxElements").GetValueOrDefault(5000);
            if (maxElements < 1) throw new McpException(McpErrorCode.InvalidParams, "maxElements must be at least 1.");
            int maxResults = ArgParse.ReadMaxResults(args, 200);
            long? systemId = args.Value<long?>("systemId");
            long? linkInstanceId = args.Value<long?>("linkInstanceId");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                // a link has its own connector ids and systems, so read its document and map points back to host coordinates
                LinkScope scope = LinkScope.Open(target.Document, linkInstanceId);
                Document doc = scope.Doc;
                Element start = MepCurveShared.RequireElement(doc, startId, "startElementId");
                // An element with no connectors in these domains could only return itself, so it
                // is refused with a NoConnectors kind instead of an empty trace.
                if (Ports(start).Count == 0) throw new McpException(McpErrorCodes.StateConflict,
                    $"Element {startId} ({start.Category?.Name}) has no pipe, duct, conduit or cable tray connectors to trace from.",
                    new JObject { ["kind"] = "NoConnectors" });
                // Checking toElementId up front turns a bad id into an error, not a silent "not
                // reached".
                if (toId.HasValue) MepCurveShared.RequireElement(doc, toId.Value, "toElementId");

                // parent[child] is the element the walk reached child from, so the result can be a tree and a path
                Dictionary<ElementId, ElementId> parent = new Dictionary<ElementId, ElementId>();
                Dictionary<ElementId, int> depth = new Dictionary<ElementId, int> { [start.Id] = 0 };
                List<Element> order = new List<Element> { start };
                Queue<Element> queue = new Queue<Element>();
                queue.Enqueue(start);
                List<JObject> ends = new List<JObject>();
                Dictionary<long, string> systems = new Dictionary<long, string>();
                HashSet<long> excludedReached = new HashSet<long>();
                int unknownFlow = 0;
                bool truncated = false;
                bool reached = false;
                // reached stops the whole walk as soon as toElementId gets a depth, so the parent
                // chain from it to the start is final and is the first path breadth-first order
                // found, with the fewest hops.
                while (queue.Count > 0 && !reached)
                {
                    Element e = queue.Dequeue();
                    string kind = KindOf(e);
                    // Rule: equipment does not route: stop at it, unless the caller said the network runs through it.
                    bool stop = kind == "equipment" && e.Id != start.Id && !throughEquipment;
                    // Equipment that is the start element is still expanded; otherwise a trace
                    // started at equipment would report one element and stop.
                    if (stop) { ends.Add(new JObject { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name, ["reason"] = "equipment" }); continue; }

                    bool followed = false;
                    foreach (Connector port in Ports(e))
                    {
                        long? system = null;
                        string systemName = null;
                        try
                        {
                            MEPSystem s = port.MEPSystem;
                            if (s != null) { system = s.Id.GetIdValue(); systemName = s.Name; }
                        }
                        catch { }
                        // When systemId is given, connectors outside that system are neither
                        // followed nor counted; a connector with no system reads null and so is
                        // skipped as well.
                        if (systemId.HasValue && system != systemId.Value) continue;
                        if (system.HasValue) systems[system.Value] = systemName;

                        List<Connector> next = Joined(port);
                        if (next.Count == 0)
                        {
                            // an end connector joined to nothing is an open end
                            bool openEnd = false;
                            try { openEnd = port.ConnectorType == ConnectorType.End; } catch { }
                            if (openEnd) ends.Add(new JObject
                            {
                                ["elementId"] = e.Id.GetIdValue(),
                                ["category"] = e.Category?.Name,
                                ["reason"] = "openEnd",
                                ["point"] = McpGeom.Point(scope.PointToHost(port.Origin)),
                                ["domain"] = DomainName(port)
                            });
                            continue;
                        }

                        if (direction != "all")
                        {
                            FlowDirectionType flow;
                            // A connector whose direction cannot be read is treated as
                            // Bidirectional, so it lands on the flowUnknown path rather than being
                            // followed.
                            try { flow = port.Direction; } catch { flow = FlowDirectionType.Bidirectional; }
                            if (flow == FlowDirectionType.Bidirectional)
                            {
                                // the connector has no flow direction: the system is not calculated. Rule: an unknown direction is not followed;
                                // it is listed as an end unless everything behind it was already reached
                                if (next.All(p => depth.ContainsKey(p.Owner.Id))) continue;
                                unknownFlow += 1;
                                ends.Add(new JObject { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name, ["reason"] = "flowUnknown", ["point"] = McpGeom.Point(scope.PointToHost(port.Origin)) });
                                continue;
                            }
                            // Rule: downstream follows connectors the flow leaves by, upstream those it enters by
                            bool flowingAway = flow == (direction == "downstream" ? FlowDirectionType.Out : FlowDirectionType.In);
                            if (!flowingAway) continue;
                        }

                        foreach (Connector neighbour in next)
                        {
                            Element n = neighbour.Owner;
                            // depth doubles as the visited set: an element gets a depth once, when
                            // first reached, so loops in the network never re-enter the queue and
                            // each element keeps its nearest parent.
                            if (depth.ContainsKey(n.Id)) continue;
                            if (exclude.Contains(n.Id.GetIdValue()))
                            {
                                // the element is left out and is not crossed
                                if (excludedReached.Add(n.Id.GetIdValue())) ends.Add(new JObject { ["elementId"] = n.Id.GetIdValue(), ["category"] = n.Category?.Name, ["reason"] = "excluded", ["point"] = McpGeom.Point(scope.PointToHost(neighbour.Origin)) });
                                continue;
                            }
                            // Rule: maxElements caps the walk
                            if (order.Count >= maxElements) { truncated = true; break; }
                            depth[n.Id] = depth[e.Id] + 1;
                            parent[n.Id] = e.Id;
                            order.Add(n);
                            queue.Enqueue(n);
                            followed = true;
                            if (toId.HasValue && n.Id.GetIdValue() == toId.Value) { reached = true; break; }
                        }
                        // A break from the neighbour loop only leaves one connector; this carries
                        // truncation or arrival out of the connector loop, and the check after it
                        // leaves the queue.
                        if (truncated || reached) break;
                    }
                    if (truncated) break;
                    // a fitting that led nowhere and is a cap closes the run
                    if (!followed && kind == "fitting" && e is FamilyInstance fiEnd)
                    {
                        try { if (MepCurveShared.PartTypeOf(fiEnd) == PartType.Cap) ends.Add(new JObject { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name, ["reason"] = "capped" }); } catch { }
                    }
                }

                double totalLength = 0d;
                foreach (MEPCurve pipeline in order.OfType<MEPCurve>())
                {
                    // Curves without a LocationCurve add nothing to the total instead of failing
                    // it.
                    try { totalLength += ((LocationCurve)pipeline.Location).Curve.Length; } catch { }
                }
                // Counts cover every walked element, not only the maxResults that are listed.
                Dictionary<string, int> counts = order.GroupBy(KindOf).ToDictionary(g => g.Key, g => g.Count());
                JObject o = new JObject
                {
                    ["startElementId"] = startId,
                    ["direction"] = direction,
                    ["elementCount"] = order.Count,
                    ["curveCount"] = counts.TryGetValue("curve", out int curveCount) ? curveCount : 0,
                    ["fittingCount"] = counts.TryGetValue("fitting", out int fittingCount) ? fittingCount : 0,
                    ["accessoryCount"] = counts.TryGetValue("accessory", out int accessoryCount) ? accessoryCount : 0,
                    ["equipmentCount"] = counts.TryGetValue("equipment", out int equipmentCount) ? equipmentCount : 0
                };
                McpUnits.SetNamedLength(o, "totalCurveLength", totalLength);

                o["systems"] = new JArray(systems.OrderBy(kv => kv.Key)
                    .Select(kv => (JToken)new JObject { ["systemId"] = kv.Key, ["name"] = kv.Value }).ToArray());
                scope.Stamp(o);

                JObject MakeElement(Element e)
                {
                    JObject row = new JObject
                    {
                        ["elementId"] = e.Id.GetIdValue(),
                        ["parentId"] = parent.TryGetValue(e.Id, out ElementId p) ? (JToken)p.GetIdValue() : JValue.CreateNull(),
                        ["depth"] = depth[e.Id],
                        ["category"] = e.Category?.Name,
                        ["kind"] = KindOf(e)
                    };
                    if (e is FamilyInstance fi)
                    {
                        row["familyName"] = fi.Symbol?.FamilyName;
                        row["typeName"] = fi.Symbol?.Name;
                        System.Nullable<global::Autodesk.Revit.DB.PartType> part = MepCurveShared.PartTypeOf(fi);
                        if (part.HasValue && part.Value != PartType.Undefined && part.Value != PartType.Normal) row["partType"] = part.Value.ToString();
                    }
                    else
                    {
                        try { row["typeName"] = doc.GetElement(e.GetTypeId())?.Name; } catch { }
                    }
                    AddSize(row, e);
                    if (e is MEPCurve pc)
                    {
                        try { McpUnits.SetNamedLength(row, "length", ((LocationCurve)pc.Location).Curve.Length); } catch { }
                    }
                    return row;
                }

                if (toId.HasValue)
                {
                    if (!reached)
                    {
                        o["path"] = JValue.CreateNull();
                        // The note lists each setting that could have hidden the target, so the
                        // caller knows which one to relax.
                        o["pathNote"] = $"Element {toId.Value} was not reached" + (direction != "all" ? $" {direction} (try direction 'all')" : "") + (exclude.Count > 0 ? " without passing an excluded element" : "") + (throughEquipment ? "" : " without passing through equipment (throughEquipment)") + (truncated ? $" within maxElements {maxElements}" : "") + ".";
                    }
                    else
                    {
                        // walk the parent chain back from the target to the start and reverse it
                        List<Element> route = new List<Element>();
                        // The target has a parent unless it is the start, and the start has none,
                        // so the loop ends at the start; for target id equal to start id the path
                        // is the start alone.
                        ElementId cur = DmExtensions.MakeElementId(toId.Value);
                        while (true)
                        {
                            route.Add(doc.GetElement(cur));
                            if (!parent.ContainsKey(cur)) break;
                            cur = parent[cur];
                        }
                        route.Reverse();
                        o["path"] = new JArray(route.Select(e => (JToken)MakeElement(e)).ToArray());
                    }
                }
                else
                {
                    JToken[] items = order.Take(maxResults).Select(e => (JToken)MakeElement(e)).ToArray();
                    o["elements"] = new JArray(items);
                    ArgParse.AttachTruncation(o, order.Count, items.Length, "Elements are in walk order (nearest first); every element is still counted above.");
                    // every end found, counted by reason, and listed up to the same cap
                    o["endCount"] = ends.Count;
                    // endsByReason groups all ends, so it stays complete when the ends list is cut
                    // at maxResults.
                    o["endsByReason"] = JObject.FromObject(ends.GroupBy(x => (string)x["reason"]).ToDictionary(g => g.Key, g => g.Count()));
                    items = ends.Take(maxResults).ToArray();
                    o["ends"] = new JArray(items);
                    if (ends.Count > maxResults)
                    {
                        o["endsTruncated"] = true;
                        o["endsTruncatedNote"] = $"{ends.Count} ends; the first {maxResults} are listed (maxResults), endsByReason counts them all. Raise maxResults, or pass maxResults:\"all\", for every one.";
                    }
                }

                if (excludedReached.Count > 0) o["excludedReached"] = new JArray(excludedReached.OrderBy(x => x).Cast<object>().ToArray());
                if (truncated) o["maxElementsReached"] = $"The walk stopped at maxElements {maxElements}; the network goes on.";
                // The note is only meaningful with a flow direction, since direction 'all' never
                // checks flow.
                if (direction != "all" && unknownFlow > 0) o["flowNote"] = $"{unknownFlow} connection(s) have no flow direction Revit can tell (reason flowUnknown in ends): the system is not calculated " + "(no base equipment, open ends, or no flow) or it is conduit / cable tray, which has no flow. Use direction 'all' with excludeElementIds to take one side instead.";
                return (JToken)o;
            });
        }
    }
}
