using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>get_connectors</c>: enumerate the MEP connectors of an element. Per connector it reports
    ///   a) whether it is connected (<c>isConnected</c>) and which way it faces (<c>flowDirection</c>);
    ///   b) the domain and system type, plus the pipe/duct system it belongs to;
    ///   c) for an electrical connector, the circuit it is wired into (<c>circuitId</c>,
    ///      <c>circuitNumber</c>) and the panel feeding it (<c>panelId</c>/<c>panelName</c>);
    ///   d) <c>shape</c> + size for duct, pipe and cable tray/conduit connectors;
    ///   e) per-connector <c>origin</c>/<c>direction</c> and the neighbouring elements.
    ///
    /// A FamilyInstance's connectors live on its <c>MEPModel</c>, an MEPCurve's on the object itself.
    /// Every read runs inside a rolled-back TransactionGroup under the Suppress* managers.
    /// </summary>
    internal static class GetConnectorsTool
    {
        /// <summary>
        /// Validates and parses every argument on the calling thread, so bad input throws before
        /// any work is queued on the Revit dispatcher. The request must carry either explicit
        /// elementIds or a scope (categories, systemId, levelId), never both and never neither. The
        /// document work then runs inside the dispatcher callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing request body is rejected before any field is read.
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            var ids = ArgParse.ReadIdList(args["elementIds"]);
            var categoryNames = new List<string>();
            // Only string entries are kept, each trimmed; numbers or objects in the array are
            // silently dropped. An array holding no strings therefore counts as no category scope
            // at all.
            if (args["categories"] is JArray cats)
                foreach (var t in cats)
                    if (t != null && t.Type == JTokenType.String) categoryNames.Add(((string)t).Trim());
            long? systemId = args.Value<long?>("systemId");
            long? levelId = args.Value<long?>("levelId");
            // Any one scope key is enough to switch to scoped discovery. For example, {"systemId":
            // 5} alone is scoped, while {"elementIds": [12]} is not.
            bool scoped = categoryNames.Count > 0 || systemId.HasValue || levelId.HasValue;

            if (ids.Count > 0 && scoped)
                throw new McpException(McpErrors.InvalidParams,
                    "Pass elementIds OR a scope (categories / systemId / levelId), not both.");
            if (ids.Count == 0 && !scoped)
                throw new McpException(McpErrors.InvalidParams,
                    "Pass elementIds, or a scope: categories (e.g. [\"OST_PipeFitting\"]), systemId " +
                    "and/or levelId.");
            // A level only narrows another scope, so {"levelId": 311} on its own is rejected.
            // {"levelId": 311, "categories": ["OST_PipeCurves"]} passes.
            if (levelId.HasValue && categoryNames.Count == 0 && !systemId.HasValue)
                throw new McpException(McpErrors.InvalidParams,
                    "levelId narrows categories or systemId; pass one of them too.");

            // openOnly acts twice: scoped discovery drops elements that have no open connector,
            // and the per-element loop below drops connectors that are not open.
            bool openOnly = args.Value<bool?>("openOnly") ?? false;
            // The cap (default 100) applies only to scoped discovery; an explicit elementIds list
            // is processed in full.
            int maxResults = ArgParse.ReadMaxResults(args, 100);

            // drill into a specific connector by its native Revit id.
            HashSet<int> connectorIdFilter = null;
            // An absent or empty array leaves the filter null, which means every connector is
            // reported.
            if (args["connectorIds"] is JArray cidsArr && cidsArr.Count > 0)
            {
                connectorIdFilter = new HashSet<int>();
                foreach (var t in cidsArr)
                {
                    // Each entry is read through its text, so a string token and an integer token
                    // are both accepted when that text parses as an int. Null or non-numeric
                    // entries abort the whole request and name the offending value.
                    if (t == null || t.Type == JTokenType.Null ||
                        !int.TryParse(((object)t).ToString(), out int n))
                        throw new McpException(McpErrors.InvalidParams,
                            $"connectorIds entry {(t == null || t.Type == JTokenType.Null ? "null" : $"'{t}'")} is not a connector id (integer).");
                    // Duplicate ids collapse in the set.
                    connectorIdFilter.Add(n);
                }
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The scopes are disposed in reverse order, so the transaction group is released
                // before dialog and warning suppression end.
                using (new SuppressRevitWarnings(doc.Application, true))
                using (new SuppressRevitDialogs(uiapp))
                using (var tg = new TransactionGroup(doc, "Get connectors (MCP, read-only)"))
                {
                    // The group exists only so that anything the reads below might change is
                    // discarded by the RollBack at the end.
                    tg.Start();   // never committed

                    var results = new JArray();
                    var notFound = new JArray();
                    // This value is a sentinel: it is written to the output only in scoped mode,
                    // where discovery has already replaced it.
                    int totalScoped = -1;

                    var targetIds = ids;
                    if (scoped)
                    {
                        var scopedIds = ScopedElementIds(doc, categoryNames, systemId, levelId, openOnly);
                        totalScoped = scopedIds.Count;
                        // ScopedElementIds returns ids in ascending order, so truncation keeps the
                        // lowest ids. With 250 matches and maxResults 100, the first 100 ids are
                        // described, totalElementCount is 250 and truncated is true.
                        targetIds = scopedIds.Take(maxResults).ToList();
                    }

                    foreach (var value in targetIds)
                    {
                        Element e = doc.GetElement(value.MakeElementId());
                        // Ids that resolve to no element go only to notFoundElementIds and produce
                        // no result entry.
                        if (e == null)
                        {
                            notFound.Add(value);
                            continue;
                        }

                        // Name and category are read through SafeStr, so a failed read yields ""
                        // instead of dropping the element.
                        var item = new JObject
                        {
                            ["elementId"] = value,
                            ["name"] = SafeStr(() => e.Name),
                            ["category"] = SafeStr(() => e.Category?.Name)
                        };

                        // Only explicit elementIds can reach this branch, because scoped discovery
                        // already skips elements with no ConnectorManager.
                        ConnectorManager manager = GetConnectorManager(e);
                        if (manager == null)
                        {
                            item["connectorCount"] = 0;
                            item["connectors"] = new JArray();
                            item["note"] = "Element has no MEP connectors (no ConnectorManager).";
                            results.Add(item);
                            continue;
                        }

                        var arr = new JArray();
                        try
                        {
                            // Filters run in order: the connector-id filter first, then openOnly.
                            // When an id filter is active, a connector whose Id cannot be read is
                            // skipped rather than reported.
                            foreach (Connector c in manager.Connectors)
                            {
                                if (connectorIdFilter != null)
                                {
                                    int cid;
                                    try { cid = c.Id; } catch { continue; }
                                    if (!connectorIdFilter.Contains(cid)) continue;
                                }
                                if (openOnly && !IsOpenJoint(c)) continue;
                                arr.Add(DescribeConnector(c, e));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure part-way through enumeration keeps the connectors already
                            // described and records the message. The element is still added to the
                            // results.
                            item["note"] = "Failed to enumerate connectors: " + ex.Message;
                        }
                        // The count is taken after filtering, so it can be 0 even when the element
                        // has connectors, for example when no connector matches connectorIds.
                        item["connectorCount"] = arr.Count;
                        item["connectors"] = arr;
                        results.Add(item);
                    }

                    var result = new JObject { ["results"] = results, ["notFoundElementIds"] = notFound };
                    if (scoped)
                    {
                        result["totalElementCount"] = totalScoped;
                        // truncated is written only when the cap actually cut the scoped list;
                        // otherwise the key is absent.
                        if (totalScoped > targetIds.Count) result["truncated"] = true;
                    }
                    // The group is rolled back on the success path, so nothing this read-only tool
                    // touched is ever committed.
                    tg.RollBack();
                    return (JToken)result;
                }
            });
        }

        /// <summary>
        /// Electrical and undefined-domain connectors never count as open, so openOnly filters out
        /// every electrical connector. For other domains the decision is left to
        /// MepConnectivity.IsOpen, and any exception counts as not open.
        /// </summary>
        private static bool IsOpenJoint(Connector c)
        {
            try
            {
                if (c.Domain == Domain.DomainElectrical || c.Domain == Domain.DomainUndefined) return false;
                return MepConnectivity.IsOpen(c);
            }
            catch { return false; }
        }

        // ---- scoped discovery : a category-wide pass or an MEPSystem's members ----

        private static List<long> ScopedElementIds(Document doc, List<string> categoryNames,
            long? systemId, long? levelId, bool openOnly)
        {
            // Candidates come from one of two sources: an MEP system's members when systemId is
            // given, or a category-wide collector otherwise.
            IEnumerable<Element> candidates;

            if (systemId.HasValue)
            {
                // A systemId that resolves to nothing, or to an element that is not an MEPSystem,
                // fails with kind NotASystem.
                if (doc.GetElement(((long)systemId.Value).MakeElementId()) is not MEPSystem sys)
                    throw new McpException(McpErrors.ElementNotFound,
                        $"systemId {systemId.Value} is not an MEP system (got {AnnotationShared.Describe(doc, systemId.Value)}).",
                        new JObject { ["kind"] = "NotASystem" });
                var list = new List<Element>();
                // A failure while reading members is swallowed, leaving whatever was collected up
                // to that point.
                try { foreach (Element e in sys.Elements) list.Add(e); } catch { }
                try
                {
                    // Piping and mechanical systems also contribute their network element set. An
                    // element can then appear twice, which the SortedSet below absorbs.
                    ElementSet network = sys is PipingSystem ps ? ps.PipingNetwork
                        : sys is MechanicalSystem ms ? ms.DuctNetwork : null;
                    if (network != null)
                        foreach (Element e in network) list.Add(e);
                }
                catch { }
                candidates = list;
                if (categoryNames.Count > 0)
                {
                    // Inside a system the category filter compares category id values with
                    // BuiltInCategory numbers. ParseCategory runs eagerly here, so an unknown name
                    // throws before filtering starts.
                    var cats = new HashSet<long>(categoryNames.Select(n => (long)ParseCategory(n)));
                    candidates = candidates.Where(e => e.Category != null
                        && cats.Contains(e.Category.Id.GetIdValue()));
                }
            }
            else
            {
                // Repeated category names are removed, and only instances, not element types, are
                // collected.
                var cats = categoryNames.Select(ParseCategory).Distinct().ToList();
                candidates = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .ToElements();
            }

            ElementId levelKey = levelId.HasValue ? ((long)levelId.Value).MakeElementId() : null;
            // The level is checked after the system, so an invalid systemId error takes precedence
            // over an invalid levelId.
            if (levelKey != null && doc.GetElement(levelKey) is not Level)
                throw new McpException(McpErrors.ElementNotFound,
                    $"levelId {levelId.Value} is not a Level (got {AnnotationShared.Describe(doc, levelId.Value)}).",
                    new JObject { ["kind"] = "NotALevel" });

            // The SortedSet both removes duplicate ids and fixes the ascending order that
            // truncation in ExecuteAsync relies on.
            var ids = new SortedSet<long>();
            foreach (Element e in candidates)
            {
                // System elements are excluded so that the systems themselves never appear as
                // results.
                if (e == null || e is MEPSystem || e.Category == null) continue;
                ConnectorManager manager = GetConnectorManager(e);
                if (manager == null) continue;   // a category pass skips the connector-less majority

                if (levelKey != null)
                {
                    // An MEPCurve's level is its ReferenceLevel; any other element uses LevelId. A
                    // FamilyInstance with no level falls back to ArgParse.ResolveLevel. An element
                    // whose level cannot be found never equals levelKey and is dropped.
                    ElementId owner = e is MEPCurve mc ? mc.ReferenceLevel?.Id : e.LevelId;
                    if (owner == null || owner == ElementId.InvalidElementId)
                        if (e is FamilyInstance fi) owner = ArgParse.ResolveLevel(doc, fi)?.Id;
                    if (owner != levelKey) continue;
                }
                if (openOnly)
                {
                    // The element is kept as soon as one open connector is found. If enumeration
                    // throws, the result so far decides.
                    bool anyOpen = false;
                    try { foreach (Connector c in manager.Connectors) if (IsOpenJoint(c)) { anyOpen = true; break; } }
                    catch { }
                    if (!anyOpen) continue;
                }
                ids.Add(e.Id.GetIdValue());
            }
            return ids.ToList();
        }

        private static BuiltInCategory ParseCategory(string name)
        {
            // The OST_ prefix is added when missing and matching ignores case, so "pipefitting"
            // becomes "OST_pipefitting" and parses as OST_PipeFitting.
            string raw = (name ?? "").Trim();
            if (!raw.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) raw = "OST_" + raw;
            // The enum member with value -1 is rejected even though it parses, so it cannot act as
            // a category.
            if (Enum.TryParse(raw, true, out BuiltInCategory bic) && (int)bic != -1) return bic;
            throw new McpException(McpErrors.InvalidParams,
                $"categories entry '{name}' is not a Revit category name. Use the BuiltInCategory " +
                "name, e.g. OST_PipeFitting, OST_PipeCurves, OST_DuctTerminal, OST_PlumbingFixtures, " +
                "OST_MechanicalEquipment, OST_ElectricalFixtures.",
                new JObject { ["kind"] = "UnknownCategory" });
        }

        // ---- connector access ----

        /// <summary>
        /// A FamilyInstance's MEP connectors live on its MEPModel; an MEPCurve's on the object itself.
        /// Null for an element with no ConnectorManager (the caller says that explicitly).
        /// </summary>
        internal static ConnectorManager GetConnectorManager(Element e)
        {
            // Any exception while reaching the manager is treated the same as having none. Element
            // types other than FamilyInstance and MEPCurve always return null.
            try
            {
                return e switch
                {
                    FamilyInstance fi => fi.MEPModel?.ConnectorManager,
                    MEPCurve mc => mc.ConnectorManager,
                    _ => null
                };
            }
            catch { return null; }
        }

        // ---- per-connector description ----

        private static JObject DescribeConnector(Connector c, Element owner)
        {
            // Each field is read on its own guarded path, so one failing property omits that key
            // instead of failing the whole connector.
            var o = new JObject();
            AddInt(o, "connectorId", () => c.Id);

            // If Domain cannot be read it stays undefined, so none of the domain-specific blocks
            // below run.
            Domain domain = Domain.DomainUndefined;
            try
            {
                domain = c.Domain;
                string s = domain.ToString();
                o["domain"] = s.StartsWith("Domain") ? s.Substring(6) : s;   // DomainElectrical →
            }                                                                // "Electrical", DomainHvac → "Hvac"
            catch { }

            AddStr(o, "connectorType", () => c.ConnectorType.ToString());
            AddBool(o, "isConnected", () => c.IsConnected);
            AddStr(o, "description", () => c.Description);

            // the domain-specific system type
            switch (domain)
            {
                case Domain.DomainElectrical:
                    AddStr(o, "systemType", () => c.ElectricalSystemType.ToString()); break;
                case Domain.DomainHvac:
                    AddStr(o, "systemType", () => c.DuctSystemType.ToString());
                    try { o["flow"] = MepConnectivity.Flow(c.Flow, true); } catch { }
                    break;
                case Domain.DomainPiping:
                    AddStr(o, "systemType", () => c.PipeSystemType.ToString());
                    try { o["flow"] = MepConnectivity.Flow(c.Flow, false); } catch { }
                    break;
            }

            // shape + size — what an adapter/reducer/end-cap fitting could be placed on.
            if (domain == Domain.DomainHvac || domain == Domain.DomainPiping || domain == Domain.DomainCableTrayConduit)
            {
                AddStr(o, "shape", () => c.Shape.ToString());
                MepConnectivity.AddSize(o, c);
            }

            // System membership is reported only for duct and pipe connectors; electrical
            // membership is reported through the circuit lookup below.
            if (domain == Domain.DomainHvac || domain == Domain.DomainPiping)
            {
                try
                {
                    if (c.MEPSystem is MEPSystem sys)
                    {
                        o["systemId"] = sys.Id.GetIdValue();
                        o["systemName"] = sys.Name;
                    }
                }
                catch { }
            }

            if (domain == Domain.DomainElectrical)
            {
                try
                {
                    // detect the circuit via the device connector's DIRECT connection
                    // to a circuit (c.AllRefs → connector.Owner).
                    ElectricalSystem es = FindConnectedElectricalSystem(c);
                    // A circuit object that is no longer valid is treated as no circuit, so
                    // isCircuited is false and no circuit keys follow.
                    bool circuited = es != null && ((Element)es).IsValidObject;
                    o["isCircuited"] = circuited;
                    if (circuited)
                    {
                        o["circuitId"] = ((Element)es).Id.GetIdValue();
                        AddStr(o, "circuitNumber", () => es.CircuitNumber);
                        // BaseEquipment is either the upstream panel or null.
                        // A null base equipment means the device is wired into a circuit
                        // but the circuit was never assigned to a panel.
                        Element panel = null;
                        try { panel = es.BaseEquipment; } catch { }
                        bool connectedToPanel = panel != null;
                        o["connectedToPanel"] = connectedToPanel;
                        // For a circuited connector, panelId and panelName are always present, as
                        // explicit JSON nulls when there is no panel, so callers can test the
                        // value rather than the key.
                        o["panelId"] = connectedToPanel ? panel.Id.GetIdValue() : JValue.CreateNull();
                        o["panelName"] = connectedToPanel ? SafeStr(() => es.PanelName) : JValue.CreateNull();
                        if (!connectedToPanel)
                            o["circuitNote"] = "This circuit is not fed by any panel — the device is wired but the circuit was never assigned. Assign it with edit_circuits op move { circuitId, panelId }.";
                        // Electrical values are converted from Revit internal units to volts,
                        // volt-amperes and amperes. AddNum drops NaN or infinite results.
                        AddNum(o, "voltage", () => UnitUtils.ConvertFromInternalUnits(es.Voltage, UnitTypeId.Volts));
                        AddNum(o, "apparentLoad", () => UnitUtils.ConvertFromInternalUnits(es.ApparentLoad, UnitTypeId.VoltAmperes));
                        AddNum(o, "apparentCurrent", () => UnitUtils.ConvertFromInternalUnits(es.ApparentCurrent, UnitTypeId.Amperes));
                    }
                }
                catch { }

                // fixture-side load source for this connector of the FamilyInstance owner.
                if (owner is FamilyInstance linkFixture)
                {
                    // connectorId and description are removed from the load source because the
                    // connector object already carries them.
                    var linkSrc = ElectricalLoadSource.ForConnector(linkFixture, c);
                    if (linkSrc != null)
                    {
                        linkSrc.Remove("connectorId");
                        linkSrc.Remove("description");
                        o["loadSource"] = linkSrc;
                    }
                }
            }

            // direction is the Z axis of the connector's coordinate system, while flowDirection
            // below is the Direction enum; the two are independent reads.
            try { if (c.Origin is XYZ origin) o["origin"] = McpGeom.Point(origin); } catch { }
            try { if (c.CoordinateSystem?.BasisZ is XYZ dir) o["direction"] = McpGeom.Direction(dir); } catch { }
            AddStr(o, "flowDirection", () => c.Direction.ToString());

            // Connected refs — what is downstream of this joint. Deduped by element id (the same
            // neighbour can be reachable through more than one connector); connectors skipped
            // (rather than reported) when a concurrent model change invalidates the walk mid-way.
            var connectedTo = new JArray();
            // The seen set ensures each neighbouring element appears once per connector, even when
            // it is reached through several references.
            var seen = new HashSet<long>();
            try
            {
                foreach (Connector other in c.AllRefs)
                {
                    try
                    {
                        Element ro = other.Owner;
                        if (ro == null || !ro.IsValidObject) continue;
                        if (ro is MEPSystem || ro is InsulationLiningBase) continue;   // not a neighbour element
                        long key = ro.Id.GetIdValue();
                        // References back to the connector's own element are skipped, so
                        // connectedTo lists only other elements.
                        if (key == owner.Id.GetIdValue() || !seen.Add(key)) continue;
                        var r = new JObject { ["elementId"] = key };
                        AddInt(r, "connectorId", () => other.Id);
                        AddStr(r, "category", () => ro.Category?.Name);
                        connectedTo.Add(r);
                    }
                    catch { }
                }
            }
            catch { }
            // connectedTo is always present, and is empty when there are no neighbours or the walk
            // failed.
            o["connectedTo"] = connectedTo;
            return o;
        }

        /// <summary>
        /// The ElectricalSystem a device connector is wired into, via the connector's DIRECT
        /// connection (<c>c.AllRefs</c>).
        /// </summary>
        internal static ElectricalSystem FindConnectedElectricalSystem(Connector c)
        {
            // Returns the first ElectricalSystem owning any connector this one references. Returns
            // null when none is found or the walk throws; a single reference that throws is
            // skipped.
            try
            {
                foreach (Connector other in c.AllRefs)
                {
                    try
                    {
                        if (other.Owner is ElectricalSystem es) return es;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // ---- helpers ----

        private static void AddInt(JObject o, string key, Func<long> f)
        { try { o[key] = f(); } catch { } }

        /// <summary>
        /// Like AddInt above, this writes the key only when the read succeeds, so an absent key
        /// means the property could not be read.
        /// </summary>
        private static void AddBool(JObject o, string key, Func<bool> f)
        { try { o[key] = f(); } catch { } }

        /// <summary>
        /// NaN and infinities are skipped because JSON has no representation for them.
        /// </summary>
        private static void AddNum(JObject o, string key, Func<double> f)
        {
            try
            {
                double v = f();
                if (!double.IsNaN(v) && !double.IsInfinity(v)) o[key] = v;
            }
            catch { }
        }

        /// <summary>
        /// Null or empty strings are omitted as well, so a missing key covers both an empty value
        /// and a failed read.
        /// </summary>
        private static void AddStr(JObject o, string key, Func<string> f)
        {
            try
            {
                string v = f();
                if (!string.IsNullOrEmpty(v)) o[key] = v;
            }
            catch { }
        }

        /// <summary>A string read that a concurrent model change can invalidate mid-way; empty on failure.</summary>
        private static JToken SafeStr(Func<string> f)
        { try { return f() ?? ""; } catch { return ""; } }
    }
}
