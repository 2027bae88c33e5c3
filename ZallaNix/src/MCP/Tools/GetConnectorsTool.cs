using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// read_connectors — the connection layer, on its own. instance_summary / element only SAY "Connectors: 4"; this returns WHICH ones and what each is
    /// connected to, so an agent can follow pipe → fitting → valve, or device → circuit.
    ///
    /// STRICTLY READ-ONLY: everything runs inside a transaction group that is rolled back, so nothing persists.
    /// </summary>
    internal static class GetConnectorsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Rejecting a null request up front means every later args[...] lookup has an object
            // to index.
            if (args == null) throw new McpException(McpCodes.InvalidParams, "request is required.");

            var ids = ArgParse.ReadIdList(args["elementIds"]);
            var categoryNames = new List<string>();
            // Only string tokens are kept, trimmed; numbers or objects in the array are ignored
            // rather than rejected.
            if (args["categories"] is JArray ca) foreach (var t in ca) if (t != null && t.Type == JTokenType.String) categoryNames.Add(((string)t).Trim());
            long? systemId = args.Value<long?>("systemId");
            long? levelId = args.Value<long?>("levelId");
            // Any one of categories, systemId or levelId makes this a scoped request, and a scoped
            // request cannot also carry elementIds.
            bool scoped = categoryNames.Count > 0 || systemId.HasValue || levelId.HasValue;

            if (ids.Count > 0 && scoped)
                throw new McpException(McpCodes.InvalidParams, "Pass elementIds OR a scope (categories / systemId / levelId), not both.");
            if (ids.Count == 0 && !scoped)
                throw new McpException(McpCodes.InvalidParams, "Pass elementIds, or a scope: categories (e.g. [\"OST_PipeFitting\"]), systemId and/or levelId.");
            // levelId only filters a seed set; ScopedElementIds builds that seed from a system or
            // from categories, so a level on its own has nothing to narrow.
            if (levelId.HasValue && categoryNames.Count == 0 && !systemId.HasValue)
                throw new McpException(McpCodes.InvalidParams, "levelId narrows categories or systemId; pass one of them too.");

            bool openOnly = args.Value<bool?>("openOnly") ?? false;
            // The cap of 100 is applied only to the scoped id list; explicit elementIds are all
            // processed.
            int maxResults = ArgParse.ReadMaxResults(args, 100);

            HashSet<int> connectorIdFilter = null;
            // An empty connectorIds array leaves the filter null, which means every connector is
            // reported.
            if (args["connectorIds"] is JArray cids && cids.Count > 0)
            {
                connectorIdFilter = new HashSet<int>();
                foreach (var t in cids)
                {
                    // Entries are parsed through ToString, so both 3 and "3" are accepted; one bad
                    // entry fails the whole request before any Revit work starts.
                    if (t == null || t.Type == JTokenType.Null || !int.TryParse(t.ToString(), out int cid))
                        throw new McpException(McpCodes.InvalidParams, $"connectorIds entry {(t == null || t.Type == JTokenType.Null ? "null" : $"'{t}'")} is not a connector id (integer).");
                    connectorIdFilter.Add(cid);
                }
            }

            // Argument parsing above runs on the calling thread; everything inside this lambda
            // touches the Revit document.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Warnings and dialogs stay suppressed for the whole group lifetime; the usings
                // dispose in reverse order, the group first.
                using (new SuppressRevitWarnings(doc.Application, true))
                using (new SuppressRevitDialogs(uiapp))
                using (var group = new TransactionGroup(doc, "Get connectors (MCP, read-only)"))
                {
                    group.Start();

                    var results = new JArray();
                    var notFound = new JArray();
                    // The -1 sentinel is never emitted, because totalElementCount is written only
                    // when scoped, and then it is overwritten first.
                    int totalCount = -1;

                    List<long> toProcess = ids;
                    if (scoped)
                    {
                        List<long> scopedIds = ScopedElementIds(doc, categoryNames, systemId, levelId, openOnly);
                        totalCount = scopedIds.Count;
                        // Because ScopedElementIds returns ids in ascending order, truncation
                        // always keeps the lowest ids. For example, with 250 matches and
                        // maxResults 100, ids 1–100 by rank are kept.
                        toProcess = scopedIds.Take(maxResults).ToList();
                    }

                    foreach (long id in toProcess)
                    {
                        ElementId eid = id.MakeElementId();
                        var e = doc.GetElement(eid);
                        // Missing ids are reported separately and produce no row in results.
                        if (e == null) { notFound.Add(id); continue; }

                        // SafeStr turns a null or throwing Name/Category into "", so these keys
                        // are always present.
                        var row = new JObject { ["elementId"] = id, ["name"] = SafeStr(() => e.Name), ["category"] = SafeStr(() => e.Category?.Name) };

                        var cm = GetConnectorManager(e);
                        // Elements without a ConnectorManager still get a row with count 0 and a
                        // note, so every found id appears in results.
                        if (cm == null)
                        {
                            row["connectorCount"] = 0;
                            row["connectors"] = new JArray();
                            row["note"] = "Element has no MEP connectors (no ConnectorManager).";
                            results.Add(row);
                            continue;
                        }

                        var arr = new JArray();
                        try
                        {
                            foreach (Connector c in cm.Connectors)
                            {
                                // Under a filter, a connector whose Id cannot be read is skipped.
                                // For example, connectorIds [1,3] on a four-connector fitting
                                // yields at most two entries.
                                if (connectorIdFilter != null)
                                {
                                    int cId;
                                    try { cId = c.Id; } catch { continue; }
                                    if (!connectorIdFilter.Contains(cId)) continue;
                                }
                                // openOnly also filters per connector here, so a scoped element
                                // kept for having one open joint lists only its open connectors.
                                if (openOnly && !IsOpenJoint(c)) continue;
                                arr.Add(DescribeConnector(c, e));
                            }
                        }
                        catch (Exception ex) { row["note"] = "Failed to enumerate connectors: " + ex.Message; }

                        row["connectorCount"] = arr.Count;
                        row["connectors"] = arr;
                        results.Add(row);
                    }

                    var payload = new JObject { ["results"] = results, ["notFoundElementIds"] = notFound };
                    if (scoped)
                    {
                        payload["totalElementCount"] = totalCount;
                        // truncated is written only when true. With 250 matches and a cap of 100,
                        // the payload has totalElementCount 250, truncated true and 100 results.
                        if (totalCount > toProcess.Count) payload["truncated"] = true;
                    }

                    // Rolling back before returning discards anything Revit regenerated or changed
                    // while reading.
                    group.RollBack(); // nothing may persist
                    return (JToken)payload;
                }
            });
        }

        /// <summary>
        /// An unjoined MEP joint — an OPEN connector awaiting a pipe, nipple or termination.
        /// OPEN Connection + a defined, non-electrical domain.
        /// </summary>
        private static bool IsOpenJoint(Connector c)
        {
            // A connector counts as open only when its domain is not electrical, its Domain value
            // is nonzero, and MepConnectivity.IsOpen agrees. Any exception counts as not open.
            try { return c.Domain != Domain.DomainElectrical && (int)c.Domain != 0 && MepConnectivity.IsOpen(c); }
            catch { return false; }
        }

        /// <summary>Resolve a category/system/level scope to element ids.</summary>
        private static List<long> ScopedElementIds(Document doc, List<string> categoryNames, long? systemId, long? levelId, bool openOnly)
        {
            IEnumerable<Element> seed;
            if (systemId.HasValue)
            {
                var sys = doc.GetElement(systemId.Value.MakeElementId()) as MEPSystem;
                // A systemId that resolves to something other than an MEPSystem is a NotFound
                // error with kind NotASystem, describing what the id actually is.
                if (sys == null)
                    throw new McpException(McpCodes.NotFound, $"systemId {systemId.Value} is not an MEP system (got {AnnotationShared.Describe(doc, systemId.Value)}).",
                        new JObject { ["kind"] = "NotASystem" });
                var all = new List<Element>();
                // A failure while reading Elements leaves the partial list and falls through to
                // the network union.
                try { foreach (Element e in sys.Elements) all.Add(e); } catch { }
                try
                {
                    // MEPSystem.Elements does NOT include the fittings/accessories/valves inline in the network — the network does. Union it.
                    ElementSet network = sys is PipingSystem ps ? ps.PipingNetwork : (sys is MechanicalSystem ms ? ms.DuctNetwork : null);
                    if (network != null) foreach (Element e in network) all.Add(e);
                }
                catch { }
                seed = all;
                if (categoryNames.Count > 0)
                {
                    // Categories are compared as numbers: each BuiltInCategory value cast to long
                    // against the element's category id value.
                    var cats = new HashSet<long>(categoryNames.Select(n => (long)ParseCategory(n)));
                    seed = seed.Where(e => e.Category != null && cats.Contains(e.Category.Id.GetIdValue()));
                }
            }
            else
            {
                // Distinct collapses spellings of the same category, for example "PipeCurves" and
                // "OST_PipeCurves". The collector returns instances only, never types.
                var bics = categoryNames.Select(ParseCategory).Distinct().ToList();
                seed = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(bics)).ToElements();
            }

            ElementId levelKey = levelId.HasValue ? levelId.Value.MakeElementId() : null;
            // The level is checked after the seed is built, so an unknown category name is
            // reported before a bad levelId.
            if (levelKey != null && doc.GetElement(levelKey) as Level == null)
                throw new McpException(McpCodes.NotFound, $"levelId {levelId.Value} is not a Level (got {AnnotationShared.Describe(doc, levelId.Value)}).",
                    new JObject { ["kind"] = "NotALevel" });

            // The SortedSet both removes duplicates and orders ids ascending, which makes the
            // maxResults cut repeatable.
            var ids = new SortedSet<long>();
            foreach (Element e in seed)
            {
                // Systems themselves are dropped here, since the category path may return them and
                // they are not connector owners for this output.
                if (e == null || e is MEPSystem || e.Category == null) continue; // categoryNames path has no system pre-filter
                var cm = GetConnectorManager(e);
                if (cm == null) continue;

                if (levelKey != null)
                {
                    // A curve's reference level is preferred; otherwise LevelId is used, and a
                    // family instance with no level falls back to the level resolved through
                    // ArgParse.ResolveLevel.
                    ElementId lid = (e as MEPCurve)?.ReferenceLevel?.Id ?? e.LevelId;
                    if ((lid == null || lid == ElementId.InvalidElementId) && e is FamilyInstance fi)
                        lid = ArgParse.ResolveLevel(doc, fi)?.Id; // hosted devices: level of their host
                    if (lid != levelKey) continue;
                }
                if (openOnly)
                {
                    bool hasOpen = false;
                    // An element passes openOnly if any one connector is open; an enumeration
                    // failure leaves hasOpen false and drops the element.
                    try { foreach (Connector c in cm.Connectors) { if (IsOpenJoint(c)) { hasOpen = true; break; } } } catch { }
                    if (!hasOpen) continue;
                }
                ids.Add(e.Id.GetIdValue());
            }
            return ids.ToList();
        }

        /// <summary>Revit category by friendly name. Accepts "PipeCurves", "OST_PipeCurves", etc.</summary>
        private static BuiltInCategory ParseCategory(string name)
        {
            string norm = (name ?? "").Trim();
            // The prefix check ignores case, and so does the parse. For example, "pipefitting"
            // becomes "OST_pipefitting", which parses to OST_PipeFitting.
            if (!norm.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) norm = "OST_" + norm;
            // INVALID is refused explicitly even though it parses, so it cannot reach the
            // collector filter.
            if (Enum.TryParse(norm, true, out BuiltInCategory bic) && bic != BuiltInCategory.INVALID) return bic;
            throw new McpException(McpCodes.InvalidParams,
                $"categories entry '{name}' is not a Revit category name. Use the BuiltInCategory name, e.g. OST_PipeFitting, OST_PipeCurves, OST_DuctTerminal, OST_PlumbingFixtures, OST_MechanicalEquipment, OST_ElectricalFixtures.",
                new JObject { ["kind"] = "UnknownCategory" });
        }

        /// <summary>ConnectorManager lives on FamilyInstance (MEPModel) or MEPCurve (direct). null for elements with no MEP connectors.</summary>
        internal static ConnectorManager GetConnectorManager(Element e)
        {
            try
            {
                switch (e)
                {
                    // A FamilyInstance without an MEPModel yields null, as do all element types
                    // other than these two, and any throw.
                    case FamilyInstance fi: return fi.MEPModel?.ConnectorManager;
                    case MEPCurve mc: return mc.ConnectorManager;
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>One connector. Shape varies with the connector's Domain.</summary>
        private static JObject DescribeConnector(Connector c, Element owner)
        {
            var row = new JObject();
            AddInt(row, "connectorId", () => c.Id);

            // If Domain cannot be read it stays DomainUndefined, so none of the domain-specific
            // blocks below run.
            Domain domain = Domain.DomainUndefined;
            try
            {
                domain = c.Domain;
                string d = domain.ToString();
                // For example, "DomainPiping" becomes "Piping" and "DomainUndefined" becomes
                // "Undefined".
                row["domain"] = d.StartsWith("Domain") ? d.Substring(6) : d; // strip the "Domain" prefix
            }
            catch { }

            AddStr(row, "connectorType", () => c.ConnectorType.ToString());
            AddBool(row, "isConnected", () => c.IsConnected);
            AddStr(row, "description", () => c.Description);

            switch (domain)
            {
                case Domain.DomainElectrical:
                    AddStr(row, "systemType", () => c.ElectricalSystemType.ToString());
                    break;
                case Domain.DomainHvac:
                    AddStr(row, "systemType", () => c.DuctSystemType.ToString());
                    // HVAC passes true and piping passes false to MepConnectivity.Flow. A throwing
                    // Flow read simply omits the key.
                    try { row["flow"] = MepConnectivity.Flow(c.Flow, true); } catch { }
                    break;
                case Domain.DomainPiping:
                    AddStr(row, "systemType", () => c.PipeSystemType.ToString());
                    try { row["flow"] = MepConnectivity.Flow(c.Flow, false); } catch { }
                    break;
            }

            // Cable tray/conduit connectors get shape and size but no systemType or owning system.
            if (domain == Domain.DomainHvac || domain == Domain.DomainPiping || domain == Domain.DomainCableTrayConduit)
            {
                AddStr(row, "shape", () => c.Shape.ToString());
                MepConnectivity.AddSize(row, c);
            }

            // Which system owns this connector.
            if (domain == Domain.DomainHvac || domain == Domain.DomainPiping)
            {
                try
                {
                    var sys = c.MEPSystem;
                    if (sys != null)
                    {
                        row["systemId"] = sys.Id.GetIdValue();
                        row["systemName"] = sys.Name;
                    }
                }
                catch { }
            }

            // Circuit membership — lets an agent see which circuit a device draws from, and which panel feeds it.
            if (domain == Domain.DomainElectrical)
            {
                try
                {
                    var es = FindConnectedElectricalSystem(c);
                    // The IsValidObject check keeps a deleted or stale system from being reported
                    // as a circuit.
                    bool circuited = es != null && es.IsValidObject;
                    row["isCircuited"] = circuited;
                    if (circuited)
                    {
                        row["circuitId"] = es.Id.GetIdValue();
                        AddStr(row, "circuitNumber", () => es.CircuitNumber);
                        Element panel = null;
                        try { panel = es.BaseEquipment; } catch { }
                        bool onPanel = panel != null;
                        row["connectedToPanel"] = onPanel;
                        // panelId and panelName are written as explicit nulls, so a circuited row
                        // always carries both keys.
                        row["panelId"] = onPanel ? panel.Id.GetIdValue() : (JToken)JValue.CreateNull();
                        row["panelName"] = onPanel ? SafeStr(() => es.PanelName) : (JToken)JValue.CreateNull();
                        if (!onPanel) row["circuitNote"] = "This circuit is not fed by any panel — the device is wired but the circuit was never assigned. Assign it with edit_circuits op move { circuitId, panelId }.";
                        // Revit stores these in internal units; each value is converted to volts,
                        // VA or amperes, and AddNum omits it if the read throws or gives NaN.
                        AddNum(row, "voltage", () => UnitUtils.ConvertFromInternalUnits(es.Voltage, UnitTypeId.Volts));
                        AddNum(row, "apparentLoad", () => UnitUtils.ConvertFromInternalUnits(es.ApparentLoad, UnitTypeId.VoltAmperes));
                        AddNum(row, "apparentCurrent", () => UnitUtils.ConvertFromInternalUnits(es.ApparentCurrent, UnitTypeId.Amperes));
                    }
                }
                catch { }

                // The load data of the connector that feeds this device.
                if (owner is FamilyInstance ownerFi)
                {
                    var src = ElectricalLoadSource.ForConnector(ownerFi, c);
                    if (src != null)
                    {
                        // The load-source object repeats two keys already on this row, so they are
                        // removed before nesting it.
                        src.Remove("connectorId"); src.Remove("description"); // this function already emits them
                        row["loadSource"] = src;
                    }
                }
            }

            try { var o = c.Origin; if (o != null) row["origin"] = McpGeom.Point(o); } catch { }
            try { var bz = c.CoordinateSystem?.BasisZ; if (bz != null) row["direction"] = McpGeom.Direction(bz); } catch { }
            AddStr(row, "flowDirection", () => c.Direction.ToString());

            // What this connector plugs into. An open connector connects to nothing.
            var connectedTo = new JArray();
            // seen keys by owner element, so an element reached through several refs is listed
            // once, with the first ref's connector id.
            var seen = new HashSet<long>();
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        var ro = r.Owner;
                        if (ro == null || !ro.IsValidObject) continue;
                        // Refs owned by systems or insulation/lining are skipped, as are refs back
                        // to the owner itself, leaving only physical neighbours.
                        if (ro is MEPSystem || ro is InsulationLiningBase) continue;
                        long rid = ro.Id.GetIdValue();
                        if (rid == owner.Id.GetIdValue()) continue;
                        if (!seen.Add(rid)) continue;
                        var link = new JObject { ["elementId"] = rid };
                        AddInt(link, "connectorId", () => r.Id);
                        AddStr(link, "category", () => ro.Category?.Name);
                        connectedTo.Add(link);
                    }
                    catch { }
                }
            }
            catch { }
            row["connectedTo"] = connectedTo;
            return row;
        }

        /// <summary>An electrical connector's circuit — AllRefs of an electrical connector reaches the ElectricalSystem.</summary>
        internal static ElectricalSystem FindConnectedElectricalSystem(Connector c)
        {
            try
            {
                // Returns the first ElectricalSystem found among the refs, or null when there is
                // none or when enumeration throws.
                foreach (Connector r in c.AllRefs)
                {
                    try { if (r.Owner is ElectricalSystem es) return es; } catch { }
                }
            }
            catch { }
            return null;
        }

        // Scalar property reads throw for some connector/domain combinations — every one is tolerated.
        private static void AddInt(JObject o, string key, Func<long> f) { try { o[key] = f(); } catch { } }
        /// <summary>
        /// Like AddInt, the key is left out when the read throws.
        /// </summary>
        private static void AddBool(JObject o, string key, Func<bool> f) { try { o[key] = f(); } catch { } }
        /// <summary>
        /// NaN and infinity are dropped because standard JSON has no literal for them.
        /// </summary>
        private static void AddNum(JObject o, string key, Func<double> f) { try { double v = f(); if (!double.IsNaN(v) && !double.IsInfinity(v)) o[key] = v; } catch { } }
        /// <summary>
        /// Null and empty strings are omitted, so a missing key means no usable value.
        /// </summary>
        private static void AddStr(JObject o, string key, Func<string> f) { try { string s = f(); if (!string.IsNullOrEmpty(s)) o[key] = s; } catch { } }
        /// <summary>
        /// Unlike AddStr, this always returns a value, empty on null or throw, so callers can rely
        /// on the key existing.
        /// </summary>
        private static JToken SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    }
}
