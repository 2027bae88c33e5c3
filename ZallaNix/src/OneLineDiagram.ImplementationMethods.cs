/*
 * Implements two one-line diagram edits on feeder segments, each run as a single undoable
 * TransactionGroup named after the command. FeederSegmentDeleteImpl removes a picked segment and
 * keeps the feeder continuous. It looks at the neighbours touching each end and the segments one
 * step beyond them, then stretches, moves, merges or splits them. It asks the user when the
 * segment carries a graphic or when the remaining pieces are parallel. RemoveGraphicSegmentImpl
 * swaps a graphic segment back to the default segment type, clears its OCP and feeder-ID state and
 * OCP labels, rebuilds its line from its circuit and devices, then refreshes OCP and feeder-ID
 * segments on all views.
 */
using Autodesk.Revit.DB;
using System;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using NPOI.SS.UserModel;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Neighbours are looked up at both ends before any change, so every later branch works
        /// from seg's original geometry p0→p1. With no neighbours seg is simply deleted. With one,
        /// that neighbour is stretched over the freed span. With two, the code either merges a
        /// parallel neighbour or straightens the corner, using the segments one step further out.
        /// An early return inside the using blocks leaves the transaction uncommitted, and Revit
        /// rolls it back on dispose, so nothing is changed.
        /// </summary>
        public static void FeederSegmentDeleteImpl(UIDocument uidoc, string commandName)
        {
            var doc = uidoc.Document;
            var activeView = doc.ActiveView;

            // The pick happens before the transaction group starts, so cancelling needs no
            // rollback. GetFeederPoints must also succeed, since p0 and p1 drive every
            // reconnection below.
            var seg = SelectOneLineFeeder("Select feeder segment to delete:", uidoc);
            if (seg == null || !seg.IsValidObject || !GetFeederPoints(seg, out XYZ p0, out XYZ p1)) return;

            var feeder = FeederFromFeederSegment(seg);
            // Each neighbour is the feeder touching one end of seg, with seg itself excluded;
            // either may be null at a free end.
            var neighbor0 = FindNextFeeder(feeder, p0, seg.Id);
            var neighbor1 = FindNextFeeder(feeder, p1, seg.Id);
            // The transaction and the group are started together and only committed at the end, so
            // every branch, including user dialogs, happens inside one undo step.
            using (var trg = new TransactionGroup(doc, commandName))
            {
                using (var trn = new Transaction(doc, "trans"))
                {
                    trg.Start();
                    trn.Start();

                    // Captured once. Each branch that deletes seg passes it to SetOCPorIDtoNone
                    // first, and the one-neighbour branch also reads IsFirstSegmentFromUpstream
                    // from it.
                    var segInfo = seg.GetOneLineInstanceElectricalSystemInfo();

                    // An isolated segment has nothing to reconnect.
                    if (neighbor0 == null && neighbor1 == null) doc.Delete(seg.Id);
                    else if (neighbor0 == null || neighbor1 == null)
                    {
                        // clearGraphic stays false for a default segment, so the dialog is shown
                        // only when seg carries a graphic.
                        var clearGraphic = false;
                        if (!seg.GetIsDefaultSegment())
                        {
                            // A result of 0 returns before anything is edited, rolling everything
                            // back. Only a result of 1 sets clearGraphic; any other value keeps it
                            // false and seg is deleted as usual.
                            int result = DMUtil.DoTaskDialog("Selected segment contains a graphic.", "", "Keep graphic", "Delete graphic", 1, true);
                            if (result == 0) return;
                            if (result == 1) clearGraphic = true;
                        }

                        // Without clearGraphic, seg is removed outright. With it, seg survives and
                        // is moved below to share the span with its neighbour.
                        if (!clearGraphic)
                        {
                            // The upstream-first flag must not vanish with seg, so it is moved
                            // onto whichever neighbour remains; in this branch exactly one of them
                            // is non-null.
                            if (segInfo.GetBool("IsFirstSegmentFromUpstream"))
                            {
                                DMElementInfo info;
                                if (neighbor0 != null) info = neighbor0.GetOneLineInstanceElectricalSystemInfo();
                                else if (neighbor1 != null) info = neighbor1.GetOneLineInstanceElectricalSystemInfo();
                                else return;

                                info.SetBool("IsFirstSegmentFromUpstream", true);
                                info.SaveDuringTransaction();
                            }
                            // OCP or feeder-ID state is cleared while seg still exists, before it
                            // is deleted.
                            seg.SetOCPorIDtoNone(segInfo);
                            doc.Delete(seg.Id);
                        }

                        // seg's span is handed to the surviving neighbour, or shared with seg when
                        // clearGraphic kept it.
                        if (neighbor0 != null)
                        {
                            if (GetFeederPoints(neighbor0, out XYZ q0, out XYZ q1))
                            {
                                // neighbor0 touches p0 with one of its ends. If that end is q1,
                                // its end is moved; otherwise its start is. Either way it is
                                // pulled across seg's span to p1.
                                if (DMUtil.Eq(q1, p0))
                                {
                                    var pX = p1;
                                    // Here seg is kept and its start moves to the midpoint of the
                                    // combined run q0→p1, where neighbor0 now ends. Example: q0 =
                                    // (0,0), p1 = (10,0) gives pDummy = (5,0). neighbor0 then ends
                                    // at (5,0) and seg runs (5,0)→(10,0).
                                    if (clearGraphic)
                                    {
                                        var pDummy = (q0 + p1) * 0.5;
                                        SetSegmentStart(seg, pDummy, trn);
                                        pX = pDummy;
                                    }
                                    SetSegmentEnd(neighbor0, pX, trn);
                                }
                                else
                                {
                                    // neighbor0 starts at p0 here, so its start is moved, and the
                                    // midpoint is taken with its far end q1.
                                    var pX = p1;
                                    if (clearGraphic)
                                    {
                                        var pDummy = (q1 + p1) * 0.5;
                                        SetSegmentStart(seg, pDummy, trn);
                                        pX = pDummy;
                                    }
                                    SetSegmentStart(neighbor0, pX, trn);
                                }
                            }
                        }
                        else if (neighbor1 != null)
                        {
                            // Mirror of the neighbor0 case. neighbor1 touches p1, so seg's end
                            // moves instead of its start, and the neighbour is pulled back to p0.
                            if (GetFeederPoints(neighbor1, out XYZ r0, out XYZ r1))
                            {
                                if (DMUtil.Eq(r1, p1))
                                {
                                    var pX = p0;
                                    if (clearGraphic)
                                    {
                                        var pDummy = (r0 + p0) * 0.5;
                                        SetSegmentEnd(seg, pDummy, trn);
                                        pX = pDummy;
                                    }
                                    SetSegmentEnd(neighbor1, pX, trn);
                                }
                                else
                                {
                                    var pX = p0;
                                    if (clearGraphic)
                                    {
                                        var pDummy = (r1 + p0) * 0.5;
                                        SetSegmentEnd(seg, pDummy, trn);
                                        pX = pDummy;
                                    }
                                    SetSegmentStart(neighbor1, pX, trn);
                                }
                            }
                        }
                    }
                    else
                    {
                        // If either neighbour's points cannot be read, the final else just deletes
                        // seg without reconnecting.
                        if (GetFeederPoints(neighbor0, out XYZ q0, out XYZ q1) && GetFeederPoints(neighbor1, out XYZ r0, out XYZ r1))
                        {
                            // Orients neighbor0 so q1 is its end at p0 and q0 its far end, and
                            // below neighbor1 so r0 is at p1 and r1 far. The later geometry reads
                            // the run as q0 → q1 (at p0) → p1 (at r0) → r1.
                            if (DMUtil.Eq(q0, p0))
                            {
                                var swap = q0;
                                q0 = q1;
                                q1 = swap;
                            }
                            if (DMUtil.Eq(r1, p1))
                            {
                                var swap = r0;
                                r0 = r1;
                                r1 = swap;
                            }

                            // A neighbour parallel to seg shares an end with it, so it can absorb
                            // seg's span in a straight line. neighbor0 is stretched to p1, or
                            // neighbor1 back to p0, and seg is deleted. No graphic dialog is shown
                            // on this path.
                            if (DMUtil.LinesParallel(p0, p1, q0, q1)) { SetSegmentPoints(neighbor0, q0, p1, trn); seg.SetOCPorIDtoNone(segInfo); doc.Delete(seg.Id); }
                            else if (DMUtil.LinesParallel(p0, p1, r0, r1)) { SetSegmentPoints(neighbor1, p0, r1, trn); seg.SetOCPorIDtoNone(segInfo); doc.Delete(seg.Id); }
                            else
                            {
                                var clearGraphic = false;
                                if (!seg.GetIsDefaultSegment())
                                {
                                    int result = DMUtil.DoTaskDialog("Selected segment contains a graphic.", "", "Keep graphic", "Delete graphic", 1, true);
                                    if (result == 0) return;
                                    if (result == 1) clearGraphic = true;
                                }

                                // These are the segments one step beyond each neighbour, at the
                                // far ends q0 and r1. They are used to remove the corner that
                                // deleting seg would leave.
                                FamilyInstance s0 = FindNextFeeder(feeder, q0, neighbor0.Id);
                                FamilyInstance s1 = FindNextFeeder(feeder, r1, neighbor1.Id);

                                // Without clearGraphic seg is gone from here on. With it, seg
                                // stays alive and each branch below reuses it as one piece of the
                                // new run.
                                if (!clearGraphic) { seg.SetOCPorIDtoNone(segInfo); doc.Delete(seg.Id); }
                                // neighbor0 is a plain default segment with s0 behind it.
                                // neighbor0 can be dropped and s0 extended in its place.
                                if (s0 != null && neighbor0.GetIsDefaultSegment())
                                {
                                    if (GetFeederPoints(s0, out XYZ s0_0, out XYZ s0_1))
                                    {
                                        // Orients s0 so s0_1 is the end at q0, its joint with
                                        // neighbor0.
                                        if (DMUtil.Eq(s0_0, q0)) { var swap = s0_0; s0_0 = s0_1; s0_1 = swap; }
                                        // pX is where s0's line meets neighbor1's line. s0 is
                                        // extended to pX and neighbor1 starts there, so neighbor0
                                        // is redundant.
                                        if (DMUtil.Inters(s0_0, s0_1, r0, r1, out XYZ pX))
                                        {
                                            SetSegmentPoints(s0, s0_0, pX, trn);
                                            // seg replaces a default neighbor1 outright. A
                                            // neighbor1 with its own graphic keeps the far half,
                                            // and seg takes the near half split at pDummy.
                                            // Example: pX = (0,0), r1 = (0,8) gives pDummy =
                                            // (0,4).
                                            if (clearGraphic)
                                            {
                                                if (neighbor1.GetIsDefaultSegment())
                                                {
                                                    SetSegmentPoints(seg, pX, r1, trn);
                                                    CopySegmentLabels(neighbor1, seg, activeView.Id);
                                                    doc.Delete(neighbor1.Id);
                                                }
                                                else
                                                {
                                                    var pDummy = (pX + r1) * 0.5;
                                                    SetSegmentPoints(seg, pX, pDummy, trn);
                                                    SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                }
                                            }
                                            else SetSegmentPoints(neighbor1, pX, r1, trn);
                                            // s0 now covers neighbor0's old span, so neighbor0's
                                            // labels are moved to it before neighbor0 is deleted.
                                            CopySegmentLabels(neighbor0, s0, activeView.Id);
                                            doc.Delete(neighbor0.Id);
                                        }
                                        else
                                        {
                                            // No intersection point was found, so s0 and neighbor1
                                            // cannot meet by extension. The user picks which side
                                            // to shift, or changes the angle.
                                            int result = DMUtil.DoTaskDialog("Remaining segments are parallel.", "", "Move first segment", "Move last segment", "Change segment angle", 3, true);
                                            if (result == 1)
                                            {
                                                CopySegmentLabels(neighbor0, s0, activeView.Id);
                                                doc.Delete(neighbor0.Id);
                                                // p1tr is the offset from s0_0 to the point
                                                // DMUtil.Polar gives at distance 1 and at s0's angle
                                                // plus a quarter turn. tr keeps its dot-product
                                                // projection onto r0 − q1. If Polar and Angle behave
                                                // as plain polar helpers, then s0 along +Y gives
                                                // p1tr = (−1,0), and r0 − q1 = (4,3) gives tr =
                                                // (4,0). In that case s0 shifts 4 units sideways.
                                                var p1tr = DMUtil.Polar(s0_0, DMUtil.Angle(s0_0, s0_1) + Math.PI / 2, 1) - s0_0;
                                                var tr = p1tr * p1tr.DotProduct(r0 - q1);
                                                FeederOffset(s0, s0_0, s0_1, tr, activeView, true, trn);
                                                // After the sideways shift, s0's end is set to r0 so
                                                // it joins neighbor1 directly.
                                                SetSegmentEnd(s0, r0, trn);

                                                if (clearGraphic)
                                                {
                                                    if (neighbor1.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, r0, r1, trn);
                                                        CopySegmentLabels(neighbor1, seg, activeView.Id);
                                                        doc.Delete(neighbor1.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (r0 + r1) * 0.5;
                                                        SetSegmentPoints(seg, r0, pDummy, trn);
                                                        SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                    }
                                                }
                                            }
                                            else if (result == 2)
                                            {
                                                // Option 2 keeps s0 fixed and shifts neighbor1
                                                // instead. tr is built the same way across
                                                // neighbor1, from s0_1 − r0.
                                                CopySegmentLabels(neighbor0, s0, activeView.Id);
                                                doc.Delete(neighbor0.Id);
                                                var p1tr = DMUtil.Polar(r0, DMUtil.Angle(r0, r1) + Math.PI / 2, 1) - r0;
                                                var tr = p1tr * p1tr.DotProduct(s0_1 - r0);
                                                FeederOffset(neighbor1, r0, r1, tr, activeView, true, trn);
                                                // Positions below use the pre-offset r0 and r1 plus
                                                // tr, since those locals are not reread after
                                                // FeederOffset. Without clearGraphic, the shifted
                                                // neighbor1 just has its start moved to s0_1.
                                                if (clearGraphic)
                                                {
                                                    if (neighbor1.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, r0 + tr, r1 + tr, trn);
                                                        CopySegmentLabels(neighbor1, seg, activeView.Id);
                                                        doc.Delete(neighbor1.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (r0 + r1) * 0.5 + tr;
                                                        SetSegmentPoints(seg, r0 + tr, pDummy, trn);
                                                        SetSegmentPoints(neighbor1, pDummy, r1 + tr, trn);
                                                    }
                                                }
                                                else SetSegmentStart(neighbor1, s0_1, trn);
                                            }
                                            else if (result == 3)
                                            {
                                                // Option 3 moves nothing sideways. neighbor0 is
                                                // stretched from q0 to p1, becoming a sloped piece
                                                // across the old gap, and is not deleted on this
                                                // path.
                                                if (clearGraphic)
                                                {
                                                    if (neighbor1.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, r0, r1, trn);
                                                        CopySegmentLabels(neighbor1, seg, activeView.Id);
                                                        doc.Delete(neighbor1.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (r0 + r1) * 0.5;
                                                        SetSegmentPoints(seg, r0, pDummy, trn);
                                                        SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                    }
                                                }
                                                SetSegmentPoints(neighbor0, q0, p1, trn);
                                            }
                                        }
                                    }
                                }
                                else if (s1 != null && neighbor1.GetIsDefaultSegment())
                                {
                                    if (GetFeederPoints(s1, out XYZ s1_0, out XYZ s1_1))
                                    {
                                        // Mirror of the s0 case: neighbor1 is default and s1 lies
                                        // beyond it at r1. s1 is oriented so s1_0 is its end at
                                        // r1.
                                        if (DMUtil.Eq(s1_1, r1)) { var swap = s1_0; s1_0 = s1_1; s1_1 = swap; }
                                        // pX is where neighbor0's line meets s1's line. s1 is
                                        // pulled back to start at pX and neighbor0 is extended to
                                        // it, making neighbor1 redundant.
                                        if (DMUtil.Inters(q0, q1, s1_0, s1_1, out XYZ pX))
                                        {
                                            SetSegmentPoints(s1, pX, s1_1, trn);
                                            // seg replaces a default neighbor0 whole. Otherwise
                                            // neighbor0 keeps the upstream half and seg takes
                                            // pDummy→pX.
                                            if (clearGraphic)
                                            {
                                                if (neighbor0.GetIsDefaultSegment())
                                                {
                                                    SetSegmentPoints(seg, q0, pX, trn);
                                                    CopySegmentLabels(neighbor0, seg, activeView.Id);
                                                    doc.Delete(neighbor0.Id);
                                                }
                                                else
                                                {
                                                    var pDummy = (q0 + pX) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                    SetSegmentPoints(seg, pDummy, pX, trn);
                                                }
                                            }
                                            else SetSegmentPoints(neighbor0, q0, pX, trn);
                                            // neighbour0, or seg where it replaced neighbour0, now
                                            // reaches pX and covers neighbour1's span, so
                                            // neighbour1's labels are moved onto it.
                                            CopySegmentLabels(neighbor1, neighbor0.IsValidObject ? neighbor0 : seg, activeView.Id);
                                            doc.Delete(neighbor1.Id);
                                        }
                                        else
                                        {
                                            int result = DMUtil.DoTaskDialog("Remaining segments are parallel.", "", "Move first segment", "Move last segment", "Change segment angle", 3, true);
                                            if (result == 1)
                                            {
                                                // neighbor1's labels go to neighbor0 first. If
                                                // neighbor0 is later replaced by seg below, they are
                                                // copied again onto seg before neighbor0 is deleted.
                                                CopySegmentLabels(neighbor1, neighbor0, activeView.Id);
                                                doc.Delete(neighbor1.Id);
                                                // Same construction as the s0 case, built on
                                                // neighbor0. neighbor0 moves sideways by the part of
                                                // s1_0 − q1 across it. Without clearGraphic, its end
                                                // is then set to s1_0.
                                                var p1tr = DMUtil.Polar(q0, DMUtil.Angle(q0, q1) + Math.PI / 2, 1) - q0;
                                                var tr = p1tr * p1tr.DotProduct(s1_0 - q1);
                                                FeederOffset(neighbor0, q0, q1, tr, activeView, true, trn);
                                                if (clearGraphic)
                                                {
                                                    if (neighbor0.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, q0 + tr, q1 + tr, trn);
                                                        CopySegmentLabels(neighbor0, seg, activeView.Id);
                                                        doc.Delete(neighbor0.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (q0 + q1) * 0.5 + tr;
                                                        SetSegmentPoints(neighbor0, q0 + tr, pDummy, trn);
                                                        SetSegmentPoints(seg, pDummy, q1 + tr, trn);
                                                    }
                                                }
                                                else SetSegmentEnd(neighbor0, s1_0, trn);
                                            }
                                            else if (result == 2)
                                            {
                                                CopySegmentLabels(neighbor1, neighbor0, activeView.Id);
                                                doc.Delete(neighbor1.Id);
                                                // Option 2 shifts s1 sideways by the part of q1 −
                                                // s1_0 across s1. It then moves s1's start to q1, so
                                                // s1 meets the unmoved neighbor0.
                                                var p1tr = DMUtil.Polar(s1_0, DMUtil.Angle(s1_0, s1_1) + Math.PI / 2, 1) - s1_0;
                                                var tr = p1tr * p1tr.DotProduct(q1 - s1_0);
                                                FeederOffset(s1, s1_0, s1_1, tr, activeView, true, trn);
                                                SetSegmentStart(s1, q1, trn);
                                                if (clearGraphic)
                                                {
                                                    if (neighbor0.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, q0, q1, trn);
                                                        CopySegmentLabels(neighbor0, seg, activeView.Id);
                                                        doc.Delete(neighbor0.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (q0 + q1) * 0.5;
                                                        SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                        SetSegmentPoints(seg, pDummy, q1, trn);
                                                    }
                                                }
                                            }
                                            else if (result == 3)
                                            {
                                                // Option 3 leaves neighbor0 in place and stretches
                                                // neighbor1 back from r1 to p0 across the gap.
                                                if (clearGraphic)
                                                {
                                                    if (neighbor0.GetIsDefaultSegment())
                                                    {
                                                        SetSegmentPoints(seg, q0, q1, trn);
                                                        CopySegmentLabels(neighbor0, seg, activeView.Id);
                                                        doc.Delete(neighbor0.Id);
                                                    }
                                                    else
                                                    {
                                                        var pDummy = (q0 + q1) * 0.5;
                                                        SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                        SetSegmentPoints(seg, pDummy, q1, trn);
                                                    }
                                                }
                                                SetSegmentPoints(neighbor1, p0, r1, trn);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Neither neighbour could be dropped: s0 or s1 is missing, or
                                    // the neighbour has its own graphic. When a further segment is
                                    // itself default, that segment is absorbed instead.
                                    if(s0 != null && s0.GetIsDefaultSegment())
                                    {
                                        if (GetFeederPoints(s0, out XYZ s0_0, out XYZ s0_1))
                                        {
                                            // neighbor0 is stretched back to s0's far end s0_0 and
                                            // forward to pX on neighbor1's line, taking over s0's
                                            // span. s0 is then deleted and its labels moved to
                                            // neighbor0.
                                            if (DMUtil.Eq(s0_0, q0)) { var swap = s0_0; s0_0 = s0_1; s0_1 = swap; }
                                            if (DMUtil.Inters(s0_0, s0_1, r0, r1, out XYZ pX))
                                            {
                                                SetSegmentPoints(neighbor0, s0_0, pX, trn);
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (pX + r1) * 0.5;
                                                    SetSegmentPoints(seg, pX, pDummy, trn);
                                                    SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                }
                                                else SetSegmentPoints(neighbor1, pX, r1, trn);
                                                CopySegmentLabels(s0, neighbor0, activeView.Id);
                                                doc.Delete(s0.Id);
                                            }
                                            else
                                            {
                                                // No intersection, so neighbor0 is stretched across
                                                // seg's span to p1. With clearGraphic, seg also
                                                // takes the near half of neighbor1.
                                                SetSegmentPoints(neighbor0, q0, p1, trn);
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (r0 + r1) * 0.5;
                                                    SetSegmentPoints(seg, r0, pDummy, trn);
                                                    SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                }
                                            }
                                        }
                                    }
                                    else if (s1 != null && s1.GetIsDefaultSegment())
                                    {
                                        if (GetFeederPoints(s1, out XYZ s1_0, out XYZ s1_1))
                                        {
                                            if (DMUtil.Eq(s1_1, r1)) { var swap = s1_0; s1_0 = s1_1; s1_1 = swap; }
                                            // Mirror for s1. neighbor1 runs from pX to s1's far
                                            // end s1_1, and s1 is deleted after its labels move to
                                            // neighbor1.
                                            if (DMUtil.Inters(q0, q1, s1_0, s1_1, out XYZ pX))
                                            {
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (q0 + pX) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                    SetSegmentPoints(seg, pDummy, pX, trn);
                                                }
                                                else SetSegmentPoints(neighbor0, q0, pX, trn);
                                                SetSegmentPoints(neighbor1, pX, s1_1, trn);
                                                CopySegmentLabels(s1, neighbor1, activeView.Id);
                                                doc.Delete(s1.Id);
                                            }
                                            else
                                            {
                                                // Parallel case: neighbor1 is stretched back to p0.
                                                // With clearGraphic, seg first takes the downstream
                                                // half of neighbor0, ending at q1, which equals p0.
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (q0 + q1) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                    SetSegmentPoints(seg, pDummy, q1, trn);
                                                }
                                                SetSegmentPoints(neighbor1, p0, r1, trn);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Nothing default is available to absorb, so every element
                                        // is kept and neighbor0 is moved onto the straight line
                                        // instead. s0 stops at pX, neighbor0 is laid along
                                        // neighbor1's line from pX to pY, and neighbor1 keeps
                                        // pY→r1.
                                        if(s0 != null && GetFeederPoints(s0, out XYZ s0_0, out XYZ s0_1))
                                        {
                                            if (DMUtil.Eq(s0_0, q0)) { var swap = s0_0; s0_0 = s0_1; s0_1 = swap; }
                                            if (DMUtil.Inters(s0_0, s0_1, r0, r1, out XYZ pX))
                                            {
                                                // Example: pX = (0,0), r1 = (10,0) gives pY = (5,0),
                                                // so neighbor0 covers (0,0)→(5,0). With
                                                // clearGraphic, neighbor0 instead takes the far half
                                                // of s0's run and seg takes pX→pY.
                                                var pY = (pX + r1) * 0.5;
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (s0_0 + pX) * 0.5;
                                                    SetSegmentPoints(s0, s0_0, pDummy, trn);
                                                    SetSegmentPoints(neighbor0, pDummy, pX, trn);
                                                    SetSegmentPoints(seg, pX, pY, trn);
                                                    SetSegmentPoints(neighbor1, pY, r1, trn);
                                                }
                                                else
                                                {
                                                    SetSegmentPoints(s0, s0_0, pX, trn);
                                                    SetSegmentPoints(neighbor0, pX, pY, trn);
                                                    SetSegmentPoints(neighbor1, pY, r1, trn);
                                                }
                                            }
                                            else
                                            {
                                                // No intersection, so neighbor0 is stretched to p1.
                                                // With clearGraphic, seg takes the second half of
                                                // q0→p1.
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (q0 + p1) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                    SetSegmentPoints(seg, pDummy, p1, trn);
                                                }
                                                else SetSegmentPoints(neighbor0, q0, p1, trn);
                                            }
                                        }
                                        else if (s1 != null && GetFeederPoints(s1, out XYZ s1_0, out XYZ s1_1))
                                        {
                                            // Mirror for s1. s1 is pulled back to pX, and
                                            // neighbor1 is moved onto neighbor0's line between pY
                                            // and pX.
                                            if (DMUtil.Eq(s1_1, r1)) { var swap = s1_0; s1_0 = s1_1; s1_1 = swap; }
                                            if (DMUtil.Inters(q0, q1, s1_0, s1_1, out XYZ pX))
                                            {
                                                var pY = (q0 + pX) * 0.5;
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (pX + s1_1) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pY, trn);
                                                    SetSegmentPoints(seg, pY, pX, trn);
                                                    SetSegmentPoints(neighbor1, pX, pDummy, trn);
                                                    SetSegmentPoints(s1, pDummy, s1_1, trn);
                                                }
                                                else
                                                {
                                                    SetSegmentPoints(neighbor0, q0, pY, trn);
                                                    SetSegmentPoints(neighbor1, pY, pX, trn);
                                                    SetSegmentPoints(s1, pX, s1_1, trn);
                                                }
                                            }
                                            else
                                            {
                                                if (clearGraphic)
                                                {
                                                    var pDummy = (p0 + r1) * 0.5;
                                                    SetSegmentPoints(seg, p0, pDummy, trn);
                                                    SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                }
                                                else SetSegmentPoints(neighbor1, p0, r1, trn);
                                            }
                                        }
                                        else
                                        {
                                            // Neither neighbour has anything beyond it, so both
                                            // are trimmed or extended to pX, the corner where
                                            // their lines meet.
                                            if (DMUtil.Inters(q0, q1, r0, r1, out XYZ pX))
                                            {
                                                if (clearGraphic)
                                                {
                                                    // seg goes into the longer of the two legs, taking
                                                    // the half next to pX. Example: q0 is 8 units from
                                                    // pX and r1 is 4 units away. Since 8 > 4, pY lies 4
                                                    // units from pX and seg runs pY→pX on neighbor0's
                                                    // leg.
                                                    if (q0.DistanceTo(pX) > pX.DistanceTo(r1))
                                                    {
                                                        var pY = (q0 + pX) * 0.5;
                                                        SetSegmentPoints(neighbor0, q0, pY, trn);
                                                        SetSegmentPoints(seg, pY, pX, trn);
                                                        SetSegmentPoints(neighbor1, pX, r1, trn);
                                                    }
                                                    else
                                                    {
                                                        var pY = (pX + r1) * 0.5;
                                                        SetSegmentPoints(neighbor0, q0, pX, trn);
                                                        SetSegmentPoints(seg, pX, pY, trn);
                                                        SetSegmentPoints(neighbor1, pY, r1, trn);
                                                    }
                                                }
                                                else
                                                {
                                                    SetSegmentPoints(neighbor0, q0, pX, trn);
                                                    SetSegmentPoints(neighbor1, pX, r1, trn);
                                                }
                                            }
                                            else
                                            {
                                                // Option 1 moves neighbor0 whole so q1 lands on r0.
                                                // Option 2 moves neighbor1 so r0 lands on q1. Option
                                                // 3 meets both at the midpoint of q0 and r1. Any
                                                // other result returns and rolls back.
                                                int result = DMUtil.DoTaskDialog("Remaining segments are parallel.", "", "Move first segment", "Move last segment", "Change segment angle", 3, true);
                                                if (result == 1) DMUtil.Move(neighbor0, r0 - q1, false);
                                                else if (result == 2) DMUtil.Move(neighbor1, q1 - r0, false);
                                                else if (result == 3)
                                                {
                                                    var pMid = (q0 + r1) * 0.5;
                                                    SetSegmentPoints(neighbor0, q0, pMid, trn);
                                                    SetSegmentPoints(neighbor1, pMid, r1, trn);
                                                }
                                                else return;

                                                if (clearGraphic)
                                                {
                                                    // Points are read again because the chosen option
                                                    // has just moved the neighbours. seg then takes half
                                                    // of the longer neighbour.
                                                    if (GetFeederPoints(neighbor0, out q0, out q1) && GetFeederPoints(neighbor1, out r0, out r1))
                                                    {
                                                        if (q0.DistanceTo(q1) > r0.DistanceTo(r1))
                                                        {
                                                            var pDummy = (q0 + q1) * 0.5;
                                                            SetSegmentPoints(neighbor0, q0, pDummy, trn);
                                                            SetSegmentPoints(seg, pDummy, q1, trn);
                                                        }
                                                        else
                                                        {
                                                            var pDummy = (r0 + r1) * 0.5;
                                                            SetSegmentPoints(seg, r0, pDummy, trn);
                                                            SetSegmentPoints(neighbor1, pDummy, r1, trn);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Neighbour points could not be read, so the neighbours are left
                            // untouched and seg is deleted without reconnection.
                            seg.SetOCPorIDtoNone(segInfo);
                            doc.Delete(seg.Id);
                        }
                    }

                    // Commit then Assimilate merges the work into one undo entry named
                    // commandName; only paths that reach here keep their changes.
                    trn.Commit();
                    trg.Assimilate();
                }
            }
        }

        /// <summary>
        /// Captures every value needed after the reset before the transaction starts: circuit,
        /// connection number, downstream device, length, and the OCP and feeder-ID flags. The reset
        /// sets those flags to false, yet they still decide which views are refreshed after commit.
        /// Every early exit rolls the group back, which also undoes the family load.
        /// </summary>
        public static void RemoveGraphicSegmentImpl(UIDocument uidoc, string commandName)
        {
            var doc = uidoc.Document;
            var activeView = doc.ActiveView;
            using (var trg = new TransactionGroup(doc, commandName))
            {
                trg.Start();
                // The default family is loaded inside the group. A cancelled pick, or a segment
                // that already uses it, therefore rolls the load back too.
                FamilySymbol defaultSegment = LoadDefaultFeederSegmentGraphic(doc, true);
                if (defaultSegment == null || !defaultSegment.IsValidObject) { trg.RollBack(); return; }

                FamilyInstance seg = SelectOneLineFeeder("Select feeder segment with graphic to delete:", uidoc);
                if (seg == null || !seg.IsValidObject)
                {
                    trg.RollBack();
                    return;
                }
                // A segment already using the default type has no graphic to remove.
                if (seg.Symbol.Id == defaultSegment.Id)
                {
                    trg.RollBack();
                    return;
                }

                DMElementInfo info = seg.GetOneLineInstanceElectricalSystemInfo();
                ElementId circuitId = info.GetId("idCircuit");
                // connNum defaults to 1 and is read from info only when the stored circuit id
                // resolves to an electrical system.
                int connNum = 1;
                var circuit = doc.GetElement(circuitId) as Autodesk.Revit.DB.Electrical.ElectricalSystem;
                if (circuit != null) connNum = info.GetInt("iConnectionNumber");

                ElementId idDevDown = info.GetId("idDeviceDownstream");
                FamilyInstance devDown = null;
                // devDown stays null when no downstream device id is stored, and InitializeLine
                // then receives null.
                if (idDevDown != null) devDown = DeviceFromModel(doc, idDevDown, activeView.Id);

                // The length is saved because the symbol is replaced below and reapplied
                // afterwards. 1.0 is used when the parameter is absent.
                double length = 1.0;
                Parameter p_len = seg.LookupParameter(SegmentLength);
                if (p_len != null) length = p_len.AsDouble();

                bool isOCPSegment = seg.GetIsOCPSegment();
                bool isFeederIdSegment = info.GetBool("IsFeederIdSegment");

                using (Transaction trn = new Transaction(doc))
                {
                    trn.Start("Deleted graphic feeder segment");

                    // Set some params
                    defaultSegment = DefaultFeederSegmentSymbol(seg, doc);
                    // The symbol is fetched again for this specific segment, and the type swap
                    // happens only if it is valid.
                    if (defaultSegment == null || !defaultSegment.IsValidObject) { trg.RollBack(); return; }
                    seg.Symbol = defaultSegment;
                    DMUtil.SetParam(seg, SegmentLength, length);

                    // Delete labels
                    foreach (ElementId id in seg.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                        // Only tags flagged bOCPLabel are removed; other labels stay. A delete
                        // that throws ArgumentException is ignored, so one tag cannot abort the
                        // command.
                        if (doc.GetElement(id) is IndependentTag tag)
                        {
                            var tagInfo = tag.GetOneLineLabelInfo();
                            if (tagInfo.GetBool("bOCPLabel"))
                            {
                                try { doc.Delete(id); } catch (ArgumentException) { }
                            }
                        }
                    }

                    // Clear some stuff
                    seg.SetOCPorIDtoNone(info);
                    // After these resets, info is read again, so the IsFeederIdSegment change is
                    // saved on a copy that reflects them rather than the one taken earlier.
                    seg.SetIsDefaultSegment(true);
                    seg.SetIsOCPSegment(false);

                    // Reset info values
                    info = seg.GetOneLineInstanceElectricalSystemInfo();
                    info.SetBool("IsFeederIdSegment", false);
                    info.SaveDuringTransaction();

                    FamilyInstance deviceUp = null;
                    // deviceUp stays null when there is no circuit or it has no base equipment.
                    if (circuit != null && circuit.BaseEquipment != null) deviceUp = DeviceFromModel(circuit.BaseEquipment, activeView.Id);

                    // InitializeLine rebuilds the line from the captured devices, circuit and
                    // connection number, within the same transaction as the type change.
                    InitializeLine(seg, devDown, deviceUp, circuit, idDevDown, connNum, activeView);
                    trn.Commit();
                }

                // Runs after commit. The OCP and feeder-ID refreshes use the flags captured before
                // the reset, and each needs a circuit.
                AddFeederLinkId(seg);
                if (isOCPSegment) if (circuit != null) UpdateAllOCPSegmentsOnAllViews(circuit, seg.OwnerViewId);
                if (isFeederIdSegment) if (circuit != null) UpdateAllFeederIdSegmentsOnAllViews(circuit, seg.OwnerViewId);

                // Assimilate merges the load, type change and refreshes into one undo entry named
                // commandName.
                trg.Assimilate();
            }
        }
    }
}
