/*
 * Handles feeders on a Revit one-line diagram view. It finds the X position of the vertical return
 * column for a wrapped circuit. It redraws a panel's circuit feeders when their drawn order
 * differs from the desired order, and splits one feeder segment into two while keeping its symbol
 * and tags in place. It also reads a symbol's width from its family document and backs the remove,
 * flip and fillet feeder commands. Segment and circuit links are read from element info under keys
 * such as "idCircuit", "idDeviceDownstream" and "Link_Feeder", and changed elements are written
 * back through the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Data;
using Transaction = Autodesk.Revit.DB.Transaction;

using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.Utilities.Extensions.DmExtensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /**
         * Calculate the X coordinate for the vertical return column when
         * wrapping around on the right or left side.
         *
         * The return column is a fixed offset from the outermost connection
         * point of the circuit's one-line devices in this view.
         */
        public static double WrapReturnColumnX(ElectricalSystem es, bool bRight, double dFeederOffset, View viewOneLine)
        {
            // NaN is the only failure value this method returns, so callers must test the result
            // with double.IsNaN rather than compare it to a coordinate.
            if (es == null || !es.IsValidObject || viewOneLine == null)
                return double.NaN;

            var doc = es.Document;
            var circuitInfo = ElementInfo.GetCircuitInfo(es);
            // The circuit info keeps the one-line device ids under "OL_Device". A null or empty
            // list means nothing is drawn for this circuit, so no column can be placed.
            var ids = circuitInfo.GetIdList("OL_Device");
            if (ids == null || ids.Count == 0)
                return double.NaN;

            var yColumns = new List<double>();
            // Starting at NaN lets the first connection point found seed the extent, whatever its
            // X value.
            double downstreamExtent = double.NaN; // leftmost/rightmost connection point of the devices

            foreach (var id in ids)
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                // Devices that belong to another view are skipped, so only instances drawn in this
                // one-line view count toward the extent and the rows.
                if (fi == null || !fi.IsValidObject || fi.OwnerViewId != viewOneLine.Id)
                    continue;

                var bb = DMUtil.BoundingBoxNotNull(fi, viewOneLine);
                if (bb == null || bb.Min == null || bb.Max == null) continue;

                // Probe points sit two device widths outside each side of the box, at its vertical
                // middle. For a box spanning X 10 to 12, segLen is 2, pLeft.X is 6 and pRight.X is
                // 16. bRight selects the left probe point.
                var segLen = bb.Max.X - bb.Min.X;
                var slotY = (bb.Min.Y + bb.Max.Y) * 0.5;
                var pLeft = new XYZ(bb.Min.X - segLen * 2, slotY, 0);
                var pRight = new XYZ(bb.Max.X + segLen * 2, slotY, 0);
                var dSide = bRight ? pLeft : pRight;

                var bc = GetBranchCircuitConnection(fi, dSide);
                // For the right side the smallest connection X is kept, and for the left side the
                // largest. With bRight and connections at X 5 then 3, the extent ends at 3.
                if (bc != null && (double.IsNaN(downstreamExtent) || (bRight && bc.X < downstreamExtent) || (!bRight && bc.X > downstreamExtent)))
                    downstreamExtent = bc.X;

                // Devices without an insertion point still count toward the extent above, but they
                // add no row.
                var p = DMUtil.InsertionPoint(fi);
                if (p == null) continue;

                bool dup = false;
                foreach (var y in yColumns)
                {
                    // Rows closer than 0.001 are treated as one, so insertion Y values of 4.0 and
                    // 4.0005 give a single entry.
                    if (Math.Abs(y - p.Y) < 0.001) { dup = true; break; }
                }
                if (!dup) yColumns.Add(p.Y);
            }

            // The devices must lie in at least two distinct rows and have a connection point. A
            // circuit whose devices all share one row gets NaN.
            if (yColumns.Count < 2 || double.IsNaN(downstreamExtent))
                return double.NaN;

            // Example: with an extent of 3 and an offset of 0.5, the right side gives 2.5; for the
            // left side, an extent of 20 gives 20.5.
            return bRight
                ? downstreamExtent - dFeederOffset
                : downstreamExtent + dFeederOffset;
        }

        public static bool ReorderCircuitFeeders(FamilyInstance panelOneLine, View viewOneLine)
        {
            // A null side means no side filter, so every circuit with a valid first device is
            // considered for redrawing.
            return ReorderCircuitFeeders(panelOneLine, viewOneLine, null);
        }

        /// <summary>
        /// Redraw a panel's circuit feeders in their sorted order. When
        /// <paramref name="affectedSideRight"/> is provided, only circuits on that side are redrawn;
        /// circuits on the opposite side or with an unknown side stay put.
        /// </summary>
        public static bool ReorderCircuitFeeders(FamilyInstance panelOneLine, View viewOneLine, bool? affectedSideRight)
        {
            if (panelOneLine == null || !panelOneLine.IsValidObject)
                return false;

            var doc = panelOneLine.Document;

            // Entries from both orders carry idCircuit, and the current order also carries the
            // first drawn device of each circuit, which becomes the anchor for the redraw.
            var desiredOrder = GetCircuitFeederOrder(panelOneLine, viewOneLine);
            var currentOrder = GetCircuitFirstDeviceOrder(panelOneLine, viewOneLine);

            // With fewer than two circuits there is no order to change.
            if (currentOrder.Count < 2)
                return false;

            // Each tuple holds the circuit, its first one-line device, the ids of its feeder
            // elements in this view and its side flag.
            var circuitsWithSide = new List<Tuple<ElectricalSystem, FamilyInstance, List<ElementId>, bool>>();
            var sideUnknownCircuits = new HashSet<ElementId>();
            foreach (var fo in currentOrder)
            {
                var es = doc.GetElement(fo.idCircuit) as ElectricalSystem;
                if (es == null || !es.IsValidObject) continue;
                if (fo.fiFirstDevice == null || !fo.fiFirstDevice.IsValidObject) continue;

                // The side comes from the branch-circuit input. When no input can be built, the
                // circuit defaults to the right side but is also recorded as unknown, so a side
                // filter later drops it. Without a filter it is still redrawn as a right-side
                // circuit.
                var input = GenerateBranchCircuit.CreateInput(viewOneLine, es);
                bool right = true;
                if (input != null)
                    right = input.bRight;
                else
                    sideUnknownCircuits.Add(es.Id); // side unknown

                // Feeder ids are captured now because the feeders are deleted before any redraw
                // and can't be looked up from the circuit afterward.
                var feederIds = FeederFromCircuit(es, viewOneLine.Id).Select(fi => fi.Id).ToList();
                circuitsWithSide.Add(new Tuple<ElectricalSystem, FamilyInstance, List<ElementId>, bool>(es, fo.fiFirstDevice, feederIds, right));
            }

            // Side-filter: only redraw circuits whose own side matches the affected side, and leave
            // circuits whose side we couldn't determine alone (can't risk moving them wrongly).
            List<Tuple<ElectricalSystem, FamilyInstance, List<ElementId>, bool>> circuitsToRedraw;
            if (affectedSideRight.HasValue)
            {
                // Example: with affectedSideRight true, circuits A (right), B (left) and C
                // (unknown, defaulted to right) reduce to A alone, which then falls below the
                // two-circuit minimum.
                circuitsToRedraw = circuitsWithSide
                    .Where(t => !sideUnknownCircuits.Contains(t.Item1.Id) && t.Item4 == affectedSideRight.Value)
                    .ToList();
            }
            else
            {
                circuitsToRedraw = circuitsWithSide;
            }

            if (circuitsToRedraw.Count < 2)
                return false;

            // The desired order is narrowed to the circuits being redrawn and keeps its own
            // sequence, so it can be compared index by index with the current sequence.
            var desiredOrderSubset = desiredOrder
                .Where(fo => circuitsToRedraw.Any(c => c.Item1.Id == fo.idCircuit))
                .Select(fo => fo.idCircuit)
                .ToList();
            var subsetCurrentOrder = circuitsToRedraw.Select(c => c.Item1.Id).ToList();

            // Differing counts, such as a redrawn circuit absent from the desired order, count as
            // unsorted. Example: desired [A, B, C] against current [B, A, C] differs at index 0,
            // so the feeders are redrawn.
            bool alreadySorted = desiredOrderSubset.Count == subsetCurrentOrder.Count;
            if (alreadySorted)
            {
                for (int i = 0; i < desiredOrderSubset.Count; i++)
                {
                    if (desiredOrderSubset[i] != subsetCurrentOrder[i])
                    {
                        alreadySorted = false;
                        break;
                    }
                }
            }

            if (alreadySorted)
                return false;

            using (Transaction t = new Transaction(doc, "Delete feeders for reorder"))
            {
                // All affected feeders are deleted in one transaction before any redraw, so the
                // new feeders are laid out without the old ones in the view.
                bool started = t.StartIfModifiable(doc);
                foreach (var tuple in circuitsToRedraw)
                {
                    // Ids whose elements no longer exist are filtered out so Delete receives only
                    // live elements.
                    var ids = tuple.Item3.Where(id => doc.GetElement(id) != null).ToList();
                    if (ids.Count > 0)
                        doc.Delete(ids);
                }
                t.CommitIfStarted(doc, started);
            }

            // Detail item bounding boxes are passed to InsertFeeder and re-read after each insert,
            // so every later insert gets the view as it stands after the previous one.
            List<Autodesk.Revit.DB.BoundingBoxXYZ> lstDetBBs = FindEquipmentDetailItems(viewOneLine);
            foreach (var tuple in circuitsToRedraw)
            {
                var es = tuple.Item1;
                var fiDevice = tuple.Item2;
                bool bRight = tuple.Item4;
                var ret = InsertFeeder(panelOneLine, fiDevice, true, es, true, true, bRight, viewOneLine, lstDetBBs, null);
                lstDetBBs = FindEquipmentDetailItems(viewOneLine);
            }
            // True means the feeders were deleted and inserted again. Each earlier false return
            // leaves the view untouched.
            return true;
        }

        public static bool SplitSegment(FamilyInstance fiSegment, View viewOneLine, ref XYZ pSplit)
        {
            FamilyInstance fiNewSegment;
            // Convenience overload for callers that don't need the added segment.
            return SplitSegment(fiSegment, viewOneLine, ref pSplit, out fiNewSegment);
        }

        /// <summary>
        /// Split <paramref name="fiSegment"/> at <paramref name="pSplit"/>, or at its midpoint when
        /// <paramref name="pSplit"/> is null or lies past the segment's end. The added segment is
        /// returned in <paramref name="fiNewSegment"/>.
        /// </summary>
        public static bool SplitSegment(FamilyInstance fiSegment, View viewOneLine, ref XYZ pSplit, out FamilyInstance fiNewSegment)
        {
            // The out value stays null on every path that fails before a segment is inserted.
            fiNewSegment = null;

            XYZ p1, p2;
            // When the segment's end points can't be read, pSplit is reset to the origin and
            // nothing in the document is changed.
            if (!GetFeederPoints(fiSegment, out p1, out p2))
            {
                pSplit = new XYZ();
                return false;
            }

            Document doc = fiSegment.Document;
            DMElementInfo elemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            ElectricalSystem circuitEs = null;
            // Read before the split because in case B this flag must move from the original
            // segment to the new one.
            var bFirstSegmentEndingAtUpstreamPanel = elemInfo.GetBool("IsFirstSegmentFromUpstream");

            // The symbol used for the new segment. A default segment keeps its own
            // symbol; any other segment uses the default feeder segment symbol,
            // falling back to its own symbol when none is available.
            FamilySymbol fsOcp = null;
            if (GetIsDefaultSegment(fiSegment))
            {
                fsOcp = fiSegment.Symbol;
            }
            else
            {
                fsOcp = DefaultFeederSegmentSymbol(fiSegment, doc);
                if (fsOcp == null || !fsOcp.IsValidObject)
                {
                    fsOcp = fiSegment.Symbol;
                }
            }
            // Both widths are read before the transaction starts, and dSymWidth is the clearance
            // kept around the symbol of the original segment.
            double dSymWidth = FamilySymbolWidth(viewOneLine, fiSegment.Symbol);
            double dSegWidth = FamilySymbolWidth(viewOneLine, fsOcp);

            using (Transaction t = new Transaction(doc, "t"))
            {
                t.Start();

                double d = 0;
                if (pSplit == null)
                {
                    // d is the split's distance from p1 along the segment.
                    d = p1.DistanceTo(p2) / 2;
                }
                else
                {
                    d = p1.DistanceTo(pSplit);
                    // A split at or past the segment's length falls back to the midpoint. Example:
                    // p1 (0,0), p2 (10,0) and pSplit (12,0) give d = 12 ≥ 10, so d becomes 5.
                    if (d.EqGreater(p1.DistanceTo(p2)))
                    {
                        d = p1.DistanceTo(p2) / 2;
                    }
                }

                // pSplit is rebuilt on the p1–p2 line at distance d, so a picked point off the
                // line is replaced by one on it, and the caller gets the final point through the
                // ref.
                pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), d);

                ElementId idCircuit = elemInfo.GetId("idCircuit");
                ElementId idDeviceDownstreamModel = null;
                ElementId idPanelUpstreamModel = null;
                int iConnectionNumber = 1;
                // Without a valid circuit id, the upstream and downstream ids stay null and the
                // connection number stays 1 for InitializeLine.
                if (idCircuit != ElementId.InvalidElementId)
                {
                    circuitEs = doc.GetElement(idCircuit) as ElectricalSystem;
                    idDeviceDownstreamModel = elemInfo.GetId("idDeviceDownstream");
                    idPanelUpstreamModel = elemInfo.GetId("idPanelUpstream");
                    iConnectionNumber = elemInfo.GetInt("iConnectionNumber");
                }

                // The symbol location is compared with d below, so it is treated as a distance
                // from p1 along the segment. Segments without this parameter take the plain split
                // at the end of the method.
                var pLocParam = fiSegment.LookupParameter(SymbolLocation);
                // One-line instances of the upstream panel and downstream device in this view,
                // used to initialize the new segment.
                FamilyInstance fiNewSegmentUpOrLeft = DeviceFromModel(doc, idPanelUpstreamModel, viewOneLine.Id);
                FamilyInstance fiNewSegmentDownOrRight = DeviceFromModel(doc, idDeviceDownstreamModel, viewOneLine.Id);

                if (pLocParam != null)
                {
                    // Snapshot the tag head positions on this segment so the tags can be
                    // recreated relative to the segment's new insertion point after the split.
                    var tagSnapshot = new Dictionary<ElementId, XYZ>();
                    // The insertion point before the split is the reference each tag head is
                    // measured from.
                    XYZ pLocationLinePos = DMUtil.InsertionPoint(fiSegment);
                    foreach (var idDep in fiSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                        if (!(doc.GetElement(idDep) is IndependentTag tag)) continue;
                        tagSnapshot[idDep] = tag.TagHeadPosition;
                    }

                    // If the symbol lies before the split point, case A applies; otherwise case B
                    // applies.
                    if (pLocParam.AsDouble() < d)
                    {
                        // ── Case A: split after the symbol ──
                        // The original segment keeps the symbol and ends at least one
                        // symbol width past its location; the new segment takes the rest.
                        if (d < pLocParam.AsDouble() + dSymWidth)
                        {
                            // Example: a symbol location of 3, a width of 2 and d of 4 give 4 < 5,
                            // so the split moves to d = 5.
                            d = pLocParam.AsDouble() + dSymWidth;
                            pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), d);
                        }

                        // The original segment keeps p1 and is cut to length d; the new segment
                        // runs from the split point to p2.
                        DMUtil.SetParam(fiSegment, SegmentLength, d);
                        fiNewSegment = InsertLine(viewOneLine, pSplit, p2, fsOcp, t);
                        InitializeLine(fiNewSegment, fiNewSegmentDownOrRight, fiNewSegmentUpOrLeft, circuitEs,
                            idDeviceDownstreamModel, iConnectionNumber, viewOneLine);
                        SetIsDefaultSegment(fiNewSegment, true);
                    }
                    else
                    {
                        // ── Case B: split before the symbol ──────────────
                        // The original segment moves to the split point and keeps the
                        // symbol; the new segment takes the part before it. The split
                        // stays at least one symbol width before the symbol location.
                        var pLocBefore = pLocParam.AsDouble();
                        // Example: a location of 6, a width of 2 and d of 5 give 5 > 4, so d
                        // becomes 4. With a location of 1.5, the shift is -0.5, so d is halved
                        // instead.
                        if (d > pLocBefore - dSymWidth)
                        {
                            double dShift = pLocBefore - dSymWidth;
                            if (dShift > 0)
                            {
                                d = dShift;
                            }
                            else
                            {
                                d *= 0.5;
                            }
                            pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), d);
                        }

                        // The symbol keeps its place in the view, so its location measured from
                        // the new start is the old value less d. Example: 6 − 4 = 2.
                        var pLocAfter = pLocBefore - d;
                        // A temporary segment with the original symbol gives the
                        // minimum symbol location for the shortened segment.
                        var probe = InsertLine(viewOneLine, pSplit, p2, fiSegment.Symbol, t);
                        // The probe is a segment from the split point to p2 with the original
                        // symbol, and its symbol location acts as a lower bound for pLocAfter. The
                        // probe is deleted within the same transaction once it has been read.
                        var pLocProbe = probe.LookupParameter(SymbolLocation);
                        if (pLocProbe != null)
                        {
                            pLocAfter = Math.Max(pLocAfter, pLocProbe.AsDouble());
                        }

                        // A location within 0.01 of zero is not written back.
                        if (!pLocAfter.Eq(0, 0.01))
                        {
                            SetSymbolLocation(fiSegment, pLocAfter, t);
                        }
                        doc.Delete(probe.Id);

                        // The original segment is shortened to the remaining length and moved by
                        // pSplit − p1, so it starts at the split point and still ends at p2. The
                        // new segment fills p1 to the split point.
                        DMUtil.SetParam(fiSegment, SegmentLength, p1.DistanceTo(p2) - d);
                        ElementTransformUtils.MoveElement(doc, fiSegment.Id, pSplit - p1);
                        fiNewSegment = InsertLine(viewOneLine, p1, pSplit, fsOcp, t);
                        InitializeLine(fiNewSegment, fiNewSegmentDownOrRight, fiNewSegmentUpOrLeft, circuitEs,
                            idDeviceDownstreamModel, iConnectionNumber, viewOneLine);
                        SetIsDefaultSegment(fiNewSegment, true);

                        // The new segment now touches the upstream panel end, so it takes over the
                        // first-from-upstream flag from the original.
                        if (bFirstSegmentEndingAtUpstreamPanel)
                        {
                            SetIsFirstSegmentFromUpstream(fiSegment, false); // parent is downstream portion
                            SetIsFirstSegmentFromUpstream(fiNewSegment, true); // new segment takes the upstream panel side
                            SetIsDefaultSegment(fiNewSegment, true);
                        }
                    }

                    // ── Snapshot-based tag recreation ──
                    // Each tag that was on the segment before the split is recreated on it at
                    // the same angle and distance from the segment's new insertion point, and
                    // the old tag is deleted.
                    foreach (var idOrig in fiSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                        // Only tags present before the split are recreated; any tag added during
                        // the split is left as it is.
                        if (!(doc.GetElement(idOrig) is IndependentTag tagOrig)) continue;
                        if (!tagSnapshot.ContainsKey(idOrig)) continue;

                        var pOld = tagSnapshot[idOrig];
                        var pNew = tagOrig.TagHeadPosition;
                        // If there was no insertion point before the split, the new tag keeps the
                        // current head position.
                        if (pLocationLinePos != null)
                        {
                            // Example: insertion (0,0) and head (1,1) give 45° and about 1.414;
                            // with a new insertion of (4,0), the head goes to (5,1).
                            var ang = DMUtil.Angle(pLocationLinePos, pOld);
                            pNew = DMUtil.Polar(DMUtil.InsertionPoint(fiSegment), ang, pLocationLinePos.DistanceTo(pOld));
                        }

                        // The old tag is deleted only when a replacement was created. An
                        // ArgumentException from Delete is swallowed, which leaves both tags.
                        var fiNew = CreateTag(doc, viewOneLine.Id, fiSegment, tagOrig.GetTypeId(), pNew, tagOrig);
                        if (fiNew != null)
                        {
                            try
                            {
                                doc.Delete(idOrig);
                            }
                            catch (ArgumentException) { }
                        }
                    }
                }
                else
                {
                    // Without a symbol location there is no clearance to keep, so the split
                    // follows case A with no adjustment of d.
                    DMUtil.SetParam(fiSegment, SegmentLength, d);
                    fiNewSegment = InsertLine(viewOneLine, pSplit, p2, fsOcp, t);
                    InitializeLine(fiNewSegment, fiNewSegmentDownOrRight, fiNewSegmentUpOrLeft, circuitEs,
                        idDeviceDownstreamModel, iConnectionNumber, viewOneLine);
                    SetIsDefaultSegment(fiNewSegment, true);
                }

                var status = t.Commit();

                // If the commit fails, the method returns before the feeder links are updated.
                if (!status.Equals(TransactionStatus.Committed))
                {
                    return false;
                }
            }

            // The existing linked feeders come from element info read before the split, and both
            // halves are added so the link ids cover the new segment. Ids that don't resolve to a
            // FamilyInstance enter the list as null.
            List<FamilyInstance> fis = elemInfo.GetIdList("Link_Feeder")
                .Select(x => doc.GetElement(x) as FamilyInstance)
                .ToList();

            fis.Add(fiSegment);
            fis.Add(fiNewSegment);

            AddFeederLinkIds(fis, true);

            // Success requires the added segment to exist and be valid after the commit.
            return fiNewSegment != null && fiNewSegment.IsValidObject;
        }

        public static double FamilySymbolWidth(View viewToCreateOn, FamilySymbol fs)
        {
            // The width comes from the family document. It is the SymbolWidth value of the type
            // named like the symbol, or else the SegmentLength value of the first type that has
            // one, or else 0.
            Document doc = fs.Document;
            Family fam = fs.Family;

            var famdoc = DMUtil.EditFamilyWithoutWarnings(doc, fam);
            double dWidth = 0;
            bool bReadWidth = false;
            try
            {
                FamilyParameter fp = famdoc.FamilyManager.get_Parameter(SymbolWidth);
                if (fp != null)
                {
                    foreach (FamilyType ft in famdoc.FamilyManager.Types)
                    {
                        // Types are matched by name, because the family document's types are
                        // separate objects from the project symbol.
                        if (ft.Name == fs.Name && ft.AsDouble(fp).HasValue)
                        {
                            dWidth = ft.AsDouble(fp).Value;
                            bReadWidth = true;
                            break;
                        }
                    }
                }

                if (!bReadWidth)
                {
                    FamilyParameter fpSeg = famdoc.FamilyManager.get_Parameter(SegmentLength);
                    if (fpSeg != null)
                    {
                        foreach (FamilyType ft in famdoc.FamilyManager.Types)
                        {
                            // This fallback takes the first type in FamilyManager order that has a
                            // value, regardless of its name.
                            if (ft.AsDouble(fpSeg).HasValue)
                            {
                                dWidth = ft.AsDouble(fpSeg).Value;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The family document is always closed without saving, even after an exception,
                // and any error raised while closing is ignored.
                if (famdoc != null && famdoc.IsValidObject)
                {
                    try
                    {
                        famdoc.Close(false);
                    }
                    catch { }
                }
            }
            return dWidth;
        }

        public static void FilletFeeder(UIDocument uidoc, string commandName)
        {
            // Delegates to FilletFeederImpl.
            FilletFeederImpl(uidoc, commandName);
        }

        public static void RemoveFeeder(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;

            FamilyInstance fiDevice, fiSegment;

            // A cancelled or empty selection ends the command with no changes.
            if (!SelectOneLineElement(
                    "Select feeder or downstream equipment being fed by feeder to remove:",
                    uidoc,
                    out fiDevice,
                    out fiSegment))
            {
                return;
            }

            List<FamilyInstance> lstFs = null;
            if (fiDevice != null)
            {
                // Resolve the selected element's one-line instance and its associated device model.
                var elemInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                elemInfo.GetId("idOneLineDevice");
                // The rest of this branch works on the model equipment behind the selected
                // one-line device.
                var fiDeviceModel = DeviceModelFromOneLine(fiDevice);
                if (fiDeviceModel == null || !fiDeviceModel.IsValidObject)
                    return;
                // Circuits feeding the selected equipment. Zero circuits shows a message, one
                // circuit removes connection 1, and two or more ask which feeder to remove.
                var lstCircuits = DistributionEquipment.FindFeeders(fiDeviceModel);
                int i = 1;
                if (lstCircuits.Count == 0)
                {
                    DMUtil.MessageBox("Selected electrical equipment is not connected to anything else.");
                    return;
                }
                if (lstCircuits.Count == 1)
                {
                    lstFs = FeederFromDeviceModel(fiDeviceModel, 1, viewOneLine.Id);
                    var elemInfoUp = ElementInfo.GetOneLineInstanceDeviceInfo(lstCircuits[0].BaseEquipment);
                }
                else
                {
                    // The dialog offers only the first two circuits, each labelled with its base
                    // equipment name and circuit number.
                    var resTask = DMUtil.DoTaskDialog("Which feeder do you want to remove?", "",
                        "Feeder 1 (From " + lstCircuits[0].BaseEquipment.Name + "-" + lstCircuits[0].CircuitNumber + ")",
                        "Feeder 2 (From " + lstCircuits[1].BaseEquipment.Name + "-" + lstCircuits[1].CircuitNumber + ")", 1, true);
                    // A result of 0 means the dialog was cancelled. Choice 2 maps to connection 2
                    // and anything else maps to connection 1.
                    if (resTask == 0) return;
                    // A result of 2 selects connection 2; any other result that is not a cancel
                    // keeps i at 1.
                    if (resTask == 2) i = 2;
                    lstFs = FeederFromDeviceModel(fiDeviceModel, i, viewOneLine.Id);
                }
            }
            else if (fiSegment != null)
            {
                // When a segment is picked, every segment of its feeder is collected for removal.
                lstFs = FeederFromFeederSegment(fiSegment);
            }
            else
            {
                return;
            }
            using (Transaction t = new Transaction(doc, commandName))
            {
                t.Start();

                // All collected feeder elements are deleted in one transaction named after the
                // command.
                var lstDel = lstFs.Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();
                doc.Delete(lstDel);
                t.Commit();
            }
        }

        /// <summary>
        /// Flip the graphic on a feeder segment and re-initialize the segment.
        /// </summary>
        public static void GraphicFlip(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;

            FamilyInstance fiSegment = SelectOneLineFeeder("Select feeder segment with graphic to flip:", uidoc);
            if (fiSegment == null
                || !fiSegment.IsValidObject) return;

            // Pull circuit binding info from the one-line instance before transacting.
            var elemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            ElementId idCircuit = elemInfo.GetId("idCircuit");
            ElementId idDeviceDownstreamModel = null;
            int iConnectionNumber = 1;
            // If idCircuit does not resolve to a circuit, the downstream id stays null and the
            // connection number stays 1.
            var es = doc.GetElement(idCircuit) as ElectricalSystem;
            if (es != null)
            {
                idDeviceDownstreamModel = elemInfo.GetId("idDeviceDownstream");
                iConnectionNumber = elemInfo.GetInt("iConnectionNumber");
            }

            FamilyInstance fiDevice = null;
            if (es != null && es.BaseEquipment != null)
            {
                // The upstream panel's one-line instance, passed to InitializeLine in the upstream
                // position.
                fiDevice = DeviceFromModel(es.BaseEquipment, viewOneLine.Id);
            }

            // The single transaction sits in a group that is assimilated, so the flip shows as one
            // undo entry named after the command.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                using (Transaction t = new Transaction(doc, commandName))
                {
                    t.Start();
                    // fiSegment is passed by ref, so SetVertical and InitializeLine act on
                    // whatever instance the flip leaves in it.
                    OCPFlipSymbol(ref fiSegment, true);
                    SetVertical(fiSegment, t);
                    InitializeLine(fiSegment, DeviceFromModel(doc, idDeviceDownstreamModel, viewOneLine.Id), fiDevice, es, idDeviceDownstreamModel, iConnectionNumber, viewOneLine);
                    t.Commit();
                }
                tg.Assimilate();
            }

        }

    }
}
