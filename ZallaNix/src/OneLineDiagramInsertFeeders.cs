/*
 * Edits the feeder segments of a Revit one-line diagram: it moves a segment graphic from one
 * segment of a feeder to another, keeps per-segment flags in element info, and lays out a parallel
 * feeder offset from an existing one. MoveGraphicSegment runs inside a TransactionGroup that is
 * rolled back on any cancel or mismatch and assimilated once SwapSegments has committed in its own
 * Transaction. SwapSegments exchanges symbols, OCP labels and stored flags between two segments
 * and expects the caller's transaction to be started. InsertParallelFeeder walks the existing
 * feeder segment by segment, intersecting offset lines to build a point list, then creates the new
 * lines in one transaction.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;

#endregion Namespaces

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Prompts for a source segment and a target segment on the same feeder, then moves the
        /// source's graphic onto the target, either by swapping or by first splitting the target.
        /// </summary>
        public static void MoveGraphicSegment(UIDocument uidoc, string commandName)
        {
            Document Doc = uidoc.Document;
            // Captured before the prompts so the tags that SwapSegments recreates are placed in
            // the view the command started from.
            View commandView = Doc.ActiveView;   // save for use when creating tag if asked
            using (TransactionGroup tg = new TransactionGroup(Doc, commandName))
            {
                // The group makes the optional split and the swap a single undo step, and every
                // early exit below rolls it back.
                tg.Start();

                // Aborts before any prompt if the default segment graphic cannot be loaded or is
                // no longer valid.
                FamilySymbol fsDefault = LoadDefaultFeederSegmentGraphic(Doc, true);
                if (fsDefault == null || !fsDefault.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                FamilyInstance fi1 = SelectOneLineFeeder("Select feeder segment with graphic to move:", uidoc);
                if (fi1 == null || !fi1.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                FamilyInstance fi2 = SelectOneLineFeeder("Select new location for graphic:", uidoc);
                if (fi2 == null || !fi2.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                DMElementInfo einfo1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi1);
                DMElementInfo einfo2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi2);

                // Segments belong to the same feeder only when their stored idCircuit values
                // match.
                if (einfo1.GetId("idCircuit") != einfo2.GetId("idCircuit"))
                {
                    DMUtil.MessageBox("Selected segments are on different feeders.");
                    tg.RollBack();
                    return;
                }

                // The target already holds a non-default graphic. Choice 0 cancels, choice 1 falls
                // through to a plain swap, and choice 2 splits the target first.
                if (einfo2.GetBool("IsDefaultSegment") == false)
                {
                    string items1 = "Swap graphics";
                    string items2 = "Insert graphic on second segment";
                    int choice = DMUtil.DoTaskDialog("Both segments contain a graphic.", "", items1, items2, 1, true);
                    if (choice == 0)    // cancel        
                    {
                        tg.RollBack();
                        return;
                    }
                    else if (choice == 2)
                    {
                        XYZ pMid = null;
                        // On success the new piece from the split becomes the swap target. On
                        // failure fi2 is left unchanged and the code falls back to swapping.
                        if (SplitSegment(fi2, commandView, ref pMid, out FamilyInstance fiNew))
                        {
                            fi2 = fiNew;
                        }
                        else
                        {
                            DMUtil.MessageBox("Error splitting segment.\n\nGraphics will be swapped instead.");
                        }
                    }
                }

                // SwapSegments does not open a transaction itself, so it runs inside this one and
                // also receives it for its helpers.
                using (Transaction trans = new Transaction(Doc))
                {
                    trans.Start(commandName);
                    SwapSegments(fi1, fi2, true, commandView, trans);
                    trans.Commit();
                }

                // Merges the split and swap transactions into one undo entry under commandName.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Exchanges the family symbols of two segments while each keeps its own length. Symbol
        /// positions are repaired, OCP labels can be moved to the other segment, and the stored
        /// graphic flags are swapped. The caller must have trans started.
        /// </summary>
        public static void SwapSegments(FamilyInstance fiSegment1, FamilyInstance fiSegment2, bool swapLabels, View commandView, Transaction trans)
        {
            Document Doc = fiSegment1.Document;

            // Missing length parameters default to 1.0 so that the clamping below still has a
            // bound.
            double length1 = 1.0;
            Parameter p = fiSegment1.LookupParameter(SegmentLength);
            if (p != null)
                length1 = p.AsDouble();

            double length2 = 1.0;
            Parameter length2p = fiSegment2.LookupParameter(SegmentLength);
            if (length2p != null)
                length2 = length2p.AsDouble();

            FamilySymbol fsSave1 = fiSegment1.Symbol;
            FamilySymbol fsSave2 = fiSegment2.Symbol;

            // A location of 0 is treated as unset and copies the other segment's value. A location
            // past its own segment's length resets to the midpoint. For example, length1 = 4,
            // location1 = 0 and location2 = 6 give location1 = 6, which is then clamped to 2. If
            // both locations are 0, both stay 0.
            double location1 = DMUtil.GetParamDouble(fiSegment1, SymbolLocation);
            double location2 = DMUtil.GetParamDouble(fiSegment2, SymbolLocation);
            if (location1 == 0)
                location1 = location2;
            if (location2 == 0)
                location2 = location1;
            if (location1 > length1)
                location1 = length1 * 0.5;
            if (location2 > length2)
                location2 = length2 * 0.5;

            // Each segment's own length and clamped location are written back right after it
            // receives the other symbol.
            fiSegment1.Symbol = fsSave2;
            DMUtil.SetParam(fiSegment1, SegmentLength, length1);
            InitSymbolLocation(fiSegment1, location1, trans);
            SetVertical(fiSegment1, trans);

            fiSegment2.Symbol = fsSave1;
            DMUtil.SetParam(fiSegment2, SegmentLength, length2);
            InitSymbolLocation(fiSegment2, location2, trans);
            SetVertical(fiSegment2, trans);

            if (swapLabels)
            {
                // Move and anchor the OCP labels to the proper segment.
                ElementClassFilter tagFilter = new ElementClassFilter(typeof(IndependentTag));
                // Both dependent-tag lists are collected before any tag is created or deleted.
                // Tags created on a segment during the first pass are therefore not in that
                // segment's list and are not moved back.
                var labelMoves = new[] {
                    Tuple.Create(fiSegment1, fiSegment2, fiSegment1.GetDependentElements(tagFilter)),
                    Tuple.Create(fiSegment2, fiSegment1, fiSegment2.GetDependentElements(tagFilter)) };
                foreach (var labelMove in labelMoves)
                foreach (ElementId eid in labelMove.Item3)
                {
                    IndependentTag newTag = Doc.GetElement(eid) as IndependentTag;
                    if (newTag != null)
                    {
                        DMElementInfo info = ElementInfo.GetOneLineLabelInfo(newTag);
                        // Only tags flagged bOCPLabel are moved. Other dependent tags stay on
                        // their segment.
                        if (info.GetBool("bOCPLabel"))
                        {
                            XYZ posNewTag = newTag.TagHeadPosition;
                            XYZ p1 = DMUtil.InsertionPoint(labelMove.Item1);
                            XYZ p2 = DMUtil.InsertionPoint(labelMove.Item2);

                            double rot1 = DMUtil.GetRotation(labelMove.Item1);
                            double rotOCP = DMUtil.Angle(p1, newTag.TagHeadPosition);
                            double rotLabel2 = DMUtil.GetRotation(labelMove.Item2);
                            double distOCP = p1.DistanceTo(newTag.TagHeadPosition);

                            // Keeps the label's angle relative to its segment and its distance
                            // from the insertion point. For example, rot1 = 0, with the label at
                            // angle π/2 and distance 2 from p1, and segment 2 rotated by π, gives
                            // a position at angle 3π/2, 2 units from p2.
                            posNewTag = DMUtil.Polar(p2, rotLabel2 + (rotOCP - rot1), distOCP);
                            // The old tag is deleted only when the new one was created, so a
                            // failed CreateTag leaves the original label in place.
                            IndependentTag newTag2 = CreateTag(Doc, commandView.Id, labelMove.Item2, newTag.GetTypeId(), posNewTag, newTag);
                            if (newTag2 != null)
                            {
                                // The type and the bOCPLabel flag are set again on the new tag so
                                // that a later swap recognizes it as an OCP label.
                                newTag2.ChangeTypeId(newTag.GetTypeId());
                                DMElementInfo info2 = ElementInfo.GetOneLineLabelInfo(newTag2);
                                info2.SetBool("bOCPLabel", true);
                                info2.SaveDuringTransaction();
                                Doc.Delete(eid);
                            }
                        }
                    }
                }

            }

            // The stored graphic state (default, OCP and feeder-id flags, group id and file) is
            // exchanged so that it follows the symbol to the other segment.
            DMElementInfo info1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment1);
            DMElementInfo info2Segment = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment2);

            bool save = info1.GetBool("IsDefaultSegment");
            bool save2 = info2Segment.GetBool("IsDefaultSegment");
            info1.SetBool("IsDefaultSegment", save2);
            info2Segment.SetBool("IsDefaultSegment", save);

            save = info1.GetBool("IsOCPSegment");
            save2 = info2Segment.GetBool("IsOCPSegment");
            info1.SetBool("IsOCPSegment", save2);
            info2Segment.SetBool("IsOCPSegment", save);

            save = info1.GetBool("IsFeederIdSegment");
            save2 = info2Segment.GetBool("IsFeederIdSegment");
            info1.SetBool("IsFeederIdSegment", save2);
            info2Segment.SetBool("IsFeederIdSegment", save);

            int iSave = info1.GetInt("Graphic_GroupId");
            int iSave2 = info2Segment.GetInt("Graphic_GroupId");
            info1.SetInt("Graphic_GroupId", iSave2);
            info2Segment.SetInt("Graphic_GroupId", iSave);

            string save3 = info1.GetString("Graphic_File");
            string save4 = info2Segment.GetString("Graphic_File");
            info1.SetString("Graphic_File", save4);
            info2Segment.SetString("Graphic_File", save3);

            // Both infos are saved within the caller's still-open transaction.
            info1.SaveDuringTransaction();
            info2Segment.SaveDuringTransaction();
        }

        public static void RemoveGraphicSegment(UIDocument uidoc, string commandName)
        {
            RemoveGraphicSegmentImpl(uidoc, commandName);
        }

        /// <summary>
        /// With isDefault true, the graphic file is cleared and the group id set to 0, whatever is
        /// passed. With false, File and FileID are stored as given. Their defaults of empty and 0
        /// leave a non-default segment with no graphic recorded.
        /// </summary>
        internal static void SetIsDefaultSegment(this FamilyInstance fi, bool isDefault, string File = "", int FileID = 0)
        {
            DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            info.SetBool("IsDefaultSegment", isDefault);
            if (isDefault)
            {
                info.SetString("Graphic_File", "");
                info.SetInt("Graphic_GroupId", 0);
            }
            else
            {
                info.SetString("Graphic_File", File);
                info.SetInt("Graphic_GroupId", FileID);
            }
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Stores the same values as SetIsDefaultSegment(fi, true).
        /// </summary>
        static private void SetIsDefaultSegmentTrue(FamilyInstance fi)
        {
            DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            info.SetBool("IsDefaultSegment", true);
            info.SetString("Graphic_File", "");
            info.SetInt("Graphic_GroupId", 0);
            info.SaveDuringTransaction();
        }

        public static bool GetIsDefaultSegment(this FamilyInstance fi)
        {
            DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            return info.GetBool("IsDefaultSegment");
        }

        /// <summary>
        /// Writes the flag and saves the info, so a transaction must already be open.
        /// </summary>
        internal static void SetIsFirstSegmentFromUpstream(FamilyInstance fi, bool IsFirstSegmentFromUpstream)
        {
            DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            info.SetBool("IsFirstSegmentFromUpstream", IsFirstSegmentFromUpstream);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Chooses the symbol for a plain segment. It reuses the symbol of the first other segment
        /// on the same feeder flagged as default, in the order FeederFromFeederSegment returns
        /// them. Otherwise it loads the default graphic.
        /// </summary>
        internal static FamilySymbol DefaultFeederSegmentSymbol(FamilyInstance fi, Document doc)
        {
            // If we already have a segment on this feeder with the default graphic, use that graphic
            foreach (FamilyInstance segment in FeederFromFeederSegment(fi))
            {
                if (segment.Id == fi.Id)
                    continue;   // skip the segment we are examining

                DMElementInfo info3 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(segment);
                if (info3.GetBool("IsDefaultSegment"))
                    return segment.Symbol;
            }

            // Either this is the first segment on this conductor or we have no segments with the default graphic;
            var fsDefault = LoadDefaultFeederSegmentGraphic(doc, true);
            // A null or invalid symbol is returned unchanged, so callers must check it.
            if (fsDefault == null || !fsDefault.IsValidObject)
                return fsDefault;
            
            // Only a freshly loaded symbol is matched to fi. A symbol reused from a sibling
            // segment is returned as it is.
            fsDefault = MatchFamilySymbolType(fsDefault, fi);
            return fsDefault;
        }

        /// <summary>
        /// Passes no insertion point and no view, with error display on, so placement goes through
        /// the UIApplication path.
        /// </summary>
        public static FamilyInstance InsertGraphicFamilyPrompt(string sGraphic, string sType, UIApplication uiapp)
        {
            bool bDisplayError = true;
            return InsertGraphicFamily(sGraphic, sType, uiapp, null, null, ref bDisplayError);
        }

        /// <summary>
        /// Passes no UIApplication, so placement uses the given point and view. bDisplayError is
        /// passed by reference to the shared implementation.
        /// </summary>
        public static FamilyInstance InsertGraphicFamilyAtPoint(string sGraphic, string sType, XYZ pInsertion, View viewToCreateOn, ref bool bDisplayError)
        {
            return InsertGraphicFamily(sGraphic, sType, null, pInsertion, viewToCreateOn, ref bDisplayError);
        }

        /// <summary>
        /// Forwards with no sibling segments, no side-connection forcing and no point override.
        /// </summary>
        public static InsertFeederReturn InsertFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream
          , bool panelDownstreamFixed, ElectricalSystem feederCircuit, bool bRiser, bool favorToAbove, bool favorToRight, View viewOneLine,
          List<BoundingBoxXYZ> overlapBoxes = null, List<InsertFeederIdSegmentInfo> feederIdInfoList = null)
        {
            return InsertFeeder(panelUpstream, panelDownstream, panelDownstreamFixed, feederCircuit,
                bRiser, favorToAbove, favorToRight, viewOneLine, overlapBoxes, feederIdInfoList,
                null, false, null);
        }

        public static InsertFeederReturn InsertFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream
            , bool panelDownstreamFixed, ElectricalSystem feederCircuit, bool bRiser, bool favorToAbove, bool favorToRight, View viewOneLine,
            List<BoundingBoxXYZ> overlapBoxes, List<InsertFeederIdSegmentInfo> feederIdInfoList,
            List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>> siblingFeederSegments,
            bool bForceSideConnection = false, List<XYZ> pListOverride = null)
        {
            // Null is passed through a typed local so that the call binds to the overload that
            // takes a FamilySymbol.
            FamilySymbol fsLine = null;
            return InsertFeeder(panelUpstream, panelDownstream, panelDownstreamFixed, feederCircuit, null, fsLine,
                bRiser, favorToAbove, favorToRight, viewOneLine, overlapBoxes, feederIdInfoList,
                siblingFeederSegments, bForceSideConnection, pListOverride);
    }

        /// <summary>
        /// Draws a second feeder parallel to an existing one, feederOffset away on the side chosen
        /// by RotateBelow. It follows the existing segments from the first feeder found at the node
        /// until parallelSegmentEnd or a dead end is reached. The returned object always carries
        /// fsLine, and its segments are set only when lines were created.
        /// </summary>
        public static InsertFeederReturn InsertParallelFeeder(
            FamilyInstance panelUpstream,
            FamilyInstance panelDownstream,
            ElectricalSystem feederCircuit,
            ElementId idPanelDownstream,
            FamilyInstance parallelSegmentEnd,
            FamilySymbol fsLine,
            double feederOffset,
            View viewOneLine,
            List<BoundingBoxXYZ> obstructionBoxes,
            double approachAngleRadians)
        {
            InsertFeederReturn ret = new InsertFeederReturn();
            ret.fsLine = fsLine;
            List<FamilyInstance> segmentsAtNode = FeederFromFeederSegment(parallelSegmentEnd);

            FamilyInstance fiFirstFeeder = FindFirstFeeder(segmentsAtNode, panelDownstream, feederCircuit.Id);
            ElementId idParallelGroupCURRENT = ElementId.InvalidElementId;
            bool bParallelFirstSegmentCURRENT = false;
            if (fiFirstFeeder != null)
            {
                DMElementInfo infoFirstFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFirstFeeder);
                idParallelGroupCURRENT = infoFirstFeeder.GetId("idCircuit");
                bParallelFirstSegmentCURRENT = infoFirstFeeder.GetBool("IsFirstSegmentFromUpstream");
            }

            // Returns with no segments when the starting segment's endpoints cannot be read.
            if (!GetFeederPoints(fiFirstFeeder, out XYZ p1Start, out XYZ p1End))
                return ret;

            double feederAngle = DMUtil.Angle(p1Start, p1End);
            double feederAngleBelow = DMUtil.RotateBelow(feederAngle);

            // Move the first set of points feederOffset distance below the original points
            XYZ pFeederStart = DMUtil.Polar(p1Start, feederAngleBelow, feederOffset);
            XYZ pFeederEnd = DMUtil.Polar(p1End, feederAngleBelow, feederOffset);

            List<XYZ> pPoints = new List<XYZ>();
            pPoints.Add(pFeederStart);

            // Each pass either finishes the route or moves on to the next segment, carrying the
            // offset line forward. fiNextFeederPRIOR holds the segment just left so the search
            // does not step backwards. The left end is tried first.
            bool routingComplete = false;
            FamilyInstance fiNextFeederPRIOR = null;
            while (routingComplete == false)
            {
                FamilyInstance fiNextFeederLeft = FindNextFeeder(segmentsAtNode, p1Start, fiFirstFeeder.Id);
                FamilyInstance fiNextFeederRight = FindNextFeeder(segmentsAtNode, p1End, fiFirstFeeder.Id);
                if (fiNextFeederPRIOR != null)
                {
                    if (fiNextFeederLeft != null && fiNextFeederLeft.Id == fiNextFeederPRIOR.Id)
                        fiNextFeederLeft = null;
                    if (fiNextFeederRight != null && fiNextFeederRight.Id == fiNextFeederPRIOR.Id)
                        fiNextFeederRight = null;
                }
                fiNextFeederPRIOR = fiFirstFeeder;

                FamilyInstance fiNextFeeder = fiNextFeederLeft ?? fiNextFeederRight;
                // Routing ends at parallelSegmentEnd or when no further segment is found, and then
                // the final approach to p1End is fitted.
                if (fiFirstFeeder.Id == parallelSegmentEnd.Id || fiNextFeeder == null)
                {
                    // fit all the points in
                    routingComplete = true;
                    bool bJogLastSegment = false;
                    // A jog is used when the last offset leg and the current original segment are
                    // neither nearly parallel nor nearly perpendicular. |dot| between 0.1 and 0.9
                    // means roughly 26° to 84° apart.
                    if (pPoints.Count >= 2)
                    {
                        XYZ pP1 = pPoints[pPoints.Count - 2];
                        XYZ pP2 = pPoints[pPoints.Count - 1];
                        if (!DMUtil.Eq(pP1, pP2) && !DMUtil.Eq(p1Start, p1End))
                        {
                            XYZ unitLast = (pP2 - pP1).Normalize();
                            XYZ unitOriginal = (p1End - p1Start).Normalize();
                            double origAndLastSameDir = Math.Abs(unitLast.DotProduct(unitOriginal));
                            bJogLastSegment = (origAndLastSameDir > 0.1 && origAndLastSameDir < 0.9);
                        }
                    }
                    if (bJogLastSegment && pPoints.Count >= 2)
                    {
                        XYZ ptLast = pPoints[pPoints.Count - 1];
                        XYZ ptNextToLast = pPoints[pPoints.Count - 2];
                        XYZ unitFeed = (ptLast - ptNextToLast).Normalize();
                        XYZ vecPtLastToEnd = p1End - ptLast;

                        double projLength = vecPtLastToEnd.DotProduct(unitFeed);
                        XYZ vecPtLastToEndOnFeed = unitFeed * projLength;

                        XYZ vecPtLastToEndOffFeed = vecPtLastToEnd - vecPtLastToEndOnFeed;
                        double distPointOffFeedLine = vecPtLastToEndOffFeed.GetLength();

                        XYZ ptProjToLine = ptLast + vecPtLastToEndOnFeed;
                        // Projects p1End onto the last leg and backs off by d/tan(approach), so
                        // the final leg meets p1End at the approach angle. For example, d = 1 at
                        // 45° gives a back-off of 1. The jog replaces the last point only when it
                        // lies ahead of ptNextToLast toward p1End.
                        XYZ ptAtJog = ptProjToLine - unitFeed * (distPointOffFeedLine / Math.Tan(approachAngleRadians));
                        if ((p1End - ptNextToLast).DotProduct(ptAtJog - ptNextToLast) > 0)
                        {
                            pPoints.RemoveAt(pPoints.Count - 1);
                            if (!DMUtil.Eq(ptNextToLast, ptAtJog))
                                pPoints.Add(ptAtJog);
                        }
                        pPoints.Add(p1End);
                    }
                    else
                    {
                        // For a straight parallel feeder with closely spaced feeder endpoints, forcing the last point brings the feeder
                        // too close and the symbol on the segment for the downstream panel is not visible.
                        // So, instead of forcing the point force the point then jog the line, forcing it back.
                        double ang = DMUtil.Angle(pFeederStart, pFeederEnd);
                        // Backs off from the offset end by feederOffset/tan(approach). For
                        // example, an offset of 0.5 at 30° gives about 0.866. The point is added
                        // only when it still lies ahead of pFeederStart.
                        XYZ newSecondToLast = DMUtil.Polar(pFeederEnd, ang, -feederOffset / Math.Tan(approachAngleRadians));

                        if ((pFeederEnd - pFeederStart).DotProduct(newSecondToLast - pFeederStart) > 0)
                        {
                            pPoints.Add(newSecondToLast);
                        }
                        pPoints.Add(p1End);
                    }
                }
                else
                {
                    // Add to the end of the point list
                    if (GetFeederPoints(fiNextFeeder, out XYZ p2Start, out XYZ p2End))
                    {
                        // Builds offset lines on both sides of the next segment, +90° for w and
                        // -90° for e, because either side may continue the current offset line.
                        double feederAngleP2 = DMUtil.Angle(p2Start, p2End);
                        double feederAnglP2e = feederAngleP2 - Math.PI * 0.5;
                        double feederAnglP2w = feederAngleP2 + Math.PI * 0.5;
                        XYZ pP2Start1 = DMUtil.Polar(p2Start, feederAnglP2w, feederOffset);
                        XYZ pP2End1 = DMUtil.Polar(p2End, feederAnglP2w, feederOffset);
                        XYZ pP2Start2 = DMUtil.Polar(p2Start, feederAnglP2e, feederOffset);
                        XYZ pP2End2 = DMUtil.Polar(p2End, feederAnglP2e, feederOffset);
                        bool bInters1 = DMUtil.Inters(pFeederStart, pFeederEnd, pP2Start1, pP2End1, out XYZ interPt1);
                        bool bInters2 = DMUtil.Inters(pFeederStart, pFeederEnd, pP2Start2, pP2End2, out XYZ interPt2);
                        XYZ pStartOut;  // start of the next second feeder segment
                        XYZ pEndOut;    // end of the next second feeder segment
                        // When both intersect, the first is taken if its legs cross neither
                        // original segment and it lies forward of pFeederStart. Otherwise the
                        // second is taken.
                        if (bInters1 && bInters2)
                        {
                            if (!DMUtil.SegmentInters(pFeederStart, interPt1, p2Start, p2End, out XYZ p3) &&
                                !DMUtil.SegmentInters(interPt1, pP2End1, p1Start, p1End, out p3) &&
                                (pFeederEnd - pFeederStart).DotProduct(interPt1 - pFeederStart) > 0)
                            {
                                // Take the first intersection. No crossing lines. Angle should be less than 90 degrees
                                pFeederEnd = interPt1;
                                pStartOut = interPt1;
                                pEndOut = pP2End1;
                            }
                            else
                            {
                                // Take the second intersection
                                pFeederEnd = interPt2;
                                pStartOut = interPt2;
                                pEndOut = pP2End2;
                            }
                        }
                        else if (bInters1)
                        {
                            pFeederEnd = interPt1;
                            pStartOut = interPt1;
                            pEndOut = pP2End1;
                        }
                        else if (bInters2)
                        {
                            pFeederEnd = interPt2;
                            pStartOut = interPt2;
                            pEndOut = pP2End2;
                        }
                        else
                        {
                            // When neither offset line intersects, as with collinear segments, the
                            // route continues straight from the current end along the next
                            // segment's direction for that segment's length.
                            pStartOut = pFeederEnd;
                            pEndOut = DMUtil.Polar(pStartOut, feederAngleP2, p2Start.DistanceTo(p2End));
                        }
                        // The corner is appended, and the next offset leg and original segment
                        // become current.
                        pPoints.Add(pFeederEnd);
                        pFeederStart = pFeederEnd;
                        pFeederEnd = pEndOut;
                        p1Start = p2Start;
                        p1End = p2End;
                        fiFirstFeeder = fiNextFeeder;
                    }
                }
            }

            // Cleans the point list before the count check, so cleanup alone can leave too few
            // points to draw.
            RemoveProblemPoints(ref pPoints);
            string jjj = string.Join(" -> ", pPoints.
                    ConvertAll<string>(new Converter<XYZ, string>((XYZ p) => string.Format("({0:F2},{1:F2})", p.X, p.Y)))
                    .ToArray());
            // At least two points are needed to create a line.
            if (pPoints.Count < 2)
                return ret;

            List<FamilyInstance> fis = new List<FamilyInstance>();
            // All new lines are created and initialized in one transaction with the upstream
            // panel, downstream panel and circuit.
            using (Transaction trans = new Transaction(panelUpstream.Document))
            {
                trans.Start("trans");
                fis.AddRange(InsertLines(viewOneLine, pPoints, fsLine, trans));
                foreach (FamilyInstance fi in fis)
                {
                    InitializeLine(fi, panelDownstream,
                        panelUpstream, feederCircuit, idPanelDownstream,
                        1,
                        viewOneLine);
                }
                if (fis.Count > 0)
                {
                    // Only the first created line, the one at pFeederStart's end, is marked as
                    // first from upstream.
                    SetIsFirstSegmentFromUpstream(fis[0], true);
                    ret.segments = fis;
                }
                trans.Commit();
            }
            // Feeder link ids are added after the transaction has committed.
            AddFeederLinkIds(fis, true);
            return ret;
        }
    }
}
