/*
 * Moves one-line feeder segments when their equipment moves, lets the user redraw a feeder
 * segment, and finds feeder and branch-circuit connection points on one-line panels.
 * MoveFeederWithEquipment shifts the segment attached to the equipment and then walks the
 * neighbouring segments in feederInfo.feederSegments, moving each one until a neighbour can be
 * trimmed at an intersection. It adds extra lines when a lone straight segment needs a dog-leg, or
 * when the last segment of an upstream feeder runs parallel to the one before it.
 * RedrawFeederSegmentUI runs all of its steps inside one TransactionGroup: it hides the chosen
 * segment, asks for points, inserts replacement lines, copies stored flags and tags onto them,
 * then deletes the old segment. The connection-point methods read PanelConnectionInfo, and the
 * panel family layout extract is built by opening the family document and is cached by instance id
 * when a cache dictionary exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Move a feeder that is connected to selected equipment where (from or to)
        /// connection point of feeder is below midpoint of bottom of equipment and midpoint of
        /// top of equipment.
        /// 
        /// If feeder is too short to extend connection, insert two lines.
        /// </summary>
        public static void MoveFeederWithEquipment(
            FamilyInstance fiEquipment,
            FeederToMoveInfo feederInfo,
            XYZ moveOffset,
            View viewOneLine,
            Transaction trans)
        {
            // Nothing moves when IsEditable reports false for the equipment, so its feeders are
            // left where they are.
            if (!fiEquipment.IsEditable())
                return;

            // pEquipment is the centre of the equipment's box in the one-line view; for example,
            // min (0,0) and max (4,2) give (2,1). Whichever segment endpoint lies closer to this
            // centre is treated as the end attached to the moving equipment.
            var bbEquipment = DMUtil.BoundingBoxNotNull(fiEquipment, viewOneLine);
            var pEquipment = (bbEquipment.Min + bbEquipment.Max) * 0.5;

            var doc = feederInfo.startingFeederSegment.Document;

            XYZ pStart, pEnd;
            // When the starting segment's endpoints cannot be read, the feeder is left unchanged.
            if (GetFeederPoints(feederInfo.startingFeederSegment, out pStart, out pEnd))
            {
                // The starting segment's own id is excluded from each search, so both results null
                // means no other segment in feederSegments touches either end.
                FamilyInstance fiNextFromStart = FindNextFeeder(feederInfo.feederSegments, pStart, feederInfo.startingFeederSegment.Id);
                FamilyInstance fiNextFromEnd = FindNextFeeder(feederInfo.feederSegments, pEnd, feederInfo.startingFeederSegment.Id);

                if (fiNextFromStart == null && fiNextFromEnd == null)
                {
                    // if single segment feeder, insert an additional segment feeders
                    FamilySymbol symbolToMatch = SegmentGraphicToMatch(feederInfo.startingFeederSegment, doc);
                    // Only a horizontal or vertical segment with a usable graphic symbol gets the
                    // three-piece dog-leg; any other segment just has its nearer end stretched
                    // further down.
                    if ((pStart.EqualX(pEnd) || pStart.EqualY(pEnd)) && symbolToMatch != null && symbolToMatch.IsValidObject)
                    {
                        XYZ pStart2, pMid, pMid2, pEnd2;

                        // Only the end nearer the equipment takes the offset; the far end stays on
                        // the other device.
                        if (pStart.DistanceTo(pEquipment) < pEnd.DistanceTo(pEquipment))
                        {
                            pStart2 = pStart + moveOffset;
                            pEnd2 = pEnd;
                        }
                        else
                        {
                            pStart2 = pStart;
                            pEnd2 = pEnd + moveOffset;
                        }

                        // For a vertical segment the jog is horizontal at half height. For
                        // example, pStart (0,0), pEnd (0,10), equipment near the start and offset
                        // (3,0) give pStart2 (3,0), pMid (3,5) and pMid2 (0,5), which yields
                        // pieces (3,0)-(3,5), (3,5)-(0,5) and (0,5)-(0,10). Z is forced to 0.
                        if (pStart.EqualX(pEnd))
                        {
                            pMid = new XYZ(pStart2.X, (pStart2.Y + pEnd2.Y) * 0.5, 0);
                            pMid2 = new XYZ(pEnd2.X, pMid.Y, 0);
                        }
                        else
                        {
                            // For a horizontal segment the jog is vertical at half width,
                            // mirroring the case above.
                            pMid = new XYZ((pStart2.X + pEnd2.X) * 0.5, pStart2.Y, 0);
                            pMid2 = new XYZ(pMid.X, pEnd2.Y, 0);
                        }

                        // When any piece would have zero length, the segment is only stretched and
                        // no lines are inserted. For example, moving the vertical segment above by
                        // (0,2) makes pMid and pMid2 both (0,6), so the single segment becomes
                        // (0,2)-(0,10).
                        if (pStart2.Eq(pMid) || pMid.Eq(pMid2) || pMid2.Eq(pEnd2))
                        {
                            SetSegmentPoints(feederInfo.startingFeederSegment, pStart2, pEnd2, trans);
                        }
                        else
                        {
                            // The existing segment becomes the first leg. The two new legs use the
                            // matched symbol and are initialised from the existing segment, so
                            // they carry the same feeder data.
                            SetSegmentPoints(feederInfo.startingFeederSegment, pStart2, pMid, trans);
                            var newFeederLines = new List<FamilyInstance>();
                            FamilyInstance fiNewLine = InsertLine(viewOneLine, pMid, pMid2, symbolToMatch, trans);
                            newFeederLines.Add(fiNewLine);
                            fiNewLine = InsertLine(viewOneLine, pMid2, pEnd2, symbolToMatch, trans);
                            newFeederLines.Add(fiNewLine);
                            InitializeLinesToMatch(newFeederLines, feederInfo.startingFeederSegment, viewOneLine);
                        }
                    }
                    else
                    {
                        // This is the fallback for slanted segments or when no matching symbol is
                        // available: only the endpoint nearer the equipment moves, so the segment
                        // stretches.
                        if (pStart.DistanceTo(pEquipment) < pEnd.DistanceTo(pEquipment))
                        {
                            SetSegmentStart(feederInfo.startingFeederSegment, pStart + moveOffset, trans);
                        }
                        else
                        {
                            SetSegmentEnd(feederInfo.startingFeederSegment, pEnd + moveOffset, trans);
                        }
                    }
                }
                else
                {
                    // For a multi-segment feeder the whole starting segment is moved. pStart and
                    // pEnd still hold its positions from before the move, and the walk below
                    // relies on that.
                    if (feederInfo.startingFeederSegment.CanModifyOrReport())
                        DMUtil.Move(feederInfo.startingFeederSegment, moveOffset, false);

                    // pNext is the pre-move point where the walk continues. When both ends have
                    // neighbours, the start end is chosen, so the end side is never walked.
                    XYZ pNext = null;
                    if (fiNextFromStart != null)
                    {
                        pNext = pStart;
                    }
                    else if (fiNextFromEnd != null)
                    {
                        pNext = pEnd;
                    }

                    // fiLastOrMoved is the segment most recently moved and fiPrev the one before
                    // it. processed records visited ids so that a closed ring of segments cannot
                    // loop forever.
                    var fiLastOrMoved = feederInfo.startingFeederSegment;
                    FamilyInstance fiPrev = null;
                    var processed = new List<ElementId>();
                    processed.Add(feederInfo.startingFeederSegment.Id);

                    while (pNext != null)
                    {
                        // The neighbour is searched at the current segment's old endpoint,
                        // excluding the current segment itself.
                        var fiNext = FindNextFeeder(feederInfo.feederSegments, pNext, fiLastOrMoved.Id);
                        if (fiNext != null)
                        {
                            XYZ pNext2, pNext3;
                            if (GetFeederPoints(fiNext, out pNext2, out pNext3))
                            {
                                XYZ pInter;
                                // The current segment's moved line is intersected with the
                                // neighbour's unmoved line. When Inters reports a point, both
                                // segments are cut or extended to it and the walk stops, so the
                                // neighbour absorbs the move and the segments beyond it stay put.
                                // For example, a horizontal segment moved from y=0 to y=2 meeting
                                // a vertical neighbour (5,0)-(5,10) gives (5,2), and the neighbour
                                // becomes (5,2)-(5,10).
                                if (DMUtil.Inters(pStart + moveOffset,
                                    pEnd + moveOffset, pNext2, pNext3, out pInter))
                                {
                                    // Only the end of the current segment that touched the
                                    // neighbour is replaced; its other end keeps its moved
                                    // position.
                                    if (pStart.Eq(pNext))
                                    {
                                        SetSegmentPoints(fiLastOrMoved, pInter, pEnd + moveOffset, trans);
                                    }
                                    else
                                    {
                                        SetSegmentPoints(fiLastOrMoved, pStart + moveOffset, pInter, trans);
                                    }

                                    // The neighbour's end at the shared point takes the
                                    // intersection, and its far end stays where it was.
                                    if (pNext2.Eq(pNext))
                                    {
                                        SetSegmentPoints(fiNext, pInter, pNext3, trans);
                                    }
                                    else
                                    {
                                        SetSegmentPoints(fiNext, pNext2, pInter, trans);
                                    }
                                    break;
                                }
                                else
                                {
                                    // Without an intersection the neighbour is moved whole, and
                                    // the walk continues from its end that is not shared with the
                                    // current segment's old points.
                                    if (fiNext.CanModifyOrReport())
                                        DMUtil.Move(fiNext, moveOffset, false);

                                    if (pStart.Eq(pNext2) || pEnd.Eq(pNext2))
                                    {
                                        pNext = pNext3;
                                    }
                                    else
                                    {
                                        pNext = pNext2;
                                    }

                                    fiPrev = fiLastOrMoved;
                                    fiLastOrMoved = fiNext;
                                    // The neighbour's pre-move points become pStart and pEnd, so
                                    // the next intersection test and the shared-end checks use old
                                    // coordinates, just as on the first pass.
                                    pStart = pNext2;
                                    pEnd = pNext3;

                                    if (processed.Contains(fiLastOrMoved.Id))
                                    {
                                        // don't let an infinite
                                        // loop occur if segments
                                        // form a loop.
                                        break;
                                    }
                                    else
                                    {
                                        processed.Add(fiLastOrMoved.Id);
                                    }
                                }
                            }
                            else
                            {
                                // A neighbour whose points cannot be read is moved whole and ends
                                // the walk.
                                if (fiNext.CanModifyOrReport())
                                    DMUtil.Move(fiNext, moveOffset, false);
                                break;
                            }
                        }
                        else
                        {
                            // was a terminal segment
                            if (feederInfo.isUpstreamFeeder)
                            {
                                // When the walk ends at a segment with no further neighbour, only
                                // upstream feeders are adjusted. fiPrev is set only after at least
                                // one neighbour was walked, so a feeder of two segments joined at
                                // the start qualifies. pNext2/pNext3 and pPrev2/pPrev3 are read
                                // after the moves, so subtracting moveOffset gives the terminal
                                // segment's old position.
                                XYZ pNext2, pNext3, pPrev2, pPrev3;
                                if (GetFeederPoints(fiLastOrMoved, out pNext2, out pNext3) && fiPrev != null &&
                                    GetFeederPoints(fiPrev, out pPrev2, out pPrev3))
                                {
                                    var madeOCPSegment = false;
                                    // A terminal segment parallel to the previous one is moved
                                    // back and then joined by a short perpendicular line. For
                                    // example, previous (0,0)-(10,0) and terminal (10,0)-(20,0)
                                    // moved by (0,2) become (0,2)-(10,2) and (10,2)-(20,2). The
                                    // terminal returns to y=0 and the perpendicular through (10,2)
                                    // meets it at (10,0), so the terminal becomes (10,0)-(20,0)
                                    // and a new line (10,0)-(10,2) bridges the gap.
                                    if (DMUtil.LinesParallel(pNext2, pNext3, pPrev2, pPrev3))
                                    {
                                        FamilySymbol symbolToMatch = SegmentGraphicToMatch(fiLastOrMoved, doc);
                                        if (symbolToMatch != null && symbolToMatch.IsValidObject)
                                        {
                                            if (fiLastOrMoved.CanModifyOrReport())
                                                DMUtil.Move(fiLastOrMoved, -moveOffset, false);

                                            var pNext2minusOffset = pNext2 - moveOffset;
                                            var pNext3minusOffset = pNext3 - moveOffset;

                                            XYZ pInter;
                                            // The previous segment's endpoint shared with the
                                            // terminal decides which endpoint the perpendicular
                                            // passes through. The perpendicular runs from that
                                            // point toward DMUtil.Polar at the previous segment's
                                            // angle plus a right angle.
                                            if (pPrev2.Eq(pNext2) || pPrev2.Eq(pNext3))
                                            {
                                                if (DMUtil.Inters(pNext2minusOffset, pNext3minusOffset,
                                                    pPrev2, DMUtil.Polar(pPrev2, pPrev2.Angle(pPrev3) +
                                                    Math.PI / 2, 1), out pInter))
                                                {
                                                    if (pNext2.Eq(pPrev2))
                                                    {
                                                        SetSegmentStart(fiLastOrMoved, pInter, trans);
                                                    }
                                                    else
                                                    {
                                                        SetSegmentEnd(fiLastOrMoved, pInter, trans);
                                                    }

                                                    FamilyInstance newLine = InsertLine(viewOneLine, pInter, pPrev2, symbolToMatch, trans);
                                                    InitializeLineToMatch(newLine, fiLastOrMoved, viewOneLine);
                                                    madeOCPSegment = true;
                                                }
                                            }
                                            else
                                            {
                                                if (DMUtil.Inters(pNext2minusOffset, pNext3minusOffset,
                                                    pPrev3, DMUtil.Polar(pPrev3, pPrev2.Angle(pPrev3) +
                                                    Math.PI / 2, 1), out pInter))
                                                {
                                                    if (pNext2.Eq(pPrev3))
                                                    {
                                                        SetSegmentStart(fiLastOrMoved, pInter, trans);
                                                    }
                                                    else
                                                    {
                                                        SetSegmentEnd(fiLastOrMoved, pInter, trans);
                                                    }

                                                    FamilyInstance newLine = InsertLine(viewOneLine, pInter, pPrev3, symbolToMatch, trans);
                                                    InitializeLineToMatch(newLine, fiLastOrMoved, viewOneLine);
                                                    madeOCPSegment = true;
                                                }
                                            }
                                        }
                                    }

                                    // This fallback runs when the segments are not parallel, no
                                    // symbol matched, or no intersection was found. The terminal's
                                    // free end is put back at its pre-move spot so it stays on the
                                    // upstream device, while its shared end keeps the move and the
                                    // segment stretches. The absolute set works even if the
                                    // segment was already moved back above.
                                    if (!madeOCPSegment)
                                    {
                                        if (pNext2.Eq(pPrev2) || pNext2.Eq(pPrev3))
                                        {
                                            SetSegmentEnd(fiLastOrMoved, pNext3 - moveOffset, trans);
                                        }
                                        else
                                        {
                                            SetSegmentStart(fiLastOrMoved, pNext2 - moveOffset, trans);
                                        }
                                    }
                                }
                            }
                            // A terminal segment always ends the walk, whether or not it was
                            // adjusted.
                            break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Add one or more seqments to a feeder.
        /// </summary>
        public static void FeederSegmentAdd(UIDocument uidoc, string commandName)
        {
            // The body lives in FeederSegmentAddImpl; this wrapper only passes its arguments
            // through.
            FeederSegmentAddImpl(uidoc, commandName);
        }
        
        /// <summary>
        /// Redraw a feeder segment.
        /// </summary>
        public static void RedrawFeederSegmentUI(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Every transaction below is grouped under commandName and merged into one undo step
            // by Assimilate. Each early exit rolls the group back instead.
            using (var tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                
                // The default line symbol is required even when the redrawn segment keeps its own
                // symbol, because it is the fallback lineType.
                FamilySymbol symbolDefaultLine = LoadDefaultFeederSegmentGraphic(doc, true);
                if(symbolDefaultLine == null || !symbolDefaultLine.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                FamilyInstance fiLine = SelectOneLineFeeder("Select feeder segment to redraw:", uidoc);
                if (fiLine == null || !fiLine.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                ElectricalSystem feeder = null;
                ElementId idDeviceDownstream = null;
                ElementId idPanelUpstream = null;
                int iConnectionNumber = 1;
                var einfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiLine);
                // lineType is used for the segments drawn after the first. A default segment keeps
                // its own symbol; otherwise a match from DefaultFeederSegmentSymbol is used when
                // found, else the loaded default.
                var isDefaultSegment = GetIsDefaultSegment(fiLine);
                FamilySymbol lineType = symbolDefaultLine;
                if(isDefaultSegment)
                {
                    lineType = fiLine.Symbol;
                }
                else
                {
                    FamilySymbol symbolDefaultRedrawMatch = DefaultFeederSegmentSymbol(fiLine, doc);
                    if (symbolDefaultRedrawMatch != null)
                    {
                        lineType = symbolDefaultRedrawMatch;
                    }
                }


                // Circuit data is copied only when the stored idCircuit is valid. Otherwise feeder
                // and both device ids stay null and the connection number stays 1.
                ElementId idConnector = einfo.GetId("idCircuit");
                if (idConnector != ElementId.InvalidElementId)
                {
                    feeder = doc.GetElement(idConnector) as ElectricalSystem;
                    idDeviceDownstream = einfo.GetId("idDeviceDownstream");
                    idPanelUpstream = einfo.GetId("idPanelUpstream");
                    iConnectionNumber = einfo.GetInt("iConnectionNumber");
                }

                // existingLines keeps the feeder's other segments without the one being replaced,
                // and later collects the new segments for linking.
                var existingLines = FeederFromFeederSegment(fiLine);
                existingLines.Remove(fiLine);

                using (var t = new Transaction(doc))
                {
                    #region Hide old

                    // The old segment is hidden in its own committed transaction so it disappears
                    // while points are picked. On cancel it is unhidden; on success it is deleted
                    // together with the inserts.
                    var deletedIds = new List<ElementId>();
                    deletedIds.Add(fiLine.Id);
                    if (deletedIds.Count > 0)
                    {
                        t.Start("Hid feeder");
                        view.HideElements(deletedIds);
                        t.Commit();
                    }
                    #endregion
                    
                    #region Insert new

                    var symbolToInsert = lineType;
                    bool setVertical = false;
                    // A segment whose symbol is not the default feeder family, such as a special
                    // graphic, is redrawn with that same symbol for the first new segment, which
                    // is then flipped and set vertical. Later segments use lineType.
                    if(fiLine.Symbol.Name != DefaultFeederSegmentFamily(doc))
                    {
                        symbolToInsert = fiLine.Symbol;
                        setVertical = true;
                    }

                    FamilyInstance fiNewLine;
                    XYZ pStart, pEnd;
                    try
                    {
                        // Pressing Escape at this prompt throws OperationCanceledException, which
                        // unhides the old segment and rolls back.
                        pStart = uidoc.Selection.PickPoint("Specify starting point of feeder segment:");
                    }
                    catch(Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // in case user escaped after old hidden, unhide
                        if (deletedIds.Count > 0)
                        {
                            t.Start("Displayed feeder");
                            view.UnhideElements(deletedIds);
                            t.Commit();
                        }
                        tg.RollBack();
                        return;
                    }

                    bool include_start = false;
                    bool include_end_from_start = true;

                    // The first follow-up pick passes include_start as false, while the later
                    // picks in the loop pass true. A false result cancels the whole redraw the
                    // same way as Escape.
                    if (!DMUtil.GetSecondPoint(uidoc, pStart, out pEnd,
                        "Specify next point of feeder:", include_start,
                        include_end_from_start))
                    {
                        if (deletedIds.Count > 0)
                        {
                            t.Start("Displayed feeder");
                            view.UnhideElements(deletedIds);
                            t.Commit();
                        }
                        tg.RollBack();
                        return;
                    }

                    Parameter pLengthFirst;

                    // Both devices are looked up by their stored ids before the insert
                    // transaction; the ids may be null when the segment had no circuit data.
                    FamilyInstance fiDevice = DeviceFromModel(doc, idPanelUpstream, view.Id);
                    FamilyInstance fiNextDevice = DeviceFromModel(doc, idDeviceDownstream, view.Id);

                    t.Start("Inserted feeder");
                    fiNewLine = InsertLine(view, pStart, pEnd, symbolToInsert, t);
                    if(setVertical)
                    {
                        // OCPFlipSymbol takes the instance by ref, so fiNewLine may refer to a
                        // different instance before SetVertical and InitializeLine run.
                        OCPFlipSymbol(ref fiNewLine);
                        SetVertical(fiNewLine, t);
                    }
                    InitializeLine(fiNewLine, fiNextDevice, fiDevice, feeder, idDeviceDownstream, iConnectionNumber, view);


                    // Stored flags are copied from the old segment's info onto the first new
                    // segment. The graphic, OCP and feeder-id values are copied only when the
                    // special symbol was reused.
                    var einfo2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiNewLine);
                    // preserve that new was first segment from upstream
                    einfo2.SetBool("IsFirstSegmentFromUpstream", einfo.GetBool("IsFirstSegmentFromUpstream"));
                    
                    if (setVertical)
                    {
                        // preserve graphic group id from whatever it was replaced
                        einfo2.SetInt("Graphic_GroupId", einfo.GetInt("Graphic_GroupId"));
                        // preserve graphic file string from whatever it was replaced
                        einfo2.SetString("Graphic_File", einfo.GetString("Graphic_File"));

                        einfo2.SetBool("IsOCPSegment", einfo.GetBool("IsOCPSegment"));
                        einfo2.SetBool("IsFeederIdSegment", einfo.GetBool("IsFeederIdSegment"));

                        // A feeder-id segment has its symbol placed at half the segment length,
                        // for example 4 for a length of 8.
                        if (einfo.GetBool("IsFeederIdSegment"))
                        {
                            pLengthFirst = fiNewLine.LookupParameter(SegmentLength);
                            if (pLengthFirst != null)
                            {
                                InitSymbolLocation(fiNewLine, pLengthFirst.AsDouble() * 0.5, t);
                            }
                        }
                    }
                    // The info is saved while t is still open, so it commits with the inserted
                    // lines.
                    einfo2.SaveDuringTransaction();

                    existingLines.Add(fiNewLine);

                    var fiFirst = fiNewLine;
                    // Each loop pass chains a new segment from the previous end point until
                    // GetSecondPoint returns false, which ends drawing without undoing what was
                    // already drawn.
                    while (true)
                    {
                        pStart = pEnd;

                        if(!DMUtil.GetSecondPoint(uidoc, pStart, out pEnd,
                            "Specify next point of feeder:", true,
                            include_end_from_start))
                        {
                            break;
                        }

                        fiNewLine = InsertLine(view, pStart, pEnd, lineType, t);
                        InitializeLine(fiNewLine, fiNextDevice, fiDevice, feeder, idDeviceDownstream, iConnectionNumber, view);
                        existingLines.Add(fiNewLine);
                    }

                    // Preserve tags.
                    foreach (ElementId id in fiLine.GetDependentElements(
                        new ElementClassFilter(typeof(IndependentTag))))
                    {
                        if (doc.GetElement(id) is IndependentTag tag)
                        {
                            CreateTag(doc, view.Id, fiFirst, tag.GetTypeId(),
                                    tag.TagHeadPosition, tag);
                        }
                    }

                    // Deleting the hidden old segment here keeps removal and insertion in the same
                    // transaction.
                    doc.Delete(deletedIds);
                    t.Commit();
                    #endregion
                }

                // Links are set across the remaining old segments and all new ones after t
                // commits.
                AddFeederLinkIds(existingLines, true);

                tg.Assimilate();
            }
        }

        #region Panel Connections

        /// <summary>
        /// Default feeder start point on the upstream device of the one line
        /// for a feeder to the downstream device.
        /// </summary>
        public static XYZ DefaultFeederConnectionPoint(
            ElementId idPanelUpstream,
            ElementId idPanelDownstream,
            ElectricalSystem feederCircuit,
            View viewOneLine)
        {
            // The document is taken from the circuit, so feederCircuit must not be null even when
            // both ids are null.
            Document doc = feederCircuit.Document;

            // Either id may be null. Each model device is mapped to its one-line instance in
            // viewOneLine through DeviceFromModel.
            FamilyInstance deviceUpstream = null;
            FamilyInstance deviceUpstreamOneLine = null;
            if(idPanelUpstream != null)
            {
                deviceUpstream = doc.GetElement(idPanelUpstream) as FamilyInstance;
                if(deviceUpstream != null)
                {
                    deviceUpstreamOneLine = DeviceFromModel(deviceUpstream, viewOneLine.Id);
                }
            }                

            FamilyInstance deviceDownstream = null;
            FamilyInstance deviceDownstreamOneLine = null;
            if(idPanelDownstream != null)
            {
                deviceDownstream = doc.GetElement(idPanelDownstream) as FamilyInstance;
                if(deviceDownstream != null)
                {
                    deviceDownstreamOneLine = DeviceFromModel(deviceDownstream, viewOneLine.Id);
                }
            }                

            // Both one-line devices must be present and valid, otherwise null is returned. The end
            // on the downstream device is found first because the start is computed against it.
            if (deviceUpstreamOneLine != null && deviceUpstreamOneLine.IsValidObject
                && deviceDownstreamOneLine != null && deviceDownstreamOneLine.IsValidObject)
            {
                XYZ end = GetDefaultFeederEnd(deviceDownstreamOneLine, feederCircuit);

                return GetDefaultFeederStart(deviceUpstreamOneLine, deviceDownstreamOneLine,
                    end, viewOneLine, false, false, false);
            }
            return null;

        }

        /// <summary>
        /// Find the best connection point in the downstream device
        /// for new feeders.
        /// </summary>
        public static XYZ GetDefaultFeederEnd(FamilyInstance panelDownstream,
            ElectricalSystem feederCircuit)
        {
            // This overload discards the extra outputs of the full version.
            string dummy;
            FamilyInstance dummyOut;
            int dummyInt;
            return GetDefaultFeederEnd(panelDownstream, feederCircuit,
                out dummyOut, out dummyInt, out dummy);
        }
        
        /// <summary>
        /// Find the best connection point in the downstream device on one line for
        /// new feeders.
        /// </summary>
        public static XYZ GetDefaultFeederEnd(FamilyInstance panelDownstream,
            ElectricalSystem feederCircuit,
            out FamilyInstance fiDownstream,
            out int iConnectionNumber,
            out string sDownstreamInName)
        {
            // panelDownstream is the one-line instance; fiDownstream is the model device found
            // from it, whose feeders are listed.
            fiDownstream = DeviceModelFromOneLine(panelDownstream);

            var circuitsDownstream = DistributionEquipment.FindFeeders(fiDownstream);

            // existing connection set by order
            iConnectionNumber = 1;
            // The connection number is 2 only when the circuit is exactly the second entry of
            // FindFeeders. For example, feeders [A, B] with circuit B give 2; a first entry, a
            // third entry or a circuit not in the list all give 1.
            if (circuitsDownstream.Count > 1 &&
                circuitsDownstream[1].Id == feederCircuit.Id)
            {
                iConnectionNumber = 2;
            }

            // A numbered connection missing from the panel's info falls back to the panel
            // insertion point and the Connection_FromNotFound name.
            PanelConnectionInfo info = GetPanelConnectionInfo(panelDownstream, null, true);
            DownstreamConnectionInfo connInfo;
            if (info.DownstreamConnections.TryGetValue(iConnectionNumber, out connInfo))
            {
                sDownstreamInName = connInfo.sDownstreamInName;
                return connInfo.pEnd;
            }
            else
            {
                sDownstreamInName = Connection_FromNotFound;
                return info.pInsertion;
            }
        }

        public static XYZ GetBranchCircuitConnection(FamilyInstance device, XYZ pOtherDevice)
        {
            // The branch connection nearest pOtherDevice is returned, or the insertion point when
            // the panel has none. Because the comparison is strict, ties keep the earlier point:
            // distances 5, 3, 3 pick the second.
            PanelConnectionInfo info = GetPanelConnectionInfo(device, null, true);
            if (info.BranchCircuitConnections.Count == 0)
                return info.pInsertion;
            if (info.BranchCircuitConnections.Count == 1)
                return info.BranchCircuitConnections[0];

            XYZ branchConnection = info.BranchCircuitConnections[0];
            double dist = pOtherDevice.DistanceTo(branchConnection);
            foreach (XYZ pConnect in info.BranchCircuitConnections)
            {
                if (pConnect.DistanceTo(pOtherDevice) < dist)
                {
                    branchConnection = pConnect;
                    dist = pOtherDevice.DistanceTo(branchConnection);
                }
            }
            return branchConnection;
        }

        #endregion

        /// <summary>
        /// Extract connection-family layout into a cacheable structure.
        /// </summary>
        private static PanelConnectionFamilyExtract BuildPanelConnectionFamilyExtract(
            FamilyInstance fiPanel)
        {
            var e = new PanelConnectionFamilyExtract();

            // The panel's family is opened as a separate document; the finally block closes it
            // without saving, so the changes made here never reach the family.
            Document doc = DMUtil.EditFamilyWithoutWarnings(fiPanel.Document, fiPanel.Symbol.Family);
            try
            {
                // Graphics parameters from the instance are pushed into the family first, so the
                // positions read reflect this instance.
                DMUtil.UpdateFamilyGraphicsParameters(doc, fiPanel);

                // The origin is the intersection of the first named reference plane that has a
                // zero Z normal with a later such plane that intersects it. If no pair intersects,
                // pOrigin keeps its default value.
                var collector = new FilteredElementCollector(doc);
                collector.OfCategory(BuiltInCategory.OST_CLines);
                ReferencePlane dir = null;

                foreach (Element element in collector.ToElements())
                {
                    if (element is ReferencePlane rp &&
                        rp.GetParamInt(BuiltInParameter.ELEM_REFERENCE_NAME) != 0 &&
                        rp.Normal.Z == 0)
                    {
                        if (dir == null)
                        {
                            dir = rp;
                        }
                        else
                        {
                            if (DMUtil.Inters(rp.BubbleEnd, rp.FreeEnd,
                                dir.BubbleEnd, dir.FreeEnd, out XYZ pInsert))
                            {
                                e.pOrigin = pInsert;
                                break;
                            }
                        }
                    }
                }

                var collFi = new FilteredElementCollector(doc);
                collFi.OfCategory(BuiltInCategory.OST_DetailComponents);
                collFi.OfClass(typeof(FamilyInstance));
                var fiConnections = collFi.Cast<FamilyInstance>().ToList();

                // For connection numbers 1 and 2, the last matching component wins because the
                // inner loop does not stop at the first match. A number with no match gets no
                // entry.
                for (int i = 1; i <= 2; i++)
                {
                    FamilyInstance fiConnect = null;
                    foreach (FamilyInstance fi in fiConnections)
                    {
                        if (IsUpstreamConnection(fi, i))
                        {
                            fiConnect = fi;
                        }
                    }
                    if (fiConnect != null)
                    {
                        e.downstreamConnectionsByNumber[i] = new NamedPoint(
                            fiConnect.Symbol.Name, DMUtil.InsertionPoint(fiConnect));
                    }
                }

                // Each component is classified once, testing top lugs, then bottom lugs, then
                // regular connections, then branch circuits, so the first matching kind takes it.
                foreach (FamilyInstance fiConnect in fiConnections)
                {
                    if (IsDownstreamConnection(fiConnect, ConnectionFamilyTopLugs))
                    {
                        e.topLugsComponents.Add(new NamedPoint(
                            fiConnect.Symbol.Name, DMUtil.InsertionPoint(fiConnect)));
                    }
                    else if (IsDownstreamConnection(fiConnect, ConnectionFamilyBottomLugs))
                    {
                        e.bottomLugsComponents.Add(new NamedPoint(
                            fiConnect.Symbol.Name, DMUtil.InsertionPoint(fiConnect)));
                    }
                    else if (IsDownstreamConnection(fiConnect, ConnectionFamily))
                    {
                        e.regularComponents.Add(new NamedPoint(
                            fiConnect.Symbol.Name, DMUtil.InsertionPoint(fiConnect)));
                    }
                    else if (IsBranchCircuitConnection(fiConnect))
                    {
                        e.branchCircuitPositions.Add(DMUtil.InsertionPoint(fiConnect));
                    }
                }
            }
            finally
            {
                // Close failures are swallowed so a built extract is still returned, while
                // exceptions from the try body still propagate after the close.
                if (doc != null && doc.IsValidObject)
                {
                    try
                    {
                        doc.Close(false);
                    }
                    catch
                    {
                        // Ignore failures closing the family document.
                    }
                }
            }

            return e;
        }

        /// <summary>
        /// Get cached connection-family layout, or build and store it.
        /// </summary>
        private static PanelConnectionFamilyExtract GetOrBuildPanelConnectionFamilyExtract(
            FamilyInstance fiPanel)
        {
            // The cache key is the panel instance's id, so every instance gets its own extract.
            // When the cache dictionary is null, the extract is rebuilt on every call and never
            // stored.
            int iCacheKey = fiPanel.Id.GetIntValue();

            if (PanelConnectionFamilyExtractCache != null &&
                PanelConnectionFamilyExtractCache.TryGetValue(iCacheKey, out PanelConnectionFamilyExtract cachedExtract))
            {
                return cachedExtract;
            }

            PanelConnectionFamilyExtract newExtract = BuildPanelConnectionFamilyExtract(fiPanel);

            if (PanelConnectionFamilyExtractCache != null)
            {
                PanelConnectionFamilyExtractCache[iCacheKey] = newExtract;
            }

            return newExtract;
        }
    }
}
