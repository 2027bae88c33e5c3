using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Plumbing shared by the wire creation tools: wiring-type parsing, wire-type resolution, endpoint and circuit
    /// resolution, and JSON reporting of wires.
    ///
    /// A Revit <see cref="Wire"/> is a connection between two MEP endpoints.
    /// </summary>
    internal static class WireToolsShared
    {
        /// <summary>
        /// Depth of the bulge of a drawn wire, as a fraction of the straight distance between its endpoints.
        /// </summary>
        public const double BulgeRatio = 0.15;

        /// <summary><c>WiringType</c> from its JSON spelling. A missing value is an arc.</summary>
        public static WiringType ReadWiringType(JObject args)
        {
            string name = args.Value<string>("wiringType");
            // An empty string counts as missing, the same as an absent key.
            if (string.IsNullOrEmpty(name)) return WiringType.Arc;

            // Matching ignores case and surrounding whitespace. The error message still echoes the
            // raw value as given.
            switch (name.Trim().ToLowerInvariant())
            {
                case "arc":
                    return WiringType.Arc;
                case "chamfer":
                    return WiringType.Chamfer;
                default:
                    throw new McpException(McpError.InvalidParams,
                        $"wiringType '{name}' is not valid. Use 'arc' or 'chamfer'.", null);
            }
        }

        /// <summary>JSON spelling of a <see cref="WiringType"/>.</summary>
        public static string Name(WiringType wt) => wt == WiringType.Chamfer ? "chamfer" : "arc";

        /// <summary>
        /// The plan view a wire is drawn into: a floor plan or a reflected ceiling plan.
        /// </summary>
        public static View ResolvePlanView(UIDocument uidoc, long? viewId)
        {
            View view = AnnotationShared.ResolveView(uidoc, viewId);
            // Both tests are needed. The view must be a ViewPlan and also of floor or ceiling
            // type, because other plan kinds derive from ViewPlan too.
            if (!(view is ViewPlan) || (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.CeilingPlan))
                throw new McpException(McpError.InvalidState,
                    $"View '{view.Name}' is a {view.ViewType}; wires can only be drawn in a floor plan or reflected " +
                    "ceiling plan. Pass the viewId of a plan view (list_views).",
                    new JObject { ["kind"] = "NotAPlanView", ["viewId"] = view.Id.GetIdValue() });

            return view;
        }

        /// <summary>
        /// The <see cref="WireType"/> to draw with: the caller's, or a sensible one.
        /// </summary>
        public static ElementId ResolveWireType(Document doc, long? wireTypeId,
            Autodesk.Revit.DB.Electrical.ElectricalSystem circuit)
        {
            // An explicit id that is not a WireType is rejected, not replaced by a fallback, so
            // the caller learns the id was wrong.
            if (wireTypeId.HasValue)
            {
                ElementId id = wireTypeId.Value.MakeElementId();
                if (!(doc.GetElement(id) is WireType))
                    throw new McpException(McpError.ElementNotFound,
                        $"wireTypeId {wireTypeId.Value} is not a WireType (got {AnnotationShared.Describe(doc, wireTypeId.Value)}).",
                        new JObject { ["kind"] = "NotAWireType" });
                return id;
            }

            // The circuit's own wire type first — a wire drawn between its devices should match them.
            try
            {
                Parameter p = circuit?.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM);
                ElementId id = p?.AsElementId();
                // The id is checked against the document as well, because the parameter can hold
                // an id that no longer resolves to a WireType.
                if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) is WireType)
                    return id;
            }
            catch
            {
                // fall through
            }

            // Fallback order: the caller's id, then the circuit's type, then the document default,
            // then any WireType found. Only when none exists does the call fail.
            try
            {
                ElementId id = doc.GetDefaultElementTypeId(ElementTypeGroup.WireType);
                if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) is WireType)
                    return id;
            }
            catch
            {
                // fall through
            }

            ElementId first = new FilteredElementCollector(doc).OfClass(typeof(WireType)).FirstElementId();
            if (first == null || first == ElementId.InvalidElementId)
                throw new McpException(McpError.InvalidState,
                    "The document has no wire types; one is needed to draw a wire.",
                    new JObject { ["kind"] = "NoWireType" });

            return first;
        }

        /// <summary>
        /// The electrical connectors of a <see cref="FamilyInstance"/> — where a wire may legally end on one.
        /// </summary>
        public static List<Connector> ElectricalConnectors(FamilyInstance fi)
        {
            var result = new List<Connector>();
            try
            {
                ConnectorManager cm = fi?.MEPModel?.ConnectorManager;
                if (cm == null) return result;

                // Each connector is read in its own try, so a single unreadable connector is
                // skipped without losing the rest.
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        if (c.Domain == Domain.DomainElectrical) result.Add(c);
                    }
                    catch
                    {
                        // skip an unreadable connector
                    }
                }
            }
            catch
            {
                // report what could be read
            }

            return result;
        }

        /// <summary>
        /// Every circuit an element carries, keyed by element id. Empty when it is not circuited.
        /// </summary>
        public static Dictionary<long, Autodesk.Revit.DB.Electrical.ElectricalSystem> CircuitsOf(FamilyInstance fi)
        {
            var result = new Dictionary<long, Autodesk.Revit.DB.Electrical.ElectricalSystem>();
            foreach (Connector c in ElectricalConnectors(fi))
            {
                Autodesk.Revit.DB.Electrical.ElectricalSystem es = GetConnectorsTool.FindConnectedElectricalSystem(c);
                // Keying by id collapses a circuit that reaches the device through several
                // connectors into one entry.
                if (es != null && es.IsValidObject) result[es.Id.GetIdValue()] = es;
            }

            return result;
        }

        /// <summary>
        /// The connector of <paramref name="fi"/> that serves <paramref name="circuit"/>, or <c>null</c> when the
        /// device does not carry that circuit. This is what lets a wire be drawn for one circuit between two devices
        /// that share several.
        /// </summary>
        public static Connector ConnectorOnCircuit(FamilyInstance fi, Autodesk.Revit.DB.Electrical.ElectricalSystem circuit)
        {
            foreach (Connector c in ElectricalConnectors(fi))
            {
                Autodesk.Revit.DB.Electrical.ElectricalSystem es = GetConnectorsTool.FindConnectedElectricalSystem(c);
                // Circuits are compared by id, not by reference, because two lookups may return
                // separate wrappers for the same element.
                if (es != null && es.Id == circuit.Id) return c;
            }

            return null;
        }

        /// <summary>
        /// The one circuit a device can be wired on when the caller named none. Zero or several is an error the
        /// caller must resolve — guessing which circuit to thread a wire into changes DorleRa's output.
        /// </summary>
        public static Autodesk.Revit.DB.Electrical.ElectricalSystem SingleCircuitOf(FamilyInstance fi, string role)
        {
            // Circuits whose BaseEquipment is this device are dropped first, so a panel is judged
            // only by the circuits that feed it.
            List<Autodesk.Revit.DB.Electrical.ElectricalSystem> served = CircuitsOf(fi).Values
                .Where(es => !IsFedBy(es, fi))
                .ToList();

            // Exactly one circuit is returned without asking. Zero is a state error, while several
            // is a parameter error, because a circuitId from the caller settles it.
            if (served.Count == 1) return served[0];

            long id = fi.Id.GetIdValue();
            if (served.Count == 0)
                throw new McpException(McpError.InvalidState,
                    $"{role} {id} ('{AnnotationShared.SafeName(fi)}') is not on any circuit. A wire takes its circuit " +
                    "from the devices it connects, so circuit the device first (edit_circuits ops create / add).",
                    new JObject { ["kind"] = "NotCircuited", ["elementId"] = id });

            throw new McpException(McpError.InvalidParams,
                $"{role} {id} ('{AnnotationShared.SafeName(fi)}') is on {served.Count} circuits; pass circuitId to say " +
                "which one to wire.",
                new JObject
                {
                    ["kind"] = "AmbiguousCircuit",
                    ["elementId"] = id,
                    ["circuitIds"] = McpJson.Ids(served.Select(es => es.Id.GetIdValue())),
                });
        }

        /// <summary>
        /// A circuit is listed on its own <c>BaseEquipment</c> as well as on its loads. Treating that as a load would
        /// have a panel "served" by its own circuit, so those are not counted as connection.
        /// </summary>
        public static bool IsFedBy(Autodesk.Revit.DB.Electrical.ElectricalSystem es, FamilyInstance fi)
        {
            try
            {
                // Any failure reading BaseEquipment is taken to mean "not fed", so the circuit
                // stays counted as a load.
                return es.BaseEquipment != null && es.BaseEquipment.Id == fi.Id;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Resolve <paramref name="circuitId"/> to an <see cref="Autodesk.Revit.DB.Electrical.ElectricalSystem"/>.</summary>
        public static Autodesk.Revit.DB.Electrical.ElectricalSystem ResolveCircuit(Document doc, long circuitId)
        {
            if (!(doc.GetElement(circuitId.MakeElementId()) is Autodesk.Revit.DB.Electrical.ElectricalSystem es))
                throw CircuitToolsShared.Fail(McpError.ElementNotFound, "NotACircuit",
                    $"circuitId {circuitId} is not an ElectricalSystem (got {AnnotationShared.Describe(doc, circuitId)}).");
            return es;
        }

        /// <summary>
        /// Resolve a device id to a live <see cref="FamilyInstance"/> the caller can wire to. A wire endpoint must be
        /// an element that HAS an electrical connector and is in this document.
        /// </summary>
        public static FamilyInstance ResolveDevice(Document doc, long id, string role)
        {
            Element e = doc.GetElement(id.MakeElementId());
            if (e == null)
                throw new McpException(McpError.ElementNotFound,
                    $"{role} {id} does not exist in the target document.",
                    new JObject { ["kind"] = "NotFound", ["elementId"] = id });

            // A FamilyInstance with no electrical connector is reported as ElementNotFound, the
            // same error class as an id that does not exist.
            if (!(e is FamilyInstance fi) || ElectricalConnectors(fi).Count == 0)
                throw new McpException(McpError.ElementNotFound,
                    $"{role} {id} ({AnnotationShared.Describe(doc, id)}) has no electrical connector, so no wire can " +
                    "connect to it.",
                    new JObject { ["kind"] = "NotAnElectricalDevice", ["elementId"] = id });

            return fi;
        }

        /// <summary>Every wire on <paramref name="circuit"/> owned by <paramref name="view"/>.</summary>
        public static List<Wire> CircuitWiresInView(Document doc, View view, Autodesk.Revit.DB.Electrical.ElectricalSystem circuit,
            WireCircuits wc)
        {
            var result = new List<Wire>();
            foreach (Wire w in new FilteredElementCollector(doc)
                         .OfClass(typeof(Wire))
                         .WherePasses(new ElementOwnerViewFilter(view.Id)))
            {
                if (wc.Carries(w, circuit.Id)) result.Add(w);
            }

            return result;
        }

        /// <summary>
        /// The wires in <paramref name="view"/> that directly connect devices <paramref name="a"/> and
        /// <paramref name="b"/> to each other.
        /// </summary>
        public static List<Wire> WiresBetweenInView(Document doc, View view, FamilyInstance a, FamilyInstance b)
        {
            return WiresBetween(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(Wire))
                    .WherePasses(new ElementOwnerViewFilter(view.Id))
                    .Cast<Wire>().ToList(),
                a, b);
        }

        /// <summary>Ids of the wires in <paramref name="view"/> before a change, for diffing after.</summary>
        public static HashSet<ElementId> WireIdsInView(Document doc, View view)
        {
            return new HashSet<ElementId>(new FilteredElementCollector(doc)
                .OfClass(typeof(Wire))
                .WherePasses(new ElementOwnerViewFilter(view.Id))
                .ToElementIds());
        }

        /// <summary>
        /// The two ends of a wire: the <see cref="FamilyInstance"/> each end connects to (where there is one) and the
        /// connector location.
        /// </summary>
        public static List<(FamilyInstance Owner, XYZ Point)> Ends(Wire w)
        {
            var ends = new List<(FamilyInstance, XYZ)>();
            try
            {
                foreach (Connector c in w.ConnectorManager.Connectors)
                {
                    FamilyInstance owner = null;
                    try
                    {
                        // The first FamilyInstance among the connector's references is taken as
                        // the owner. An end attached to nothing keeps owner null but is still
                        // listed.
                        foreach (Connector other in c.AllRefs)
                        {
                            if (other.Owner is FamilyInstance fi) { owner = fi; break; }
                        }
                    }
                    catch
                    {
                        // tolerate unreadable refs
                    }

                    XYZ p = null;
                    // A connector whose origin cannot be read is still kept as an end, with a null
                    // point, so the count of ends stays true.
                    try { p = c.Origin; } catch { }
                    ends.Add((owner, p));
                }
            }
            catch
            {
                // report what there is
            }

            return ends;
        }

        public static List<FamilyInstance> EndOwners(Wire w) => Ends(w).Select(e => e.Owner).ToList();

        /// <summary>The existing wires that directly connect both <paramref name="a"/> and <paramref name="b"/>.</summary>
        public static List<Wire> WiresBetween(List<Wire> circuitWires, FamilyInstance a, FamilyInstance b)
        {
            return circuitWires.Where(w =>
            {
                List<ElementId> owners = EndOwners(w)
                    .Where(o => o != null)
                    .Select(o => o.Id)
                    .ToList();

                // Null owners were removed first. When a equals b, a wire with that device at
                // either end matches.
                return owners.Contains(a.Id) && owners.Contains(b.Id);
            }).ToList();
        }

        /// <summary>
        /// True when exactly one end of a wire is on something other than a panel — a branch circuit's connection
        /// back to its panel.
        /// </summary>
        public static bool IsHomerun(Wire w) => IsHomerun(EndOwners(w));

        private static bool IsHomerun(IEnumerable<FamilyInstance> owners)
        {
            // Ends with no owning instance are ignored. One non-panel end counts as a homerun
            // whether the other end is a panel or has no owner, but two devices, or two panels, do
            // not.
            return owners.Count(o => o != null && !DistributionEquipment.IsPanel(o)) == 1;
        }

        /// <summary>The wires that are a homerun of <paramref name="device"/>.</summary>
        public static List<Wire> HomerunsFrom(List<Wire> circuitWires, FamilyInstance device)
        {
            return circuitWires.Where(w =>
            {
                List<FamilyInstance> owners = EndOwners(w);
                if (!owners.Any(o => o != null && o.Id == device.Id)) return false;

                // both ends are the device or a panel; a wire between two devices is not a homerun
                return owners.All(o => o == null || o.Id == device.Id || DistributionEquipment.IsPanel(o));
            }).ToList();
        }

        /// <summary>
        /// The polyline a wire is drawn along: [start], a point bulged to one side of the chord, [end]. The bulge is
        /// <see cref="BulgeRatio"/> of the chord length.
        /// </summary>
        public static List<XYZ> Vertices(XYZ start, XYZ end)
        {
            // The chord is taken in plan only, so a difference in elevation between the endpoints
            // neither adds bulge nor tilts it out of the plan.
            var chord = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            double length = chord.GetLength();
            // Endpoints closer than 1e-6 have no direction to bulge away from, and dividing by the
            // near-zero length would blow up; two vertices are returned instead of three.
            if (length < 1e-6) return new List<XYZ> { start, end };

            XYZ dir = chord / length;
            // Turning the chord direction 90° counterclockwise puts the bulge to the left when
            // walking from start to end, so swapping the endpoints moves the arc to the other
            // side.
            var perp = new XYZ(-dir.Y, dir.X, 0);
            // Example: start (0,0), end (10,0) gives length 10 and dir (1,0), so perp is (0,1) and
            // mid is (5,0) + (0,1.5) = (5,1.5). The mid point keeps the average elevation of the
            // endpoints.
            XYZ mid = (start + end) * 0.5 + perp * (length * BulgeRatio);

            return new List<XYZ> { start, mid, end };
        }

        /// <summary>The point with its elevation dropped to zero.</summary>
        public static XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, 0);

        /// <summary>A wire as JSON: identity, circuit, the two endpoints, and whether it is a homerun.</summary>
        public static JObject WireToJson(Wire w, WireCircuits wc)
        {
            var o = new JObject { ["wireId"] = w.Id.GetIdValue() };

            List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuits = wc.Of(w);
            // circuitId reports only the first circuit; circuitIds lists every circuit the wire
            // carries and is empty when there are none.
            o["circuitId"] = circuits.Count > 0 ? (JToken)circuits[0].Id.GetIdValue() : JValue.CreateNull();
            o["circuitIds"] = McpJson.Ids(circuits.Select(c => c.Id.GetIdValue()));

            try { o["wireTypeId"] = w.GetTypeId().GetIdValue(); }
            catch { /* keep null */ }

            try { o["wiringType"] = Name(w.WiringType); }
            catch { /* keep null */ }

            XYZ a = null, b = null;
            try
            {
                int count = w.NumberOfVertices;
                o["vertexCount"] = count;
                if (count > 0)
                {
                    a = w.GetVertex(0);
                    b = w.GetVertex(count - 1);
                }
            }
            catch
            {
                // keep null
            }

            if (a != null) o["startPoint"] = McpGeom.Point(a);
            if (b != null) o["endPoint"] = McpGeom.Point(b);

            List<(FamilyInstance Owner, XYZ Point)> ends = Ends(w);

            // Order the ends along the wire, so "fromElementId" is the end the polyline starts at.
            if (ends.Count == 2 && a != null && ends[0].Point != null && ends[1].Point != null &&
                ends[1].Point.DistanceTo(a) < ends[0].Point.DistanceTo(a))
            {
                ends.Reverse();
            }

            if (ends.Count > 0) o["fromElementId"] = IdOrNull(ends[0].Owner);
            if (ends.Count > 1) o["toElementId"] = IdOrNull(ends[1].Owner);
            o["isHomerun"] = IsHomerun(ends.Select(e => e.Owner));

            return o;
        }

        internal static JToken IdOrNull(FamilyInstance fi) => fi != null ? (JToken)fi.Id.GetIdValue() : JValue.CreateNull();

        /// <summary>
        /// What <see cref="RefreshDm"/> did, so a caller's report can say whether DorleRa's data was written.
        /// </summary>
        public enum DmRefresh { Refreshed, NothingWired, NotDmProject }

        /// <summary>
        /// Tell DorleRa the circuits under these wires have changed, so the wire data it writes onto the model
        /// reads correctly. Does nothing in a project DorleRa is not configured for.
        /// </summary>
        public static DmRefresh RefreshDm(UIDocument uidoc, IEnumerable<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuits)
        {
            // Invalid and null circuits are removed and duplicates by id are dropped, so each
            // circuit is refreshed once.
            Autodesk.Revit.DB.Electrical.ElectricalSystem[] live = circuits
                .Where(c => c != null && c.IsValidObject)
                .GroupBy(c => c.Id.GetIdValue())
                .Select(g => g.First())
                .ToArray();

            if (live.Length == 0) return DmRefresh.NothingWired;
            // The empty check comes first, so NothingWired is reported without touching DorleRa
            // configuration.
            if (!DocumentTarget.TryEnsureDmConfigured(uidoc)) return DmRefresh.NotDmProject;

            CircuitToolsShared.RefreshDmAfterCircuitChange(uidoc.Document, null, live);
            return DmRefresh.Refreshed;
        }

        /// <summary>
        /// Add the standard answer to what a wire tool changed in DorleRa's data. No recalculate is needed
        /// afterwards.
        /// </summary>
        public static void NoteDm(JObject result, DmRefresh refresh)
        {
            switch (refresh)
            {
                case DmRefresh.Refreshed:
                    result["dorleRaDataRefreshed"] =
                        "DorleRa's circuit data (wire callout, wire size, voltage drop, length) was written onto " +
                        "the new wires, so wire tags read correctly now — do NOT run recalculate for this change.";
                    break;
                case DmRefresh.NotDmProject:
                    result["dorleRaDataRefreshed"] =
                        "Not a DorleRa project, so no DorleRa data was written to the wires.";
                    break;
                default:
                    result["dorleRaDataRefreshed"] = "No wires were drawn, so no DorleRa data changed.";
                    break;
            }

            // recalculateNeeded is false in all three outcomes.
            result["recalculateNeeded"] = false;
        }

        // ---- impact and cross-references -----------------------------------------------------------------------

        public static Dictionary<long, HashSet<long>> Snapshot(IEnumerable<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuits)
        {
            // Duplicate circuits share one snapshot, taken from the first instance in each group.
            return circuits.GroupBy(c => c.Id.GetIdValue())
                .ToDictionary(g => g.Key,
                    g => CircuitToolsShared.MembershipSnapshot(g.First()));
        }

        public static List<JObject> MembershipChanges(Document doc, Dictionary<long, HashSet<long>> before)
        {
            var circuits = new List<JObject>();
            foreach (KeyValuePair<long, HashSet<long>> kv in before)
            {
                var es = doc.GetElement(kv.Key.MakeElementId()) as Autodesk.Revit.DB.Electrical.ElectricalSystem;
                // A circuit that is gone or invalid counts as having no members now, so every
                // member it had shows as lost.
                HashSet<long> now = es != null && es.IsValidObject
                    ? CircuitToolsShared.MembershipSnapshot(es)
                    : new HashSet<long>();

                var gained = now.Where(id => !kv.Value.Contains(id)).ToList();
                var lost = kv.Value.Where(id => !now.Contains(id)).ToList();
                // An unchanged circuit is skipped only when it still resolves. A deleted one is
                // always reported, even with no member changes.
                if (gained.Count == 0 && lost.Count == 0 && es != null) continue;

                circuits.Add(new JObject
                {
                    ["circuitId"] = kv.Key,
                    ["deleted"] = es == null || !es.IsValidObject,
                    ["gainedElementIds"] = McpJson.Ids(gained),
                    ["lostElementIds"] = McpJson.Ids(lost),
                });
            }

            return circuits;
        }

        /// <summary>
        /// Floor and reflected-ceiling plan views that show <paramref name="ids"/>, best first, at most
        /// <paramref name="max"/>.
        /// </summary>
        public static JArray ViewsShowing(Document doc, ICollection<ElementId> ids, ElementId excludeViewId, int max = 8)
        {
            var want = new HashSet<ElementId>(ids);
            // Limiting the per-view search to the devices' categories keeps the scan small. Ids
            // that resolve to no element add no category, and when none remain, no view is
            // suggested.
            List<ElementId> categories = ids
                .Select(id => doc.GetElement(id)?.Category?.Id)
                .Where(c => c != null)
                .Distinct()
                .ToList();

            // Device levels are used only to rank views, never to filter them out.
            var deviceLevels = new HashSet<ElementId>(ids
                .Select(id => ArgParse.ResolveLevel(doc, doc.GetElement(id))?.Id)
                .Where(l => l != null));

            var rows = new List<(ViewPlan View, int Shown)>();
            if (categories.Count > 0)
            {
                var filter = new ElementMulticategoryFilter(categories);
                foreach (ViewPlan v in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)))
                {
                    if (v.IsTemplate || v.Id == excludeViewId) continue;
                    if (v.ViewType != ViewType.FloorPlan && v.ViewType != ViewType.CeilingPlan) continue;

                    int shown = 0;
                    try
                    {
                        foreach (ElementId id in new FilteredElementCollector(doc, v.Id)
                                     .WherePasses(filter).ToElementIds())
                        {
                            if (want.Contains(id)) shown++;
                        }
                    }
                    catch
                    {
                        // A view that cannot be searched is left out rather than failing the whole
                        // suggestion.
                        continue;
                    }

                    if (shown > 0) rows.Add((v, shown));
                }
            }

            List<(ViewPlan View, int Shown)> top;
            using (var cmp = McpSort.New())
            {
                // Ranking order: views showing every device first, then views on a device's level,
                // then more devices shown, then by name.
                top = rows
                    .OrderByDescending(r => r.Shown == want.Count)
                    .ThenByDescending(r => OnLevel(r.View, deviceLevels))
                    .ThenByDescending(r => r.Shown)
                    .ThenBy(r => r.View.Name, cmp)
                    .Take(max)
                    .ToList();
            }

            return new JArray(top.Select(r => new JObject
            {
                ["viewId"] = r.View.Id.GetIdValue(),
                ["viewName"] = r.View.Name,
                ["viewType"] = r.View.ViewType.ToString(),
                ["levelName"] = SafeLevelName(r.View),
                ["shownCount"] = r.Shown,
                ["showsAll"] = r.Shown == want.Count,
                ["onDeviceLevel"] = OnLevel(r.View, deviceLevels),
            }).ToArray());
        }

        private static bool OnLevel(ViewPlan v, HashSet<ElementId> levels)
        {
            try { return v.GenLevel != null && levels.Contains(v.GenLevel.Id); }
            catch { return false; }
        }

        private static JToken SafeLevelName(ViewPlan v)
        {
            try { return v.GenLevel != null ? (JToken)v.GenLevel.Name : JValue.CreateNull(); }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>Plain-English pointer toward a view that would let the same wire be drawn.</summary>
        public static string SuggestText(JArray views)
        {
            if (views == null || views.Count == 0)
                return "No floor plan or reflected ceiling plan shows them — check the devices' level and the views' " +
                       "visibility settings.";

            // Only the top two views are named in the text; the full list goes in
            // viewsShowingDevices.
            IEnumerable<string> names = views.Take(2).Select(v =>
                $"'{v["viewName"]}' ({v["viewType"]}, viewId {v["viewId"]})");

            return "Views that do show them: " + string.Join(" or ", names) + " — see viewsShowingDevices.";
        }

        /// <summary>A mis-targeted wire as an <see cref="McpException"/>, with the views that do show the devices.</summary>
        public static McpException NotVisible(Document doc, View view, IEnumerable<long> ids)
        {
            // Duplicate ids are removed so showsAll compares against distinct devices.
            List<long> list = ids.Distinct().ToList();
            // The view being drawn into is excluded, since it has already been shown to fail.
            JArray views = ViewsShowing(doc, list.Select(i => i.MakeElementId()).ToList(), view.Id, 8);

            return new McpException(McpError.InvalidState,
                $"Device(s) [{string.Join(",", list)}] are not shown in view '{view.Name}' ({view.ViewType}), so a wire " +
                "drawn there would connect to devices that view does not display. " + SuggestText(views),
                new JObject
                {
                    ["kind"] = "NotVisibleInView",
                    ["viewId"] = view.Id.GetIdValue(),
                    ["elementIds"] = McpJson.Ids(list),
                    ["viewsShowingDevices"] = views,
                });
        }
    }
}
