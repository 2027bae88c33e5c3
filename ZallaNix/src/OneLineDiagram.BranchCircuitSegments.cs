/*
 * Draws and maintains the branch circuit lines that join an upstream and a downstream device on a
 * one-line view, built from detail-component family instances. DeleteUnusedBranchCircuitSegments
 * deletes a circuit's lines in the view that match no pair, and adds the lines it keeps to the
 * matching pair's circuitSegments. InsertBranchCircuitSegment then reuses those segments, shifts
 * them after device moves, or deletes them and redraws along one of three route shapes. While
 * redrawing, FindFeederRuns supplies the existing runs and SegmentBoxWidth the label clearance.
 * ClearFeederY uses both to push a horizontal leg away from other runs without reaching an
 * obstruction box found by ObstructionLimitY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Reuirns list of XYZ array where to/from runs are located.
        /// 
        /// Each XYZ array will be a pair; where the first XYZ is the 'from', and second is 'to'.
        /// </summary>
        public static List<XYZ[]> FindFeederRuns(View viewOneLine)
        {
            // A run is kept only when IsFeederSegment accepts the instance and GetFeederPoints
            // succeeds with both points non-null. Every entry is therefore a two-element array
            // with no null points, which ClearFeederY relies on when it reads run[0] and run[1]
            // without checks.
            List<XYZ[]> ret = new List<XYZ[]>();
            FilteredElementCollector collector = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            collector.OfCategory(BuiltInCategory.OST_DetailComponents);
            collector.OfClass(typeof(FamilyInstance));
            // Narrows the result to view-specific elements owned by the one-line view, so model
            // elements visible in it are not treated as feeder runs.
            collector.OwnedByView(viewOneLine.Id);
            foreach(Element tag in collector)
            {
                FamilyInstance fiFeeder = tag as FamilyInstance;
                // Elements deleted earlier in the same session can still be enumerated, so invalid
                // instances are skipped along with non-feeder components.
                if (fiFeeder == null || !fiFeeder.IsValidObject || !IsFeederSegment(fiFeeder))
                {
                    continue;
                }
                XYZ start;
                XYZ end;
                if (!GetFeederPoints(fiFeeder, out start, out end) || start == null || end == null)
                {
                    continue;
                }
                ret.Add(new XYZ[] { start, end });
            }
            return ret;
        }

        /// <summary>
        /// A null or invalid type gives 0, which callers halve into a zero clearance; ClearFeederY
        /// then returns the run unchanged. Otherwise a positive SymbolWidth parameter on the type
        /// is used, and failing that FamilySymbolWidth measures the type in the view.
        /// </summary>
        private static double SegmentBoxWidth(Autodesk.Revit.DB.View view, FamilySymbol fs)
        {
            if (fs == null || !fs.IsValidObject) return 0;
            int key = fs.Id.GetIntValue();
            double val;
            // The cache is keyed by the type's integer id and may be null, in which case the width
            // is worked out again on every call.
            if (SegmentBoxWidthCache != null && SegmentBoxWidthCache.TryGetValue(key, out val)) {
                return val;
            }
            else {
                Parameter el = fs.LookupParameter(SymbolWidth);
                // A missing, empty, zero or negative width parameter falls through to the measured
                // width.
                if (el != null && el.HasValue && el.AsDouble() > 0) {
                    val = el.AsDouble();
                }
                else {
                    val = FamilySymbolWidth(view, fs);
                }
                // The value is stored whichever way it was found, so later calls for the same type
                // skip both the parameter lookup and the measurement.
                if (SegmentBoxWidthCache != null) {
                    SegmentBoxWidthCache[key] = val;
                }
                return val;
            }
        }

        /// <summary>
        /// Finds the nearest box edge beyond yRun in the direction of travel, over boxes that
        /// overlap [xLo, xHi]. Moving up, the bottom edge of each box strictly above yRun is a
        /// candidate and the lowest wins; moving down, the highest top edge strictly below yRun
        /// wins. Example: yRun 10, moving up, boxes with Min.Y 14 and 12 give 12. NaN means no box
        /// limits the move, including when the list is null.
        /// </summary>
        private static double ObstructionLimitY(double yRun, double xLo, double xHi, bool bUp, List<BoundingBoxXYZ> obstructionBoxes)
        {
            if (obstructionBoxes == null) return double.NaN;
            double ret = double.NaN;
            foreach (BoundingBoxXYZ bbx in obstructionBoxes) {
                if (bbx == null || bbx.Min == null || bbx.Max == null) {
                    continue;
                }
                // Boxes that only touch the span at an end still count as overlapping.
                if (bbx.Max.X < xLo || bbx.Min.X > xHi) continue;
                double edgeY = bUp ? bbx.Min.Y : bbx.Max.Y;
                // An edge level with yRun or behind it does not limit the move.
                if (bUp ? edgeY <= yRun : edgeY >= yRun) continue;
                if (double.IsNaN(ret) || (bUp ? edgeY < ret : edgeY > ret)) {
                    ret = edgeY;
                }
            }
            return ret;
        }

        /// <summary>
        /// Moves a feeder run away from existing feeder runs (from/to segments) that run near it.
        ///
        /// bUp: true if the feeder run moves up (from device is below to device).
        /// </summary>
        private static double ClearFeederY(double yRun, double xA, double xB, bool bUp,
                                           List<XYZ[]> feederRuns, double clearance,
                                           double minClearance, List<BoundingBoxXYZ> obstructionBoxes)
        {
            // With no runs or a clearance of zero or less there is nothing to keep clear of, so
            // the level is returned as is.
            if (feederRuns == null || clearance <= 0) return yRun;
            double xLo = Math.Min(xA, xB);
            double xHi = Math.Max(xA, xB);

            double extreme = double.NaN;
            // Collects the outermost edge, in the direction of travel, of every existing run that
            // overlaps the x span and lies within the clearance of yRun.
            foreach (XYZ[] run in feederRuns) {
                XYZ s = run[0];
                XYZ e = run[1];
                double rLo = Math.Min(s.X, e.X);
                double rHi = Math.Max(s.X, e.X);
                // Runs entirely left or right of the span cannot collide with it.
                if (rHi < xLo || rLo > xHi) continue;

                double dx = e.X - s.X;
                double yLo, yHi;
                // A vertical run has no slope, so its whole Y extent is taken as the part inside
                // the span.
                if (Math.Abs(dx) < 1e-6) {
                    yLo = Math.Min(s.Y, e.Y);
                    yHi = Math.Max(s.Y, e.Y);
                }
                else {
                    // A sloped run is clipped to the shared x range. Example: a run from (0,0) to
                    // (10,10) with span 5 to 20 is clipped to x 5 to 10, giving yLo 5 and yHi 10.
                    double slope = (e.Y - s.Y) / dx;
                    double yA = s.Y + (Math.Max(rLo, xLo) - s.X) * slope;
                    double yB = s.Y + (Math.Min(rHi, xHi) - s.X) * slope;
                    yLo = Math.Min(yA, yB);
                    yHi = Math.Max(yA, yB);
                }

                // The vertical distance from yRun to the clipped run, zero when yRun falls inside
                // its Y range.
                double gap = yRun < yLo ? yLo - yRun : yRun > yHi ? yRun - yHi : 0;
                if (gap > clearance) continue;

                // Moving up, the run's top edge counts and the highest is kept; moving down, the
                // bottom edge counts and the lowest is kept.
                double edgeY = bUp ? yHi : yLo;
                if (double.IsNaN(extreme)) extreme = edgeY;
                else extreme = bUp ? Math.Max(extreme, edgeY) : Math.Min(extreme, edgeY);
            }

            // No run is close enough, so the level stays.
            if (double.IsNaN(extreme)) return yRun;

            // move the run clear of the extreme edge by the clearance distance
            double cleared = bUp ? extreme + clearance : extreme - clearance;
            // Example moving up: extreme 11 and clearance 2 give 13. With an obstruction edge at
            // 14 and minClearance 0.5, 13 is not above 13.5, so 13 is used.
            double ob = ObstructionLimitY(yRun, xLo, xHi, bUp, obstructionBoxes);
            // The full clearance would bring the run within minClearance of the obstruction, so a
            // tighter spacing is tried.
            if (!double.IsNaN(ob) && (bUp ? cleared > ob - minClearance : cleared < ob + minClearance)) {
                double lo = bUp ? extreme + minClearance : extreme - minClearance;
                double hi = bUp ? ob - minClearance : ob + minClearance;
                // Even minClearance on both sides does not fit between the extreme run edge and
                // the obstruction.
                if (bUp ? lo > hi : lo < hi) return yRun; // no acceptable spacing; leave unchanged
                // Sits midway between the two. Example: extreme 11 and obstruction 13.2 with
                // minClearance 0.5 give limits 11.5 and 12.7, which fit, so the level becomes
                // 12.1.
                cleared = (extreme + ob) * 0.5;
            }
            // The result is never behind the requested level: runs are only pushed further in the
            // direction of travel.
            return bUp ? Math.Max(yRun, cleared) : Math.Min(yRun, cleared);
        }

        public static BranchCircuitSegmentReturn InsertBranchCircuitSegment(GenerateBranchCircuit.BranchCircuitPair pair, List<GenerateBranchCircuit.BranchCircuitRowInfo> rows, 
            ElectricalSystem circuit, GenerateBranchCircuit.Input input, View viewOneLine, List<BoundingBoxXYZ> obstructionBoxes,
            FamilySymbol fsLine, XYZ pStartUser = null, List<XYZ[]> feederRunsCached = null)
        {
            // Any invalid device or circuit returns an empty result with no segments and no path.
            var ret = new BranchCircuitSegmentReturn();
            if (pair.upstream == null || !pair.upstream.IsValidObject || pair.downstream == null || !pair.downstream.IsValidObject || circuit == null || !circuit.IsValidObject)
            {
                return ret;
            }
            Document doc = pair.upstream.Document;
            // A missing line type falls back to the circuit's default feeder segment graphic; if
            // that also fails, nothing is drawn.
            if (fsLine == null || !fsLine.IsValidObject) {
                fsLine = LoadDefaultFeederSegmentGraphic(circuit, bDisplayWarning: true);
            }
            if (fsLine == null || !fsLine.IsValidObject)
            {
                return ret;
            }

            // Picks the upstream connection facing the downstream insertion point; a
            // caller-supplied start point replaces it. The downstream connection is then chosen
            // facing that start point.
            XYZ fromUser = GetBranchCircuitConnection(pair.upstream, DMUtil.InsertionPoint(pair.downstream));
            if (pStartUser != null) {
                fromUser = pStartUser;
            }
            XYZ toUser = GetBranchCircuitConnection(pair.downstream, fromUser);

            // One transaction object is started and committed several times, so each change below
            // is committed on its own before the next step reads the document.
            using (Transaction t = new Transaction(doc, "trans")) {
                // Both devices already exist and this pair has kept segments, so the existing
                // lines are updated or moved rather than redrawn where possible.
                if (pair.alreadyInsertedDownstream && pair.alreadyInsertedUpstream && pair.circuitSegments.Count > 0) {
                    t.Start();
                    fsLine.Activate();
                    foreach (FamilyInstance circuitSegmentInst in pair.circuitSegments) {
                        if (!circuitSegmentInst.CanModifyOrReport()) continue;
                        // Switching the type would lose instance values, so shared and family
                        // parameters are saved first and written back after ChangeTypeId.
                        if (circuitSegmentInst.Symbol.Id != fsLine.Id) {
                            List<DMUtil.ParameterInfo> paramVals = new List<DMUtil.ParameterInfo>();
                            paramVals = DMUtil.SaveSharedAndFamilyParameters(circuitSegmentInst);

                            circuitSegmentInst.ChangeTypeId(fsLine.Id);

                            DMUtil.RestoreSharedAndFamilyParameters(circuitSegmentInst, paramVals);
                        }
                    }
                    t.Commit();
                    // Neither device moved, so the retyped segments are returned as they are.
                    if (!pair.UpstreamDeviceMoved() && !pair.DownstreamDeviceMoved()) {
                        ret.segments = pair.circuitSegments;
                        return ret;
                    }
                    // Both devices moved, so every segment first shifts by the upstream device's
                    // displacement.
                    if (pair.UpstreamDeviceMoved() && pair.DownstreamDeviceMoved()) {
                        t.Start();
                        foreach (FamilyInstance circuitSegmentInst in pair.circuitSegments) {
                            if (!circuitSegmentInst.CanModifyOrReport()) continue;
                            DMUtil.Move(circuitSegmentInst, DMUtil.InsertionPoint(pair.upstream) - pair.originalInsertionUpstream, false);
                        }
                        t.Commit();
                        // Both devices moved by the same vector, so the shifted lines already fit.
                        if (DMUtil.Eq(DMUtil.InsertionPoint(pair.downstream) - pair.originalInsertionDownstream,
                                      DMUtil.InsertionPoint(pair.upstream) - pair.originalInsertionUpstream)) {
                            ret.segments = pair.circuitSegments;
                            return ret;
                        }
                        // The origins are rebased: the upstream offset becomes zero, and the
                        // downstream origin absorbs the shift already applied to the lines.
                        XYZ upstreamShift = DMUtil.InsertionPoint(pair.upstream) - pair.originalInsertionUpstream;
                        pair.originalInsertionDownstream = pair.originalInsertionDownstream + upstreamShift;
                        pair.originalInsertionUpstream = DMUtil.InsertionPoint(pair.upstream);
                    }
                    // bFlip is true when the downstream device no longer lies on the side of the
                    // upstream device that input.bRight asks for; in that case the segments are
                    // redrawn.
                    bool bFlip = (DMUtil.InsertionPoint(pair.upstream).X < DMUtil.InsertionPoint(pair.downstream).X) != input.bRight;
                    // Only the run at the upstream end is moved with the equipment, by the
                    // upstream displacement, inside the started transaction.
                    if (!bFlip && pair.UpstreamDeviceMoved()) {
                        FeederToMoveInfo fromInfo = new FeederToMoveInfo(FindFirstFeeder(pair.circuitSegments, pair.upstream), pair.circuitSegments, false);
                        t.Start();
                        MoveFeederWithEquipment(pair.upstream, fromInfo, DMUtil.InsertionPoint(pair.upstream) - pair.originalInsertionUpstream, viewOneLine, t);
                        t.Commit();
                        ret.segments = pair.circuitSegments;
                        return ret;
                    }
                    else if (!bFlip && pair.DownstreamDeviceMoved()) {
                        // The run at the downstream end is moved only if the devices' left/right
                        // order is the same before and after the move; otherwise the flow falls
                        // through to a full redraw.
                        bool prev_under = pair.originalInsertionUpstream.X < pair.originalInsertionDownstream.X;
                        bool curr_under = DMUtil.InsertionPoint(pair.upstream).X < DMUtil.InsertionPoint(pair.downstream).X;
                        if (prev_under && curr_under || !prev_under && !curr_under) {
                            FeederToMoveInfo toInfo = new FeederToMoveInfo(FindLastFeeder(pair.circuitSegments, pair.downstream), pair.circuitSegments, true);
                            t.Start();
                            MoveFeederWithEquipment(pair.downstream, toInfo, DMUtil.InsertionPoint(pair.downstream) - pair.originalInsertionDownstream, viewOneLine, t);
                            t.Commit();
                            ret.segments = pair.circuitSegments;
                            return ret;
                        }
                    }
                }

                // Redraw path: segments that can be modified are deleted first. Ones rejected by
                // CanModifyOrReport stay in the document.
                List<ElementId> circuitSegmentIds = new List<ElementId>();
                foreach (FamilyInstance circuitSegmentInst in pair.circuitSegments) {
                    if (!circuitSegmentInst.CanModifyOrReport()) continue;
                    circuitSegmentIds.Add(circuitSegmentInst.Id);
                }
                if (circuitSegmentIds.Count > 0) {
                    t.Start();
                    doc.Delete(circuitSegmentIds);
                    t.Commit();
                }
                
                // Without a cached list, runs are gathered after the deletion above, so this
                // pair's old lines do not push its new route aside.
                List<XYZ[]> feederRuns = feederRunsCached ?? FindFeederRuns(viewOneLine);
                // Half the label box width serves as the clearance ClearFeederY keeps from other
                // runs.
                double labelHalfWidth = SegmentBoxWidth(viewOneLine, fsLine) * 0.5;

                // At least one device has no row. The result takes the downstream row if it has
                // one, else the upstream row, which may also be -1.
                if (pair.downstreamRow == -1 || pair.upstreamRow == -1) {
                    if (pair.downstreamRow != -1) {
                        ret.row = pair.downstreamRow;
                    }
                    else {
                        ret.row = pair.upstreamRow;
                    }
                    XYZ line1, line3;
                    double line2Offset = 1;
                    bool bTooClose3 = false;
                    bool bTooClose4 = false;
                    DMElementInfo upstreamInfo = ElementInfo.GetOneLineInstanceDeviceInfo(pair.upstream);
                    DMElementInfo downstreamInfo = ElementInfo.GetOneLineInstanceDeviceInfo(pair.downstream);
                    double line1Dir = 1;
                    // line1Dir points horizontally from the upstream toward the downstream
                    // connection; line2Dir follows input.bUp.
                    if (fromUser.X > toUser.X) {
                        line1Dir = -1;
                    }
                    double line2Dir = 1;
                    if (!input.bUp) {
                        line2Dir = -1;
                    }
                    // The devices are less than two feeder offsets apart vertically, so both
                    // connections are re-picked toward points ten offsets in the bUp direction,
                    // and a four-point path is used.
                    if (Math.Abs(fromUser.Y - toUser.Y) < GenerateSingleLine.settings.FeederOffset * 2) {
                        ret.toFromAbove = true;

                        fromUser = GetBranchCircuitConnection(pair.upstream, new XYZ(fromUser.X, fromUser.Y + GenerateSingleLine.settings.FeederOffset * 10 * line2Dir, 0));
                        toUser = GetBranchCircuitConnection(pair.downstream, new XYZ(toUser.X, toUser.Y + GenerateSingleLine.settings.FeederOffset * 10 * line2Dir, 0));

                        // Each end steps one offset vertically in the same direction and one
                        // offset horizontally toward the other end, giving a three-segment bridge.
                        line1 = fromUser + new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset * line1Dir, GenerateSingleLine.settings.FeederOffset * line2Offset * line2Dir, 0);
                        line3 = toUser + new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset * line1Dir * -1, GenerateSingleLine.settings.FeederOffset * line2Offset * line2Dir, 0);
                        bTooClose3 = false;
                        bTooClose4 = false;
                        ret.path = new List<XYZ>();
                        ret.path.Add(fromUser);
                        ret.path.Add(line1);
                        ret.path.Add(line3);
                        ret.path.Add(toUser);
                    }
                    else {
                        // Upstream below downstream: the upstream connection faces up and the
                        // downstream one faces down, and the start point one offset above is
                        // pushed upward clear of other runs.
                        if (fromUser.Y < toUser.Y) {
                            ret.toFromAbove = pair.downstreamRow != -1;
                            ret.toFromBelow = pair.downstreamRow == -1;

                            fromUser = GetBranchCircuitConnection(pair.upstream, new XYZ(fromUser.X, fromUser.Y + GenerateSingleLine.settings.FeederOffset * 10, 0));
                            toUser = GetBranchCircuitConnection(pair.downstream, new XYZ(toUser.X, toUser.Y - GenerateSingleLine.settings.FeederOffset * 10, 0));

                            line1 = fromUser + new XYZ(0, GenerateSingleLine.settings.FeederOffset * line2Offset, 0);
                            line3 = toUser - new XYZ(0, GenerateSingleLine.settings.FeederOffset * 1, 0);
                            // Only the start point's Y is cleared, using the span between the two
                            // end points.
                            line1 = new XYZ(line1.X, ClearFeederY(line1.Y, line1.X, line3.X, true, feederRuns, labelHalfWidth,  GenerateSingleLine.settings.FeederOffset, obstructionBoxes), 0);
                        }
                        else {
                            ret.toFromAbove = pair.downstreamRow == -1;
                            ret.toFromBelow = pair.downstreamRow != -1;
                            fromUser = GetBranchCircuitConnection(pair.upstream, new XYZ(fromUser.X, fromUser.Y - GenerateSingleLine.settings.FeederOffset * 10, 0));
                            toUser = GetBranchCircuitConnection(pair.downstream, new XYZ(toUser.X, toUser.Y + GenerateSingleLine.settings.FeederOffset * 10, 0));
                            line1 = fromUser - new XYZ(0, GenerateSingleLine.settings.FeederOffset, 0);
                            line3 = toUser + new XYZ(0, GenerateSingleLine.settings.FeederOffset * line2Offset, 0);
                            line1 = new XYZ(line1.X, ClearFeederY(line1.Y, line1.X, line3.X, false, feederRuns, labelHalfWidth,  GenerateSingleLine.settings.FeederOffset, obstructionBoxes), 0);
                        }
                        // A previous device on another primary circuit makes the path start
                        // vertically, and shifts the start point one offset toward the downstream
                        // side so the lines do not meet.
                        if (pair.previous != null && pair.previous.IsValidObject) {
                            DMElementInfo previousInfo = ElementInfo.GetOneLineInstanceDeviceInfo(pair.previous);
                            if (previousInfo.GetId("PrimaryCircuit") != upstreamInfo.GetId("PrimaryCircuit")) {
                                bTooClose3 = true;
                                if (DMUtil.InsertionPoint(pair.previous).X < DMUtil.InsertionPoint(pair.downstream).X) {
                                    line1 = line1 + new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset, 0, 0);
                                }
                                else {
                                    line1 = line1 - new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset, 0, 0);
                                }
                            }
                        }
                        // The same rule at the far end for the next device, shifting the end point
                        // one offset away from the upstream side.
                        if (pair.next != null && pair.next.IsValidObject) {
                            DMElementInfo nextInfo = ElementInfo.GetOneLineInstanceDeviceInfo(pair.next);
                            if (nextInfo.GetId("PrimaryCircuit") != downstreamInfo.GetId("PrimaryCircuit")) {
                                bTooClose4 = true;
                                if (DMUtil.InsertionPoint(pair.upstream).X < DMUtil.InsertionPoint(pair.next).X) {
                                    line3 = line3 - new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset, 0, 0);
                                }
                                else {
                                    line3 = line3 + new XYZ(GenerateSingleLine.settings.FeederOffset * line2Offset, 0, 0);
                                }
                            }
                        }
                        // The routed middle runs between the two offset points, and the device
                        // connection points are added at both ends.
                        ret.path = FindClearPath(line1, line3, obstructionBoxes, GenerateSingleLine.settings.FeederOffset, bTooClose3, EndSecondaryDirection.None, bTooClose4, EndSecondaryDirection.None, true, 0);
                        ret.path.Insert(0, fromUser);
                        ret.path.Add(toUser);
                    }

                    t.Start();
                    // The lines are inserted, tied to the devices and circuit, and given feeder
                    // link ids in one committed transaction.
                    List<FamilyInstance> selectedInstances = InsertLines(viewOneLine, ret.path, fsLine, t);
                    InitializeBranchCircuitLine(selectedInstances, pair.upstream, pair.downstream, circuit, viewOneLine);
                    AddFeederLinkIds(selectedInstances, false);
                    t.Commit();

                    ret.segments = selectedInstances;
                }
                else if (input.bRight && fromUser.X < toUser.X || !input.bRight && fromUser.X > toUser.X) {
                    t.Start();
                    List<FamilyInstance> selectedInstances = new List<FamilyInstance>();
                    // Both devices sit in rows with the downstream on the requested side. At equal
                    // height one straight line is drawn; otherwise a Z shape jogs at the midpoint
                    // X.
                    if (DMUtil.EqualY(fromUser, toUser)) {
                        FamilyInstance line12 = InsertLine(viewOneLine, fromUser, toUser, fsLine, t);
                        selectedInstances.Add(line12);
                    }
                    else {
                        // Example: from (0,0) to (10,4) gives the corner points (5,0) and (5,4).
                        double lineX = (fromUser.X + toUser.X) / 2;
                        XYZ line1 = new XYZ(lineX, fromUser.Y, 0);
                        XYZ line2 = new XYZ(lineX, toUser.Y, 0);
                        selectedInstances.Add(InsertLine(viewOneLine, fromUser, line1, fsLine, t));
                        selectedInstances.Add(InsertLine(viewOneLine, line1, line2, fsLine, t));
                        selectedInstances.Add(InsertLine(viewOneLine, line2, toUser, fsLine, t));
                    }
                    InitializeBranchCircuitLine(selectedInstances, pair.upstream, pair.downstream, circuit, viewOneLine);
                    AddFeederLinkIds(selectedInstances, false);
                    t.Commit();
                    ret.segments = selectedInstances;
                }
                else {
                    // The downstream is on the opposite side or at the same X, so the line loops
                    // around through a horizontal leg above or below the upstream row.
                    BoundingBoxXYZ bounding1 = DMUtil.BoundingBoxNotNull(pair.upstream, viewOneLine);
                    BoundingBoxXYZ bounding2 = DMUtil.BoundingBoxNotNull(pair.downstream, viewOneLine);
                    double lineY;
                    // A row index within the list takes that row's maxY; otherwise the upstream
                    // bounding box's top or bottom is used, depending on bUp.
                    if (pair.upstreamRow < rows.Count) {
                        lineY = rows[pair.upstreamRow].maxY;
                    }
                    else {
                        if (input.bUp) {
                            lineY = bounding1.Max.Y;
                        }
                        else {
                            lineY = bounding1.Min.Y;
                        }
                    }
                    // The leg sits one feeder offset beyond that level in the direction of travel.
                    if (input.bUp) {
                        lineY = lineY + GenerateSingleLine.settings.FeederOffset;
                    }
                    else {
                        lineY = lineY - GenerateSingleLine.settings.FeederOffset;
                    }
                    XYZ line1;
                    XYZ line4;
                    if (input.bRight) {
                        // Connections are chosen toward points two box widths out on the requested
                        // side of the upstream device and the opposite side of the downstream
                        // device, both at mid-height; line1 and line4 step one offset further out.
                        fromUser = GetBranchCircuitConnection(pair.upstream, new XYZ(bounding1.Max.X + (bounding1.Max.X - bounding1.Min.X) * 2, (bounding1.Min.Y + bounding1.Max.Y) / 2, 0));
                        // A caller-supplied start point still overrides the recomputed upstream
                        // connection.
                        if (pStartUser != null) fromUser = pStartUser;
                        toUser = GetBranchCircuitConnection(pair.downstream, new XYZ(bounding2.Min.X - (bounding2.Max.X - bounding2.Min.X) * 2, (bounding2.Min.Y + bounding2.Max.Y) / 2, 0));
                        line1 = fromUser + new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                        line4 = toUser - new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                    }
                    else {
                        fromUser = GetBranchCircuitConnection(pair.upstream, new XYZ(bounding1.Min.X - (bounding1.Max.X - bounding1.Min.X) * 2, (bounding1.Min.Y + bounding1.Max.Y) / 2, 0));
                        if (pStartUser != null) fromUser = pStartUser;
                        toUser = GetBranchCircuitConnection(pair.downstream, new XYZ(bounding2.Max.X + (bounding2.Max.X - bounding2.Min.X) * 2, (bounding2.Min.Y + bounding2.Max.Y) / 2, 0));
                        line1 = fromUser - new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                        line4 = toUser + new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                    }
                    // The horizontal leg is pushed clear of existing runs over the span between
                    // the two stepped-out points.
                    lineY = ClearFeederY(lineY, line1.X, line4.X, input.bUp, feederRuns, labelHalfWidth,  GenerateSingleLine.settings.FeederOffset, obstructionBoxes);
                    XYZ line2 = new XYZ(line1.X, lineY, 0);
                    XYZ line3 = new XYZ(line4.X, lineY, 0);
                    t.Start();
                    List<FamilyInstance> selectedInstances = new List<FamilyInstance>();
                    // Five segments: out from the upstream, vertical to the leg, across, vertical
                    // back, and in to the downstream.
                    selectedInstances.Add(InsertLine(viewOneLine, fromUser, line1, fsLine, t));
                    selectedInstances.Add(InsertLine(viewOneLine, line1, line2, fsLine, t));
                    selectedInstances.Add(InsertLine(viewOneLine, line2, line3, fsLine, t));
                    selectedInstances.Add(InsertLine(viewOneLine, line3, line4, fsLine, t));
                    selectedInstances.Add(InsertLine(viewOneLine, line4, toUser, fsLine, t));
                    InitializeBranchCircuitLine(selectedInstances, pair.upstream, pair.downstream, circuit, viewOneLine);
                    AddFeederLinkIds(selectedInstances, false);
                    t.Commit();
                    ret.segments = selectedInstances;
                }
            }
            return ret;
        }

        public static void DeleteUnusedBranchCircuitSegments(ElectricalSystem circuit, List<GenerateBranchCircuit.BranchCircuitPair> feederPairs, 
            View viewOneLine)
        {
            // Only lines listed under the circuit's OL_BranchCircuit ids and owned by this view
            // are considered. Those are the only lines this method deletes, or adds to the pairs
            // that InsertBranchCircuitSegment later reuses.
            Document doc = circuit.Document;
            DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
            List<ElementId> deleteSegments = new List<ElementId>();
            List<ElementId> selectedFeederInstances = circuitInfo.GetIdList("OL_BranchCircuit");
            foreach (ElementId id in selectedFeederInstances) {
                Element e = doc.GetElement(id);
                if (e == null) {
                    continue;
                }
                FamilyInstance inst = e as FamilyInstance;
                if (inst == null) {
                    continue;
                }
                // Lines in other views belong to other diagrams and are left alone.
                if (inst.OwnerViewId != viewOneLine.Id) {
                    continue;
                }
                DMElementInfo instanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(inst);
                ElementId upstreamId = instanceInfo.GetId("Link_Upstream");
                ElementId downstreamId = instanceInfo.GetId("Link_Downstream");
                bool lineInUse = false;
                // A line is in use when its stored upstream and downstream links match a pair's
                // devices; the first match gets it.
                foreach (GenerateBranchCircuit.BranchCircuitPair pair in feederPairs) {
                    if (pair.upstream.Id == upstreamId && pair.downstream.Id == downstreamId) {
                        lineInUse = true;
                        // Attaching the line here lets InsertBranchCircuitSegment retype, move or
                        // replace it instead of drawing a duplicate.
                        pair.circuitSegments.Add(inst);
                        break;
                    }
                }
                if (!lineInUse) {
                    // Unmatched lines that CanModifyOrReport rejects are not deleted.
                    if (inst.CanModifyOrReport()) {
                        deleteSegments.Add(id);
                    }
                }
            }
            using (Transaction t = new Transaction(doc, "trans")) {
                // The transaction is started only when StartIfModifiable allows it, and committed
                // only if it was started.
                bool started = t.StartIfModifiable(doc);
                doc.Delete(deleteSegments);
                t.CommitIfStarted(doc, started);
            }
        }

        /// <summary>
        /// Sums the distances between consecutive points. Example: (0,0), (3,4), (3,10) gives 0 + 5
        /// + 6 = 11.
        /// </summary>
        public static double PathLength(List<XYZ> path)
        {
            double ret = 0;
            // Starting prev at the first point makes the first step add zero; an empty list makes
            // First throw.
            XYZ prev = path.First();
            foreach (XYZ point in path) {
                ret += prev.DistanceTo(point);
                prev = point;
            }
            return ret;
        }

        /// <summary>
        /// P1 and P2 are assumed to be 'start' elements already accounting for offset.
        /// </summary>
        public static List<XYZ> FindClearPath(XYZ p1, XYZ p2, List<BoundingBoxXYZ> boxes, double dFeederOffset, bool startVertical, EndSecondaryDirection startDirection, bool endVertical, EndSecondaryDirection endDirection, bool bForceEnd, int depth = 0)
        {
            XYZ pEnd;
            // Forwards to the overload with an out end point and discards that point.
            return FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, out pEnd, depth);
        }
    }
}
