/*
 * Runs one edit_one_line graphic operation (add, remove, move, flip or swap) on a one-line feeder
 * segment, inside RevitDispatcher.RunAsync, after resolving the target document and the segment.
 * Each op first checks its arguments and the segment's state without writing anything, throwing
 * McpException with a "kind" payload on failure, then makes its model changes inside
 * OneLineEditShared.Write. Add and Move find a point by distance along the feeder, so they need
 * the feeder to be a single chain; Remove, Flip and Swap act on the named segment alone. Put,
 * SplitFor, AddAt and MoveTo are the shared placement steps: a graphic must lie wholly within one
 * segment, and the symbol location parameter is read back after it is set to confirm the family
 * took it. Each op returns JSON with the id of the segment that carries the result and the
 * feeder's refreshed description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edit the graphic that draws one segment of a feeder on a one-line. One op per <c>edit_one_line</c> operation:
    /// <c>add</c>, <c>remove</c>, <c>move</c>, <c>flip</c>, <c>swap</c>.
    ///
    /// The model-driven graphics — an OCP device and a feeder ID — belong to set_single_line_graphics. Replacing, removing
    /// or swapping one here is refused; move and flip, which only change where the graphic is, work on them.
    /// </summary>
    internal static class EditFeederGraphicsTool
    {
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // segmentId is read before dispatching, so a missing one fails without entering Revit;
            // args?. makes a null args object give the same "segmentId is required" error instead
            // of a null reference.
            long segmentId = args?.Value<long?>("segmentId") ?? throw new McpException(McpErrorCodes.InvalidParams, "segmentId is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The document is resolved and checked as configured before the segment lookup, so
                // a bad segment id is reported only for a usable document.
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;
                FamilyInstance seg = ResolveSegment(doc, segmentId);

                // Ops match exactly and case-sensitively; an unknown op is reported only after the
                // document and segment have resolved, so a bad segmentId wins over a bad op.
                switch (op)
                {
                    case "add":    return Add(uidoc, seg, args);
                    case "remove": return Remove(uidoc, seg);
                    case "move":   return Move(uidoc, seg, args);
                    case "flip":   return Flip(uidoc, seg);
                    case "swap":   return Swap(uidoc, seg, args);
                    default:       throw new McpException(McpErrorCodes.InvalidParams, $"Unknown op '{op}'.");
                }
            });
        }

        // ---------- Shared plumbing ----------

        /// <summary>The segment a segmentId names — and only a one-line feeder segment, not a device symbol.</summary>
        internal static FamilyInstance ResolveSegment(Document doc, long id)
        {
            // A missing element gives NotFound with kind NotFound, kept apart from the
            // NotAFeederSegment case below.
            Element element = doc.GetElement(id.MakeElementId());
            if (element == null)
                throw new McpException(McpErrorCodes.NotFound, $"segmentId {id} not found.",
                    new JObject { ["kind"] = "NotFound" });

            // Elements that are not FamilyInstance classify as null, so they get the same
            // NotAFeederSegment error as device symbols.
            OneLineViewShared.Item it = element is FamilyInstance fi ? OneLineViewShared.Classify(fi) : null;
            if (it == null || it.IsSymbol)
                throw new McpException(McpErrorCodes.NotFound, $"segmentId {id} is not a one-line feeder segment (describe_one_line_view feeders[].segments[].segmentId).",
                    new JObject { ["kind"] = "NotAFeederSegment" });
            // The classified item's instance is returned, not the raw element, so callers always
            // get the typed segment.
            return it.Fi;
        }

        /// <summary>The feeder of a segment, or an error saying why it cannot be edited by distance.</summary>
        private static OneLineFeederPath ChainOf(FamilyInstance seg)
        {
            // A chain is needed because a distance must map to exactly one point; on a branched or
            // broken feeder the same distance could fall on more than one branch.
            OneLineFeederPath path = OneLineFeederPath.Of(seg);
            if (!path.IsChain)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"The feeder of segment {seg.Id.GetIdValue()} branches or is broken, so a distance along it is ambiguous. Edit it by segment (op swap / flip / remove), or redraw it (edit_one_line op reroute_feeder).",
                    new JObject { ["kind"] = "FeederNotAChain" });
            return path;
        }

        /// <summary>The chain member the edited segment is — or a standalone one, when the feeder record does not list it.</summary>
        private static OneLineFeederPath.Seg SegOf(OneLineFeederPath path, FamilyInstance seg)
        {
            // The segment is looked up in the feeder's own record first; Lone builds a standalone
            // entry from the segment's end points when the record does not list it, and only when
            // that also fails is the segment unusable.
            OneLineFeederPath.Seg s = path.Find(seg.Id);
            if (s == null)
            {
                s = OneLineFeederPath.Lone(seg);
                if (s == null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Segment {seg.Id.GetIdValue()}'s end points could not be read, so it cannot be located on its feeder. Redraw the feeder (edit_one_line op reroute_feeder or redraw_feeders).",
                        new JObject { ["kind"] = "SegmentUnreadable" });
            }
            return s;
        }

        /// <summary>
        /// Reads the required distance in the document's length unit and checks it lies on the
        /// feeder.
        /// </summary>
        private static double ReadDistance(JObject args, OneLineFeederPath path)
        {
            double d = McpUnits.ReadLength(args["distance"], "distance")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "distance is required (from the feeder's upstream end, in the document's length unit).");
            // The 0.001 tolerance absorbs rounding: on a 10.0 long feeder, 10.0005 and -0.0005
            // pass, 10.002 is rejected. The value is not clamped, so a value just past an end is
            // passed through as given.
            if (d < -0.001 || d > path.Length + 0.001)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"distance {McpGeom.LenText(d)} is off the feeder, which is {McpGeom.LenText(path.Length)} long.",
                    new JObject { ["kind"] = "DistanceOutOfRange", ["feederLength"] = McpGeom.Len(path.Length) });
            return d;
        }

        /// <summary>
        /// Builds the refusal for replacing, removing or swapping an OCP or feeder ID graphic; the
        /// message points to the matching panel or device slot, chosen by IsOcp, and the payload
        /// carries the graphic's kind.
        /// </summary>
        private static McpException ModelDriven(OneLineFeederPath.Seg s, string what) => new McpException(McpErrorCodes.StateConflict,
            $"Segment {s.Fi.Id.GetIdValue()} carries the feeder's {(s.IsOcp ? "OCP" : "feeder ID")} graphic, which comes from the model, so it is not {what} here. " +
            $"Change it with set_single_line_graphics (panel slot {(s.IsOcp ? "upstreamOcp1/upstreamOcp2 of the panel it feeds, or ocp for a device's circuit" : "feederId1/feederId2 of the panel it feeds, or feederId for a device")}; graphic None removes it), " +
            "then edit_one_line op refresh. op move and op flip work on it.",
            new JObject { ["kind"] = "ModelDrivenGraphic", ["graphic"] = s.Kind });

        /// <summary>
        /// Shared error for a graphic that cannot be placed; what names the graphic and why gives
        /// the measured reason.
        /// </summary>
        private static McpException NoFit(string what, string why) => new McpException(McpErrorCodes.StateConflict,
            $"{what} does not fit: {why}. Nothing was changed.",
            new JObject { ["kind"] = "GraphicDoesNotFit" });

        // ---------- Placing one graphic ----------

        /// <summary>Put <paramref name="fs"/> on <paramref name="seg"/>, centred at <paramref name="center"/>.</summary>
        internal static FamilyInstance Put(FamilyInstance seg, FamilySymbol fs, FamilySymbol fsLabel, string file, int groupId, XYZ center, bool flip, string what)
        {
            // The fit check uses straight-line distance from the segment start a, so center is
            // expected to lie on the segment line; path.PointAt and the Swap caller both build it
            // that way.
            Document doc = seg.Document;
            View view = (View)doc.GetElement(seg.OwnerViewId);
            OneLineDiagram.GetFeederPoints(seg, out XYZ a, out XYZ b);
            double len = a.DistanceTo(b);
            double dist = a.DistanceTo(center);
            double half = OneLineFeederPath.Width(fs, view) / 2;

            // The whole graphic must sit within the segment: on a 10 long segment, a 2 wide
            // graphic centred at 0.5 spans -0.5 to 1.5 and is refused, while centred at 5 it spans
            // 4 to 6 and fits.
            if (dist - half < -0.001 || dist + half > len + 0.001)
                throw NoFit(what, $"it is {McpGeom.LenText(2 * half)} wide, centred {McpGeom.LenText(dist)} along a {McpGeom.LenText(len)} segment (it cannot cross a corner or the end of the feeder)");

            using (Transaction t = new(doc, "Feeder graphic"))
            {
                t.Start();
                // The segment length parameter is read before the type changes and written back
                // after, so the span survives the symbol swap; when the parameter is absent the
                // geometric length is used.
                Parameter lenParam = seg.LookupParameter(OneLineDiagram.SegmentLength);
                double spanLen = lenParam?.AsDouble() ?? len;
                // A family type must be active before an instance can use it.
                if (!fs.IsActive) fs.Activate();
                seg.Symbol = fs;
                seg.LookupParameter(OneLineDiagram.SegmentLength)?.Set(spanLen);
                // Old OCP label tags go before the new graphic is recorded, so labels of the
                // previous graphic do not stay behind.
                DeleteOcpLabels(seg);
                // Marks the segment as carrying a graphic and records which catalog file and group
                // it came from.
                OneLineDiagram.SetIsDefaultSegment(seg, false, file, groupId);
                OneLineEditShared.Commit(t);
            }

            // The symbol location is set after the type change is committed and outside both
            // transactions opened here.
            OneLineDiagram.SetSymbolLocation(seg, dist, null);

            using (Transaction t2 = new(doc, "Feeder graphic"))
            {
                t2.Start();
                // flip is true only when AddAt places the graphic on a section split off an
                // existing graphic. OCPFlipSymbol takes seg by ref because mirroring can give a
                // new element, so everything after this point uses the element it returns.
                if (flip) OneLineDiagram.OCPFlipSymbol(ref seg);
                OneLineDiagram.SetVertical(seg, t2);
                OneLineEditShared.Commit(t2);
            }

            // Reads the location back; a missing parameter or a value more than 0.001 off means
            // the family did not accept the position, and this is reported as NoFit.
            double? got = seg.LookupParameter("DME_SymbolLocation")?.AsDouble();
            if (got == null || Math.Abs(got.Value - dist) > 0.001)
                throw NoFit(what, $"the graphic family would not take a location {McpGeom.LenText(dist)} along its {McpGeom.LenText(len)} segment");

            // The label is inserted last, on the final element, so it attaches to the flipped
            // instance when a flip replaced it.
            OneLineDiagram.InsertBreakerLabel(seg, fsLabel, seg.OwnerViewId);
            return seg;
        }

        /// <summary>Delete a segment's OCP label tags, skipping one already deleted with an earlier graphic.</summary>
        internal static List<long> DeleteOcpLabels(FamilyInstance seg)
        {
            Document doc = seg.Document;
            var deleted = new List<long>();
            // Dependent ids are copied with ToList before any deletion. Only tags flagged
            // bOCPLabel are removed, and the returned list holds only ids this call actually
            // deleted. Callers run it inside an open transaction.
            foreach (ElementId id in seg.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))).ToList())
            {
                if (!(doc.GetElement(id) is IndependentTag tag) || !ElementInfo.GetElementInfoReadOnly(tag).GetBool("bOCPLabel"))
                    continue;
                try { doc.Delete(id); deleted.Add(id.GetIdValue()); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }  // already gone with an earlier graphic
            }
            return deleted;
        }

        /// <summary>
        /// Split <paramref name="seg"/> so that a graphic centred at <paramref name="newCenter"/> gets a section of its own
        /// beside the graphic <paramref name="seg"/> carries; the break falls midway between the two. Returns the new segment.
        /// Throws when the two graphics would not both fit or the split fails: nothing is changed in either case.
        /// </summary>
        internal static FamilyInstance SplitFor(FamilyInstance seg, XYZ newCenter, double newHalf, string what)
        {
            Document doc = seg.Document;
            View view = (View)doc.GetElement(seg.OwnerViewId);
            OneLineDiagram.GetFeederPoints(seg, out XYZ a, out XYZ b);
            double len = a.DistanceTo(b);
            // Without a stored location the existing graphic is taken as centred, at half the
            // segment length.
            double oldLoc = seg.LookupParameter("DME_SymbolLocation")?.AsDouble() ?? len / 2;
            double oldWidth = OneLineFeederPath.Width(seg.Symbol, view);
            double nLoc = a.DistanceTo(newCenter);

            // a1..b1 is the free gap between the two graphics, measured from a; the existing one
            // keeps its full width clear on the new graphic's side, the new one half its width.
            double a1, b1;
            // Example: length 10, existing at 3 with width 2, new centred at 7 with half width 1
            // gives a1 = 5 and b1 = 6, so the break falls at 5.5; the new graphic centred at 5
            // gives b1 = 4 < a1 and is refused.
            if (nLoc > oldLoc)
            {
                a1 = oldLoc + oldWidth;
                b1 = nLoc - newHalf;
            }
            else
            {
                // Mirror case, new graphic before the existing one: new at 2 with half width 0.5,
                // existing at 7 with width 2 gives a1 = 2.5 and b1 = 5, break at 3.75.
                a1 = nLoc + newHalf;
                b1 = oldLoc - oldWidth;
            }

            string whatSeg = $"{OneLineViewShared.FamilyName(seg)} on segment {seg.Id.GetIdValue()}";
            // Besides an overlap, a gap that touches the segment start or end is refused, since
            // the break would leave a section of zero length.
            if (a1 > b1 + 0.001 || a1 <= 0.001 || b1 >= len - 0.001)
                throw NoFit(what, $"it would overlap {whatSeg} (centred {McpGeom.LenText(Math.Abs(nLoc - oldLoc))} away; the two need {McpGeom.LenText(oldWidth + newHalf)})");

            // The break point is the middle of the gap, laid along the unit direction from a to b.
            XYZ pBreak = a + (b - a).Normalize() * ((a1 + b1) / 2);
            // SplitSegment may move pBreak; the returned segment must exist and still be valid
            // before AddAt and MoveTo place the new graphic on it.
            if (!OneLineDiagram.SplitSegment(seg, view, ref pBreak, out FamilyInstance newSeg) || newSeg == null || !newSeg.IsValidObject)
                throw new McpException(McpErrorCodes.ServerError, $"Splitting segment {seg.Id.GetIdValue()} failed; nothing was changed.",
                    new JObject { ["kind"] = "SplitFailed" });
            return newSeg;
        }

        /// <summary>
        /// Put <paramref name="fs"/> at <paramref name="d"/> along the feeder, on the segment there. When that segment already
        /// has a graphic, it is replaced (mode <c>replace</c>) or a section is split off for the new one. Returns the segment
        /// that draws it, what was done, and the segment it was split from.
        /// </summary>
        internal static (FamilyInstance Seg, string Action, long? SplitFrom) AddAt(
            OneLineFeederPath path, double d, FamilySymbol fs, FamilySymbol fsLabel, string file, int groupId, string mode, string what)
        {
            // path.At is null past the feeder's end; that is reported as NoFit because nothing has
            // been changed yet.
            OneLineFeederPath.Seg at = path.At(d) ?? throw NoFit(what, $"the feeder is only {McpGeom.LenText(path.Length)} long");
            XYZ p = path.PointAt(d);

            // A plain segment takes the graphic directly and unflipped.
            if (!at.HasGraphic)
                return (Put(at.Fi, fs, fsLabel, file, groupId, p, false, what), "placed", null);

            // In replace mode the new type goes onto the same segment, so the existing graphic is
            // overwritten in place; Add has already refused this for OCP and feeder ID graphics.
            if (mode == "replace")
                return (Put(at.Fi, fs, fsLabel, file, groupId, p, false, what), "replaced", null);

            // Any other mode reaches here, including null; Add stops a null mode earlier when the
            // segment has a graphic. The existing id is returned as SplitFrom.
            long existingId = at.Fi.Id.GetIdValue();
            FamilyInstance plain = SplitFor(at.Fi, p, OneLineFeederPath.Width(fs, path.View) / 2, what);   // throws, nothing changed, when they would not fit
            return (Put(plain, fs, fsLabel, file, groupId, p, true, what), "split", existingId);
        }

        /// <summary>
        /// Move the graphic of <paramref name="seg"/> to <paramref name="d"/> along its feeder. On its own segment only the
        /// location changes; on another segment the graphic is swapped onto it, after splitting a section off first when
        /// that segment carries a graphic of its own. Returns the segment left carrying it, what was done, and the segment
        /// it was split from.
        /// </summary>
        internal static (FamilyInstance Seg, string Action, long? Added) MoveTo(OneLineFeederPath path, FamilyInstance seg, double d, string what)
        {
            Document doc = seg.Document;
            OneLineFeederPath.Seg now = path.At(d) ?? throw NoFit(what, $"the feeder is only {McpGeom.LenText(path.Length)} long");
            XYZ p = path.PointAt(d);
            // The half width is that of the graphic being moved, taken from its current type, and
            // is used for every fit check below.
            double half = OneLineFeederPath.Width(seg.Symbol, path.View) / 2;

            FamilyInstance f;
            string action;
            long? added = null;
            // When the distance falls on the graphic's own segment, only its location changes and
            // the only fit check is the one after this branch.
            if (now.Fi.Id == seg.Id)
            {
                f = seg;
                action = "moved";
            }
            else
            {
                FamilyInstance carrier = now.Fi;
                // A target segment with its own graphic is split first, so both graphics keep a
                // section; SplitFor throws before changing anything when they would not fit.
                if (now.HasGraphic)
                {
                    added = carrier.Id.GetIdValue();
                    carrier = SplitFor(carrier, p, half, what);
                }

                OneLineDiagram.GetFeederPoints(carrier, out XYZ ca, out XYZ cb);
                double carrierLen = ca.DistanceTo(cb);
                double along = ca.DistanceTo(p);
                // Checked before the swap, so a graphic that would run past the carrier's end is
                // refused before SwapSegments runs.
                if (along - half < -0.001 || along + half > carrierLen + 0.001)
                    throw NoFit(what, $"it is {McpGeom.LenText(2 * half)} wide and segment {carrier.Id.GetIdValue()} is {McpGeom.LenText(carrierLen)} long (it cannot cross a corner or the end of the feeder)");

                using (Transaction t = new(doc, "Move feeder graphic"))
                {
                    t.Start();
                    // SwapSegments moves the graphic from seg onto carrier; from here on the
                    // graphic lives on carrier, which becomes the returned segment.
                    OneLineDiagram.SwapSegments(seg, carrier, true, path.View, t);
                    OneLineEditShared.Commit(t);
                }
                f = carrier;
                // added records the segment that was split; it stays null when the target was
                // plain.
                action = added == null ? "swappedOntoPlainSegment" : "split";
            }

            OneLineDiagram.GetFeederPoints(f, out XYZ a, out XYZ b);
            double stay = a.DistanceTo(p), len = a.DistanceTo(b);
            // Fit on the final segment: a 2 wide graphic (half 1) centred 7.5 along an 8 long
            // segment reaches 8.5 and is refused.
            if (stay - half < -0.001 || stay + half > len + 0.001)
                throw NoFit(what, $"it is {McpGeom.LenText(2 * half)} wide, centred {McpGeom.LenText(stay)} along a {McpGeom.LenText(len)} segment");

            OneLineDiagram.SetSymbolLocation(f, stay, null);
            // Same read-back as in Put: a location off by more than 0.001, or missing, means the
            // family did not accept the move.
            double? got = f.LookupParameter("DME_SymbolLocation")?.AsDouble();
            if (got == null || Math.Abs(got.Value - stay) > 0.001)
                throw NoFit(what, $"the graphic family would not take a location {McpGeom.LenText(stay)} along its {McpGeom.LenText(len)} segment");
            return (f, action, added);
        }

        // ---------- Catalog payload ----------

        private static JObject GraphicJson(FeederGraphicCatalog.Entry e, string type) => new()
        {
            ["name"] = e.Name,
            ["file"] = e.File,
            ["type"] = type,
            ["groupId"] = e.GroupId,
            ["kind"] = e.Kind
        };

        /// <summary>The upstream symbol stored on a segment, or null.</summary>
        private static FamilyInstance UpstreamSymbolOf(OneLineFeederPath.Seg s)
        {
            Document doc = s.Fi.Document;
            // A missing Link_Upstream id becomes InvalidElementId so GetElement is never passed
            // null; anything that is not a FamilyInstance comes back as null through the as cast.
            return doc.GetElement(OneLineViewShared.IdOrNull(s.Info, "Link_Upstream") ?? ElementId.InvalidElementId) as FamilyInstance;
        }

        // ---------- Ops ----------

        private static JObject Add(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            Document doc = uidoc.Document;
            // graphic names a catalog entry; mode is optional, trimmed and lower-cased, so "
            // Replace " is accepted.
            string graphicRef = args.Value<string>("graphic") ?? throw new McpException(McpErrorCodes.InvalidParams, "graphic is required (list_feeder_graphics).");
            string mode = args.Value<string>("mode")?.Trim().ToLowerInvariant();
            if (mode != null && mode != "replace" && mode != "add")
                throw new McpException(McpErrorCodes.InvalidParams, "mode must be 'replace' or 'add'.");
            // The chain check comes before the distance, so a branched feeder is refused even when
            // the distance is valid.
            OneLineFeederPath path = ChainOf(seg);
            double d = ReadDistance(args, path);
            // The target segment is found here only to validate; AddAt looks it up again inside
            // the write with the same path and distance.
            OneLineFeederPath.Seg at = path.At(d) ?? throw NoFit($"Graphic at {McpGeom.LenText(d)}", $"the feeder is only {McpGeom.LenText(path.Length)} long");
            // When the distance hits an existing graphic the caller must choose: no mode is
            // refused with ModeRequired, naming the existing segment and its kind.
            if (at.HasGraphic && mode == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Distance {McpGeom.LenText(d)} falls on segment {at.Fi.Id.GetIdValue()}, which already has a graphic ({OneLineViewShared.FamilyName(at.Fi)} : {OneLineViewShared.TypeName(at.Fi)}, {at.Kind}). Pass mode 'add' to split the segment and keep both, or 'replace' to put the new graphic in its place.",
                    new JObject
                    {
                        ["kind"] = "ModeRequired",
                        ["existingSegmentId"] = at.Fi.Id.GetIdValue(),
                        ["existingGraphic"] = at.Kind
                    });
            // Only replace is refused for model-driven graphics; mode add splits the segment and
            // keeps the OCP or feeder ID graphic beside the new one.
            if (at.HasGraphic && mode == "replace" && (at.IsOcp || at.IsId))
                throw ModelDriven(at, "replaced");

            return OneLineEditShared.Write(uidoc, "Add Feeder Graphic (MCP)", () =>
            {
                // Catalog loading and family loading happen inside the write, after every check
                // above has passed.
                FeederGraphicCatalog.EnsureLoaded(doc);
                FeederGraphicCatalog.Entry e = FeederGraphicCatalog.Resolve(graphicRef);
                // graphicType is resolved against the chosen file; the resolved type name is what
                // GraphicJson reports.
                string type = FeederGraphicCatalog.ResolveType(doc, e.File, args.Value<string>("graphicType"));
                (FamilySymbol fs, FamilySymbol fsLabel) = FeederGraphicCatalog.Load(doc, e.File, type);
                var (seg2, action, splitFrom) = AddAt(path, d, fs, fsLabel, e.File, e.GroupId, mode, $"Graphic {e.Name} at {McpGeom.LenText(d)}");
                // The feeder is re-read from the segment that now carries the graphic, so the
                // reported distance is the one the family took, falling back to the requested
                // distance.
                OneLineFeederPath after = OneLineFeederPath.Of(seg2);

                JObject r = new()
                {
                    ["segmentId"] = seg2.Id.GetIdValue(),
                    ["action"] = action,                    // placed | replaced | split
                    ["splitFromSegmentId"] = splitFrom == null ? JValue.CreateNull() : JToken.FromObject(splitFrom.Value),
                    ["distance"] = McpGeom.Len(after.Find(seg2.Id)?.GraphicDistance ?? d),
                    ["graphic"] = GraphicJson(e, type),       // the segment's new family and type: an id alone says nothing about what was placed
                    ["labelIds"] = OneLineViewShared.TagIds(seg2),
                    ["feeder"] = after.ToJson()
                };
                // Placing an OCP or feeder ID graphic from the catalog does not change the model;
                // the note says how to make it the model-driven one, and is null for other kinds.
                r["note"] = e.Kind == "ocp" || e.Kind == "feederId"
                    ? "Placed as a plain graphic: the model's " + (e.Kind == "ocp" ? "OCP" : "feeder ID") +
                      " is unchanged. To make it the feeder's " + (e.Kind == "ocp" ? "OCP" : "feeder ID") +
                      ", use set_single_line_graphics, then edit_one_line op refresh."
                    : null;
                return r;
            });
        }

        private static JObject Remove(UIDocument uidoc, FamilyInstance seg)
        {
            Document doc = uidoc.Document;
            // Of, not ChainOf: removal acts on one segment, so it also works on a branched feeder.
            OneLineFeederPath path = OneLineFeederPath.Of(seg);
            OneLineFeederPath.Seg s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Segment {seg.Id.GetIdValue()} is a plain line; it has no graphic to remove.",
                    new JObject { ["kind"] = "NoGraphic" });
            // OCP and feeder ID graphics come from the model, so removing them here is refused.
            if (s.IsOcp || s.IsId)
                throw ModelDriven(s, "removed");

            // The family, type and graphic file are captured before the change, because the
            // segment's type is replaced below.
            var before = new JObject
            {
                ["family"] = OneLineViewShared.FamilyName(seg),
                ["type"] = OneLineViewShared.TypeName(seg),
                ["graphicFile"] = s.Info.GetString("Graphic_File")
            };

            return OneLineEditShared.Write(uidoc, "Remove Feeder Graphic (MCP)", () =>
            {
                // The plain segment type is found or loaded before the transaction opens, so a
                // failure leaves the segment untouched.
                FamilySymbol plain = OneLineDiagram.DefaultFeederSegmentSymbol(seg, doc);
                if (plain == null || !plain.IsValidObject)
                    throw new McpException(McpErrorCodes.StateConflict, "No plain feeder segment family could be found or loaded to put back.",
                        new JObject { ["kind"] = "GraphicLoadFailed" });
                List<long> deleted;
                using (Transaction t = new(doc, "Remove feeder graphic"))
                {
                    t.Start();
                    // Same length preservation as in Put, falling back to the feeder record's
                    // segment length when the parameter is absent.
                    Parameter p = seg.LookupParameter(OneLineDiagram.SegmentLength);
                    double spanLen = p?.AsDouble() ?? s.Length;
                    if (!plain.IsActive) plain.Activate();
                    seg.Symbol = plain;
                    seg.LookupParameter(OneLineDiagram.SegmentLength)?.Set(spanLen);
                    deleted = DeleteOcpLabels(seg);
                    // true with an empty file and group 0 marks the segment as a plain line again,
                    // clearing the graphic's catalog record.
                    OneLineDiagram.SetIsDefaultSegment(seg, true, "", 0);
                    // The line is re-initialised from its downstream device, its stored upstream
                    // symbol and the feeder's circuit and connection number, all read before the
                    // type change.
                    DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(seg);
                    ElementId devId = info.GetId("idDeviceDownstream");
                    OneLineDiagram.InitializeLine(seg, OneLineDiagram.DeviceFromModel(doc, devId, seg.OwnerViewId),
                        UpstreamSymbolOf(s), path.Circuit, devId, path.ConnectionNumber, path.View);
                    OneLineEditShared.Commit(t);
                }
                // The feeder link id is added after the commit, outside the transaction opened
                // above.
                OneLineDiagram.AddFeederLinkId(seg);

                return new JObject
                {
                    ["segmentId"] = seg.Id.GetIdValue(),
                    ["removed"] = before,
                    ["deletedLabelIds"] = McpJson.Ids(deleted),
                    ["feeder"] = OneLineFeederPath.Of(seg).ToJson(),
                    ["note"] = "The segment stays as a plain line; it is not merged back into its neighbours."
                };
            });
        }

        private static JObject Move(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            Document doc = uidoc.Document;
            // Move needs a chain because the target is given as a distance along the feeder.
            OneLineFeederPath path = ChainOf(seg);
            OneLineFeederPath.Seg s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Segment {seg.Id.GetIdValue()} is a plain line; it has no graphic to move.",
                    new JObject { ["kind"] = "NoGraphic" });
            double d = ReadDistance(args, path);
            // Without a recorded graphic distance the segment's start distance is reported as the
            // old position.
            double fromDistance = s.GraphicDistance ?? s.StartDistance;
            // The old id is kept because the graphic can end up on another segment after a swap or
            // split.
            long oldId = seg.Id.GetIdValue();

            return OneLineEditShared.Write(uidoc, "Move Feeder Graphic (MCP)", () =>
            {
                var (f, action, added) = MoveTo(path, seg, d, $"{OneLineViewShared.FamilyName(seg)} at {McpGeom.LenText(d)}");
                OneLineFeederPath after = OneLineFeederPath.Of(f);
                return new JObject
                {
                    ["oldSegmentId"] = oldId,
                    ["segmentId"] = f.Id.GetIdValue(),
                    ["action"] = action,    // moved (same segment) | split | swappedOntoPlainSegment
                    ["splitFromSegmentId"] = added == null ? JValue.CreateNull() : JToken.FromObject(added.Value),
                    ["fromDistance"] = McpGeom.Len(fromDistance),
                    ["distance"] = McpGeom.Len(after.Find(f.Id)?.GraphicDistance ?? d),
                    ["labelIds"] = OneLineViewShared.TagIds(f),
                    ["feeder"] = after.ToJson()
                };
            });
        }

        private static JObject Flip(UIDocument uidoc, FamilyInstance seg)
        {
            Document doc = uidoc.Document;
            // Flip acts on one segment, so a branched feeder is accepted, and unlike Remove and
            // Swap it does not refuse OCP or feeder ID graphics.
            OneLineFeederPath path = OneLineFeederPath.Of(seg);
            OneLineFeederPath.Seg s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Segment {seg.Id.GetIdValue()} is a plain line; only a graphic is flipped.",
                    new JObject { ["kind"] = "NoGraphic" });
            long oldId = seg.Id.GetIdValue();
            // Label ids are captured before the flip because mirroring yields a new element with
            // its own labels.
            JArray oldLabels = OneLineViewShared.TagIds(seg);

            return OneLineEditShared.Write(uidoc, "Graphic Flip (MCP)", () =>
            {
                FamilyInstance after = seg;
                using (Transaction t = new(doc, "Graphic flip"))
                {
                    t.Start();
                    // false from OCPFlipSymbol is thrown inside the open transaction, with nothing
                    // committed.
                    if (!OneLineDiagram.OCPFlipSymbol(ref after, true))
                        throw new McpException(McpErrorCodes.StateConflict, $"Segment {oldId} could not be mirrored (it is pinned, or too far from the origin for Revit to mirror).",
                            new JObject { ["kind"] = "FlipFailed" });
                    OneLineDiagram.SetVertical(after, t);
                    // Device and upstream links are read from the flipped element, since the
                    // original instance can be gone after mirroring.
                    DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(after);
                    ElementId devId = info.GetId("idDeviceDownstream");
                    OneLineDiagram.InitializeLine(after, OneLineDiagram.DeviceFromModel(doc, devId, after.OwnerViewId),
                        doc.GetElement(info.GetId("Link_Upstream")) as FamilyInstance,
                        path.Circuit, devId, path.ConnectionNumber, path.View);
                    OneLineEditShared.Commit(t);
                }
                return new JObject
                {
                    ["oldSegmentId"] = oldId,
                    ["segmentId"] = after.Id.GetIdValue(),
                    ["oldLabelIds"] = oldLabels,
                    ["labelIds"] = OneLineViewShared.TagIds(after),
                    ["feeder"] = OneLineFeederPath.Of(after).ToJson(),
                    ["note"] = "Flipping mirrors the segment into a NEW element: use segmentId (and labelIds) from here on."
                };
            });
        }

        /// <summary>
        /// Put another graphic family or type on a segment that already carries a graphic, at the same location along it.
        /// </summary>
        private static JObject Swap(UIDocument uidoc, FamilyInstance seg, JObject args)
        {
            // Swap replaces the type of a segment that already has a graphic and keeps its
            // location along the segment.
            Document doc = uidoc.Document;
            string graphicRef = args.Value<string>("graphic");
            string typeRef = args.Value<string>("graphicType");
            // Either argument may be left out: a missing graphic keeps the current file, a missing
            // graphicType lets ResolveType choose within the file.
            if (string.IsNullOrWhiteSpace(graphicRef) && string.IsNullOrWhiteSpace(typeRef))
                throw new McpException(McpErrorCodes.InvalidParams, "Give graphic, graphicType, or both.");
            OneLineFeederPath path = OneLineFeederPath.Of(seg);
            OneLineFeederPath.Seg s = SegOf(path, seg);
            if (!s.HasGraphic)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Segment {seg.Id.GetIdValue()} is a plain line; put a graphic on it with op add.",
                    new JObject { ["kind"] = "NoGraphic" });
            // Model-driven graphics cannot be swapped here, while move and flip still work on
            // them.
            if (s.IsOcp || s.IsId)
                throw ModelDriven(s, "swapped");

            var before = new JObject
            {
                ["family"] = OneLineViewShared.FamilyName(seg),
                ["type"] = OneLineViewShared.TypeName(seg),
                ["graphicFile"] = s.Info.GetString("Graphic_File")
            };

            return OneLineEditShared.Write(uidoc, "Modify Feeder Graphic (MCP)", () =>
            {
                FeederGraphicCatalog.EnsureLoaded(doc);
                // When no graphic file was recorded on the segment, its family name stands in as
                // the catalog reference for keeping the current file.
                string currentFile = s.Info.GetString("Graphic_File");
                if (string.IsNullOrEmpty(currentFile)) currentFile = OneLineViewShared.FamilyName(seg);
                FeederGraphicCatalog.Entry e = FeederGraphicCatalog.Resolve(string.IsNullOrWhiteSpace(graphicRef) ? currentFile : graphicRef);
                string type = FeederGraphicCatalog.ResolveType(doc, e.File, typeRef);
                (FamilySymbol fs, FamilySymbol fsLabel) = FeederGraphicCatalog.Load(doc, e.File, type);
                OneLineDiagram.GetFeederPoints(seg, out XYZ a, out XYZ b);
                // The current location, or the midpoint when none is stored, is turned back into a
                // point from a, so Put measures the same distance and the graphic stays in place.
                double loc = seg.LookupParameter("DME_SymbolLocation")?.AsDouble() ?? a.DistanceTo(b) / 2;
                XYZ p = a + (b - a).Normalize() * loc;
                // Put re-checks the fit with the new type's width, so a wider type at the same
                // location can be refused with NoFit.
                FamilyInstance after = Put(seg, fs, fsLabel, e.File, e.GroupId, p, false, $"Graphic {e.Name}");
                return new JObject
                {
                    ["segmentId"] = after.Id.GetIdValue(),
                    ["before"] = before,
                    ["after"] = new JObject
                    {
                        ["family"] = OneLineViewShared.FamilyName(after),
                        ["type"] = OneLineViewShared.TypeName(after),
                        ["graphicFile"] = e.File
                    },
                    ["graphic"] = GraphicJson(e, type),
                    ["labelIds"] = OneLineViewShared.TagIds(after),
                    ["feeder"] = OneLineFeederPath.Of(after).ToJson()
                };
            });
        }
    }
}
