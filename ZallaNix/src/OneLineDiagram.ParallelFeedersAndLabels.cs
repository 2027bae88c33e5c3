/*
 * Reroutes a one-line diagram polyline so it runs parallel to a chain of feeder segments and
 * tidies the resulting points. It also puts a feeder id symbol on the longest usable feeder
 * segment, places a breaker tag beside an OCP line, and swaps a family type for a same-named
 * sibling. The rest pairs one-line instances per view, resets and copies parameters, and pushes
 * panel data into one-line devices. Symbol sizes read from family documents are cached in
 * IDWidthCache by family id, because opening a family is slow. The methods that open family
 * documents or start their own Transaction must run with no other transaction open; ResetData and
 * CopyData open none and need the caller's.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region resymbol

        #region parallell feeders

        //Get all devices along segment. Left and right of the equipments are considered.
        public static DevicesInWay FindDevicesInTheWay(List<BoundingBoxXYZ> boxes, XYZ p1, XYZ p2)
        {
            // Three accumulators, each null until a box matches: overlap for boxes inside the
            // segment's span, sOverlap for boxes holding only p1, eOverlap for boxes holding only
            // p2.
            BoundingBoxXYZ overlap = null;
            BoundingBoxXYZ sOverlap = null;
            BoundingBoxXYZ eOverlap = null;
            // Normalising to left/right/bot/top makes the result independent of whether p1 or p2
            // comes first.
            var left = Math.Min(p1.X, p2.X);
            var right = Math.Max(p1.X, p2.X);
            var bot = Math.Min(p1.Y, p2.Y);
            var top = Math.Max(p1.Y, p2.Y);
            foreach (var box in boxes)
            {
                // Boxes must be sorted by ascending Min.X: the first box starting right of the
                // segment ends the scan and every later box is skipped.
                if (box.Min.X> right) break;
                if (box.Max.X < left) continue;
                // A vertical segment (X ends within 0.01) takes boxes lying strictly inside its Y
                // range; e.g. p1 (0,0), p2 (0,10) takes a box spanning Y 2..4 that reaches X 0.
                // The next branch is the horizontal case: a box strictly inside the X range that
                // spans the segment's Y.
                if (left.Eq(right, 0.01) && box.Max.Y < top && box.Min.Y > bot)
                {
                    if (overlap == null) overlap = box.Copy();
                    else DMUtil.Union(overlap, box);
                }
                else if (bot.Eq(top, 0.01) && box.Max.X < right && box.Min.X > left && box.Max.Y > top && box.Min.Y < bot)
                {
                    if (overlap == null) overlap = box.Copy();
                    else DMUtil.Union(overlap, box);
                }
                else if (box.Contains(p1) && !box.Contains(p2))
                {
                    // Boxes holding exactly one endpoint go to the start or end accumulator. A box
                    // holding both endpoints that fails both span tests adds to none.
                    if (sOverlap == null) sOverlap = box.Copy();
                    else DMUtil.Union(sOverlap, box);
                }
                else if (box.Contains(p2) && !box.Contains(p1))
                {
                    if (eOverlap == null) eOverlap = box.Copy();
                    else DMUtil.Union(eOverlap, box);
                }
            }

            // Any of the three overlaps may still be null when passed to SetOverlaps.
            var result = new DevicesInWay();
            result.SetOverlaps(overlap, sOverlap, eOverlap);
            return result;
        }
        
        /// <summary>
        /// Intersect the feeders to cause wide segments perpendicular to the feeders to be parallel 
        /// at regular space. pList is a list of points needed to draw a feeder line.
        /// Total number of points shall be at least the total number of feeder points minus one.
        /// feederOffset is the amount of width per each feeder arrow symbol.
        /// </summary>
        public static List<XYZ> IntersectFeederAndMakeParallel(List<XYZ> pList, List<FamilyInstance> feederInstances, FamilyInstance connectedDevice, ElementId idCircuit, 
            double feederOffset)
        {
            // The sorted feeder segments are chained into one polyline: the first segment's start,
            // then each segment's end. This assumes each segment starts where the previous one
            // ends.
            var feeders = SortFeederSegments(feederInstances, connectedDevice, idCircuit);
            var pFeeds = new List<XYZ>();
            foreach (var feeder in feeders)
            {
                XYZ p1, p2;
                if (GetFeederPoints(feeder, out p1, out p2))
                {
                    if (pFeeds.Count == 0) pFeeds.Add(p1);
                    pFeeds.Add(p2);
                }
            }
            // Without usable feeder geometry the path is returned unchanged.
            if (pFeeds.Count == 0) return pList;

            var newPList = new List<XYZ>();
            var pPrev = pList.First();
            for (int i = 1; i < pList.Count; i++)
            {
                // Path points up to the first crossing are kept as they are; each outer pass
                // appends the start of path segment i.
                newPList.Add(pPrev);
                var pCurrent = pList[i];
                var rPrev = pFeeds.First();
                for (int j = 1; j < pFeeds.Count; j++)
                {
                    var rCurrent = pFeeds[j];
                    // Only the first crossing between a path segment and a feeder segment is acted
                    // on; the method returns from inside this branch.
                    if (DMUtil.SegmentInters(pPrev, pCurrent, rPrev, rCurrent, out var pIntersect))
                    {
                        // A crossing exactly at the path's first or last point leaves nothing to
                        // run parallel, so the original list is returned.
                        if ((i == 1 && pPrev.Eq(pIntersect)) || (i == pList.Count - 1 && pCurrent.Eq(pIntersect)))
                        {
                            //No need to intersect. The first and/or the last segment cannot be parallel.
                            return pList;
                        }
                        // After j-- the inner loop starts with pFeeds[j] and pFeeds[j+1], the
                        // feeder segment that was crossed.
                        j--;
                        // pNewCurrent to pNewPrev is the crossing path segment, used as the line
                        // to intersect with the first offset feeder line. pCurrent is reset so
                        // that, if nothing follows, the walk continues from pPrev.
                        var pNewCurrent = pPrev;
                        var pNewPrev = pCurrent;
                        pCurrent = pPrev;
                        // Each remaining feeder segment, to the end of the chain, adds one corner
                        // to the new path.
                        for (; j < pFeeds.Count - 1; j++)
                        {
                            rPrev = pFeeds[j];
                            rCurrent = pFeeds[j + 1];
                            // r1/r2 are the feeder ends moved feederOffset at angleFeed + π/2 and
                            // r3/r4 at angleFeed − π/2; e.g. angleFeed = π/2 gives the hi side at
                            // π and the lo side at 0.
                            var angleFeed = DMUtil.Angle(rPrev, rCurrent);
                            double angleTrigonLoHi = angleFeed - Math.PI * 0.5;
                            double angleTrigonHiLo = angleFeed + Math.PI * 0.5;
                            var r1 = DMUtil.Polar(rPrev, angleTrigonHiLo, feederOffset);
                            var r2 = DMUtil.Polar(rCurrent, angleTrigonHiLo, feederOffset);
                            var r3 = DMUtil.Polar(rPrev, angleTrigonLoHi, feederOffset);
                            var r4 = DMUtil.Polar(rCurrent, angleTrigonLoHi, feederOffset);
                            // The current path line is intersected with both offset lines; the
                            // chosen crossing becomes the next corner.
                            bool bHiSideIntersects = DMUtil.Inters(pNewCurrent, pNewPrev, r1, r2, out var pCrossHi);
                            bool bLoSideIntersects = DMUtil.Inters(pNewCurrent, pNewPrev, r3, r4, out var pCrossLo);
                            XYZ pCross, pNext;
                            // With two candidates, the hi side is kept only if reaching it does
                            // not cross the feeder segment, its run to r2 does not cross the
                            // previous segment, and it lies ahead of pNewCurrent along the path
                            // direction; otherwise the lo side is used.
                            if (bHiSideIntersects && bLoSideIntersects)
                            {
                                //compare
                                if (!DMUtil.SegmentInters(pNewCurrent, pCrossHi, rPrev, rCurrent, out var temp)
                                    && !DMUtil.SegmentInters(pCrossHi, r2, pPrev, pCurrent, out temp)
                                    && (pNewPrev - pNewCurrent).DotProduct(pCrossHi - pNewCurrent) > 0)
                                {
                                    pNewPrev = pCrossHi;
                                    pCross = pCrossHi;
                                    pNext = r2;
                                }
                                else
                                {
                                    pNewPrev = pCrossLo;
                                    pCross = pCrossLo;
                                    pNext = r4;
                                }
                            }
                            else if (bHiSideIntersects)
                            {
                                pNewPrev = pCrossHi;
                                pCross = pCrossHi;
                                pNext = r2;
                            }
                            else if (bLoSideIntersects)
                            {
                                pNewPrev = pCrossLo;
                                pCross = pCrossLo;
                                pNext = r4;
                            }
                            else
                            {
                                // With no crossing, the corner stays at pNewPrev and the next line
                                // runs along the feeder direction for the feeder segment's length.
                                pCross = pNewPrev;
                                pNext = DMUtil.Polar(pCross, angleFeed, rPrev.DistanceTo(rCurrent));
                            }
                            // The corner is appended and the next path line runs from it to the
                            // far end of the chosen offset line; pPrev/pCurrent become the feeder
                            // segment for the next hi-side check.
                            newPList.Add(pNewPrev);
                            pNewCurrent = pNewPrev;
                            pNewPrev = pNext;
                            pPrev = rPrev;
                            pCurrent = rCurrent;
                        }
                        // The last offset run is shortened by feederOffset, stepping back from its
                        // end toward pNewCurrent.
                        var ex = DMUtil.Angle(pNewCurrent, pNewPrev);
                        var cross = DMUtil.Polar(pNewPrev, ex, -feederOffset);
                        // The shortened point is added only if it still lies ahead of pNewCurrent,
                        // so a run shorter than feederOffset does not fold back.
                        if ((pNewPrev - pNewCurrent).DotProduct(cross - pNewCurrent) > 0)
                        {
                            newPList.Add(cross);
                        }
                        // The new path ends at the chain's last feeder point; path points after
                        // the crossing are dropped.
                        newPList.Add(pCurrent);

                        //Remove problematic points
                        RemoveProblemPoints(ref newPList);

                        return newPList;
                    }
                    rPrev = rCurrent;
                }
                pPrev = pCurrent;
            }

            // No path segment crossed the feeders, so the input list is returned.
            return pList;
        }

        /// <summary>
        /// Edits the list in place. It removes repeated points, and the middle point of any three
        /// in a row that share X or Y, so only axis-aligned straight runs collapse. Example:
        /// (0,0),(0,5),(0,9) becomes (0,0),(0,9).
        /// </summary>
        public static void RemoveProblemPoints(ref List<XYZ> pList)
        {
            if (pList.Count < 2) return;
            var pPrev = pList[0];
            var i = 1;
            while (i < pList.Count)
            {
                var p = pList[i];
                if (pPrev.Eq(p))
                {
                    // After a removal i is not advanced, so the point that moves into slot i is
                    // tested against the same pPrev.
                    pList.RemoveAt(i);
                    continue;
                }
                if (i + 1 < pList.Count)
                {
                    var pNext = pList[i + 1];
                    if (pPrev.EqualX(p) && pPrev.EqualX(pNext))
                    {
                        pList.RemoveAt(i);
                        continue;
                    }
                    if (pPrev.EqualY(p) && pPrev.EqualY(pNext))
                    {
                        pList.RemoveAt(i);
                        continue;
                    }
                }
                pPrev = p;
                i++;
            }
        }
        #endregion

        #region MatchFamilySymbol

        public static FamilySymbol MatchFamilySymbolType(FamilySymbol fsBase, FamilyInstance fiToMatch)
        {
            // Reads the instance's current type and matches by name as in the overload below.
            return MatchFamilySymbolType(fsBase, fiToMatch.Symbol);
        }

        public static FamilySymbol MatchFamilySymbolType(FamilySymbol fsBase, FamilySymbol fsToMatch)
        {
            if (fsBase == null || !fsBase.IsValidObject) return fsBase;
            if (fsToMatch == null || !fsToMatch.IsValidObject) return fsBase;
            // Searches fsBase's family for a type named like fsToMatch and returns the first match
            // in GetFamilySymbolIds order. With no match, or with null or invalid input, fsBase is
            // returned unchanged, even if it is null.
            if (fsToMatch.Name != fsBase.Name)
            {
                foreach (var lId in fsBase.Family.GetFamilySymbolIds())
                {
                    if (fsBase.Document.GetElement(lId) is FamilySymbol fs)
                    {
                        if (fs.Name == fsToMatch.Name)
                        {
                            return fs;
                        }
                    }
                }
            }
            return fsBase;
        }

        #endregion
        #endregion
        #region feeder id

        /// <summary>
        /// One line diagram should be active.
        /// </summary>
        public static void AddFeederIdSegment(Autodesk.Revit.DB.Electrical.ElectricalSystem es, View view, FamilySymbol fsFeederId, string sFeederIdFile, int iFeederIdGroup, double dOCPLength)
        {
            var info = ElementInfo.GetCircuitInfo(es);
            var feeders = new List<FamilyInstance>();
            // Only feeder instances stored under OL_Feeder in the circuit info that are drawn in
            // this view are used.
            foreach (var id in info.GetIdList("OL_Feeder"))
            {
                if (view.Document.GetElement(id) is FamilyInstance inst && inst.OwnerViewId == view.Id)
                {
                    feeders.Add(inst);
                }

            }

            if (feeders.Count > 0)
            {
                AddFeederIdSegment(feeders, fsFeederId, sFeederIdFile, iFeederIdGroup, dOCPLength);
            }

        }
        public static void AddFeederIdSegment(List<FamilyInstance> feeders, FamilySymbol fsFeederId, string sFeederIdFile, int iFeederIdGroup, double dOCPLength)
        {
            // Leading invalid feeders are dropped so feeders[0] can supply the document; later
            // invalid ones are skipped in the loop.
            if (fsFeederId == null || !fsFeederId.IsValidObject) return;
            while (feeders.Count > 0 && !feeders[0].IsValidObject) feeders.RemoveAt(0);
            if (feeders.Count == 0) return;

            var doc = feeders[0].Document;
            //feederId symbol width
            double symbolWidth = 0;
            double symbolHeight = 0;
            // The symbol size is cached per family id; on a miss the family document is opened,
            // which needs no open transaction.
            if (IDWidthCache != null && IDWidthCache.TryGetValue(fsFeederId.Family.Id.GetIntValue(), out var result))
            {
                symbolWidth = result.Item1;
                symbolHeight = result.Item2;
            }
            else
            {
                //Important: this takes a lot of time.
                using (var famDoc = DMUtil.EditFamilyWithoutWarnings(doc, fsFeederId.Family))
                {
                    // A 10% margin is added to the symbol size. If DME_SymbolWidth reads 0, the
                    // family's SegmentLength is used, and height falls back to width.
                    symbolWidth = DMUtil.GetParamDouble(famDoc, "DME_SymbolWidth") * 1.1;
                    if (symbolWidth == 0) symbolWidth = DMUtil.GetParamDouble(famDoc, SegmentLength);
                    symbolHeight = DMUtil.GetParamDouble(famDoc, "DME_SymbolHeight") * 1.1;
                    if (symbolHeight == 0) symbolHeight = symbolWidth;
                    famDoc.Close(false);
                }
                // The cache is written only when IDWidthCache exists; without it every call
                // reopens the family.
                if (IDWidthCache != null)
                {
                    result = new Tuple<double, double>(symbolWidth, symbolHeight);
                    IDWidthCache.Add(fsFeederId.Family.Id.GetIntValue(), result);
                }
            }

            // feeders[0] seeds the maximum; it is measured again in the loop, and strict > keeps
            // the earliest segment on ties.
            var maxFeeder = feeders[0];
            double maxLength = 0;
            {
                var param = maxFeeder.LookupParameter(SegmentLength);
                if (param != null)
                {
                    // Usable length is the segment length minus the symbol's height for vertical
                    // segments or its width otherwise, minus dOCPLength on an OCP segment.
                    maxLength = param.AsDouble() - (IsSegmentVertical(maxFeeder) ? symbolHeight : symbolWidth);
                    var segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(maxFeeder);
                    if (segmentInfo.GetBool("IsOCPSegment"))
                    {
                        maxLength -= dOCPLength;
                    }
                }
            }

            foreach (var feeder in feeders)
            {
                if (!feeder.IsValidObject) continue;
                bool bVertical = IsSegmentVertical(feeder);
                var param = feeder.LookupParameter(SegmentLength);
                if (param != null)
                {
                    var length = param.AsDouble() - (IsSegmentVertical(feeder) ? symbolHeight : symbolWidth);
                    var segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feeder);
                    // If any segment already carries a feeder id, nothing changes, so each feeder
                    // set gets at most one.
                    if (segmentInfo.GetBool("IsFeederIdSegment"))
                    {
                        return;
                    }
                    if (segmentInfo.GetBool("IsOCPSegment"))
                    {
                        length -= dOCPLength;
                    }
                    // Example: symbol width 1.1 and lengths 3 and 5 give usable 1.9 and 3.9, so
                    // the second segment is chosen.
                    if (length > maxLength)
                    {
                        maxLength = length;
                        maxFeeder = feeder;
                    }
                }
            }

            var maxFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(maxFeeder);
            // An OCP segment is split dOCPLength along its rotation from its insertion point. When
            // SplitSegment reports success, the new piece gets the id and is added to the caller's
            // list.
            if (maxFeederInfo.GetBool("IsOCPSegment"))
            {
                if (doc.GetElement(maxFeeder.OwnerViewId) is View view)
                {
                    var pInsert = DMUtil.Polar(maxFeeder.InsertionPoint(), maxFeeder.GetRotation(), dOCPLength);
                    FamilyInstance newSegment = null;
                    if (SplitSegment(maxFeeder, view, ref pInsert, out newSegment))
                    {
                        maxFeeder = newSegment;
                        feeders.Add(maxFeeder);
                        maxFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(maxFeeder);
                    }
                }
            }
            if (maxFeeder == null || !maxFeeder.IsValidObject) return;
            // width defaults to 1 when the segment has no SegmentLength parameter.
            double width = 1;
            {
                var param = maxFeeder.LookupParameter(SegmentLength);
                if (param != null)
                {
                    width = param.AsDouble();
                }
            }

            // This starts its own Transaction, so the call must come when no other transaction is
            // open in the document.
            using (Transaction t = new Transaction(doc, "trans"))
            {
                t.Start();
                maxFeeder.Symbol = fsFeederId;
                {
                    maxFeederInfo.SetBool("IsFeederIdSegment", true);
                    maxFeederInfo.SaveDuringTransaction();
                }
                SetIsDefaultSegment(maxFeeder, false, sFeederIdFile, iFeederIdGroup);
                var bVertical = SetVertical(maxFeeder, t);
                if (width > 0)
                {
                    DMUtil.SetParam(maxFeeder, SegmentLength, width);
                    // A segment longer than the symbol gets the symbol centred; a shorter one gets
                    // it at one symbol size from the start.
                    if ((bVertical && width > symbolHeight) || (!bVertical && width > symbolWidth))
                    {
                        SetSymbolLocation(maxFeeder, width * 0.5, t);
                    }
                    else
                    {
                        if (bVertical)
                        {
                            SetSymbolLocation(maxFeeder, symbolHeight, t);
                        }
                        else
                        {
                            SetSymbolLocation(maxFeeder, symbolWidth, t);
                        }
                    }
                }

                t.Commit();
            }

        }

        #endregion
        #region label

        public static IndependentTag InsertBreakerLabel(FamilyInstance lineOCP, FamilySymbol fsLabel, ElementId idViewOneLine)
        {
            if (lineOCP == null || !lineOCP.IsValidObject || fsLabel == null || !fsLabel.IsValidObject) return null;
            var doc = lineOCP.Document;
            // Without an owner view there is nothing to place the tag in, so null is returned.
            if (!(doc.GetElement(lineOCP.OwnerViewId) is View view) || !view.IsValidObject) return null;

            //Initial Point
            var pInsert = lineOCP.InsertionPoint();

            //Offset
            double offsetY = 0;
            {
                var param = lineOCP.LookupParameter(SymbolLocation);
                if (param != null)
                {
                    offsetY = param.AsDouble();
                }
            }

            //Angle
            var angle = lineOCP.GetRotation();
            // The anchor is the OCP symbol's position: the insertion point moved SymbolLocation
            // along the line's rotation.
            var pt = DMUtil.Polar(pInsert, angle, offsetY);

            var boxFeeder = DMUtil.BoundingBoxNotNull(lineOCP, view);

            //Initial width
            var labelHeight = fsLabel.TagTextHeight() * view.Scale;

            // TagTextHeight opens the tag family, so the label height must be read before the
            // transaction starts; times view.Scale it becomes model length.
            bool bHoriz = true;
            bool bDown = false;
            // Within 0.05π of vertical, the tag goes half a label height right of the feeder's
            // box.
            if (angle > Math.PI * 0.45 && angle < Math.PI * 0.55 || angle > Math.PI * 1.45 && angle < Math.PI * 1.55)
            {
                pt = new XYZ(boxFeeder.Max.X + labelHeight * 0.5, pt.Y, 0);
            }
            else if (angle < Math.PI * 0.05 || (angle > Math.PI * 0.95 && angle < Math.PI * 1.05) || angle > Math.PI * 1.95)
            {
                // Within 0.05π of horizontal (0, π or 2π), the tag goes half a label height below
                // the box.
                bHoriz = false;
                bDown = true;
                pt = new XYZ(pt.X, boxFeeder.Min.Y - labelHeight * 0.5, 0);
            }
            else
            {
                // A diagonal line gets the tag one label height off to its side: angle − π/2 in
                // the first and fourth quadrants, angle + π/2 otherwise; e.g. 0.3π steps at −0.2π.
                bHoriz = false;
                if (angle < Math.PI * 0.5 || angle > Math.PI * 1.5)
                {
                    pt = DMUtil.Polar(pt, angle - Math.PI * 0.5, labelHeight);
                }
                else
                {
                    pt = DMUtil.Polar(pt, angle + Math.PI * 0.5, labelHeight);
                }
            }

            using (Transaction t = new Transaction(doc))
            {
                t.Start("InsertBreakerLabel");

                
                IndependentTag label = CreateTag(doc, idViewOneLine, lineOCP, fsLabel.Id, pt);
                if (label != null)
                {
                    // Regenerate makes the new tag's bounding box current before it is measured.
                    doc.Regenerate();
                    BoundingBoxXYZ boxTag = label.get_BoundingBox(view);
                    if (boxTag != null)
                    {
                        // pTo is the tag point meant to sit on the anchor: left middle beside a
                        // vertical line, top middle below a horizontal one, a top corner for
                        // diagonals.
                        XYZ pTo = null;
                        if (bHoriz)
                        {
                            pTo = new XYZ(boxTag.Min.X, (boxTag.Min.Y + boxTag.Max.Y) * 0.5, 0);
                        }
                        else if (bDown)
                        {
                            pTo = new XYZ((boxTag.Min.X + boxTag.Max.X) * 0.5, boxTag.Max.Y, 0);
                        }
                        else
                        {
                            if (angle < Math.PI * 0.5)
                            {
                                pTo = new XYZ(boxTag.Min.X, boxTag.Max.Y, 0);
                            }
                            else if (angle < Math.PI)
                            {
                                pTo = new XYZ(boxTag.Max.X, boxTag.Max.Y, 0);
                            }
                            else if (angle < Math.PI * 1.5)
                            {
                                pTo = new XYZ(boxTag.Min.X, boxTag.Max.Y, 0);
                            }
                            else
                            {
                                pTo = new XYZ(boxTag.Max.X, boxTag.Max.Y, 0);
                            }
                        }

                        // Moving by pt − pTo puts the chosen tag point exactly on the anchor.
                        ElementTransformUtils.MoveElement(label.Document, label.Id, pt - pTo);
                    }
                }

                // The tag's info is flagged bOCPLabel in the same transaction.
                var tagInfo = ElementInfo.GetOneLineLabelInfo(label);
                tagInfo.SetBool("bOCPLabel", true);
                tagInfo.SaveDuringTransaction();

                t.Commit();

                return label;
            }
        }

        /// <summary>
        /// Paper height of the tallest label text in a tag family, read from the text types in a
        /// family copy that is closed unsaved. The project document must be outside a transaction.
        /// </summary>
        public static double TagTextHeight(this FamilySymbol fsTag)
        {
            Document famDoc = fsTag.Document.EditFamily(fsTag.Family);
            try
            {
                // Each text element's type gives its TEXT_SIZE; a missing type or parameter counts
                // as 0, and DefaultIfEmpty makes a family without text return 0.
                return new FilteredElementCollector(famDoc).OfClass(typeof(TextElement)).Cast<TextElement>()
                    .Select(te => famDoc.GetElement(te.GetTypeId())?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0)
                    .DefaultIfEmpty(0).Max();
            }
            finally
            {
                // The family copy is closed unsaved in finally, so it is released even when
                // reading throws.
                famDoc.Close(false);
            }
        }
        #endregion

        /// <summary>
        /// Returns the valid one-line instances stored under OL_Device on a model element across
        /// all views, null for invalid input and an empty list when none exist.
        /// </summary>
        static List<FamilyInstance> GetDownStreamOLD_AllView(FamilyInstance fiDownstreamModel)
        {
            if (fiDownstreamModel == null || !fiDownstreamModel.IsValidObject) return null;
            var doc = fiDownstreamModel.Document;
            //Downstream OLD
            var downstreamInfo = ElementInfo.GetElementInfoReadOnly(fiDownstreamModel);
            var listDriverOLDv = new List<FamilyInstance>();
            foreach (var idDriver in downstreamInfo.GetIdList("OL_Device"))
            {
                if (!(doc.GetElement(idDriver) is FamilyInstance fiDriverOLD) || !fiDriverOLD.IsValidObject) continue;
                listDriverOLDv.Add(fiDriverOLD);
            }
            return listDriverOLDv;
        }

        /// <summary>
        /// Maps both one-line instances back to their model devices, then pairs their OL_Device
        /// instances per owner view. Example: upstream in views A and B, downstream in B and C,
        /// gives one pair for B.
        /// </summary>
        static List<Tuple<FamilyInstance, FamilyInstance>> GetUpstream_DownstreamOLDPair_AllView(FamilyInstance fiUpstreamOLD, FamilyInstance fiDownstreamOLD)
        {
            if (fiUpstreamOLD == null || !fiUpstreamOLD.IsValidObject ||
                fiDownstreamOLD == null || !fiDownstreamOLD.IsValidObject) return null;
            var doc = fiUpstreamOLD.Document;
            //Upstream OLD
            var fiUpstreamModel = DeviceModelFromOneLine(fiUpstreamOLD);
            var upstreamInfo = ElementInfo.GetElementInfoReadOnly(fiUpstreamModel);
            //Dictionary that has upstream OLD for every view
            var dictUpstreamOLD = new Dictionary<ElementId, FamilyInstance>();
            foreach (var idUpstream in upstreamInfo.GetIdList("OL_Device"))
            {
                if (!(doc.GetElement(idUpstream) is FamilyInstance fiUpstreamOLDv) || !fiUpstreamOLDv.IsValidObject)
                {
                    continue;
                }
                // Only the first valid instance found per view is kept; later ones in that view
                // are ignored.
                if (dictUpstreamOLD.ContainsKey(fiUpstreamOLDv.OwnerViewId))
                {
                    continue;
                }
                dictUpstreamOLD[fiUpstreamOLDv.OwnerViewId] = fiUpstreamOLDv;
            }
            //Downstream OLD
            var fiDownstreamModel = DeviceModelFromOneLine(fiDownstreamOLD);
            var downstreamInfo = ElementInfo.GetElementInfoReadOnly(fiDownstreamModel);
            //Dictionary that has downstream OLD for every view
            var dictDownstreamOLD = new Dictionary<ElementId, FamilyInstance>();
            foreach (var idDownstream in downstreamInfo.GetIdList("OL_Device"))
            {
                if (!(doc.GetElement(idDownstream) is FamilyInstance fiDownstreamOLDv) || !fiDownstreamOLDv.IsValidObject)
                {
                    continue;
                }
                if (dictDownstreamOLD.ContainsKey(fiDownstreamOLDv.OwnerViewId))
                {
                    continue;
                }
                dictDownstreamOLD[fiDownstreamOLDv.OwnerViewId] = fiDownstreamOLDv;
            }

            // Views where only one side has an instance give no pair.
            var list = new List<Tuple<FamilyInstance, FamilyInstance>>();
            foreach (var pair in dictUpstreamOLD)
            {
                var idView = pair.Key;
                if (!dictDownstreamOLD.ContainsKey(idView))
                {
                    continue;
                }
                var tuple = new Tuple<FamilyInstance, FamilyInstance>(dictUpstreamOLD[idView], dictDownstreamOLD[idView]);
                list.Add(tuple);
            }
            return list;
        }
        #region Connect command

        public static void ConnectUI(UIDocument uidoc, string commandName)
        {
            ConnectUI_Impl(uidoc, commandName);
        }
        #endregion

        #region Copy Parameters

        public static void ResetData(Element oneLineDetail)
        {
            // Each listed parameter present and writable on the element is cleared by storage
            // type: 0.0, 0 or an empty string. ElementId parameters are left as they are.
            foreach (var id in DMP.all_Guid_List)
            {
                Parameter current = null;
                current = oneLineDetail.get_Parameter(id);
                if (current != null && !current.IsReadOnly)
                {
                    if (current.StorageType == StorageType.Double)
                    {
                        current.Set(0.0);
                    }
                    else if (current.StorageType == StorageType.Integer)
                    {
                        current.Set(0);
                    }
                    else if (current.StorageType == StorageType.String)
                    {
                        current.Set("");
                    }
                }
            }
        }

        /// <summary>
        /// Needs an open transaction from the caller, since it sets parameters and phases without
        /// opening one.
        /// </summary>
        public static void CopyData(FamilyInstance original, FamilyInstance copy)
        {
            foreach (Parameter param in original.Parameters)
            {
                if (param.IsReadOnly)
                {
                    continue;
                }
                var definition = param.Definition;
                if (definition is InternalDefinition internalDefinition)
                {
                    Parameter current = null;
                    // A user parameter is matched by GUID when shared; otherwise by definition,
                    // then by name through ParametersMap.
                    if (internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
                    {
                        if (param.IsShared)
                        {
                            current = copy.get_Parameter(param.GUID);
                        }
                        else
                        {
                            current = copy.get_Parameter(definition);
                            if (current == null)
                            {
                                if (copy.ParametersMap.Contains(definition.Name))
                                {
                                    current = copy.ParametersMap[definition.Name];
                                }
                            }
                        }
                    }
                    else
                    {
                        // These two built-in parameters are never copied; every other writable
                        // built-in is matched by its BuiltInParameter.
                        if (internalDefinition.BuiltInParameter == BuiltInParameter.FILLED_REGION_LINEWEIGHT_PARAM
                            || internalDefinition.BuiltInParameter == BuiltInParameter.DPART_TEXT_FONT_SIZE)
                        {
                            continue;
                        }
                        current = copy.get_Parameter(internalDefinition.BuiltInParameter);
                    }
                    if (current != null && !current.IsReadOnly)
                    {
                        // The target's storage type picks which As* reader is used on the source
                        // value.
                        if (current.StorageType == StorageType.Integer)
                        {
                            current.Set(param.AsInteger());
                        }
                        else if (current.StorageType == StorageType.Double)
                        {
                            current.Set(param.AsDouble());
                        }
                        else if (current.StorageType == StorageType.String)
                        {
                            current.Set(param.AsString());
                        }
                        else if (current.StorageType == StorageType.ElementId)
                        {
                            current.Set(param.AsElementId());
                        }
                    }
                }
            }
            // After the parameters, the phases and the stored element info are copied too.
            copy.CreatedPhaseId = original.CreatedPhaseId;
            copy.DemolishedPhaseId = original.DemolishedPhaseId;
            ElementInfo.Copy(original, copy);
        }
        #endregion
        #region Data transfer

        public static void TransferDataFromEquipment(FamilyInstance fiModel)
        {
            TransferDataFromEquipmentImpl(fiModel);
        }

        public static void UpdatePanelAndConnectedDeviceData(FamilyInstance fiStartingPanel)
        {
            // Panels are handled in the order OrderPanels yields; each panel's own data is
            // transferred before its circuits are processed.
            foreach (var panel in DistributionEquipmentShared.OrderPanels(fiStartingPanel))
            {
                OneLineDiagram.TransferDataFromEquipment(panel);

                // One transaction per panel covers the pushes to every one-line device of that
                // panel's circuits.
                using (Transaction t = new Transaction(fiStartingPanel.Document, "trans"))
                {
                    t.Start();
                    var mepModel = panel.MEPModel;
                    if (mepModel != null)
                    {
                        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem es in mepModel.GetAssignedElectricalSystems())
                        {
                            foreach (var e in Circuit.ElectricalSystem_Elements(es))
                            {
                                // The panel itself and any other panel on the circuit are skipped,
                                // so only devices fed by it are updated.
                                if (!(e is FamilyInstance fiBreaker)) continue;
                                if (fiBreaker.Id == panel.Id) continue;
                                if (DistributionEquipment.IsPanel(fiBreaker)) continue;
                                var infoBreaker = ElementInfo.GetFamilyInstanceInfo(fiBreaker);
                                // Every valid one-line family instance stored under OL_Device on
                                // the device receives its data via TransferData.
                                foreach (var id in infoBreaker.GetIdList("OL_Device"))
                                {
                                    var elem = panel.Document.GetElement(id);
                                    if (elem is FamilyInstance fiModel)
                                    {
                                        OneLineDiagram.TransferData(fiBreaker, elem, true);
                                    }
                                }
                            }
                        }
                    }
                    t.Commit();
                }
            }
        }
        #endregion
    }
}
