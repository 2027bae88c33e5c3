/*
 * Replaces the one-line-diagram feeder of a circuit on a Revit view with a newly drawn one, routed
 * either by the drawing engine or along a caller-given XY centerline. ExecuteAsync checks the
 * arguments before touching the model, then runs Reroute on the Revit thread inside
 * OneLineEditShared.Write. Reroute checks that the old feeder is a single chain with both end
 * symbols on the view, and that an explicit path fits the connections. It then records each old
 * graphic and label by its distance from the upstream end, draws the new feeder and deletes the
 * old one. Finally it re-places graphics, then labels, at those distances and returns a JSON
 * summary of old and new ids.
 */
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
    // Change how a drawn feeder routes without losing what was put on it:
    //  - path "auto": keep both ends and let the engine pick a new route;
    //  - an explicit centerline path: the feeder follows it and must end at the downstream symbol's
    //    feeder connection;
    //  - keepGraphics: save the feeder's graphics (file/type/group/side and the distance from the
    //    upstream end), draw the new feeder, delete the old one, and put each old graphic back at
    //    that distance on the new route. An old graphic that does not fit the new route throws and
    //    rolls everything back;
    //  - keepLabels: each label comes back on the matching new segment, its offset turned with the
    //    segment and its orientation kept;
    //  - else no labels (they are deleted with the old feeders).
    internal static class RerouteFeederTool
    {
        /// <summary>
        /// Reads and checks the arguments without touching the document: circuitId is required,
        /// connectionNumber defaults to 1, and keepGraphics and keepLabels default to true. path is
        /// either the word "auto" or at least two points.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long circuitId = args?.Value<long?>("circuitId")
                ?? throw new McpException(McpException.InvalidParams, "circuitId is required (describe_one_line_view feeders[].circuitId).");
            int connectionNumber = args.Value<int?>("connectionNumber") ?? 1;
            if (connectionNumber != 1 && connectionNumber != 2)
                throw new McpException(McpException.InvalidParams, "connectionNumber is 1 or 2 (2 is the second feed of double-fed equipment).");
            JToken pathArg = args["path"] ?? throw new McpException(McpException.InvalidParams,
                "path is required: an array of {x,y} points (in the document's length unit) from the upstream connection to the downstream one, or \"auto\".");
            // A path sent as a JSON string that starts with "[" is parsed into a real array first,
            // so both forms reach the same checks below; malformed text throws from JArray.Parse.
            if (pathArg.Type == JTokenType.String && ((string)pathArg).TrimStart().StartsWith("["))
                pathArg = JArray.Parse((string)pathArg);
            bool auto = pathArg.Type == JTokenType.String
                && string.Equals(((string)pathArg).Trim(), "auto", StringComparison.OrdinalIgnoreCase);
            List<XYZ> points = null;
            if (!auto)
            {
                if (!(pathArg is JArray pathArray))
                    throw new McpException(McpException.InvalidParams, "path must be an array of {x,y} points or the string \"auto\".");
                // Each point is flattened to Z = 0, so any Z that ReadPoint returns is discarded
                // and all later distance checks are purely in plan.
                points = pathArray.Select((p, i) => ArgParse.ReadPoint(p, $"path[{i}]")).Select(p => new XYZ(p.X, p.Y, 0)).ToList();
                if (points.Count < 2)
                    throw new McpException(McpException.InvalidParams, "path needs at least 2 points (the upstream connection and the downstream one).");
                // Consecutive points closer than 0.001 are rejected; for example (0,0) followed by
                // (0,0.0005) fails at path[1] with kind ZeroLengthLeg.
                for (int i = 1; i < points.Count; i++)
                    if (points[i].DistanceTo(points[i - 1]) < 0.001)
                        throw new McpException(McpException.InvalidParams, $"path[{i}] repeats path[{i - 1}]; every leg needs a length.",
                            new JObject { ["kind"] = "ZeroLengthLeg" });
            }
            bool keepGraphics = args.Value<bool?>("keepGraphics") ?? true;
            bool keepLabels = args.Value<bool?>("keepLabels") ?? true;
            // Everything below runs on the Revit thread, after the document, view and circuit have
            // been resolved from the same args.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                View view = OneLineViewShared.ResolveView(doc, args, true);
                // The id must resolve to an ElectricalSystem; a missing element or any other
                // element type gives NotFound.
                ElectricalSystem circuit = (doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem)
                    ?? throw new McpException(McpErrorCodes.NotFound, $"circuitId {circuitId} is not a circuit.",
                        new JObject { ["kind"] = "NotFound" });

                // Reroute runs inside this wrapper under the named edit, so any exception thrown
                // from Reroute ends the whole edit.
                return OneLineEditShared.Write(uidoc, "Redraw Feeder (MCP)", () =>
                    Reroute(doc, view, circuit, connectionNumber, points, keepGraphics, keepLabels));
            });
        }

        // ----------------------------------------------------------------- Revit-thread body

        private static JObject Reroute(Document doc, View view, ElectricalSystem circuit, int connectionNumber,
            List<XYZ> points, bool keepGraphics, bool keepLabels)
        {
            // Old feeders are the circuit's segments on this view whose classified connection
            // number matches the request; invalid segments and ones Classify cannot place are
            // dropped.
            List<FamilyInstance> oldFeeders = OneLineDiagram.FeederFromCircuit(circuit, view.Id)
                .Where(s => s is { IsValidObject: true }
                    && OneLineViewShared.Classify(s) is { } item
                    && OneLineViewShared.ConnectionNumber(item) == connectionNumber)
                .ToList();
            if (oldFeeders.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"Circuit {circuit.Id.GetIdValue()} (connection {connectionNumber}) has no feeder drawn on view {view.Id.GetIdValue()}. " +
                    "Draw it with edit_one_line op redraw_feeders on either end's symbol.",
                    new JObject { ["kind"] = "FeederNotDrawn" });
            // Only a circuit drawn to a single symbol is handled; two or more devices on the
            // circuit in this view are refused.
            if (OneLineDiagram.GetDevicesOnCircuitInOneLine(circuit, view.Id).Count > 1)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"Circuit {circuit.Id.GetIdValue()} runs to more than one symbol on this view; rerouting one branch of it is not supported (the desktop asks which segments to replace).",
                    new JObject { ["kind"] = "MultipleDevicesOnCircuit" });

            // The path is walked from the first old segment; it must be an unbranched chain
            // because graphics and labels are located by distance along it.
            OneLineFeederPath oldPath = OneLineFeederPath.Of(oldFeeders[0]);
            if (!oldPath.IsChain)
                throw new McpException(McpErrorCodes.StateConflict,
                    "The feeder branches or is broken, so its graphics cannot be located by distance. Delete it (edit_one_line op remove_feeder) and draw it again (op redraw_feeders).",
                    new JObject { ["kind"] = "FeederNotAChain" });

            // The upstream symbol comes from the circuit's base equipment, and the downstream one
            // from the first segment's idDeviceDownstream info; either missing, or not drawn on
            // this view, stops the reroute.
            FamilyInstance upstreamPanel = circuit.BaseEquipment;
            FamilyInstance fromDevice = upstreamPanel != null ? OneLineDiagram.DeviceFromModel(upstreamPanel, view.Id) : null;
            ElementId downstreamId = OneLineViewShared.IdOrNull(oldPath.Segments[0].Info, "idDeviceDownstream");
            FamilyInstance toDevice = (downstreamId == null ? null : doc.GetElement(downstreamId) as FamilyInstance)
                is { } dsFi ? OneLineDiagram.DeviceFromModel(dsFi, view.Id) : null;
            if (fromDevice == null || toDevice == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"The feeder's {(fromDevice == null ? "upstream" : "downstream")} equipment is not on this view, so there is nothing to route " +
                    $"{(fromDevice == null ? "from" : "to")}.",
                    new JObject { ["kind"] = fromDevice == null ? "UpstreamNotOnView" : "DownstreamNotOnView" });

            // circuits that run in parallel with this one from the same panel into the same symbol
            var siblings = new List<long>();
            // siblingFeeders gets the last feeder of every other circuit into the downstream
            // symbol, whatever its source; siblings keeps only the circuit ids whose feeder also
            // comes from this circuit's panel.
            var siblingFeeders = new List<FamilyInstance>();
            // Walks every circuit id stored in the downstream symbol's Circuit info, skipping this
            // circuit and circuits with no last feeder found.
            foreach (ElementId cid in OneLineViewShared.IdList(ElementInfo.GetElementInfoReadOnly(toDevice), "Circuit"))
            {
                if (cid == circuit.Id)
                    continue;
                FamilyInstance fi = OneLineDiagram.FindLastFeeder(
                    OneLineDiagram.FeederFromDeviceOneLine(toDevice, cid), toDevice, cid);
                if (fi == null)
                    continue;
                siblingFeeders.Add(fi);
                if (upstreamPanel != null
                    && OneLineViewShared.IdOrNull(ElementInfo.GetElementInfoReadOnly(fi), "idPanelUpstream") == upstreamPanel.Id)
                    siblings.Add(cid.GetIdValue());
            }

            // the new route must end at the downstream symbol's connection
            if (points != null)
            {
                // An explicit path is refused when a parallel sibling exists; the error lists the
                // sibling circuit ids.
                if (siblings.Count != 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"This feeder runs in parallel with circuit(s) {string.Join(", ", siblings)} from the same panel into the same symbol; " +
                        "the engine lays parallel feeders out itself and ignores a given path. Use path \"auto\".",
                        new JObject
                        {
                            ["kind"] = "ParallelFeederPathIgnored",
                            ["siblingCircuitIds"] = new JArray(siblings.Cast<object>().ToArray())
                        });
                // The end check applies only when a connection point was found; the path's last
                // point must lie within 0.01 of it in XY.
                XYZ end = OneLineDiagram.GetDefaultFeederEnd(
                    toDevice, circuit, out _, out _, out string endMessage);
                if (endMessage != OneLineDiagram.Connection_FromNotFound && end != null
                    && points.Last().DistanceTo(new XYZ(end.X, end.Y, 0)) > 0.01)
                    throw new McpException(McpException.InvalidParams,
                        $"path must end at the downstream symbol's feeder connection ({McpUnits.Inv(McpGeom.Len(end.X))}, {McpUnits.Inv(McpGeom.Len(end.Y))}); " +
                        $"it ends at ({McpUnits.Inv(McpGeom.Len(points.Last().X))}, {McpUnits.Inv(McpGeom.Len(points.Last().Y))}). describe_one_line_view includeConnections:true lists the connection points.",
                        new JObject { ["kind"] = "PathEndNotAtConnection", ["expectedEnd"] = McpGeom.Point2D(end) });
                // A sibling feeder with either end point within 0.01 of the path's last point
                // blocks an explicit path; siblings whose points cannot be read are ignored.
                if (siblingFeeders.Any(o => OneLineDiagram.GetFeederPoints(o, out XYZ ds, out XYZ df)
                    && (ds.DistanceTo(points.Last()) < 0.01 || df.DistanceTo(points.Last()) < 0.01)))
                    throw new McpException(McpErrorCodes.StateConflict,
                        "Another feeder already ends at that connection point; the engine offsets this one itself and would add a leg to the given path. Use path \"auto\".",
                        new JObject { ["kind"] = "SharedEndPoint" });
                // the route must begin on the upstream symbol
                if (OneLineViewShared.BoxWithLabels(fromDevice, view) is { } box
                    && (points[0].X < box.Min.X - 0.1 || points[0].X > box.Max.X + 0.1
                        || points[0].Y < box.Min.Y - 0.1 || points[0].Y > box.Max.Y + 0.1))
                    throw new McpException(McpException.InvalidParams,
                        $"path must start on the upstream symbol (its connection or bus — describe_one_line_view includeConnections:true); " +
                        $"({McpUnits.Inv(McpGeom.Len(points[0].X))}, {McpUnits.Inv(McpGeom.Len(points[0].Y))}) is outside it.",
                        new JObject { ["kind"] = "PathStartNotAtUpstream", ["upstreamBox"] = OneLineViewShared.Box2D(box) });
                // the first leg must have room for the OCP
                if (upstreamPanel != null && !OneLineDiagram.IsOCPNone(circuit, upstreamPanel))
                {
                    // The minimum first-leg length is the OCP symbol's default length on this
                    // view; if the OCP symbol cannot be loaded the length is 0 and the check is
                    // skipped. For example, with an OCP length of 0.5, a first leg of 0.4 fails
                    // with FirstLegTooShort.
                    OneLineDiagram.GetOCPFamilyAndType(circuit, out string ocpFamily, out string ocpType);
                    OneLineDiagram.LoadFeederSegmentGraphic(ocpFamily, ocpType, doc,
                        out FamilySymbol ocpFs, out _, false);
                    double ocpDefault = ocpFs == null ? 0 : OneLineDiagram.GetOCPLength(ocpFs, view);
                    if (ocpDefault > 0 && points[0].DistanceTo(points[1]) < ocpDefault - 0.001)
                        throw new McpException(McpException.InvalidParams,
                            $"The first leg of path carries the OCP ({ocpFamily}) and must be at least {McpGeom.LenText(ocpDefault)} long; it is {McpGeom.LenText(points[0].DistanceTo(points[1]))}.",
                            new JObject
                            {
                                ["kind"] = "FirstLegTooShort",
                                ["minimumLength"] = McpGeom.Len(ocpDefault)
                            });
                }
            }

            // ------------------- save the old graphics and labels ---------------------

            var oldGraphics = new List<OldGraphic>();
            // Labels are recorded for every segment, including OCP and plain line segments, with
            // the segment kind kept so each one can be matched to a new host later.
            var oldLabels = new List<OldLabel>();
            foreach (OneLineFeederPath.Seg seg in oldPath.Segments)
            {
                // OCP segments are not recorded as graphics, so this code never re-places them. A
                // graphic without a stored distance defaults to its segment midpoint:
                // StartDistance 2 and Length 3 give 3.5. Side stores whether the symbol faces the
                // flipped side along the path.
                if (seg.HasGraphic && !seg.IsOcp)
                    oldGraphics.Add(new OldGraphic
                    {
                        SegmentId = seg.Fi.Id.GetIdValue(),
                        IsId = seg.IsId,
                        Fs = seg.Fi.Symbol,
                        File = seg.Info.GetString("Graphic_File"),
                        GroupId = seg.Info.GetInt("Graphic_GroupId"),
                        Distance = seg.GraphicDistance ?? seg.StartDistance + seg.Length / 2,
                        Family = OneLineViewShared.FamilyName(seg.Fi),
                        Type = OneLineViewShared.TypeName(seg.Fi),
                        Side = (seg.Fi.Mirrored != seg.Reversed)
                    });
                // Each tag that depends on the segment is recorded with its type, head, leader,
                // orientation and OCP flag; dependents that are not IndependentTag are skipped.
                foreach (ElementId tagId in seg.Fi.GetDependentElements(
                    new ElementClassFilter(typeof(IndependentTag))))
                {
                    if (!(doc.GetElement(tagId) is IndependentTag tag))
                        continue;
                    var label = new OldLabel
                    {
                        LabelId = tagId.GetIdValue(),
                        HostId = seg.Fi.Id.GetIdValue(),
                        TypeId = tag.GetTypeId(),
                        Head = tag.TagHeadPosition,
                        OcpLabel = ElementInfo.GetElementInfoReadOnly(tag).GetBool("bOCPLabel"),
                        HostKind = seg.Kind,
                        Dir = seg.Dir,
                        HasLeader = tag.HasLeader,
                        Orientation = tag.TagOrientation
                    };
                    // A label on a graphic takes the graphic's distance. Otherwise the head is
                    // projected onto the segment and clamped to it: with StartDistance 4,
                    // EndDistance 10 and a projection of 7.5, 11.5 is clamped to 10.
                    if (seg.HasGraphic)
                        label.Distance = seg.GraphicDistance ?? seg.StartDistance + seg.Length / 2;
                    else
                        // keep it on the host segment
                        label.Distance = Math.Max(seg.StartDistance, Math.Min(seg.EndDistance,
                            seg.StartDistance + (tag.TagHeadPosition - seg.Start).DotProduct(seg.Dir)));
                    // Anchor is the point on the old segment at the label's distance; the
                    // head-minus-anchor offset is what gets rotated onto the new segment.
                    label.Anchor = seg.Start + seg.Dir * (label.Distance - seg.StartDistance);
                    oldLabels.Add(label);
                }
            }
            // Old ids are captured before deletion, because the elements are no longer valid after
            // it.
            var oldIds = oldPath.Segments.Select(s => s.Fi.Id.GetIdValue()).ToList();
            // The tag symbol handed to the engine is taken from the first plain (non-graphic)
            // segment, or null when every segment carries a graphic.
            FamilySymbol tagSymbol = oldPath.Segments.Where(s => !s.HasGraphic).Select(s => s.Fi.Symbol).FirstOrDefault();

            // ----------------------------------------- draw the new feeders ------------------

            OneLineDiagram.InsertFeederReturn newReturn = OneLineDiagram.InsertFeeder(fromDevice, toDevice, false, circuit,
                points == null ? oldPath.Segments[0].Start : null,
                tagSymbol, false, false, false, view,
                OneLineDiagram.FindEquipmentDetailItems(view), null, null, false, points);
            // In auto mode the engine receives the old first segment's start and no points; in
            // path mode it receives the points. Null or invalid returned segments are filtered
            // out.
            List<FamilyInstance> newSegments = newReturn?.segments?.Where(s => s is { IsValidObject: true }).ToList();
            // This check comes before any deletion, so a failed draw leaves the old feeder in
            // place.
            if (newSegments == null || newSegments.Count == 0)
                throw new McpException(McpErrorCodes.ServerError,
                    "The feeder could not be drawn (the engine found no route or connection); nothing was changed.",
                    new JObject { ["kind"] = "DrawFailed" });
            // Old feeders are filtered again because some may have become invalid while the new
            // feeder was drawn; the rest are deleted only once the new feeder exists.
            oldFeeders = oldFeeders.Where(s => s.IsValidObject).ToList();
            if (oldFeeders.Count > 0)
                OneLineEditShared.DeleteFeeders(doc, oldFeeders);

            // ------------------------------------- put the old graphics back on the new route ----

            var replacedGraphics = new JArray();
            var notReplacedGraphics = new JArray();
            // newer is the new feeder's path; it is rebuilt repeatedly below because each
            // placement splits or replaces segments.
            OneLineFeederPath newer = OneLineFeederPath.Of(newSegments[0]);
            // Maps each old graphic segment id to the id of the element placed for it; label
            // restoration uses it to find new hosts for segmentGraphic labels.
            var newByOld = new Dictionary<long, long>();
            if (keepGraphics)
            {
                // The feeder ID graphic is placed first, then the other graphics by increasing
                // distance from the upstream end.
                List<OldGraphic> ordered = oldGraphics.OrderBy(g => g.IsId ? 0 : 1).ThenBy(g => g.Distance).ToList();
                foreach (OldGraphic graphic in ordered)
                {
                    string graphicName = $"{graphic.Family} : {graphic.Type} (segment {graphic.SegmentId}) at {McpGeom.LenText(graphic.Distance)}";
                    try
                    {
                        // The path is rebuilt from the first still-valid segment, falling back to
                        // the previous first segment, so each placement sees the splits made by
                        // earlier ones.
                        newer = OneLineFeederPath.Of(newSegments.FirstOrDefault(s => s is { IsValidObject: true }) ?? newer.Segments[0].Fi);
                        // A 0.001 tolerance lets a graphic at the very end still fit; for example,
                        // a distance of 12 on a new feeder 9 long throws GraphicDoesNotFit.
                        if (graphic.Distance > newer.Length + 0.001)
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"{graphicName} does not fit: the new feeder is only {McpGeom.LenText(newer.Length)} long.",
                                new JObject { ["kind"] = "GraphicDoesNotFit" });
                        FamilyInstance placed;
                        // The ID graphic is moved rather than added; if the new route has no ID
                        // segment it is skipped, left out of newByOld, and later reported with a
                        // null segmentId.
                        if (graphic.IsId)
                        {
                            var onNew = newer.Segments.FirstOrDefault(s => s.IsId);
                            if (onNew == null)
                                continue;
                            placed = EditFeederGraphicsTool.MoveTo(newer, onNew.Fi, graphic.Distance, graphicName).Item1;
                        }
                        else
                        {
                            FamilySymbol loaded = null;
                            // The family is reloaded from its recorded file when one is known;
                            // otherwise loaded stays null and AddAt works from the saved symbol.
                            if (!string.IsNullOrEmpty(graphic.File))
                                OneLineDiagram.LoadFeederSegmentGraphic(graphic.File, graphic.Type, doc, out _, out loaded, false);
                            placed = EditFeederGraphicsTool.AddAt(newer, graphic.Distance, graphic.Fs, loaded,
                                graphic.File, graphic.GroupId, "add", graphicName).Item1;
                        }
                        // face the same side as the old one
                        var newSeg = OneLineFeederPath.Of(placed).Find(placed.Id);
                        // Recomputes the same Mirrored-versus-Reversed test as OldGraphic.Side and
                        // flips the new symbol only when it differs from the old one.
                        if (newSeg != null && (placed.Mirrored != newSeg.Reversed) != graphic.Side)
                        {
                            // The flip and vertical fix run in their own transaction, committed
                            // before the next graphic is placed.
                            using var flipTx = new Transaction(doc, "Graphic flip");
                            flipTx.Start();
                            OneLineDiagram.OCPFlipSymbol(ref placed, true);
                            OneLineDiagram.SetVertical(placed, flipTx);
                            OneLineEditShared.Commit(flipTx);
                        }
                        newByOld[graphic.SegmentId] = placed.Id.GetIdValue();
                        // The placed element joins newSegments, so the next path rebuild and the
                        // final path include it.
                        newSegments.Add(placed);
                    }
                    catch (McpException e) when ((string)(e.ErrorData as JObject)?["kind"] == "GraphicDoesNotFit")
                    {
                        // Only GraphicDoesNotFit is caught here; any other exception passes
                        // straight out. The failing graphic is recorded and rethrown as
                        // GraphicsDoNotFit, which ends the whole reroute.
                        notReplacedGraphics.Add(new JObject
                        {
                            ["oldSegmentId"] = graphic.SegmentId,
                            ["family"] = graphic.Family,
                            ["type"] = graphic.Type,
                            ["distance"] = McpGeom.Len(graphic.Distance),
                            ["reason"] = e.Message.Replace(" Nothing was changed.", "")
                        });
                        // Lists the graphics after the failing one in placement order; with four
                        // ordered graphics and the second failing, two are reported as not tried.
                        object[] notTried = ordered.Skip(ordered.IndexOf(graphic) + 1)
                            .Select(o => (object)new JObject
                            {
                                ["oldSegmentId"] = o.SegmentId, ["family"] = o.Family, ["type"] = o.Type,
                                ["distance"] = McpGeom.Len(o.Distance)
                            }).ToArray();
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Refused: {graphicName} would not fit on the new route at the same distance from the upstream end; nothing was changed."
                            + (notTried.Length > 0 ? $" {notTried.Length} later graphic(s) were not tried (notTried)." : "")
                            + " Choose a route with room for it, move or remove it first (edit_feeder_graphics), or pass keepGraphics:false.",
                            new JObject { ["kind"] = "GraphicsDoNotFit", ["graphics"] = notReplacedGraphics, ["notTried"] = new JArray(notTried) });
                    }
                }
            }

            // Rebuilt after all placements, so label hosts are chosen from the final segments.
            newer = OneLineFeederPath.Of(newSegments.First(s => s is { IsValidObject: true }));
            // Every old graphic is reported; segmentId is null when it was not placed, for example
            // with keepGraphics false or no ID segment on the new route.
            foreach (OldGraphic graphic in oldGraphics)
                replacedGraphics.Add(new JObject
                {
                    ["oldSegmentId"] = graphic.SegmentId,
                    ["segmentId"] = newByOld.TryGetValue(graphic.SegmentId, out long newSegmentId) ? (JToken)newSegmentId : JValue.CreateNull(),
                    ["kind"] = graphic.IsId ? "feederId" : "segmentGraphic",
                    ["family"] = graphic.Family,
                    ["type"] = graphic.Type,
                    ["distance"] = McpGeom.Len(graphic.Distance)
                });

            // ------------------------------------------------- put the labels back again -------

            var replacedLabels = new JArray();
            var notReplacedLabelIds = new List<long>();
            if (keepLabels)
            {
                // All label deletions and re-creations happen in one transaction, committed after
                // the loop.
                using (var tx = new Transaction(doc, "Restore feeder labels"))
                {
                    tx.Start();
                    // Tags already on the new segments are deleted first, so only the restored
                    // labels remain on the new feeder.
                    foreach (OneLineFeederPath.Seg seg in newer.Segments)
                        foreach (ElementId tagId in seg.Fi.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                            doc.Delete(tagId);
                    foreach (OldLabel label in oldLabels)
                    {
                        OneLineFeederPath.Seg onto = null;
                        // OCP and ID labels go to the matching kind of new segment, and graphic
                        // labels follow newByOld. Line labels, and graphic labels whose graphic
                        // was not placed, start with no host.
                        if (label.HostKind == "ocp")
                            onto = newer.Segments.FirstOrDefault(s => s.IsOcp);
                        else if (label.HostKind == "feederId")
                            onto = newer.Segments.FirstOrDefault(s => s.IsId);
                        else if (label.HostKind == "segmentGraphic" && newByOld.TryGetValue(label.HostId, out long replacedSegmentId))
                            onto = newer.Find(replacedSegmentId.MakeElementId());
                        // An OCP label whose host is missing or carries no graphic is not
                        // recreated and is reported among the deleted label ids.
                        if (label.OcpLabel && label.HostKind != "line" && (onto == null || !onto.HasGraphic))
                        {
                            notReplacedLabelIds.Add(label.LabelId); // an OCP label whose graphic is gone is not redrawn
                            continue;
                        }
                        // The saved distance is capped at the new length; for example, 12 on a
                        // 9-long route becomes 9.
                        double graphicDistance = Math.Min(label.Distance, newer.Length); // clamped to the new route
                        // A graphic host pins the label to its graphic's distance. Otherwise the
                        // host is the segment at that distance, or the last segment if none is
                        // found.
                        if (onto is { HasGraphic: true } )
                            graphicDistance = onto.GraphicDistance ?? graphicDistance;
                        else
                            onto = onto ?? newer.At(graphicDistance) ?? newer.Segments.Last();
                        // The anchor is clamped to the host segment, so a distance outside it
                        // lands on the nearer end.
                        XYZ anchor = onto.Start + onto.Dir * Math.Max(0, Math.Min(onto.Length, graphicDistance - onto.StartDistance));
                        // Atan2 returns radians, so this angle is in radians despite the
                        // variable's name. Old direction (1,0) and new direction (0,1) give π/2.
                        double degrees = Math.Atan2(onto.Dir.Y, onto.Dir.X) - Math.Atan2(label.Dir.Y, label.Dir.X);
                        XYZ offset = label.Head - label.Anchor;
                        // Standard 2D rotation of the old head offset: with an angle of π/2, an
                        // offset of (0,2) becomes (-2,0).
                        var rotated = new XYZ(offset.X * Math.Cos(degrees) - offset.Y * Math.Sin(degrees),
                            offset.X * Math.Sin(degrees) + offset.Y * Math.Cos(degrees), 0);
                        // The new head is the new anchor plus the rotated offset; it keeps the old
                        // head's Z.
                        IndependentTag created = OneLineDiagram.CreateTag(doc, view.Id, onto.Fi, label.TypeId,
                            new XYZ(anchor.X + rotated.X, anchor.Y + rotated.Y, label.Head.Z), null);
                        // The OCP flag is written to the new tag's info, so the new label is
                        // treated as an OCP label like the old one.
                        if (created != null && label.OcpLabel)
                        {
                            DMElementInfo info = ElementInfo.GetOneLineLabelInfo(created);
                            info.SetBool("bOCPLabel", true);
                            info.SaveDuringTransaction();
                        }
                        // Converts the angle to degrees in the range -180 to 180, rounded to 0.1.
                        // For example, -3π/2 gives -270, then 270 after adding 540 and taking mod
                        // 360, then 90.
                        double rotatedDegrees = Math.Round(((degrees * 180 / Math.PI % 360) + 540) % 360 - 180, 1);
                        if (created != null)
                        {
                            TagOrientation orientation = label.Orientation;
                            // A turn within 1 degree of ±90 swaps Horizontal and Vertical, so the
                            // label keeps its look relative to the segment; other orientations are
                            // kept as they are.
                            bool turned = Math.Abs(Math.Abs(rotatedDegrees) - 90) < 1;
                            if (turned && orientation == TagOrientation.Horizontal) orientation = TagOrientation.Vertical;
                            else if (turned && orientation == TagOrientation.Vertical) orientation = TagOrientation.Horizontal;
                            if (created.TagOrientation != orientation)
                            {
                                // The head is read before the orientation change and written back
                                // after, so the tag stays where it was placed.
                                var head = created.TagHeadPosition;
                                created.TagOrientation = orientation;
                                created.TagHeadPosition = head;
                            }
                        }
                        // leaderDropped only reports that the old tag had a leader; no leader is
                        // set on the new tag here.
                        replacedLabels.Add(new JObject
                        {
                            ["oldLabelId"] = label.LabelId,
                            ["labelId"] = created == null ? JValue.CreateNull() : (JToken)created.Id.GetIdValue(),
                            ["hostId"] = onto.Fi.Id.GetIdValue(),
                            ["rotatedDegrees"] = rotatedDegrees == -180 ? 180 : rotatedDegrees,
                            ["leaderDropped"] = label.HasLeader
                        });
                    }
                    OneLineEditShared.Commit(tx);
                }
            }
            else
                notReplacedLabelIds = oldLabels.Select(l => l.LabelId).ToList();

            // Rebuilt from the first segment after the label edits, so the returned ids and JSON
            // describe the final feeder.
            newer = OneLineFeederPath.Of(newer.Segments[0].Fi);
            var siblingIds = new JArray();
            // An explicit path with siblings has already thrown, so only auto mode can report
            // sibling circuits here.
            foreach (long sibling in siblings)
                siblingIds.Add(sibling);
            return new JObject
            {
                ["circuitId"] = circuit.Id.GetIdValue(),
                ["connectionNumber"] = connectionNumber,
                ["viewId"] = view.Id.GetIdValue(),
                ["mode"] = points == null ? "auto" : "path",
                ["oldSegmentIds"] = McpJson.Ids(oldIds),
                ["segmentIds"] = McpJson.Ids(newer.Segments.Select(s => s.Fi.Id.GetIdValue())),
                ["graphics"] = replacedGraphics,
                ["labels"] = replacedLabels,
                ["deletedLabelIds"] = McpJson.Ids(notReplacedLabelIds),
                ["siblingFeedersRedrawn"] = siblingIds,
                ["feeder"] = newer.ToJson()
            };
        }

        /// <summary>
        /// Snapshot of one non-OCP graphic on the old feeder, kept after the old elements are
        /// deleted so it can be re-placed by distance.
        /// </summary>
        private sealed class OldGraphic
        {
            public long SegmentId;
            public bool IsId;
            public FamilySymbol Fs;
            public string File;
            public int GroupId;
            /// <summary>
            /// Distance from the upstream end of the old path; the graphic is placed at this
            /// distance on the new route.
            /// </summary>
            public double Distance;
            public string Family;
            public string Type;
            public bool Side; // Mirrored XOR Reversed
        }

        /// <summary>
        /// Snapshot of one tag on the old feeder, with enough geometry to rebuild it on a new host.
        /// </summary>
        private sealed class OldLabel
        {
            public long LabelId;
            public long HostId;
            public ElementId TypeId;
            public XYZ Head;
            public bool OcpLabel;
            /// <summary>
            /// Segment kind of the old host; "ocp", "feederId" and "segmentGraphic" choose a
            /// matching new host, and any other value is placed by distance alone.
            /// </summary>
            public string HostKind;
            /// <summary>
            /// Distance from the upstream end, clamped to the host segment when the host carries no
            /// graphic.
            /// </summary>
            public double Distance;
            public XYZ Anchor;
            /// <summary>
            /// Direction of the old host segment; the head offset is rotated by the angle from this
            /// to the new host's direction.
            /// </summary>
            public XYZ Dir;
            public bool HasLeader;
            public TagOrientation Orientation;
        }
    }
}
