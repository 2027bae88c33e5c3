using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Moves a Feeder Segment which has the same Start and/or End point of the Segment being moved.
        /// </summary>
        /// <param name="fiSegment">The segment being moved.</param>
        /// <param name="p1Feeder">The start point of the Feeder.</param>
        /// <param name="p2Feeder">The end point of the Feeder.</param>
        /// <param name="offset">The offset distance to move.</param>
        /// <param name="viewOneLine">The views where they are located.</param>
        /// <param name="moveLooseEnd">Determine if we should move the loose end or add a line connecting them.</param>
        /// <param name="trans">A transaction used for committing the moves</param>
        /// <returns>0 if no Feeders were moved
        /// 1 if one end of a Feeder was moved
        /// 2 if both ends of a Feeder were moved</returns>
        public static int FeederOffset(
            FamilyInstance fiSegment,
            XYZ p1Feeder,
            XYZ p2Feeder,
            XYZ offset,
            View viewOneLine,
            bool moveLooseEnd,
            Transaction trans)
        {
            bool bMovedP1End = false;
            bool bMovedP2End = false;

            if (fiSegment.CanModifyOrReport())
            {
                DMUtil.Move(fiSegment, offset, false);
            }
            else
            {
                return 0;
            }

            // The move is committed and the transaction restarted before the neighbours are read,
            // so FeederFromFeederSegment and GetFeederPoints work from the committed state.
            // Callers must pass a transaction that is already started, and it is left started on
            // return.
            trans.Commit();
            trans.Start();

            List<FamilyInstance> lstFeederSegment = FeederFromFeederSegment(fiSegment);

            // The loop matches each neighbour by at most one branch: the first of the four
            // end-point tests that succeeds wins, so a segment touching both ends is handled only
            // at its start or at p1Feeder.
            foreach (FamilyInstance fiSegment2 in lstFeederSegment)
            {
                XYZ pSegment2Start, pSegment2End;

                // The moved segment is skipped so it is never offset a second time.
                if (fiSegment2.Id == fiSegment.Id)
                {
                    continue;
                }
                if (!GetFeederPoints(fiSegment2, out pSegment2Start, out pSegment2End))
                {
                    continue;
                }

                // A neighbour that is not parallel is a corner: only its touching end is moved,
                // which stretches or shrinks it. A parallel neighbour lies on the same line and
                // cannot be stretched sideways, so it is either moved too or bridged.
                bool bLinesParallel = DMUtil.LinesParallel(p1Feeder, p2Feeder, pSegment2Start, pSegment2End);

                // P1 of movedFeeder touches pSegment2Start
                if (DMUtil.Eq(pSegment2Start, p1Feeder))
                {
                    if (bLinesParallel)
                    {
                        // A new bridging segment is added only when the neighbour's far end is
                        // loose. If anything else is attached there, or moveLooseEnd is true, the
                        // neighbour is moved as a whole by recursion so the chain keeps its shape.
                        if (!moveLooseEnd && null == FindNextFeeder(lstFeederSegment, pSegment2End, fiSegment2.Id))
                        {
                            bMovedP1End = true;
                            FamilySymbol fs = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                            if (null != fs && fs.IsValidObject)
                            {
                                // The new segment runs from the moved end of fiSegment back to the
                                // unmoved end of the neighbour, closing the gap the offset opened.
                                // Its symbol is the default feeder symbol for fiSegment, and its
                                // other settings are copied from fiSegment.
                                FamilyInstance newSegment = OneLineDiagram.InsertLine(viewOneLine, p1Feeder + offset, pSegment2Start, fs, trans);
                                OneLineDiagram.InitializeLineToMatch(newSegment, fiSegment, viewOneLine);
                            }
                            else
                            {
                                // With no usable default symbol, no bridge can be drawn, so the
                                // neighbour's touching end is dragged instead.
                                OneLineDiagram.SetSegmentStart(fiSegment2, pSegment2Start + offset, trans);
                            }
                        }
                        else
                        {
                            // The recursion moves the parallel neighbour and then, in turn, its
                            // own neighbours. It ends only at a corner, at a bridged loose end, or
                            // where nothing more is connected. Because the end-point tests use the
                            // old positions while segments already moved are at new ones, a
                            // segment that has been moved no longer matches and is not moved
                            // again.
                            int nReturn = FeederOffset(fiSegment2, pSegment2Start, pSegment2End, offset, viewOneLine, moveLooseEnd, trans);
                            if (nReturn > 0)
                                bMovedP1End = true;
                        }
                    }
                    else
                    {
                        bMovedP1End = true;
                        SetSegmentStart(fiSegment2, pSegment2Start + offset, trans);
                    }
                }
                // P2 of movedFeeder touches pSegment2Start
                else if (DMUtil.Eq(pSegment2Start, p2Feeder))
                {
                    if (bLinesParallel)
                    {
                        if (!moveLooseEnd && null == FindNextFeeder(lstFeederSegment, pSegment2End, fiSegment2.Id))
                        {
                            bMovedP2End = true;
                            FamilySymbol fs = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                            if (null != fs && fs.IsValidObject)
                            {
                                FamilyInstance newSegment = OneLineDiagram.InsertLine(viewOneLine, p2Feeder + offset, pSegment2Start, fs, trans);
                                OneLineDiagram.InitializeLineToMatch(newSegment, fiSegment, viewOneLine);
                            }
                            else
                            {
                                OneLineDiagram.SetSegmentStart(fiSegment2, pSegment2Start + offset, trans);
                            }
                        }
                        else
                        {
                            int nReturn = FeederOffset(fiSegment2, pSegment2Start, pSegment2End, offset, viewOneLine, moveLooseEnd, trans);
                            if (nReturn > 0)
                                bMovedP2End = true;
                        }
                    }
                    else
                    {
                        bMovedP2End = true;
                        SetSegmentStart(fiSegment2, pSegment2Start + offset, trans);
                    }
                }
                // P1 of movedFeeder touches pSegment2End
                else if (DMUtil.Eq(pSegment2End, p1Feeder))
                {
                    if (bLinesParallel)
                    {
                        if (!moveLooseEnd && null == FindNextFeeder(lstFeederSegment, pSegment2Start, fiSegment2.Id))
                        {
                            bMovedP1End = true;
                            FamilySymbol fs = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                            if (null != fs && fs.IsValidObject)
                            {
                                FamilyInstance newSegment = OneLineDiagram.InsertLine(viewOneLine, p1Feeder + offset, pSegment2End, fs, trans);
                                OneLineDiagram.InitializeLineToMatch(newSegment, fiSegment, viewOneLine);
                            }
                            else
                            {
                                OneLineDiagram.SetSegmentEnd(fiSegment2, pSegment2End + offset, trans);
                            }
                        }
                        else
                        {
                            int nReturn = FeederOffset(fiSegment2, pSegment2Start, pSegment2End, offset, viewOneLine, moveLooseEnd, trans);
                            if (nReturn > 0)
                                bMovedP1End = true;
                        }
                    }
                    else
                    {
                        bMovedP1End = true;
                        SetSegmentEnd(fiSegment2, pSegment2End + offset, trans);
                    }
                }
                // P2 of movedFeeder touches pSegment2End
                else if (DMUtil.Eq(pSegment2End, p2Feeder))
                {
                    if (bLinesParallel)
                    {
                        if (!moveLooseEnd && null == FindNextFeeder(lstFeederSegment, pSegment2Start, fiSegment2.Id))
                        {
                            bMovedP2End = true;
                            FamilySymbol fs = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                            if (null != fs && fs.IsValidObject)
                            {
                                FamilyInstance newSegment = OneLineDiagram.InsertLine(viewOneLine, p2Feeder + offset, pSegment2End, fs, trans);
                                OneLineDiagram.InitializeLineToMatch(newSegment, fiSegment, viewOneLine);
                            }
                            else
                            {
                                OneLineDiagram.SetSegmentEnd(fiSegment2, pSegment2End + offset, trans);
                            }
                        }
                        else
                        {
                            int nReturn = FeederOffset(fiSegment2, pSegment2Start, pSegment2End, offset, viewOneLine, moveLooseEnd, trans);
                            if (nReturn > 0)
                                bMovedP2End = true;
                        }
                    }
                    else
                    {
                        bMovedP2End = true;
                        SetSegmentEnd(fiSegment2, pSegment2End + offset, trans);
                    }
                }
            }

            // 2 means both ends of the moved segment carried neighbours with them, 1 means only
            // one end did, and 0 means nothing was attached.
            if (bMovedP1End && bMovedP2End)
            {
                return 2;
            }
            else if (bMovedP1End || bMovedP2End)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Find the next feeder in a list that is NOT parallel to the input feeder.
        /// 
        /// The "parallel" condition arises because we can have duplicates of a feeder placed
        /// in one line.  They are implemented as two segments that exactly overlay one another.
        /// When you query for the next feeder in a line, you are going to get these duplicate
        /// lines back.  What we want is the next feeder that is at the same angle as the input
        /// feeder.
        /// </summary>
        /// <param name="feederSegmentList">List of feeders.</param>
        /// <param name="pCheck">Start reference point for the next feeder.</param>
        /// <param name="p2">End reference point for the next feeder.</param>
        /// <param name="idIgnore">Feeders with these IDs should be ignored.</param>
        /// <returns>The next feeder or NULL if one does not exist.</returns>
        public static FamilyInstance FindNextFeederNotParallel(List<FamilyInstance> feederSegmentList, XYZ pCheck, XYZ p2, ElementId idIgnore)
        {
            return FindNextFeederNotParallel(feederSegmentList, pCheck, p2, new List<ElementId>() { idIgnore });
        }

        /// <summary>
        /// Find the next feeder in a list that is NOT parallel to the input feeder.
        /// 
        /// The "parallel" condition arises because we can have duplicates of a feeder placed
        /// in one line.  They are implemented as two segments that exactly overlay one another.
        /// When you query for the next feeder in a line, you are going to get these duplicate
        /// lines back.  What we want is the next feeder that is at the same angle as the input
        /// feeder.
        /// </summary>
        /// <param name="feederSegmentList">List of feeders.</param>
        /// <param name="pCheck">Start reference point for the next feeder.</param>
        /// <param name="p2">End reference point for the next feeder.</param>
        /// <param name="idIgnore">Feeders with these IDs should be ignored.</param>
        /// <returns>The next feeder or NULL if one does not exist.</returns>
        public static FamilyInstance FindNextFeederNotParallel(List<FamilyInstance> feederSegmentList, XYZ pCheck, XYZ p2, List<ElementId> idIgnore)
        {
            // Every id in idIgnore, including the ids added later, is skipped by the search.
            FamilyInstance fi = FindNextFeeder(feederSegmentList.Where(f => f != null && f.IsValidObject && !idIgnore.Contains(f.Id)).ToList(), pCheck, idIgnore.First());
            if (null == fi)
            {
                return null;
            }
            if (idIgnore.Contains(fi.Id))
            {
                return null;
            }

            XYZ pStart, pEnd;
            if (GetFeederPoints(fi, out pStart, out pEnd))
            {
                // A parallel match is treated as an overlaid duplicate. Its id is recorded and the
                // search continues from its far end, oriented so that pCheck becomes the end that
                // was just reached.
                if (DMUtil.LinesParallel(pStart, pEnd, pCheck, p2))
                {
                    // idIgnore is the caller's list and is changed in place, so the ids skipped
                    // here stay in it after the call.
                    idIgnore.Add(fi.Id);

                    if (DMUtil.Eq(pCheck, pStart))
                    {
                        return FindNextFeederNotParallel(feederSegmentList, pEnd, pStart, idIgnore);
                    }
                    else
                    {
                        return FindNextFeederNotParallel(feederSegmentList, pStart, pEnd, idIgnore);
                    }
                }
            }
            return fi;
        }

        /// <summary>
        /// Find a feeder in a list that has an end point of a certain value.
        /// </summary>
        /// <param name="feederSegmentList">The list of feeders.</param>
        /// <param name="pCheck">The end point to match.</param>
        /// <param name="idIgnore">Ignore any feeders with this element ID.</param>
        /// <returns>The first feeder found which matches the criteria.  If not found, then returns NULL.</returns>
        public static FamilyInstance FindNextFeeder(List<FamilyInstance> feederSegmentList, XYZ pCheck, ElementId idIgnore)
        {
            // Returns the first valid segment, in list order, that has either end at pCheck. When
            // several segments meet at one point, the list order decides which one is found.
            foreach (FamilyInstance fi in feederSegmentList)
            {
                XYZ pStart, pEnd;
                if (null != fi && fi.IsValidObject)
                {
                    if (fi.Id == idIgnore)
                    {
                        continue;
                    }

                    if (GetFeederPoints(fi, out pStart, out pEnd))
                    {
                        if (DMUtil.Eq(pStart, pCheck))
                        {
                            return fi;
                        }
                        if (DMUtil.Eq(pEnd, pCheck))
                        {
                            return fi;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Return a list of Feeder Segments starting from one end and working its way to the other end.
        /// </summary>
        /// <param name="feederInstances">A list of feeder segments to sort.</param>
        /// <param name="connectedDevice">The device to get the CircuitId from.</param>
        /// <param name="idCircuit">The id of the circuit from which to sort the feeder segments.</param>
        /// <returns>A list of sorted feeder segments.</returns>
        public static List<FamilyInstance> SortFeederSegments(List<FamilyInstance> feederInstances, FamilyInstance connectedDevice, ElementId idCircuit)
        {
            List<FamilyInstance> feederSegmentList = new List<FamilyInstance>();

            // The chain starts from the segment FindFirstFeeder picks. If that is null, the null
            // is still added to the list, and GetFeederPoints is then called with it.
            FamilyInstance currSegment = OneLineDiagram.FindFirstFeeder(feederInstances, connectedDevice, idCircuit);
            feederSegmentList.Add(currSegment);

            bool done = false;
            FamilyInstance prevSegment = null;
            while (!done)
            {
                XYZ pStart;
                XYZ pEnd;
                if (!OneLineDiagram.GetFeederPoints(currSegment, out pStart, out pEnd))
                    return feederSegmentList;

                // Both ends are checked because a segment may be drawn in either direction. The
                // segment that was just left is removed from the matches below, so the walk keeps
                // moving forward.
                FamilyInstance nextAtStart = FindNextFeeder(feederInstances, pStart, currSegment.Id);
                FamilyInstance nextAtEnd = FindNextFeeder(feederInstances, pEnd, currSegment.Id);

                // this looks a little funny cased this way but there are some cases of pages returning the
                // same feeder.  To get around that, we are checking here to see if the feeder was returned
                // as previous segment and if so we make nextAtStart or nextAtEnd null
                if (null != prevSegment)
                {
                    if (null != nextAtStart && nextAtStart.Id == prevSegment.Id)
                    {
                        nextAtStart = null;
                    }
                    if (null != nextAtEnd && nextAtEnd.Id == prevSegment.Id)
                    {
                        nextAtEnd = null;
                    }
                }

                prevSegment = currSegment;
                FamilyInstance next = nextAtStart;
                // The match at the start is preferred. At a point where the chain branches, only
                // one branch is followed.
                if (null == next)
                    next = nextAtEnd;

                if (null == next)
                {
                    done = true;
                }
                else
                {
                    // what we have done is found a loop
                    // stop processing
                    if (feederSegmentList.Contains(next))
                        return feederSegmentList;

                    feederSegmentList.Add(next);
                    currSegment = next;
                }
            }

            return feederSegmentList;
        }

        /// <summary>
        /// Find the "first" feeder in a list that is connected to a device that has a matching circuit id.
        /// </summary>
        /// <param name="feederSegmentList">The list of candidates.</param>
        /// <param name="connectedDevice">The device the feeder should be connected to.</param>
        /// <param name="idCircuit">The ID of the Circuit that the device should be a part of.</param>
        /// <returns>The first feeder or null if one can't be located.</returns>
        public static FamilyInstance FindFirstFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit = null)
        {
            return FindEndFeeder(feederSegmentList, connectedDevice, idCircuit, true);
        }

        /// <summary>
        /// Find the last feeder in a list of feeder segments that is connected to the circuit.
        /// </summary>
        /// <param name="feederSegmentList">The list of candidates.</param>
        /// <param name="connectedDevice">The device the feeder should be connected to.</param>
        /// <param name="idCircuit">The ID of the Circuit that the device should be a part of.</param>
        /// <returns>The last feeder or null if one can't be located.</returns>
        public static FamilyInstance FindLastFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit = null)
        {
            return FindEndFeeder(feederSegmentList, connectedDevice, idCircuit, false);
        }

        /// <summary>
        /// Find the end feeder in a list of feeder segments that is connected to the circuit.
        /// </summary>
        /// <param name="feederSegmentList">The list of candidates.</param>
        /// <param name="connectedDevice">The device the feeder should be connected to.</param>
        /// <param name="idCircuit">The ID of the Circuit that the device should be a part of.</param>
        /// <param name="bFirst">Flag indicating if we want the first or last feeder.</param>
        /// <returns>The end feeder or null if one can't be located.</returns>
        public static FamilyInstance FindEndFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit, bool bFirst)
        {
            // A segment explicitly flagged as first from upstream wins over the geometric search.
            // The last-feeder search never uses this flag.
            if (bFirst)
            {
                // search for segment that tagged as the first segment from upstream
                foreach (FamilyInstance fi in feederSegmentList)
                {
                    DMElementInfo eiSegment = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    if (eiSegment.GetBool("IsFirstSegmentFromUpstream"))
                    {
                        return fi;
                    }
                }
            }

            List<Tuple<XYZ, XYZ, FamilyInstance>> endPoints = new List<Tuple<XYZ, XYZ, FamilyInstance>>();
            foreach (FamilyInstance fi in feederSegmentList)
            {
                // A null idCircuit turns off the circuit filter, so every segment with readable
                // points is a candidate.
                if (idCircuit != null)
                {
                    DMElementInfo eiDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                    if (eiDevice.GetId("Link_Circuit") != idCircuit)
                    {
                        continue;
                    }
                }

                XYZ p1, p2;
                if (!GetFeederPoints(fi, out p1, out p2))
                {
                    continue;
                }
                endPoints.Add(new Tuple<XYZ, XYZ, FamilyInstance>(p1, p2, fi));
            }

            // Use the loose end closest to the device as the starting feeder
            XYZ pDevice = DMUtil.CenterPoint(connectedDevice);
            FamilyInstance fiClosest = null;
            double dClosest = 0;
            foreach (Tuple<XYZ, XYZ, FamilyInstance> tup in endPoints)
            {
                bool bUnique1 = true;
                bool bUnique2 = true;
                // The inner loop compares each end against every other segment's ends. An end
                // shared by no other segment is a loose end, meaning this segment ends the chain.
                // Segments with both ends shared lie in the middle of the chain and are skipped.
                foreach (Tuple<XYZ, XYZ, FamilyInstance> tup2 in endPoints)
                {
                    if (tup.Item3.Id == tup2.Item3.Id)
                        continue;
                    if (DMUtil.Eq(tup.Item1, tup2.Item1) || DMUtil.Eq(tup.Item1, tup2.Item2))
                        bUnique1 = false;
                    if (DMUtil.Eq(tup.Item2, tup2.Item1) || DMUtil.Eq(tup.Item2, tup2.Item2))
                        bUnique2 = false;
                    if (!bUnique1 && !bUnique2)
                        break;
                }
                if (!bUnique1 && !bUnique2)
                    continue;

                // The first segment with a loose end is always taken. After that, a segment
                // replaces it only when one of its end points is strictly closer to the device
                // centre. The distance kept is that of the nearer end point, even when the nearer
                // one is a shared end.
                if (null != fiClosest)
                {
                    if (pDevice.DistanceTo(tup.Item1) >= dClosest)
                    {
                        if (pDevice.DistanceTo(tup.Item2) >= dClosest)
                        {
                            continue;
                        }
                    }
                }
                fiClosest = tup.Item3;
                dClosest = Math.Min(pDevice.DistanceTo(tup.Item1), pDevice.DistanceTo(tup.Item2));
            }
            return fiClosest;
        }

        /// <summary>
        /// Align the feeder segment next to the selected feeder segment.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void FeederSegmentAlign(UIDocument uidoc, string commandName)
        {
            FeederSegmentAlignImpl(uidoc, commandName);
        }

        /// <summary>
        /// Offset the selected feeder segment.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void FeederSegmentOffset(UIDocument uidoc, string commandName)
        {
            FeederSegmentOffsetImpl(uidoc, commandName);
        }

        /// <summary>
        /// Swap the locations of two segments.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void FeederSegmentSwap(UIDocument uidoc, string commandName)
        {
            FeederSegmentSwapImpl(uidoc, commandName);
        }

        /// <summary>
        /// Swap the locations of two segments that have the same orientation.
        /// </summary>
        /// <param name="segment1">First selected segment.</param>
        /// <param name="segment2">Second selected segment.</param>
        /// <param name="viewOneLine">The active view.</param>
        public static void DoSwap(FamilyInstance segment1, FamilyInstance segment2, View viewOneLine)
        {
            XYZ p1, p2, p3, p4;
            if (!GetFeederPoints(segment1, out p1, out p2) ||
                !GetFeederPoints(segment2, out p3, out p4))
            {
                return;
            }

            // p5 is the unit vector perpendicular to segment1. For example, a horizontal segment1
            // from (0,0) to (10,0) gives p5 = (0,1).
            XYZ p5 = DMUtil.Polar(p1, DMUtil.Angle(p1, p2) + Math.PI / 2, 1.0) - p1;
            // The dot product is the perpendicular gap from segment1's line to p3. With segment2
            // starting at (2,3), dOne is 3 and p5 becomes (0,3). Segment1 then moves by +3 and
            // segment2 by -3, so they trade places along that direction. This assumes the two
            // segments are parallel.
            double dOne = (p3 - p1).DotProduct(p5);
            p5 *= dOne;

            using (Transaction trans = new Transaction(segment1.Document, "DoSwap"))
            {
                bool bStarted = trans.StartIfModifiable(segment1.Document);
                // Each FeederOffset call commits and restarts trans, so the swap ends up as
                // several committed steps rather than one.
                FeederOffset(segment1, p1, p2, p5, viewOneLine, false, trans);
                FeederOffset(segment2, p3, p4, p5 * -1.0, viewOneLine, false, trans);

                trans.CommitIfStarted(segment1.Document, bStarted);
            }
        }

        /// <summary>
        /// Break a feeder segment into two segments.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void FeederSegmentBreak(UIDocument uidoc, string commandName)
        {
            FeederSegmentBreakImpl(uidoc, commandName);
        }

        /// <summary>
        /// Delete the selected feeder segment and adjust the other segments up or down stream.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void FeederSegmentDelete(UIDocument uidoc, string commandName)
        {
            FeederSegmentDeleteImpl(uidoc, commandName);
        }

        /// <summary>
        /// Move equipment in a One Line Diagram.
        /// </summary>
        /// <param name="uidoc">The active Revit document.</param>
        /// <param name="commandName">The name of the command to use for transactions.</param>
        public static void SingleLineEquipmentMove(UIDocument uidoc, string commandName, FamilyInstance fiEquipment)
        {
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;

            // The transaction group wraps the point picks and the move so that a cancel rolls back
            // the whole operation, while Assimilate merges the inner transactions into one undo
            // step named after the command.
            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
            {
                transGroup.Start();
                XYZ pStart;
                XYZ pEnd;

                // Select a start point
                try
                {
                    pStart = uidoc.Selection.PickPoint("Specify move start point:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    transGroup.RollBack();
                    return;
                }
                // Select an end point
                if (!DMUtil.GetSecondPoint(uidoc, pStart, out pEnd, "Specify move end point:", false, true))
                {
                    transGroup.RollBack();
                    return;
                }

                XYZ moveOffset = pEnd - pStart;
                MoveEquipment(fiEquipment, moveOffset, viewOneLine);
                transGroup.Assimilate();
            }
        }

        /// <summary>
        /// This method moves equipment in one line diagram.
        /// </summary>
        /// <param name="fiEquipment">FamilyInstance of the equipment which needs to be moved.</param>
        /// <param name="moveOffset">XYZ of the offset the equipment should be moved by.</param>
        /// <param name="viewOneLine">View of the one line wher the equipment is being moved.</param>
        public static void MoveEquipment(FamilyInstance fiEquipment, XYZ moveOffset, View viewOneLine)
        {
            if (!fiEquipment.IsEditable())
                return;
            // Offsets shorter than 0.001 internal units are ignored, so a double click on the same
            // point changes nothing.
            if (moveOffset.GetLength() < 0.001)
                return;

            Document doc = fiEquipment.Document;
            using (Transaction trans = new Transaction(doc, "trans"))
            {
                // Store the list of segments that will need to be moved
                List<FeederToMoveInfo> lstFeedersToMove = new List<FeederToMoveInfo>();

                DMElementInfo eiDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiEquipment);

                // Get Upstream Feeders
                List<ElementId> lstUpstream = new List<ElementId>();
                foreach (ElementId idFeederUpstream in eiDevice.GetIdList("Link_FeederUpstream"))
                {

                    FamilyInstance fiFeederUpstream;
                    if ((fiFeederUpstream = doc.GetElement(idFeederUpstream) as FamilyInstance) != null)
                    {
                        // Do we have the upstream device?
                        DMElementInfo eiFeederUpstream = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederUpstream);
                        ElementId idDeviceUpstream = eiFeederUpstream.GetId("Link_Upstream");
                        // Each upstream device is handled once, even when several feeders reach
                        // it, so the same chain is not moved twice.
                        if (!lstUpstream.Contains(idDeviceUpstream))
                        {
                            lstUpstream.Add(idDeviceUpstream);

                            FamilyInstance fiDeviceUpstream = doc.GetElement(idDeviceUpstream) as FamilyInstance;
                            if (null != fiDeviceUpstream)
                            {
                                // Now find all the Feeders Upstream
                                List<FamilyInstance> Feeder_Ds_Upstream_List = FeederFromDeviceOneLine(fiEquipment, fiDeviceUpstream);
                                // On the upstream side, the segment that touches the equipment is
                                // the last one of that chain. On the downstream side it is the
                                // first one. The true/false flag passed to FeederToMoveInfo
                                // records which side the chain is on.
                                FamilyInstance fiFeeder_D_Up = FindLastFeeder(Feeder_Ds_Upstream_List, fiEquipment, null);
                                if (null != fiFeeder_D_Up)
                                {
                                    lstFeedersToMove.Add(new FeederToMoveInfo(fiFeeder_D_Up, Feeder_Ds_Upstream_List, true));
                                }
                            }
                        }
                    }
                }

                // Get Downstream Feeders
                List<ElementId> HashOfDownstreamFedDevices = new List<ElementId>();
                foreach (ElementId idFeederDownstream in eiDevice.GetIdList("Link_FeederDownstream"))
                {

                    FamilyInstance fiFeederDown;
                    if ((fiFeederDown = doc.GetElement(idFeederDownstream) as FamilyInstance) != null)
                    {
                        DMElementInfo eiFeederDownstream = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederDown);
                        ElementId idDeviceDownstream = eiFeederDownstream.GetId("Link_Downstream");
                        // This is a List, not a hash set, despite its name. It keeps each
                        // downstream device from being processed more than once.
                        if (!HashOfDownstreamFedDevices.Contains(idDeviceDownstream))
                        {
                            HashOfDownstreamFedDevices.Add(idDeviceDownstream);
                            FamilyInstance fiDeviceDownstream = doc.GetElement(idDeviceDownstream) as FamilyInstance;
                            if (null != fiDeviceDownstream)
                            {
                                List<FamilyInstance> lstFeederSegment = FeederFromDeviceOneLine(fiDeviceDownstream, fiEquipment);
                                FamilyInstance feederSegmentFirst = FindFirstFeeder(lstFeederSegment, fiEquipment, null);
                                if (null != feederSegmentFirst)
                                {
                                    lstFeedersToMove.Add(new FeederToMoveInfo(feederSegmentFirst, lstFeederSegment, false));
                                }
                            }
                        }
                    }
                }

                // The feeders are moved before the equipment, inside the same transaction, so
                // their ends follow the equipment's offset.
                bool bStarted = trans.StartIfModifiable(doc);
                foreach (FeederToMoveInfo feederInfo in lstFeedersToMove)
                {
                    MoveFeederWithEquipment(fiEquipment, feederInfo, moveOffset, viewOneLine, trans);
                }

                // Move the Equpiment
                DMUtil.Move(fiEquipment, moveOffset, false);

                trans.CommitIfStarted(doc, bStarted);
            }
        }

        /// <summary>
        /// Check to see if a segment is a special graphic.
        /// </summary>
        /// <param name="fiSegment">The segment instance.</param>
        /// <returns>True if it is, false if it's not.</returns>
        static bool IsSpecialGraphicSegment(FamilyInstance fiSegment)
        {
            if (null == fiSegment || !fiSegment.IsValidObject)
                return false;

            DMElementInfo eiSegment = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            // Overcurrent-protection and feeder-id segments carry special graphics, so their own
            // symbol is not reused when a segment is redrawn.
            return (eiSegment.GetBool("IsOCPSegment") || eiSegment.GetBool("IsFeederIdSegment"));
        }

        /// <summary>
        /// Returns the FS that should be used if this segment is moved or rotated.
        /// </summary>
        /// <param name="fiSegmentToMatch">Segment to match.</param>
        /// <param name="doc">The active document.</param>
        /// <returns>The symbol.</returns>
        public static FamilySymbol SegmentGraphicToMatch(FamilyInstance fiSegmentToMatch, Document doc)
        {
            if (null != fiSegmentToMatch && fiSegmentToMatch.IsValidObject)
            {
                if (!IsSpecialGraphicSegment(fiSegmentToMatch))
                {
                    FamilySymbol fs = fiSegmentToMatch.Symbol;
                    if (null != fs && fs.IsValidObject)
                    {
                        return fs;
                    }
                }
                else
                {
                    // The symbol comes from the first ordinary segment of the same feeder. If
                    // there is none, the default feeder symbol is used, and if that fails too, the
                    // document's default graphic is loaded.
                    foreach (FamilyInstance fi in FeederFromFeederSegment(fiSegmentToMatch))
                    {
                        if (null == fi || !fi.IsValidObject)
                            continue;

                        if (fi.Id == fiSegmentToMatch.Id)
                            continue;

                        if (IsSpecialGraphicSegment(fi))
                            continue;

                        FamilySymbol fs = fi.Symbol;
                        if (null != fs && fs.IsValidObject)
                        {
                            return fs;
                        }
                    }
                    FamilySymbol fsTemp = DefaultFeederSegmentSymbol(fiSegmentToMatch, doc);
                    if (null != fsTemp && fsTemp.IsValidObject)
                    {
                        return fsTemp;
                    }
                }
            }
            return LoadDefaultFeederSegmentGraphic(doc, true);
        }
    } // class
} // namespace
