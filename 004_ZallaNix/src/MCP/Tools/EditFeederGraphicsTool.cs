// Purpose: Puts single line diagram feeder graphics on a feeder segment and takes them off, by
//   segment id or by a distance along the feeder.
//
//     op add    - places a catalog graphic at a distance along the feeder. On a segment that already
//                 has one, mode 'replace' puts it in its place and mode 'add' splits the segment so
//                 both are kept.
//     op remove - puts the plain feeder segment family back.
//     op move   - moves a graphic to a distance along the feeder. It swaps onto another segment, or
//                 splits that segment when it already carries a graphic.
//     op flip   - mirrors the graphic into a new element.
//     op swap   - changes the graphic family or type in place.
//
//   A graphic that comes from the model (the feeder's OCP or feeder ID) is refused by replace,
//   remove and swap. A graphic that would not fit on its segment is refused, and nothing is changed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Each op finds and checks the segment, refuses bad input with an McpException whose data
    /// carries a "kind" string, and runs its edit inside OneLineEditShared.Write. Add and move
    /// share the placement helpers Put, SplitFor, AddAt and MoveTo.
    /// </summary>
    internal static class EditFeederGraphicsTool
    {
        /// <summary>
        /// These codes go back with McpException. -32602 is the JSON-RPC invalid-params code, and
        /// the others lie in JSON-RPC's server-defined range from -32000 to -32099.
        /// </summary>
        private const int InvalidParams = -32602;
        private const int ElementNotFound = -32002;
        private const int SemanticError = -32003;
        private const int OperationFailed = -32000;
        /// <summary>
        /// Length tolerance for every range and fit check, in Revit's internal length unit, since
        /// the compared values come from XYZ.DistanceTo and Revit parameters. It keeps a graphic
        /// that meets a segment end exactly from being refused by rounding.
        /// </summary>
        private const double Tol = 0.001;

        /// <summary>
        /// segmentId is checked before the dispatcher is called, so a missing id fails before any
        /// Revit work is queued. Everything that touches the document runs in the RunAsync
        /// callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // A null args object also yields null here, so it gets the same "required" error.
            long segmentId = args?.Value<long?>("segmentId") ??
                throw new McpException(InvalidParams, "segmentId is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The document is resolved from args and checked for configuration before the
                // segment is looked up. A document that fails the check stops the call before any
                // op runs.
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                // The segment is resolved before dispatch, so an unknown op is only reported once
                // the segment id has passed ResolveSegment.
                FamilyInstance seg = ResolveSegment(doc, segmentId);

                return op switch
                {
                    "add" => Add(uidoc, seg, args),
                    "remove" => Remove(uidoc, seg),
                    "move" => Move(uidoc, seg, args),
                    "flip" => Flip(uidoc, seg),
                    "swap" => Swap(uidoc, seg, args),
                    _ => throw new McpException(InvalidParams, $"Unknown op '{op}'."),
                };
            });
        }

        /// <summary>A feeder segment id - describe_one_line_view's feeders[].segments[].segmentId.
        /// A device or transformer's id is not one.</summary>
        internal static FamilyInstance ResolveSegment(Document doc, long id)
        {
            // An id with no element gets kind NotFound. An element that exists but is not a feeder
            // segment gets the same code with a different kind.
            var element = doc.GetElement(id.MakeElementId()) ??
                throw new McpException(ElementNotFound, $"segmentId {id} not found.",
                    new JObject { ["kind"] = "NotFound" });
            // Any element that is not a FamilyInstance, that Classify does not recognise, or that
            // Classify marks as a symbol (a device or transformer) is refused as
            // NotAFeederSegment.
            var item = element is FamilyInstance fi ? OneLineViewShared.Classify(fi) : null;
            if (item == null || item.IsSymbol)
                throw new McpException(ElementNotFound,
                    $"segmentId {id} is not a one-line feeder segment (describe_one_line_view feeders[].segments[].segmentId).",
                    new JObject { ["kind"] = "NotAFeederSegment" });
            // The instance held by the classified item is returned, not the raw element.
            return item.Fi;
        }

        /// <summary>
        /// Only add and move call this, because they locate work by distance along the feeder.
        /// Remove, flip and swap use OneLineFeederPath.Of directly, so they still work on a
        /// branched or broken feeder.
        /// </summary>
        private static OneLineFeederPath ChainOf(FamilyInstance seg)
        {
            var path = OneLineFeederPath.Of(seg);
            if (!path.IsChain)
                throw new McpException(SemanticError,
                    $"The feeder of segment {seg.Id.GetIdValue()} branches or is broken, so a distance along it is ambiguous. Edit it by segment (op swap / flip / remove), or redraw it (edit_one_line op reroute_feeder).",
                    new JObject { ["kind"] = "FeederNotAChain" });
            return path;
        }

        /// <summary>The caller's segment on its feeder - or an unreadable one as its own one-segment
        /// feeder, so remove/flip/swap still work on it while add/move refuse it.</summary>
        private static OneLineFeederPath.Seg SegOf(OneLineFeederPath path, FamilyInstance seg)
            => path.Find(seg.Id) ?? OneLineFeederPath.Lone(seg) ??
               throw new McpException(SemanticError,
                   $"Segment {seg.Id.GetIdValue()}'s end points could not be read, so it cannot be located on its feeder. Redraw the feeder (edit_one_line op reroute_feeder or redraw_feeders).",
                   new JObject { ["kind"] = "SegmentUnreadable" });

        /// <summary>
        /// The accepted range is -Tol to path.Length + Tol. On a 20-long feeder, 20.0005 passes and
        /// 20.002 is refused. The value is returned unclamped, so a slightly negative or slightly
        /// over-length distance is passed on as given.
        /// </summary>
        private static double ReadDistance(JObject args, OneLineFeederPath path)
        {
            double distance = McpUnits.ReadLength(args["distance"], "distance") ??
                throw new McpException(InvalidParams,
                    "distance is required (from the feeder's upstream end, in the document's length unit).");
            // The error data carries feederLength so a caller can retry inside the range.
            if (distance < -Tol || distance > path.Length + Tol)
                throw new McpException(InvalidParams,
                    $"distance {McpGeom.LenText(distance)} is off the feeder, which is {McpGeom.LenText(path.Length)} long.",
                    new JObject { ["kind"] = "DistanceOutOfRange", ["feederLength"] = McpGeom.Len(path.Length) });
            return distance;
        }

        /// <summary>
        /// This only builds the exception; callers throw it. Anything that is not OCP is worded as
        /// a feeder ID, so it is only meant for segments where IsOcp or IsId holds.
        /// </summary>
        private static McpException ModelDriven(OneLineFeederPath.Seg s, string what)
        {
            string graphic = s.IsOcp ? "OCP" : "feeder ID";
            string slot = s.IsOcp
                ? "upstreamOcp1/upstreamOcp2 of the panel it feeds, or ocp for a device's circuit"
                : "feederId1/feederId2 of the panel it feeds, or feederId for a device";
            return new McpException(SemanticError,
                $"Segment {s.Fi.Id.GetIdValue()} carries the feeder's {graphic} graphic, which comes from the model, so it is not {what} here. " +
                $"Change it with set_single_line_graphics (panel slot {slot}; graphic None removes it), then edit_one_line op refresh. op move and op flip work on it.",
                new JObject { ["kind"] = "ModelDrivenGraphic", ["graphic"] = s.Kind });
        }

        /// <summary>
        /// Every fit refusal shares the kind GraphicDoesNotFit, and the reason text is built by the
        /// caller.
        /// </summary>
        private static McpException NoFit(string what, string why)
            => new McpException(SemanticError, $"{what} does not fit: {why}. Nothing was changed.",
                new JObject { ["kind"] = "GraphicDoesNotFit" });

        /// <summary>
        /// Put puts fs on seg centred at center. First it checks the fit without a transaction.
        /// Then one transaction swaps the symbol, clears the old OCP labels and marks the segment
        /// as a non-default graphic. SetSymbolLocation runs after that commit, and a second
        /// transaction optionally flips the graphic and sets it vertical. The location is then read
        /// back, and the label is inserted last. The returned instance can differ from seg when
        /// flip is true.
        /// </summary>
        internal static FamilyInstance Put(FamilyInstance seg, FamilySymbol fs, FamilySymbol fsLabel, string file, int groupId,
            XYZ center, bool flip, string what)
        {
            var doc = seg.Document;
            // The segment is drawn in a single view, and its owner view supplies the scale that
            // Width uses to size the graphic.
            var view = (View)doc.GetElement(seg.OwnerViewId);
            // along is the straight distance from the segment start to center, with no projection
            // onto the segment. Callers pass a point that already lies on this segment.
            OneLineDiagram.GetFeederPoints(seg, out XYZ start, out XYZ end);
            double length = start.DistanceTo(end);
            double along = start.DistanceTo(center);
            double half = OneLineFeederPath.Width(fs, view) / 2;
            // The graphic must lie fully between the segment ends. On a segment 10 long with a
            // graphic 2 wide, a centre at 0.5 gives along - half = -0.5 and is refused, while a
            // centre at 1 gives 0 and passes.
            if (along - half < -Tol || along + half > length + Tol)
                throw NoFit(what,
                    $"it is {McpGeom.LenText(2 * half)} wide, centred {McpGeom.LenText(along)} along a {McpGeom.LenText(length)} segment (it cannot cross a corner or the end of the feeder)");

            using (var t = new Transaction(doc, "Feeder graphic"))
            {
                t.Start();
                // The segment length parameter is read before the symbol change and written back
                // after it, so the segment keeps its length. When the parameter is missing, the
                // geometric length is used.
                double segmentLength = seg.LookupParameter(OneLineDiagram.SegmentLength)?.AsDouble() ?? length;
                // Revit requires a FamilySymbol to be active before an instance can use it.
                if (!fs.IsActive) fs.Activate();
                seg.Symbol = fs;
                seg.LookupParameter(OneLineDiagram.SegmentLength)?.Set(segmentLength);
                // The old graphic's OCP label tags are removed here. InsertBreakerLabel adds the
                // label for the new symbol at the end.
                DeleteOcpLabels(seg);
                // The segment is marked as not default, and the catalog file and group id are
                // recorded on it.
                OneLineDiagram.SetIsDefaultSegment(seg, false, file, groupId);
                OneLineEditShared.Commit(t);
            }
            // The location is written only after the first commit, so the new symbol's location
            // parameter is the one that gets set.
            OneLineDiagram.SetSymbolLocation(seg, along, null);
            using (var t = new Transaction(doc, "Feeder graphic"))
            {
                t.Start();
                // flip is true only on AddAt's split path. OCPFlipSymbol takes seg by ref because
                // mirroring can put a new element in its place, and every later step uses that new
                // element.
                if (flip) OneLineDiagram.OCPFlipSymbol(ref seg);
                OneLineDiagram.SetVertical(seg, t);
                OneLineEditShared.Commit(t);
            }

            // A family that ignores or clamps the requested location reads back a different value
            // and is refused here.
            double? location = seg.LookupParameter("DME_SymbolLocation")?.AsDouble();
            if (!location.HasValue || Math.Abs(location.Value - along) > Tol)
                throw NoFit(what,
                    $"the graphic family would not take a location {McpGeom.LenText(along)} along its {McpGeom.LenText(length)} segment");
            OneLineDiagram.InsertBreakerLabel(seg, fsLabel, seg.OwnerViewId);
            return seg;
        }

        /// <summary>
        /// The method finds tag elements that depend on seg and deletes those whose element info
        /// has bOCPLabel set. It must run inside an open transaction, as both of its callers do. A
        /// tag whose delete throws ArgumentException is skipped, so the returned list holds only
        /// the ids actually deleted.
        /// </summary>
        internal static List<long> DeleteOcpLabels(FamilyInstance seg)
        {
            var doc = seg.Document;
            var deleted = new List<long>();
            foreach (ElementId id in seg.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                if (!(doc.GetElement(id) is IndependentTag tag)) continue;
                if (!ElementInfo.GetElementInfoReadOnly(tag).GetBool("bOCPLabel")) continue;
                try
                {
                    doc.Delete(id);
                    deleted.Add(id.GetIdValue());
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                }
            }
            return deleted;
        }

        /// <summary>
        /// This splits a segment that already carries a graphic, so that a new graphic centred at
        /// newCenter gets its own piece. It finds the free gap between the two graphics and splits
        /// at the middle of that gap. If no location is stored, the existing graphic is taken to
        /// sit at mid-segment.
        /// </summary>
        internal static FamilyInstance SplitFor(FamilyInstance seg, XYZ newCenter, double newHalf, string what)
        {
            var doc = seg.Document;
            var view = (View)doc.GetElement(seg.OwnerViewId);
            OneLineDiagram.GetFeederPoints(seg, out XYZ start, out XYZ end);
            double length = start.DistanceTo(end);
            double existing = seg.LookupParameter("DME_SymbolLocation")?.AsDouble() ?? length / 2;
            double existingWidth = OneLineFeederPath.Width(seg.Symbol, view);
            double wanted = start.DistanceTo(newCenter);

            // Only the new graphic's side of the existing one counts. Example: length 20, existing
            // graphic at 5 with width 2, new graphic at 12 with half-width 1. That gives a gap
            // from 7 to 11, and the split point lands at 9. When wanted equals existing, the else
            // branch makes the gap negative, and the split is refused.
            double gapStart, gapEnd;
            if (wanted > existing)
            {
                gapStart = existing + existingWidth;
                gapEnd = wanted - newHalf;
            }
            else
            {
                gapStart = wanted + newHalf;
                gapEnd = existing - existingWidth;
            }

            string neighbour = $"{OneLineViewShared.FamilyName(seg)} on segment {seg.Id.GetIdValue()}";
            // The split is refused when the gap is reversed or touches either end of the segment,
            // because a split there would leave a piece with no length.
            if (gapStart > gapEnd + Tol || gapStart <= Tol || gapEnd >= length - Tol)
                throw NoFit(what,
                    $"it would overlap {neighbour} (centred {McpGeom.LenText(Math.Abs(wanted - existing))} away; the two need {McpGeom.LenText(existingWidth + newHalf)})");

            // The split point is measured from start along the segment direction, at the midpoint
            // of the gap.
            XYZ splitPoint = start + (end - start).Normalize() * ((gapStart + gapEnd) / 2);
            // splitPoint is passed by ref, so SplitSegment may move it. A false return, a null
            // piece or an invalid piece is reported as SplitFailed. The piece it returns is where
            // callers place the new graphic, and Put or MoveTo checks the fit again on it.
            if (!OneLineDiagram.SplitSegment(seg, view, ref splitPoint, out FamilyInstance split) || split == null || !split.IsValidObject)
                throw new McpException(OperationFailed, $"Splitting segment {seg.Id.GetIdValue()} failed; nothing was changed.",
                    new JObject { ["kind"] = "SplitFailed" });
            return split;
        }

        /// <summary>
        /// Three outcomes are possible. A plain segment gets the graphic in place ("placed"). Mode
        /// replace puts the new symbol over the existing one ("replaced"). Any other mode splits
        /// the segment and places the graphic on the new piece with flip set ("split"). SplitFrom
        /// holds the original segment id only in the split case.
        /// </summary>
        internal static (FamilyInstance Seg, string Action, long? SplitFrom) AddAt(OneLineFeederPath path, double d, FamilySymbol fs,
            FamilySymbol fsLabel, string file, int groupId, string mode, string what)
        {
            var at = path.At(d) ?? throw NoFit(what, $"the feeder is only {McpGeom.LenText(path.Length)} long");
            // The point is taken along the whole feeder. Put then measures it from the start of
            // the chosen segment.
            XYZ point = path.PointAt(d);
            if (!at.HasGraphic)
                return (Put(at.Fi, fs, fsLabel, file, groupId, point, false, what), "placed", null);
            if (mode == "replace")
                return (Put(at.Fi, fs, fsLabel, file, groupId, point, false, what), "replaced", null);

            long splitFrom = at.Fi.Id.GetIdValue();
            var split = SplitFor(at.Fi, point, OneLineFeederPath.Width(fs, path.View) / 2, what);
            return (Put(split, fs, fsLabel, file, groupId, point, true, what), "split", splitFrom);
        }

        /// <summary>
        /// If the distance falls on the graphic's own segment, the graphic is only relocated.
        /// Otherwise the destination is split first if it already carries a graphic, its fit is
        /// checked, and SwapSegments carries the graphic onto it. The final location is then set
        /// and read back. Widths come from seg's own symbol.
        /// </summary>
        internal static (FamilyInstance Seg, string Action, long? SplitFrom) MoveTo(OneLineFeederPath path, FamilyInstance seg, double d, string what)
        {
            var doc = seg.Document;
            var at = path.At(d) ?? throw NoFit(what, $"the feeder is only {McpGeom.LenText(path.Length)} long");
            XYZ point = path.PointAt(d);
            double half = OneLineFeederPath.Width(seg.Symbol, path.View) / 2;

            FamilyInstance target;
            string action;
            long? splitFrom = null;
            if (at.Fi.Id == seg.Id)
            {
                target = seg;
                action = "moved";
            }
            else
            {
                FamilyInstance dest = at.Fi;
                if (at.HasGraphic)
                {
                    splitFrom = dest.Id.GetIdValue();
                    dest = SplitFor(dest, point, half, what);
                }
                OneLineDiagram.GetFeederPoints(dest, out XYZ destStart, out XYZ destEnd);
                double destLength = destStart.DistanceTo(destEnd);
                double destAlong = destStart.DistanceTo(point);
                // This first fit check runs before the swap, so a graphic that cannot fit its
                // destination is refused before SwapSegments runs.
                if (destAlong - half < -Tol || destAlong + half > destLength + Tol)
                    throw NoFit(what,
                        $"it is {McpGeom.LenText(2 * half)} wide and segment {dest.Id.GetIdValue()} is {McpGeom.LenText(destLength)} long (it cannot cross a corner or the end of the feeder)");

                using (var t = new Transaction(doc, "Move feeder graphic"))
                {
                    t.Start();
                    // The swap runs in its own committed transaction, before the location is set
                    // on the destination.
                    OneLineDiagram.SwapSegments(seg, dest, true, path.View, t);
                    OneLineEditShared.Commit(t);
                }
                target = dest;
                action = splitFrom.HasValue ? "split" : "swappedOntoPlainSegment";
            }

            // The endpoints are read again from the target, because after a swap the graphic sits
            // on a different element.
            OneLineDiagram.GetFeederPoints(target, out XYZ start, out XYZ end);
            double along = start.DistanceTo(point);
            double length = start.DistanceTo(end);
            // This is the only fit check on the path where the graphic stays on its own segment.
            if (along - half < -Tol || along + half > length + Tol)
                throw NoFit(what,
                    $"it is {McpGeom.LenText(2 * half)} wide, centred {McpGeom.LenText(along)} along a {McpGeom.LenText(length)} segment");
            OneLineDiagram.SetSymbolLocation(target, along, null);
            double? location = target.LookupParameter("DME_SymbolLocation")?.AsDouble();
            if (!location.HasValue || Math.Abs(location.Value - along) > Tol)
                throw NoFit(what,
                    $"the graphic family would not take a location {McpGeom.LenText(along)} along its {McpGeom.LenText(length)} segment");
            return (target, action, splitFrom);
        }

        /// <summary>
        /// Describes the catalog entry together with the type name actually resolved, which can
        /// differ from the one the caller asked for.
        /// </summary>
        private static JObject GraphicJson(FeederGraphicCatalog.Entry e, string type) => new JObject
        {
            ["name"] = e.Name,
            ["file"] = e.File,
            ["type"] = type,
            ["groupId"] = e.GroupId,
            ["kind"] = e.Kind,
        };

        /// <summary>
        /// When no Link_Upstream id is stored, InvalidElementId is looked up, and the cast to
        /// FamilyInstance gives null.
        /// </summary>
        private static FamilyInstance UpstreamSymbolOf(OneLineFeederPath.Seg s)
            => s.Fi.Document.GetElement(OneLineViewShared.IdOrNull(s.Info, "Link_Upstream") ?? ElementId.InvalidElementId) as FamilyInstance;

        /// <summary>
        /// The graphic reference is required. mode is trimmed and lower-cased, and may only be left
        /// out when the target segment has no graphic. The feeder chain, distance and mode checks
        /// all run before Write. Catalog loading and placement run inside it.
        /// </summary>
        private static JObject Add(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            var doc = uidoc.Document;
            string graphicRef = args.Value<string>("graphic") ??
                throw new McpException(InvalidParams, "graphic is required (list_feeder_graphics).");
            string mode = args.Value<string>("mode")?.Trim().ToLowerInvariant();
            if (mode != null && mode != "replace" && mode != "add")
                throw new McpException(InvalidParams, "mode must be 'replace' or 'add'.");

            var path = ChainOf(seg);
            double d = ReadDistance(args, path);
            var at = path.At(d) ??
                throw NoFit($"Graphic at {McpGeom.LenText(d)}", $"the feeder is only {McpGeom.LenText(path.Length)} long");
            // A graphic already at that distance with no mode is refused with ModeRequired. The
            // data names the existing segment and graphic kind, so the caller can choose a mode.
            if (at.HasGraphic && mode == null)
                throw new McpException(InvalidParams,
                    $"Distance {McpGeom.LenText(d)} falls on segment {at.Fi.Id.GetIdValue()}, which already has a graphic ({OneLineViewShared.FamilyName(at.Fi)} : {OneLineViewShared.TypeName(at.Fi)}, {at.Kind}). Pass mode 'add' to split the segment and keep both, or 'replace' to put the new graphic in its place.",
                    new JObject { ["kind"] = "ModeRequired", ["existingSegmentId"] = at.Fi.Id.GetIdValue(), ["existingGraphic"] = at.Kind });
            // Only replace is refused for a model-driven graphic. Mode add keeps it and splits the
            // segment beside it.
            if (at.HasGraphic && mode == "replace" && (at.IsOcp || at.IsId))
                throw ModelDriven(at, "replaced");

            return OneLineEditShared.Write(uidoc, "Add Feeder Graphic (MCP)", () =>
            {
                FeederGraphicCatalog.EnsureLoaded(doc);
                var entry = FeederGraphicCatalog.Resolve(graphicRef);
                string type = FeederGraphicCatalog.ResolveType(doc, entry.File, args.Value<string>("graphicType"));
                var (fs, fsLabel) = FeederGraphicCatalog.Load(doc, entry.File, type);
                var (placed, action, splitFrom) = AddAt(path, d, fs, fsLabel, entry.File, entry.GroupId, mode,
                    $"Graphic {entry.Name} at {McpGeom.LenText(d)}");

                // The feeder is rebuilt from the placed segment because a split changes its
                // segments. The reported distance comes from that rebuilt feeder, falling back to
                // the requested d.
                var feeder = OneLineFeederPath.Of(placed);
                var result = new JObject { ["segmentId"] = placed.Id.GetIdValue(), ["action"] = action };
                result["splitFromSegmentId"] = splitFrom.HasValue ? (JToken)splitFrom.Value : JValue.CreateNull();
                result["distance"] = McpGeom.Len(feeder.Find(placed.Id)?.GraphicDistance ?? d);
                result["graphic"] = GraphicJson(entry, type);
                result["labelIds"] = OneLineViewShared.TagIds(placed);
                result["feeder"] = feeder.ToJson();
                // The note is set only when the catalog entry's kind is ocp or feederId, and is
                // JSON null otherwise.
                string modelGraphic = entry.Kind == "ocp" ? "OCP" : "feeder ID";
                result["note"] = entry.Kind == "ocp" || entry.Kind == "feederId"
                    ? $"Placed as a plain graphic: the model's {modelGraphic} is unchanged. To make it the feeder's {modelGraphic}, use set_single_line_graphics, then edit_one_line op refresh."
                    : null;
                return result;
            });
        }

        /// <summary>
        /// Remove needs no chain, so it also works on a branched feeder. The plain family is
        /// restored, and the segment is re-initialised against its downstream device and upstream
        /// link, with the feeder's circuit and connection number. The feeder link id is added after
        /// the commit.
        /// </summary>
        private static JObject Remove(UIDocument uidoc, FamilyInstance seg)
        {
            var doc = uidoc.Document;
            var path = OneLineFeederPath.Of(seg);
            var s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(InvalidParams, $"Segment {seg.Id.GetIdValue()} is a plain line; it has no graphic to remove.",
                    new JObject { ["kind"] = "NoGraphic" });
            if (s.IsOcp || s.IsId) throw ModelDriven(s, "removed");

            // The old family, type and file are read before Write, because the symbol is replaced
            // inside it.
            var before = new JObject
            {
                ["family"] = OneLineViewShared.FamilyName(seg),
                ["type"] = OneLineViewShared.TypeName(seg),
                ["graphicFile"] = s.Info.GetString("Graphic_File"),
            };
            return OneLineEditShared.Write(uidoc, "Remove Feeder Graphic (MCP)", () =>
            {
                FamilySymbol plain = OneLineDiagram.DefaultFeederSegmentSymbol(seg, doc);
                if (plain == null || !plain.IsValidObject)
                    throw new McpException(SemanticError, "No plain feeder segment family could be found or loaded to put back.",
                        new JObject { ["kind"] = "GraphicLoadFailed" });

                List<long> deleted;
                using (var t = new Transaction(doc, "Remove feeder graphic"))
                {
                    t.Start();
                    // When the length parameter is missing, the length held by the feeder path is
                    // used.
                    double segmentLength = seg.LookupParameter(OneLineDiagram.SegmentLength)?.AsDouble() ?? s.Length;
                    if (!plain.IsActive) plain.Activate();
                    seg.Symbol = plain;
                    seg.LookupParameter(OneLineDiagram.SegmentLength)?.Set(segmentLength);
                    deleted = DeleteOcpLabels(seg);
                    // This marks the segment as default and clears the recorded file and group id.
                    OneLineDiagram.SetIsDefaultSegment(seg, true, "", 0);
                    var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(seg);
                    ElementId downstream = info.GetId("idDeviceDownstream");
                    OneLineDiagram.InitializeLine(seg, OneLineDiagram.DeviceFromModel(doc, downstream, seg.OwnerViewId),
                        UpstreamSymbolOf(s), path.Circuit, downstream, path.ConnectionNumber, path.View);
                    OneLineEditShared.Commit(t);
                }
                OneLineDiagram.AddFeederLinkId(seg);

                return new JObject
                {
                    ["segmentId"] = seg.Id.GetIdValue(),
                    ["removed"] = before,
                    ["deletedLabelIds"] = McpJson.Ids(deleted),
                    ["feeder"] = OneLineFeederPath.Of(seg).ToJson(),
                    ["note"] = "The segment stays as a plain line; it is not merged back into its neighbours.",
                };
            });
        }

        /// <summary>
        /// Move needs a chain because the target is given as a distance. fromDistance falls back to
        /// the segment's start distance when no graphic distance is known. oldId is kept because
        /// the graphic can end up on a different segment.
        /// </summary>
        private static JObject Move(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            var path = ChainOf(seg);
            var s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(InvalidParams, $"Segment {seg.Id.GetIdValue()} is a plain line; it has no graphic to move.",
                    new JObject { ["kind"] = "NoGraphic" });
            double d = ReadDistance(args, path);
            double fromDistance = s.GraphicDistance ?? s.StartDistance;
            long oldId = seg.Id.GetIdValue();

            return OneLineEditShared.Write(uidoc, "Move Feeder Graphic (MCP)", () =>
            {
                var (moved, action, splitFrom) = MoveTo(path, seg, d, $"{OneLineViewShared.FamilyName(seg)} at {McpGeom.LenText(d)}");
                var feeder = OneLineFeederPath.Of(moved);
                var result = new JObject
                {
                    ["oldSegmentId"] = oldId,
                    ["segmentId"] = moved.Id.GetIdValue(),
                    ["action"] = action,
                };
                result["splitFromSegmentId"] = splitFrom.HasValue ? (JToken)splitFrom.Value : JValue.CreateNull();
                result["fromDistance"] = McpGeom.Len(fromDistance);
                result["distance"] = McpGeom.Len(feeder.Find(moved.Id)?.GraphicDistance ?? d);
                result["labelIds"] = OneLineViewShared.TagIds(moved);
                result["feeder"] = feeder.ToJson();
                return result;
            });
        }

        /// <summary>
        /// Flip needs no chain and is allowed on a model-driven graphic. The old id and label ids
        /// are captured first, because mirroring puts a new element in place of seg. The new
        /// element is then re-initialised from its own stored downstream and upstream ids.
        /// </summary>
        private static JObject Flip(UIDocument uidoc, FamilyInstance seg)
        {
            var doc = uidoc.Document;
            var path = OneLineFeederPath.Of(seg);
            var s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(InvalidParams, $"Segment {seg.Id.GetIdValue()} is a plain line; only a graphic is flipped.",
                    new JObject { ["kind"] = "NoGraphic" });
            long oldId = seg.Id.GetIdValue();
            JArray oldLabels = OneLineViewShared.TagIds(seg);

            return OneLineEditShared.Write(uidoc, "Graphic Flip (MCP)", () =>
            {
                FamilyInstance flipped = seg;
                using (var t = new Transaction(doc, "Graphic flip"))
                {
                    t.Start();
                    // A false return aborts the op with FlipFailed.
                    if (!OneLineDiagram.OCPFlipSymbol(ref flipped, true))
                        throw new McpException(SemanticError,
                            $"Segment {oldId} could not be mirrored (it is pinned, or too far from the origin for Revit to mirror).",
                            new JObject { ["kind"] = "FlipFailed" });
                    OneLineDiagram.SetVertical(flipped, t);
                    var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(flipped);
                    ElementId downstream = info.GetId("idDeviceDownstream");
                    OneLineDiagram.InitializeLine(flipped, OneLineDiagram.DeviceFromModel(doc, downstream, flipped.OwnerViewId),
                        doc.GetElement(info.GetId("Link_Upstream")) as FamilyInstance, path.Circuit, downstream, path.ConnectionNumber, path.View);
                    OneLineEditShared.Commit(t);
                }

                return new JObject
                {
                    ["oldSegmentId"] = oldId,
                    ["segmentId"] = flipped.Id.GetIdValue(),
                    ["oldLabelIds"] = oldLabels,
                    ["labelIds"] = OneLineViewShared.TagIds(flipped),
                    ["feeder"] = OneLineFeederPath.Of(flipped).ToJson(),
                    ["note"] = "Flipping mirrors the segment into a NEW element: use segmentId (and labelIds) from here on.",
                };
            });
        }

        /// <summary>
        /// At least one of graphic or graphicType is required. A model-driven graphic is refused
        /// before any change.
        /// </summary>
        private static JObject Swap(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            var doc = uidoc.Document;
            string graphicRef = args.Value<string>("graphic");
            string typeRef = args.Value<string>("graphicType");
            if (string.IsNullOrWhiteSpace(graphicRef) && string.IsNullOrWhiteSpace(typeRef))
                throw new McpException(InvalidParams, "Give graphic, graphicType, or both.");

            var path = OneLineFeederPath.Of(seg);
            var s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(InvalidParams, $"Segment {seg.Id.GetIdValue()} is a plain line; put a graphic on it with op add.",
                    new JObject { ["kind"] = "NoGraphic" });
            if (s.IsOcp || s.IsId) throw ModelDriven(s, "swapped");

            var before = new JObject
            {
                ["family"] = OneLineViewShared.FamilyName(seg),
                ["type"] = OneLineViewShared.TypeName(seg),
                ["graphicFile"] = s.Info.GetString("Graphic_File"),
            };
            return OneLineEditShared.Write(uidoc, "Modify Feeder Graphic (MCP)", () =>
            {
                FeederGraphicCatalog.EnsureLoaded(doc);
                // Without a graphic argument, the stored Graphic_File is used as the catalog
                // reference, falling back to the family name. In that case only the type changes.
                string currentFile = s.Info.GetString("Graphic_File");
                if (string.IsNullOrEmpty(currentFile)) currentFile = OneLineViewShared.FamilyName(seg);
                var entry = FeederGraphicCatalog.Resolve(string.IsNullOrWhiteSpace(graphicRef) ? currentFile : graphicRef);
                string type = FeederGraphicCatalog.ResolveType(doc, entry.File, typeRef);
                var (fs, fsLabel) = FeederGraphicCatalog.Load(doc, entry.File, type);

                OneLineDiagram.GetFeederPoints(seg, out XYZ start, out XYZ end);
                // The graphic keeps its current centre, or mid-segment if no location is stored:
                // on a segment 8 long, that is 4 along. Put checks the fit again, so a wider
                // family that would overrun the segment is refused.
                double along = seg.LookupParameter("DME_SymbolLocation")?.AsDouble() ?? start.DistanceTo(end) / 2;
                XYZ center = start + (end - start).Normalize() * along;
                var swapped = Put(seg, fs, fsLabel, entry.File, entry.GroupId, center, false, $"Graphic {entry.Name}");

                return new JObject
                {
                    ["segmentId"] = swapped.Id.GetIdValue(),
                    ["before"] = before,
                    ["after"] = new JObject
                    {
                        ["family"] = OneLineViewShared.FamilyName(swapped),
                        ["type"] = OneLineViewShared.TypeName(swapped),
                        ["graphicFile"] = entry.File,
                    },
                    ["graphic"] = GraphicJson(entry, type),
                    ["labelIds"] = OneLineViewShared.TagIds(swapped),
                    ["feeder"] = OneLineFeederPath.Of(swapped).ToJson(),
                };
            });
        }
    }
}
