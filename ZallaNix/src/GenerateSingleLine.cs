/*
 * Builds electrical one-line and riser diagrams in a Revit drafting view from the model's
 * distribution equipment. Generate resets the shared static state, queues the starting panel in
 * RootPanels and opens a modal progress dialog; its ContentRendered handler runs DoGenerateOneLine
 * or DoGenerateRiser. Those loops take root panels off the queue, snapshot the detail items
 * already in the view, place a graphic for each panel of the downstream tree, then draw feeders
 * between the placed graphics. All state lives in static fields, so calls must go through Generate
 * (or set those fields first) and one run cannot overlap another. The progress bar's cancel flag
 * is polled at every stage, and any stage that sees it returns failure.
 */
namespace ZallaNix {
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Electrical;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using ZallaNix.UIForm;

    using ZallaNix.Utilities.Extensions;
    public static class GenerateSingleLine {
        /// <summary>
        /// Pairs each graphic created during the current root pass with its depth in the panel
        /// tree, where the root is depth 0. AdjustVerticalSpacing uses the depth to pick the row,
        /// and CheckForOverlaps walks the list in placement order. Both Do loops recreate it for
        /// every root panel.
        /// </summary>
        public static List<Tuple<FamilyInstance, int>> DeviceLevel = null;
        /// <summary>
        /// Tallest labeled box height seen at each tree depth during a one-line pass.
        /// InsertDevicesOneLine raises a level's value when a taller box arrives.
        /// AdjustVerticalSpacing reads consecutive keys from 0 and stops at the first missing key.
        /// </summary>
        public static Dictionary<int, double> LevelHeight = null;
        /// <summary>
        /// Spacing and family choices read from the document when a Do run starts. Every layout
        /// method reads it, so it must be built before any of them is called.
        /// </summary>
        public static GenerateSettings settings = null;
        /// <summary>
        /// Work queue of (model panel, top-left insertion point) pairs. Generate seeds it with the
        /// starting panel; InsertDevicesOneLine appends a panel whose graphic already existed below
        /// the root, so that panel is laid out later as its own tree, starting from that graphic's
        /// corner.
        /// </summary>
        public static List<Tuple<FamilyInstance, XYZ>> RootPanels = null;
        /// <summary>
        /// Integer ids of model panels already expanded in this run, so a panel reached again as a
        /// root is skipped. InsertDevicesOneLine removes an id when it re-queues that panel,
        /// letting the Do loop accept it a second time.
        /// </summary>
        public static List<int> PanelsSeen = null;
        /// <summary>
        /// Ids of graphics created, not reused, during this run. Feeder insertion only draws a
        /// feeder when at least one of its two end graphics is in this list, so feeders between two
        /// graphics that both existed beforehand are not drawn again.
        /// </summary>
        public static List<ElementId> DevicesInserted = null;
        /// <summary>
        /// Every detail-component family instance owned by the view at the start of a root pass,
        /// keyed by integer id. Reused graphics are removed as they are met, and PrepForOverlaps
        /// boxes whatever entries remain. Generate sets it to null and GetInsertedDevices rebuilds
        /// it.
        /// </summary>
        public static Dictionary<int, FamilyInstance> DevicesAlreadyInserted = null;
        /// <summary>
        /// Maps a one-line graphic id to every graphic placed beneath it in the recursion, so
        /// CheckForOverlaps can move a whole subtree together with its head.
        /// </summary>
        public static Dictionary<int, List<FamilyInstance>> DownstreamPanelsDictionary = null;
        /// <summary>
        /// Riser graphics in the order they were created, which follows the depth-first placement.
        /// AdjustPanelBusAfterMovingOCPs shifts every entry after a widened panel right by the
        /// width change.
        /// </summary>
        public static List<FamilyInstance> PanelInsertionOrder = null;
        /// <summary>
        /// Triples of (upstream graphic id, downstream graphic id, feeder id) already drawn,
        /// checked before each insertion so a feeder reached from both of its panels is drawn only
        /// once.
        /// </summary>
        public static List<Tuple<int, int, int>> FeedersInserted = null;
        /// <summary>
        /// Riser-only list of occupied boxes, kept in BoundingBoxComparer order. PrepForOverlaps
        /// fills it at the start of each root pass, FindEmptySpace scans it, and AddOverlapBox
        /// inserts in order.
        /// </summary>
        public static List<BoundingBoxXYZ> OverlapBoxes = null;
        /// <summary>
        /// Target view stored by Generate, because the progress-dialog event handlers receive no
        /// view argument.
        /// </summary>
        public static View _view = null;
        /// <summary>
        /// Rolling counter passed to the progress bar; it counts up to 100 and then wraps to 0, so
        /// it does not measure how much work is done.
        /// </summary>
        public static int _status = 0;
        /// <summary>
        /// Modal dialog of the current run. While it is null, UpdateProgressBar does nothing and
        /// IsCanceled reports false.
        /// </summary>
        public static DMProgressBar progressBar = null;

        /// <summary>
        /// For a riser panel graphic that has a bus and at least two downstream panels, measures
        /// the room one feeder segment and its breaker label need. It does this by inserting a
        /// probe segment and label inside a transaction group that is then rolled back. It then
        /// enlarges DME_Width or DME_Height so a label for every branch fits along the bus. A panel
        /// with fewer than two children, no bus, no loadable segment family or a zero size on the
        /// checked side is left unchanged.
        /// </summary>
        private static void AdjustPanelBus(FamilyInstance fiPanelOneLine, List<FamilyInstance> downstreamPanels, View viewOneLine) {
            // With zero or one downstream panel there is nothing to spread along the bus.
            if (downstreamPanels.Count < 2) {
                return;
            }
            OneLineDiagram.PanelConnectionInfo info = OneLineDiagram.GetPanelConnectionInfo(fiPanelOneLine, null, false);
            if (!info.HasBus()) {
                return;
            }

            // A zero value makes the matching branch below return early; ResizeDevice also leaves
            // a zero-valued dimension untouched.
            double widthAdjust = DMUtil.GetParamDouble(fiPanelOneLine, "DME_Width");
            double heightAdjust = DMUtil.GetParamDouble(fiPanelOneLine, "DME_Height");

            Document doc = fiPanelOneLine.Document;
            string sGraphic = OneLineDiagram.GetOCPFamily(fiPanelOneLine, doc);
            string sType = OneLineDiagram.GetOCPType(fiPanelOneLine, doc);
            // Loads this panel's OCP segment family and breaker label symbol. The group symbol is
            // required to draw the probe; without it the method ends.
            OneLineDiagram.LoadFeederSegmentGraphic(sGraphic, sType, doc, out FamilySymbol groupSymbol, out FamilySymbol breakerLabelSymbol, false);
            if (groupSymbol == null || !groupSymbol.IsValidObject) {
                return;
            }
            // The group lets the probe segment be committed, tagged and measured, and then
            // discarded by tg.RollBack, leaving the document as it was before the probe.
            using (TransactionGroup tg = new TransactionGroup(doc, "AdjustPanelBus")) {
                using (Transaction curTrans = new Transaction(doc, "AdjustPanelBus")) {
                    tg.Start();
                    curTrans.Start();
                    FamilyInstance testSegment = null;
                    double initialLength = 0;
                    // The side the bus leaves from decides the probe's direction: ten feeder
                    // offsets right, up, down or left of the bus start point. initialLength is the
                    // current bus length from p1 to p2.
                    if (info.ToRight != null) {
                        if (heightAdjust == 0) {
                            return;
                        }
                        // Rightward probe; for this side the later height branch measures how tall
                        // the segment and label are.
                        testSegment = OneLineDiagram.InsertLine(viewOneLine, info.ToRight.p1, info.ToRight.p1 + new XYZ(settings.FeederOffset * 10, 0, 0), groupSymbol, true, curTrans);
                        initialLength = info.ToRight.p1.DistanceTo(info.ToRight.p2);
                    }
                    else if (info.ToAbove != null) {
                        if (heightAdjust == 0) {
                            return;
                        }
                        // Upward probe; for this side the later width branch measures how wide the
                        // segment and label are.
                        testSegment = OneLineDiagram.InsertLine(viewOneLine, info.ToAbove.p1, info.ToAbove.p1 + new XYZ(0, settings.FeederOffset * 10, 0), groupSymbol, true, curTrans);
                        initialLength = info.ToAbove.p1.DistanceTo(info.ToAbove.p2);
                    }
                    else if (info.ToBelow != null) {
                        if (widthAdjust == 0) {
                            return;
                        }
                        // Downward probe; like the upward one, its label width sets the horizontal
                        // spacing of branches along the bus.
                        testSegment = OneLineDiagram.InsertLine(viewOneLine, info.ToBelow.p1, info.ToBelow.p1 - new XYZ(0, settings.FeederOffset * 10, 0), groupSymbol, true, curTrans);
                        initialLength = info.ToBelow.p1.DistanceTo(info.ToBelow.p2);
                    }
                    else {
                        if (widthAdjust == 0) {
                            return;
                        }
                        // Leftward probe; any side not matched above falls here and uses ToLeft.
                        testSegment = OneLineDiagram.InsertLine(viewOneLine, info.ToLeft.p1, info.ToLeft.p1 - new XYZ(settings.FeederOffset * 10, 0, 0), groupSymbol, true, curTrans);
                        initialLength = info.ToLeft.p1.DistanceTo(info.ToLeft.p2);
                    }
                    // The inner transaction is committed before the label is added, so
                    // InsertBreakerLabel works on a committed segment; both are then measured and
                    // rolled back together with the group.
                    if (testSegment != null) {
                        curTrans.Commit();
                        IndependentTag label = OneLineDiagram.InsertBreakerLabel(testSegment, breakerLabelSymbol, viewOneLine.Id);
                        BoundingBoxXYZ bbSegment = testSegment.BoundingBoxNotNull(viewOneLine);
                        // If no label was created, the segment box alone is used for both extents.
                        BoundingBoxXYZ bbLabel = (label == null) ? bbSegment : label.BoundingBoxNotNull(viewOneLine);
                        tg.RollBack();
                        if (info.ToAbove != null || info.ToBelow != null) {
                            // Worked example: the combined segment and label span 1.0 along X,
                            // FeederOffset is 0.3 and there are three downstream panels, so
                            // neededLength = (1.0 + 0.075) * 4 + 0.6 = 4.9. If the bus is 4.0 long
                            // and DME_Width is 4.5, the new width is 4.9 + (4.5 − 4.0) = 5.4. The
                            // part of the width that is not bus stays the same.
                            double labelWidth = Math.Max(bbSegment.Max.X, bbLabel.Max.X) - Math.Min(bbSegment.Min.X, bbLabel.Min.X);
                            double neededLength = (labelWidth + settings.FeederOffset * 0.25) * (downstreamPanels.Count + 1) + settings.FeederOffset * 2;
                            if (neededLength > initialLength) {
                                ResizeDevice(fiPanelOneLine, neededLength + (widthAdjust - initialLength), 0, viewOneLine);
                            }
                        }
                        else {
                            double labelHeight = Math.Max(bbSegment.Max.Y, bbLabel.Max.Y) - Math.Min(bbSegment.Min.Y, bbLabel.Min.Y);
                            // Side buses need one label height plus a quarter offset per gap
                            // between n branches (n − 1 gaps), and never less than one feeder
                            // offset. Example: height 0.5, offset 0.3 and 3 panels give (0.5 +
                            // 0.075) * 2 = 1.15.
                            double neededLength = Math.Max((labelHeight + settings.FeederOffset * 0.25) * (downstreamPanels.Count - 1), settings.FeederOffset);
                            if (neededLength > initialLength) {
                                ResizeDevice(fiPanelOneLine, 0, neededLength + (heightAdjust - initialLength), viewOneLine);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after riser feeders are drawn. It passes the OCP segment of the last recorded
        /// feeder to AdjustPanelBusAfterMovingOCPs. With an empty list or a missing segment it does
        /// nothing.
        /// </summary>
        public static void AdjustPanelBusImpl(FamilyInstance fiOneLineDiagram, List<OneLineDiagram.FeederOCPSegmentInfo> feederOCPInfoList,
            List<List<FamilyInstance>> feederList, View viewOneLine, OneLineDiagram.Caches cache) {
            if (feederOCPInfoList.Count > 0 && feederOCPInfoList.Last().ocpSegment != null) {
                AdjustPanelBusAfterMovingOCPs(fiOneLineDiagram, feederOCPInfoList.Last().ocpSegment, feederList, viewOneLine, cache);
            }
        }

        /// <summary>
        /// Grows a riser panel graphic so that its bus, or its body if it has no bus, reaches the
        /// given OCP segment. If the width changed, every graphic placed after this panel is
        /// shifted right by the same amount and the cache is told that panels moved. Heights grow
        /// in place and move nothing else.
        /// </summary>
        private static void AdjustPanelBusAfterMovingOCPs(FamilyInstance fiPanelOneLine, FamilyInstance lastOCP, List<List<FamilyInstance>> feederList, View viewOneLine, OneLineDiagram.Caches cache) {
            OneLineDiagram.PanelConnectionInfo info = OneLineDiagram.GetPanelConnectionInfo(fiPanelOneLine, null, false);
            // ocpLocD is the OCP point used for every distance below; if the segment's points
            // cannot be read, nothing is changed.
            if (!OneLineDiagram.GetFeederPoints(lastOCP, out XYZ ocpLocD, out XYZ ocpLocU)) {
                return;
            }

            double widthAdjust = DMUtil.GetParamDouble(fiPanelOneLine, "DME_Width");
            double heightAdjust = DMUtil.GetParamDouble(fiPanelOneLine, "DME_Height");
            double newWidth = widthAdjust;

            Document doc = fiPanelOneLine.Document;
            // With a bus, the needed length is the distance from the bus start to the OCP point.
            // The new size adds back the non-bus part (current size minus bus length). Example:
            // bus 3.0, DME_Height 3.5, OCP 4.2 from the bus start give a new height of 4.2 + 0.5 =
            // 4.7.
            if (info.HasBus()) {
                double neededAdjust = 0;
                // Buses leaving right or left lengthen through the height; buses leaving above or
                // below lengthen through the width.
                if (info.ToRight != null) {
                    if (heightAdjust == 0) {
                        return;
                    }
                    double initialLength = info.ToRight.p1.DistanceTo(info.ToRight.p2);
                    double neededLength = info.ToRight.p1.DistanceTo(ocpLocD);
                    if (initialLength < neededLength) {
                        neededAdjust = heightAdjust - initialLength;
                        ResizeDevice(fiPanelOneLine, 0, neededLength + neededAdjust, viewOneLine);
                    }
                }
                else if (info.ToAbove != null) {
                    if (widthAdjust == 0) {
                        return;
                    }
                    double initialLength = info.ToAbove.p1.DistanceTo(info.ToAbove.p2);
                    double neededLength = info.ToAbove.p1.DistanceTo(ocpLocD);
                    if (initialLength < neededLength) {
                        neededAdjust = widthAdjust - initialLength;
                        ResizeDevice(fiPanelOneLine, neededLength + neededAdjust, 0, viewOneLine);
                        // newWidth records the change so that graphics placed later can be shifted
                        // by it.
                        newWidth = neededLength + neededAdjust;
                    }
                }
                else if (info.ToBelow != null) {
                    if (widthAdjust == 0) {
                        return;
                    }
                    double initialLength = info.ToBelow.p1.DistanceTo(info.ToBelow.p2);
                    double neededLength = info.ToBelow.p1.DistanceTo(ocpLocD);
                    if (initialLength < neededLength) {
                        neededAdjust = widthAdjust - initialLength;
                        ResizeDevice(fiPanelOneLine, neededLength + neededAdjust, 0, viewOneLine);
                        // Same width bookkeeping as the upward branch.
                        newWidth = neededLength + neededAdjust;
                    }
                }
                else {
                    if (heightAdjust == 0) {
                        return;
                    }
                    double initialLength = info.ToLeft.p1.DistanceTo(info.ToLeft.p2);
                    double neededLength = info.ToLeft.p1.DistanceTo(ocpLocD);
                    if (initialLength < neededLength) {
                        neededAdjust = heightAdjust - initialLength;
                        ResizeDevice(fiPanelOneLine, 0, neededLength + neededAdjust, viewOneLine);
                    }
                }
            }
            else {
                // Without a bus, the OCP segment's orientation decides. A vertical segment (equal
                // X at both ends) needs the width to reach from the panel's left edge to the
                // segment X plus one offset. Otherwise the height must reach from the panel top
                // down to the segment Y plus one offset. Example: left edge 10, segment X 13.2 and
                // offset 0.3 need a width of 3.5.
                BoundingBoxXYZ bbPanel = fiPanelOneLine.BoundingBoxNotNull(viewOneLine);
                if (DMUtil.EqualX(ocpLocD, ocpLocU)) {
                    double neededLength = ocpLocD.X - bbPanel.Min.X + settings.FeederOffset;
                    if (widthAdjust < neededLength) {
                        ResizeDevice(fiPanelOneLine, neededLength, 0, viewOneLine);
                        newWidth = neededLength;
                    }
                }
                else {
                    double neededLength = bbPanel.Max.Y - ocpLocD.Y + settings.FeederOffset;
                    if (heightAdjust < neededLength) {
                        ResizeDevice(fiPanelOneLine, 0, neededLength, viewOneLine);
                    }
                }
            }
            // Only a width change ripples. Graphics after this panel in PanelInsertionOrder move
            // by the delta; the panel itself and the graphics before it stay put. Example: width
            // 4.0 grown to 5.4 moves each later graphic 1.4 to the right.
            if (widthAdjust != newWidth) {
                bool passedPanel = false;
                double widthDelta = newWidth - widthAdjust;
                foreach (FamilyInstance fi in PanelInsertionOrder) {
                    if (passedPanel) {
                        OneLineDiagram.MoveEquipment(fi, new XYZ(widthDelta, 0, 0), viewOneLine);
                    }
                    else if (fi.Id == fiPanelOneLine.Id) {
                        passedPanel = true;
                    }
                }
                cache.PanelsMoved();
            }
        }

        /// <summary>
        /// True only while a progress dialog exists and its Cancel flag is set; every long loop in
        /// the class polls it.
        /// </summary>
        private static bool IsCanceled {
            get {
                return progressBar != null && progressBar.Cancel;
            }
        }

        /// <summary>
        /// Resets all run state, queues the starting panel at pInsertion and shows a modal progress
        /// dialog. Generation runs inside the dialog's ContentRendered handler while ShowDialog
        /// blocks. The oneLine flag picks the one-line or riser handler and message. Returns false
        /// when the user cancelled.
        /// </summary>
        public static bool Generate(View viewOneLine, FamilyInstance fiPanel, XYZ pInsertion, bool oneLine) {
            Document doc = viewOneLine.Document;

            RootPanels = new List<Tuple<FamilyInstance, XYZ>>();
            PanelsSeen = new List<int>();
            DevicesInserted = new List<ElementId>();
            DownstreamPanelsDictionary = new Dictionary<int, List<FamilyInstance>>();
            PanelInsertionOrder = new List<FamilyInstance>();
            // Left null here; GetInsertedDevices fills it before any device is placed.
            DevicesAlreadyInserted = null;
            FeedersInserted = new List<Tuple<int, int, int>>();
            _view = viewOneLine;
            _status = 0;

            RootPanels.Add(new Tuple<FamilyInstance, XYZ>(fiPanel, pInsertion));
            if (oneLine) {
                progressBar = new DMProgressBar("Generating one-line. . .");
                progressBar.ContentRendered += GenerateOneLineEvent;
                progressBar.ShowDialog();
            }
            else {
                progressBar = new DMProgressBar("Generating riser. . .");
                progressBar.ContentRendered += GenerateRiserEvent;
                progressBar.ShowDialog();
            }

            // The cancel state must be read before the dialog reference is dropped, because
            // IsCanceled reports false once progressBar is null.
            bool retval = !IsCanceled;
            progressBar = null;
            return retval;
        }
        /// <summary>
        /// Adapter from the dialog event to the one-line run; sender and arguments are not used.
        /// </summary>
        public static void GenerateOneLineEvent(object sender, EventArgs e) {
            DoGenerateOneLine();
        }
        /// <summary>
        /// Adapter from the dialog event to the riser run.
        /// </summary>
        public static void GenerateRiserEvent(object sender, EventArgs e) {
            DoGenerateRiser();
        }

        /// <summary>
        /// One-line pass. For each queued root not yet seen it snapshots the existing graphics,
        /// resets the level data, places the device tree, equalizes row heights, boxes the
        /// remaining old graphics, pushes new graphics below any overlaps and then draws feeders.
        /// Each stage runs only if the one before it succeeded. InsertDevicesOneLine may append new
        /// roots, so the loop checks the count again each time. Both cache scopes wrap the whole
        /// run.
        /// </summary>
        public static void DoGenerateOneLine() {
            using (new OneLineDiagram.Caches()) {
                using (new DMUtil.WorkeshareCaches()) {
                    settings = new GenerateSettings(_view, true);
                    // Passed by reference into every insertion, so a later insertion sees whether
                    // error display was turned off earlier in the run.
                    bool bDisplayError = true;
                    while (RootPanels.Count > 0) {
                        // Rebuilt every iteration because the previous root's pass added graphics
                        // to the view.
                        if (GetInsertedDevices(_view)) {
                            DeviceLevel = new List<Tuple<FamilyInstance, int>>();
                            LevelHeight = new Dictionary<int, double>();
                            // Roots are processed in queue order, first in first out.
                            Tuple<FamilyInstance, XYZ> curPanel = RootPanels.ElementAt(0);
                            RootPanels.RemoveAt(0);
                            // A panel already expanded as part of an earlier tree is skipped. A
                            // re-queued panel had its id removed from PanelsSeen, so it passes.
                            if (!PanelsSeen.Contains(curPanel.Item1.Id.GetIntValue())) {
                                PanelsSeen.Add(curPanel.Item1.Id.GetIntValue());
                                if (InsertDevicesOneLine(_view, curPanel.Item1, curPanel.Item2, 0, false, 0, ref bDisplayError).success) {
                                    if (AdjustVerticalSpacing(_view, curPanel.Item2)) {
                                        if (PrepForOverlaps(_view, out List<BoundingBoxXYZ> boxes)) {
                                            if (CheckForOverlaps(_view, boxes)) {
                                                InsertFeedersOneLine(_view, curPanel.Item1, boxes);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (IsCanceled) {
                            break;
                        }
                    }
                    if (progressBar != null) {
                        progressBar.JobCompleted();
                    }
                }
            }
        }

        /// <summary>
        /// Riser pass. Unlike the one-line pass, obstacle boxes go into OverlapBoxes before any
        /// device is placed, because riser placement dodges them as it goes. Devices are positioned
        /// by model elevation. Feeders are drawn down to the children (InsertFeedersRiser,
        /// recursive) and then from the supplying equipment (InsertUpstreamFeedersRiser). The cache
        /// is passed through because AdjustPanelBusAfterMovingOCPs reports moved panels to it.
        /// </summary>
        public static void DoGenerateRiser() {
            using (OneLineDiagram.Caches cache = new OneLineDiagram.Caches()) {
                using (new DMUtil.WorkeshareCaches()) {
                    settings = new GenerateSettings(_view, false);
                    bool bDisplayError = true;
                    while (RootPanels.Count > 0) {
                        if (GetInsertedDevices(_view)) {
                            // The return value is not checked; if the user cancelled, the check at
                            // the end of the loop ends the run.
                            PrepForOverlaps(_view, out OverlapBoxes);
                            DeviceLevel = new List<Tuple<FamilyInstance, int>>();
                            LevelHeight = new Dictionary<int, double>();
                            Tuple<FamilyInstance, XYZ> curPanel = RootPanels.ElementAt(0);
                            RootPanels.RemoveAt(0);
                            if (!PanelsSeen.Contains(curPanel.Item1.Id.GetIntValue())) {
                                PanelsSeen.Add(curPanel.Item1.Id.GetIntValue());
                                GenerateRiserReturn curReturn = InsertDevicesRiser(_view, curPanel.Item1, curPanel.Item2, null, 0, false, 0, ref bDisplayError);
                                if (curReturn != null && curReturn.success) {
                                    // Upstream feeders are drawn only after the downstream ones
                                    // succeed.
                                    if (InsertFeedersRiser(_view, curPanel.Item1, cache)) {
                                        InsertUpstreamFeedersRiser(_view, curPanel.Item1);
                                    }
                                }
                            }
                        }
                        if (IsCanceled) {
                            break;
                        }
                    }
                    if (progressBar != null) {
                        progressBar.JobCompleted();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the message with the rolling counter, unless there is no dialog or the user has
        /// cancelled.
        /// </summary>
        public static void UpdateProgressBar(string message) {
            if (progressBar == null) {
                return;
            }
            if (IsCanceled) {
                return;
            }
            progressBar.UpdateStatus(message, _status);
            _status++;
            if (_status > 100) {
                _status = 0;
            }
        }

        /// <summary>
        /// Recursively places the one-line graphic for a model panel and, one row below, graphics
        /// for its downstream panels from left to right. pInsertion is the top-left corner of the
        /// labeled box. Returns the graphic, the rightmost X used (xNext, so the next sibling
        /// starts after it) and every graphic placed beneath it. xRightSide carries the right edge
        /// from ancestors that have no siblings, so single-child chains are centered against the
        /// widest box above them. hasSiblings tells whether this panel shares its parent with
        /// others.
        /// </summary>
        public static GenerateOneLineReturn InsertDevicesOneLine(View viewOneLine, FamilyInstance fiPanelModel, XYZ pInsertion, double xRightSide, bool hasSiblings, int currentLevel, ref bool bDisplayError) {
            UpdateProgressBar("Inserting devices on one-line. . .");
            GenerateOneLineReturn retVal = new GenerateOneLineReturn();
            // xNext starts at the insertion X, so a panel without a graphic reserves no width.
            retVal.xNext = pInsertion.X;
            if (IsCanceled) {
                retVal.success = false;
                return retVal;
            }
            Document doc = viewOneLine.Document;

            // Children come in the configured sort order; their count also picks the graphic
            // variant inside InsertDevice.
            List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(fiPanelModel, (DistributionEquipment.SortOrder)settings.CircuitSortOrder, true);
            FamilyInstance fiOneLine = InsertDevice(fiPanelModel, pInsertion, downstreamPanels.Count, viewOneLine, false, out bool alreadyInserted, ref bDisplayError);
            retVal.fiOneLine = fiOneLine;
            // A reused graphic leaves the snapshot so PrepForOverlaps does not treat it as an
            // obstacle.
            if (alreadyInserted) {
                DevicesAlreadyInserted.Remove(fiOneLine.Id.GetIntValue());
            }
            // An existing graphic met below the root is not laid out inside this tree. The panel
            // is re-queued as a new root at the graphic's current top-left corner and dropped from
            // PanelsSeen so the Do loop accepts it. xNext stays at pInsertion.X, so the next
            // sibling starts one horizontal spacing to the right.
            if (alreadyInserted && currentLevel != 0) {
                BoundingBoxXYZ bbLabeledFI = fiOneLine.BoundingBoxWithLabels(viewOneLine);
                RootPanels.Add(new Tuple<FamilyInstance, XYZ>(fiPanelModel, new XYZ(bbLabeledFI.Min.X, bbLabeledFI.Max.Y, 0)));
                PanelsSeen.Remove(fiPanelModel.Id.GetIntValue());
                retVal.success = !IsCanceled;
                retVal.alreadyInserted = true;
                return retVal;
            }
            if (IsCanceled) {
                retVal.success = false;
                return retVal;
            }
            // fiOneLine is null when no graphic family is configured or insertion failed; the
            // children are then not visited and success reflects only cancellation.
            if (fiOneLine != null) {
                BoundingBoxXYZ bbLabeledFI = fiOneLine.BoundingBoxWithLabels(viewOneLine);

                if (!alreadyInserted) {
                    DevicesInserted.Add(fiOneLine.Id);
                    DeviceLevel.Add(new Tuple<FamilyInstance, int>(fiOneLine, currentLevel));
                    // Moves the graphic so its labeled box's top-left lands on pInsertion,
                    // wherever the family origin is. Example: box Min.X 2 and Max.Y 5 with
                    // insertion (10, 0) give a move of (8, −5).
                    fiOneLine.Move(new XYZ(pInsertion.X - bbLabeledFI.Min.X, pInsertion.Y - bbLabeledFI.Max.Y, 0), true);
                    bbLabeledFI = fiOneLine.BoundingBoxWithLabels(viewOneLine);
                }
                // Each level keeps its tallest box. The root counts even when it is reused, so row
                // 0 always has a height.
                if (!alreadyInserted || currentLevel == 0) {
                    if (LevelHeight.TryGetValue(currentLevel, out double oldHeight)) {
                        if (oldHeight < bbLabeledFI.Height()) {
                            LevelHeight.Remove(currentLevel);
                            LevelHeight.Add(currentLevel, bbLabeledFI.Height());
                        }
                    }
                    else {
                        LevelHeight.Add(currentLevel, bbLabeledFI.Height());
                    }
                }
                // The root sets the first right edge, so a chain of only children below it is
                // centered against at least the root's width.
                if (currentLevel == 0) {
                    xRightSide = bbLabeledFI.Max.X;
                }

                // Children start one row down: below this box by its height plus the vertical
                // spacing. AdjustVerticalSpacing later sets final Y values per level, so this Y is
                // provisional.
                XYZ nextInsertion = new XYZ(pInsertion.X, pInsertion.Y - bbLabeledFI.Height() - settings.OneLineVerticalSpacing, 0);
                bool hasSiblingsNext = downstreamPanels.Count > 1;
                double nextXRightSide = bbLabeledFI.Max.X;
                // Without siblings, the inherited right edge carries on down; with siblings each
                // child tracks only its own parent's box.
                if (!hasSiblings) {
                    nextXRightSide = Math.Max(nextXRightSide, xRightSide);
                }
                // For a reused graphic the inherited edge passes through unchanged.
                if (alreadyInserted) {
                    nextXRightSide = xRightSide;
                }
                List<FamilyInstance> DownstreamPanels = new List<FamilyInstance>();
                foreach (FamilyInstance fi in downstreamPanels) {
                    if (!PanelsSeen.Contains(fi.Id.GetIntValue())) {
                        PanelsSeen.Add(fi.Id.GetIntValue());
                    }
                    // After each child, the next sibling starts one horizontal spacing right of
                    // that child's xNext. Example: child xNext 12 and spacing 0.9 give a next
                    // start at 12.9.
                    GenerateOneLineReturn nextReturn = InsertDevicesOneLine(viewOneLine, fi, nextInsertion, nextXRightSide, hasSiblingsNext, currentLevel + 1, ref bDisplayError);
                    if (nextReturn.fiOneLine != null) {
                        retVal.DownstreamPanels.Add(nextReturn.fiOneLine);
                        nextInsertion = new XYZ(nextReturn.xNext + settings.OneLineHorizontalSpacing, nextInsertion.Y, 0);
                        retVal.xNext = nextReturn.xNext;
                        DownstreamPanels.Add(nextReturn.fiOneLine);
                    }
                    // Nested descendants are added as well, so the dictionary maps each graphic to
                    // its whole subtree.
                    retVal.DownstreamPanels.AddRange(nextReturn.DownstreamPanels);
                    // Aborts on cancel or on a child's failure; graphics already placed stay in
                    // the view.
                    if (IsCanceled || !nextReturn.success) {
                        retVal.success = false;
                        return retVal;
                    }
                }

                if (!alreadyInserted) {
                    // The extent is the larger of the children's right edge and this box's own
                    // right edge.
                    retVal.xNext = Math.Max(retVal.xNext, bbLabeledFI.Max.X);
                    if (!hasSiblings) {
                        xRightSide = Math.Max(retVal.xNext, xRightSide);
                    }
                    // A panel with several children is stretched to span them: width = right edge
                    // − insertion X. Example: insertion 0 and children ending at 20 give width 20.
                    // If ResizeDevice made no change (zero DME_Width or same value), the graphic
                    // is instead centered between the insertion X and xNext.
                    if (downstreamPanels.Count > 1) {
                        if (hasSiblings) {
                            xRightSide = retVal.xNext;
                        }
                        if (!ResizeDevice(fiOneLine, xRightSide - pInsertion.X, 0, viewOneLine)) {
                            fiOneLine.Move(new XYZ((retVal.xNext + pInsertion.X) * 0.5 - bbLabeledFI.Center().X, 0, 0), true);
                        }
                    }
                    else {
                        // With one child or none, the graphic is centered over the span, which
                        // reaches out to the inherited right edge when there are no siblings.
                        // Example: insertion X 0, usedNext 8 and box center 2 give a move of 2.
                        double usedNext = retVal.xNext;
                        if (!hasSiblings) {
                            usedNext = Math.Max(usedNext, xRightSide);
                        }
                        fiOneLine.Move(new XYZ((usedNext + pInsertion.X) * 0.5 - bbLabeledFI.Center().X, 0, 0), true);
                    }
                }
                // TryAdd keeps the first mapping if the same graphic is reached twice.
                DownstreamPanelsDictionary.TryAdd(fiOneLine.Id.GetIntValue(), retVal.DownstreamPanels);
            }
            retVal.success = !IsCanceled;
            return retVal;
        }

        /// <summary>
        /// Recursive riser placement. Children go in a column to the right of their parent: X
        /// starts at the parent's right edge plus one feeder offset per child plus one, and Y moves
        /// by the model elevation difference times RiserVerticalScale. Each new non-root graphic is
        /// slid right past any OverlapBoxes entry it hits. On the way back, the union of the
        /// subtree's boxes is added to OverlapBoxes.
        /// </summary>
        public static GenerateRiserReturn InsertDevicesRiser(View viewOneLine, FamilyInstance fiPanelModel, XYZ pInsertion, BoundingBoxXYZ boxUpstream, double xRightSide, bool hasSiblings, int currentLevel, ref bool bDisplayError) {
            UpdateProgressBar("Inserting devices on riser. . .");
            GenerateRiserReturn retVal = new GenerateRiserReturn();
            if (IsCanceled) {
                retVal.success = false;
                return retVal;
            }
            Document doc = viewOneLine.Document;

            List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(fiPanelModel, (DistributionEquipment.SortOrder)settings.CircuitSortOrder, true);
            FamilyInstance fiOneLine = InsertDevice(fiPanelModel, pInsertion, downstreamPanels.Count, viewOneLine, false, out bool alreadyInserted, ref bDisplayError);
            retVal.fiOneLine = fiOneLine;
            // Only newly created graphics join PanelInsertionOrder; reused ones are just removed
            // from the snapshot.
            if (alreadyInserted) {
                DevicesAlreadyInserted.Remove(fiOneLine.Id.GetIntValue());
            }
            else if (fiOneLine != null) {
                PanelInsertionOrder.Add(fiOneLine);
            }
            if (fiOneLine != null) {
                BoundingBoxXYZ bbLabeledFI = fiOneLine.BoundingBoxNotNull(viewOneLine);

                if (!alreadyInserted) {
                    DevicesInserted.Add(fiOneLine.Id);
                    DeviceLevel.Add(new Tuple<FamilyInstance, int>(fiOneLine, currentLevel));
                    // Aligns the box's top-left with pInsertion, as in the one-line pass.
                    fiOneLine.Move(new XYZ(pInsertion.X - bbLabeledFI.Min.X, pInsertion.Y - bbLabeledFI.Max.Y, 0), true);

                    // The bus is resized right after placement and before the box is measured, so
                    // the final size is what gets reserved.
                    AdjustPanelBus(fiOneLine, downstreamPanels, viewOneLine);

                    bbLabeledFI = fiOneLine.BoundingBoxWithLabels(viewOneLine, false);

                    // Non-root graphics move to the column X; FindEmptySpace may then push the box
                    // further right. It returns false only on cancel.
                    if (currentLevel != 0) {
                        fiOneLine.Move(new XYZ(xRightSide - bbLabeledFI.Min.X, 0, 0), true);
                        bbLabeledFI = fiOneLine.BoundingBoxWithLabels(viewOneLine, false);
                        pInsertion = new XYZ(xRightSide, pInsertion.Y, pInsertion.Z);
                        if (!FindEmptySpace(ref bbLabeledFI, out bool boxMoved, settings.FeederOffset * 2)) {
                            retVal.success = false;
                            return retVal;
                        }
                        if (boxMoved) {
                            // pInsertion.X was set to the column X above, so the difference is
                            // exactly how far FindEmptySpace moved the box.
                            fiOneLine.Move(new XYZ(bbLabeledFI.Min.X - pInsertion.X, 0, 0), true);
                        }
                    }
                }
                // The recorded box grows through DMUtil.Union to cover each child's subtree box,
                // so the parent's entry covers its whole branch.
                retVal.box = bbLabeledFI;

                // Example: right edge 20, two children and offset 0.3 put the child column at 20 +
                // 0.9 = 20.9, leaving room for one vertical feeder per child.
                double downstreamXRightSide = bbLabeledFI.Max.X + settings.FeederOffset * (downstreamPanels.Count + 1);
                // Elevations are measured from this panel. Example: parent Z 0, child Z 12 and
                // scale 0.4 put the child 4.8 higher.
                double offset = fiPanelModel.InsertionPoint().Z * settings.RiserVerticalScale;
                foreach (FamilyInstance fi in downstreamPanels) {
                    if (!PanelsSeen.Contains(fi.Id.GetIntValue())) {
                        PanelsSeen.Add(fi.Id.GetIntValue());
                    }
                    GenerateRiserReturn nextReturn = InsertDevicesRiser(viewOneLine, fi, new XYZ(pInsertion.X, pInsertion.Y + fi.InsertionPoint().Z * settings.RiserVerticalScale - offset, 0), bbLabeledFI, downstreamXRightSide, false, currentLevel + 1, ref bDisplayError);
                    retVal.DownstreamPanels.AddRange(nextReturn.DownstreamPanels);
                    if (retVal.box != null && nextReturn.box != null) {
                        DMUtil.Union(retVal.box, nextReturn.box);
                    }

                    if (IsCanceled || !nextReturn.success) {
                        retVal.success = false;
                        return retVal;
                    }
                }
                // The subtree box is added after the children, so later siblings and later roots
                // avoid the whole branch.
                AddOverlapBox(retVal.box);
            }
            retVal.success = !IsCanceled;
            return retVal;
        }

        /// <summary>
        /// Slides the box right, keeping its width and Y, past every OverlapBoxes entry it
        /// overlaps, leaving an offset gap. Because the box moves during the scan, later entries
        /// are tested against the moved position. The early break at the first entry whose left
        /// edge is past the box skips nothing only if the list is ordered left to right. Example:
        /// box 5..7 hit by 4..6 with offset 0.6 becomes 6.6..8.6. Returns false only on cancel.
        /// </summary>
        private static bool FindEmptySpace(ref BoundingBoxXYZ box, out bool boxMoved, double offset) {
            boxMoved = false;
            double neededWidth = box.Width();
            foreach (BoundingBoxXYZ curBox in OverlapBoxes) {
                if (IsCanceled) {
                    return false;
                }
                if (curBox.Min.X > box.Max.X) {
                    break;
                }
                if (curBox.Max.X < box.Min.X) {
                    continue;
                }
                if (curBox.Overlaps(box)) {
                    boxMoved = true;
                    box.Min = new XYZ(curBox.Max.X + offset, box.Min.Y, box.Min.Z);
                    box.Max = new XYZ(box.Min.X + neededWidth, box.Max.Y, box.Max.Z);
                }
            }
            return true;
        }

        /// <summary>
        /// Thin wrapper that forwards to OneLineDiagram.InsertEndOfLineGraphicImpl.
        /// </summary>
        public static FamilyInstance InsertEndOfLineGraphic(ElectricalSystem circuit, XYZ pInsertion, View viewOneLine, out bool alreadyInserted, ref bool bDisplayError) {
            return OneLineDiagram.InsertEndOfLineGraphicImpl(circuit, pInsertion, viewOneLine, out alreadyInserted, ref bDisplayError);
        }

        /// <summary>
        /// Returns the view's existing graphic for the panel if there is one and sets
        /// alreadyInserted; with updateGraphic false it is returned untouched, which is how both
        /// callers here use it. Otherwise the family and type come from settings and the downstream
        /// count. If none is configured, an existing graphic only gets data transferred, or the
        /// panel is logged as skipped and null is returned. A new graphic is placed at pInsertion,
        /// then initialised and filled with panel data in one transaction.
        /// </summary>
        public static FamilyInstance InsertDevice(FamilyInstance fiPanelModel, XYZ pInsertion, int downstreamDevices, View viewOneLine, bool updateGraphic, out bool alreadyInserted, ref bool bDisplayError) {
            Document doc = fiPanelModel.Document;
            string sGraphic = "";
            string sType = "";
            FamilyInstance fiRet = OneLineDiagram.DeviceFromModel(fiPanelModel, viewOneLine.Id);
            if (fiRet != null) {
                alreadyInserted = true;
                if (!updateGraphic) {
                    return fiRet;
                }
            }
            else {
                alreadyInserted = false;
            }
            DistributionEquipment.GetOneLineGraphicType(fiPanelModel, downstreamDevices, settings.FamilySettings, out sGraphic, out sType);
            // An empty family or type name means no graphic is configured for this equipment.
            if (sGraphic == "" || sType == "") {
                if (alreadyInserted && fiRet != null) {
                    using (Transaction trans = new Transaction(doc, "Transferred data")) {
                        trans.Start();
                        OneLineDiagram.TransferData(fiPanelModel, fiRet, true);
                        trans.Commit();
                    }
                    return fiRet;
                }
                // Logged for the family-type error report; the caller gets null and skips the
                // panel's subtree.
                OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddSkippedDevice(fiPanelModel, sGraphic, sType);
                return null;
            }
            if (alreadyInserted) {
                // A reused graphic is switched to the configured family and type before its data
                // is refreshed.
                OneLineDiagram.UpdateGraphicFamily(fiRet, sGraphic, sType);
                using (Transaction trans = new Transaction(doc, "Transferred data")) {
                    // transactionStarted is handed back to CommitIfStarted so the commit matches
                    // what StartIfModifiable did.
                    bool transactionStarted = trans.StartIfModifiable(doc);
                    OneLineDiagram.TransferData(fiPanelModel, fiRet, true);
                    trans.CommitIfStarted(doc, transactionStarted);
                }
                return fiRet;
            }

            // When type errors are being fixed and logged, interactive display is turned off for
            // this and every later insertion in the run.
            if (OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError) {
                bDisplayError = false;
            }
            fiRet = OneLineDiagram.InsertGraphicFamilyAtPoint(sGraphic, sType, pInsertion, viewOneLine, ref bDisplayError);

            // Both null and invalid results count as failed insertions and are logged as skipped.
            if (fiRet == null || !fiRet.IsValidObject) {
                OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddSkippedDevice(fiPanelModel, sGraphic, sType);

                return null;
            }

            using (Transaction trans = new Transaction(doc, "Transferred data")) {
                bool transactionStarted = trans.StartIfModifiable(doc);
                // Only panels get their panel and feeder parameters refreshed before data is
                // copied to the graphic.
                if (DistributionEquipment.IsPanel(fiPanelModel)) {
                    DistributionEquipment.UpdatePanelAndFeederParameters(fiPanelModel);
                }
                OneLineDiagram.InitOneLineInstance(fiRet, fiPanelModel, -1, sGraphic, false);
                OneLineDiagram.TransferData(fiPanelModel, fiRet, true);
                trans.CommitIfStarted(doc, transactionStarted);
            }

            return fiRet;
        }

        /// <summary>
        /// Sets DME_Width and/or DME_Height when both the current and requested values are nonzero
        /// and differ; passing 0 leaves that dimension alone. After a resize the graphic is moved
        /// so its top-left corner returns to where it was, and every tag head goes back to its
        /// recorded position. Each parameter is written in its own transaction. Returns whether any
        /// parameter changed.
        /// </summary>
        public static bool ResizeDevice(FamilyInstance fiOneLine, double newWidth, double newHeight, View viewOneLine) {
            Document doc = fiOneLine.Document;
            List<Tuple<IndependentTag, XYZ>> labelList = new List<Tuple<IndependentTag, XYZ>>();
            // Tag head positions are recorded before any change so they can be restored
            // afterwards.
            foreach (ElementId id in fiOneLine.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) {
                if (doc.GetElement(id) is IndependentTag label) {
                    labelList.Add(new Tuple<IndependentTag, XYZ>(label, label.TagHeadPosition));
                }
            }
            BoundingBoxXYZ bbBeforeResize = fiOneLine.BoundingBoxNotNull(viewOneLine);
            // The top-left corner (Min.X, Max.Y) is the anchor that stays fixed through the
            // resize.
            XYZ bbBRCorner = new XYZ(bbBeforeResize.Min.X, bbBeforeResize.Max.Y, 0);
            bool resizePerformed = false;
            double width = DMUtil.GetParamDouble(fiOneLine, "DME_Width");
            // A zero current width or zero request skips the width change.
            if (width != 0 && newWidth != 0) {
                if (width != newWidth) {
                    using (Transaction trans = new Transaction(doc, "Resize")) {
                        trans.Start();
                        DMUtil.SetParam(fiOneLine, "DME_Width", newWidth);
                        trans.Commit();
                    }
                    resizePerformed = true;
                }
            }
            double height = DMUtil.GetParamDouble(fiOneLine, "DME_Height");
            if (height != 0 && newHeight != 0) {
                if (height != newHeight) {
                    using (Transaction trans = new Transaction(doc, "Resize")) {
                        trans.Start();
                        DMUtil.SetParam(fiOneLine, "DME_Height", newHeight);
                        trans.Commit();
                    }
                    resizePerformed = true;
                }
            }
            if (resizePerformed) {
                BoundingBoxXYZ bbAfterResize = fiOneLine.BoundingBoxNotNull(viewOneLine);
                XYZ bbARCorner = new XYZ(bbAfterResize.Min.X, bbAfterResize.Max.Y, 0);

                // Example: top-left at (0, 10) before and (−1, 11) after the resize moves the
                // graphic by (1, −1).
                fiOneLine.Move(bbARCorner, bbBRCorner, true);
                using (Transaction trans = new Transaction(doc, "Resize")) {
                    trans.Start();
                    foreach (Tuple<IndependentTag, XYZ> label in labelList) {
                        IndependentTag curLabel = label.Item1;
                        XYZ curPoint = label.Item2;
                        XYZ curTagHead = curLabel.TagHeadPosition;
                        XYZ movedPoint = curPoint;
                        // Only tags whose head actually moved are written back.
                        if (!DMUtil.Eq(curTagHead, movedPoint)) {
                            curLabel.TagHeadPosition = movedPoint;
                        }
                    }
                    trans.Commit();
                }
            }
            return resizePerformed;
        }

        /// <summary>
        /// Turns per-level maximum heights into running row offsets: row n's top lies below the
        /// root insertion by the sum of height plus spacing of rows 0 to n − 1. Each created device
        /// is then moved so its box is centered vertically in its row. Example: heights {0: 2, 1:
        /// 3} with spacing 1.5 give offsets {0: 0, 1: 3.5, 2: 8}. A level-1 device 2 high with
        /// insertion Y 0 gets its top at 0 − 3.5 − (3 − 2)/2 = −4.
        /// </summary>
        public static bool AdjustVerticalSpacing(View viewOneLine, XYZ pInsertion) {
            UpdateProgressBar("Inserting devices on one-line. . .");
            Document doc = viewOneLine.Document;
            Dictionary<int, double> newLevelHeight = new Dictionary<int, double>();
            newLevelHeight.Add(0, 0);
            int curLevel = 0;
            double runningHeight = 0;
            // The loop also stores one offset past the last level; it is harmless because no
            // device has that level.
            while (LevelHeight.ContainsKey(curLevel)) {
                runningHeight += LevelHeight[curLevel] + settings.OneLineVerticalSpacing;
                ++curLevel;
                newLevelHeight.Add(curLevel, runningHeight);
                if (IsCanceled) {
                    return false;
                }
            }
            foreach (Tuple<FamilyInstance, int> tup in DeviceLevel) {
                double curHeight = 0;
                if (newLevelHeight.TryGetValue(tup.Item2, out curHeight)) {
                    FamilyInstance fi = tup.Item1;
                    BoundingBoxXYZ bb = fi.BoundingBoxWithLabels(viewOneLine);
                    fi.Move(new XYZ(0, pInsertion.Y - curHeight - bb.Max.Y - (LevelHeight[tup.Item2] - bb.Height()) * 0.5, 0), true);
                }
                if (IsCanceled) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the snapshot of detail-component family instances owned by the view, keyed by
        /// integer id. Invalid elements are skipped. Returns false only on cancel.
        /// </summary>
        public static bool GetInsertedDevices(View viewOneLine) {
            UpdateProgressBar("Preparing current " + OneLineDiagram.ViewLabelName + " diagram. . .");
            DevicesAlreadyInserted = new Dictionary<int, FamilyInstance>();
            FilteredElementCollector fec = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            fec.OfCategory(BuiltInCategory.OST_DetailComponents);
            fec.OfClass(typeof(FamilyInstance));
            fec.OwnedByView(viewOneLine.Id);
            foreach (Element element in fec) {
                UpdateProgressBar("Preparing current " + OneLineDiagram.ViewLabelName + " diagram. . .");
                if (element is FamilyInstance fi) {
                    if (fi.IsValidObject) {
                        DevicesAlreadyInserted.Add(fi.Id.GetIntValue(), fi);
                    }
                }
                if (IsCanceled) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Boxes, including labels, of every graphic still in the snapshot, sorted with
        /// BoundingBoxComparer. A null snapshot gives an empty list and success. In the one-line
        /// pass it runs after placement, so reused graphics are already gone from the list.
        /// </summary>
        public static bool PrepForOverlaps(View viewOneLine, out List<BoundingBoxXYZ> boxes) {
            UpdateProgressBar("Preparing current " + OneLineDiagram.ViewLabelName + " diagram. . .");
            boxes = new List<BoundingBoxXYZ>();
            if (DevicesAlreadyInserted == null) {
                return true;
            }
            foreach (KeyValuePair<int, FamilyInstance> kvp in DevicesAlreadyInserted) {
                UpdateProgressBar("Preparing current " + OneLineDiagram.ViewLabelName + " diagram. . .");
                FamilyInstance fi = kvp.Value;
                boxes.Add(fi.BoundingBoxWithLabels(viewOneLine));

                if (IsCanceled) {
                    return false;
                }
            }
            boxes.Sort(new OneLineDiagram.BoundingBoxComparer());
            return true;
        }

        /// <summary>
        /// Ordered insert: the box goes before the first entry it compares less than or equal to,
        /// otherwise it is appended. This keeps the comparer order FindEmptySpace depends on.
        /// Linear in the list length.
        /// </summary>
        public static bool AddOverlapBox(BoundingBoxXYZ box) {
            for (int i = 0; i < OverlapBoxes.Count; ++i) {
                if (IsCanceled) {
                    return false;
                }
                if (OneLineDiagram.BoundingBoxComparer.OverlapCompare(box, OverlapBoxes[i]) <= 0) {
                    OverlapBoxes.Insert(i, box);
                    return true;
                }
            }
            OverlapBoxes.Add(box);
            return true;
        }

        /// <summary>
        /// For each newly placed one-line graphic, finds old-graphic boxes that share its X range
        /// and overlap it vertically. It pushes the graphic, and its whole subtree from
        /// DownstreamPanelsDictionary, below the lowest such obstacle's bottom plus two feeder
        /// offsets. After each push the candidate is tested again from the first box until nothing
        /// overlaps. Returns true unless cancelled.
        /// </summary>
        public static bool CheckForOverlaps(View viewOneLine, List<BoundingBoxXYZ> boxes) {
            UpdateProgressBar("Checking for overlaps. . .");
            foreach (Tuple<FamilyInstance, int> fiLevel in DeviceLevel) {
                UpdateProgressBar("Checking for overlaps. . .");
                FamilyInstance fi = fiLevel.Item1;
                if (fi != null && fi.IsValidObject) {
                    BoundingBoxXYZ origBox = fi.BoundingBoxWithLabels(viewOneLine);
                    // The copy is the moving candidate; origBox keeps the starting position for
                    // the final move distance.
                    BoundingBoxXYZ compareBox = origBox.Copy();
                    // originalYMin holds the box's top edge, and newYMin tracks where the
                    // candidate's top is moved to.
                    double originalYMin = origBox.Max.Y;
                    double newYMin = originalYMin;
                    double curHeight = origBox.Height();
                    bool rerun = true;
                    while (rerun) {
                        rerun = false;
                        foreach (BoundingBoxXYZ curBox in boxes) {
                            // Stops at the first obstacle starting right of the candidate, relying
                            // on the list's left-to-right sort.
                            if (curBox.Min.X > compareBox.Max.X) {
                                break;
                            }
                            if (curBox.Max.X < compareBox.Min.X) {
                                continue;
                            }
                            // The three tests are: the obstacle contains the candidate's bottom,
                            // contains its top, or sits strictly inside it. Edges that only touch
                            // count as clear.
                            if ((curBox.Min.Y < compareBox.Min.Y && compareBox.Min.Y < curBox.Max.Y) ||
                                (curBox.Min.Y < compareBox.Max.Y && compareBox.Max.Y < curBox.Max.Y) ||
                                (compareBox.Min.Y < curBox.Min.Y && compareBox.Max.Y > curBox.Max.Y)) {
                                // The top drops to the lowest obstacle bottom seen so far; the
                                // candidate is rebuilt with the same height under it and the scan
                                // restarts.
                                newYMin = Math.Min(newYMin, curBox.Min.Y);
                                if (newYMin != origBox.Max.Y) {
                                    compareBox.Max = new XYZ(origBox.Max.X, newYMin, 0);
                                    compareBox.Min = new XYZ(origBox.Min.X, newYMin - curHeight, 0);
                                    rerun = true;
                                    break;
                                }
                            }
                            if (IsCanceled) {
                                return false;
                            }
                        }
                    }
                    // Example: top 10, obstacle bottom 6 and offset 0.3 give a new top of 6 − 0.6
                    // = 5.4, a move of −4.6 applied to the graphic and each of its descendants.
                    if (newYMin != origBox.Max.Y) {
                        newYMin -= settings.FeederOffset * 2;
                        using (Transaction trans = new Transaction(fi.Document)) {
                            trans.Start("Moving");
                            fi.Move(new XYZ(0, newYMin - origBox.Max.Y, 0), false);
                            if (DownstreamPanelsDictionary.TryGetValue(fi.Id.GetIntValue(), out List<FamilyInstance> downstreamPanels)) {
                                foreach (FamilyInstance fi2 in downstreamPanels) {
                                    UpdateProgressBar("Checking for overlaps. . .");
                                    fi2.Move(new XYZ(0, newYMin - origBox.Max.Y, 0), false);
                                }
                            }
                            trans.Commit();
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Connects one-line feeders around fiModel in two phases. First it walks upstream: for
        /// each feeder, if the supplying equipment can show on the one-line, that feeder is drawn
        /// from its graphic to this one. If not, the walk continues up through that equipment's own
        /// feeders while keeping the original feeder as the one drawn, so the line passes hidden
        /// equipment. Second, for each downstream panel it draws the feeder from this panel, then
        /// recurses into every child.
        /// </summary>
        public static bool InsertFeedersOneLine(View viewOneLine, FamilyInstance fiModel, List<BoundingBoxXYZ> boxes) {
            UpdateProgressBar("Inserting feeders on one-line. . .");
            Document doc = viewOneLine.Document;
            FamilyInstance tempTargetFI = OneLineDiagram.DeviceFromModel(fiModel, viewOneLine.Id);
            if (tempTargetFI == null || !tempTargetFI.IsValidObject) {
                // Without a graphic for this panel there is nothing to connect, and the children
                // are not visited either.
                return !IsCanceled;
            }
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fiModel);
            List<Tuple<ElectricalSystem, ElectricalSystem>> electricalSystems = new List<Tuple<ElectricalSystem, ElectricalSystem>>();
            // Each pair is (feeder to draw, feeder currently being traced); both start as the
            // panel's own feeders.
            electricalSystems = feeders.Select(x => new Tuple<ElectricalSystem, ElectricalSystem>(x, x)).ToList();
            List<int> basePanelsInserted = new List<int>();
            while (electricalSystems.Count > 0) {
                UpdateProgressBar("Inserting feeders on one-line. . .");
                Tuple<ElectricalSystem, ElectricalSystem> upstreamPair = electricalSystems.ElementAt(0);
                electricalSystems.RemoveAt(0);

                if (upstreamPair.Item1 == null || upstreamPair.Item2 == null) {
                    continue;
                }
                FamilyInstance fiThisModel = upstreamPair.Item2.BaseEquipment;
                if (fiThisModel == null) {
                    continue;
                }
                // Each upstream equipment is visited once per call, which also ends loops in the
                // supply chain.
                if (basePanelsInserted.Contains(fiThisModel.Id.GetIntValue())) {
                    continue;
                }
                basePanelsInserted.Add(fiThisModel.Id.GetIntValue());
                if (DistributionEquipment.CanPanelDisplayOnSingleLine(fiThisModel)) {
                    FamilyInstance fiTargetFI = OneLineDiagram.DeviceFromModel(fiThisModel, viewOneLine.Id);
                    if (fiTargetFI != null) {
                        Tuple<int, int, int> curTrip = new Tuple<int, int, int>(fiTargetFI.Id.GetIntValue(), tempTargetFI.Id.GetIntValue(), upstreamPair.Item1.Id.GetIntValue());
                        // Already drawn from the other end.
                        if (FeedersInserted.Contains(curTrip)) {
                            continue;
                        }
                        // Drawn only if at least one end was created in this run.
                        if (DevicesInserted.Contains(fiTargetFI.Id) || DevicesInserted.Contains(tempTargetFI.Id)) {
                            OneLineDiagram.InsertFeeder(fiTargetFI, tempTargetFI, false, upstreamPair.Item1, false, false, false, viewOneLine, boxes);
                            FeedersInserted.Add(curTrip);
                        }
                    }
                }
                else {
                    // Hidden equipment: its supply feeders are queued while the feeder that
                    // reaches fiModel is kept as the one to draw.
                    electricalSystems.AddRange(DistributionEquipment.FindFeeders(fiThisModel).Select(x => new Tuple<ElectricalSystem, ElectricalSystem>(upstreamPair.Item1, x)).ToList());
                }
                if (IsCanceled) {
                    return false;
                }
            }

            List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(fiModel, DistributionEquipment.SortOrder.none, true);
            if (downstreamPanels != null) {
                foreach (FamilyInstance fi in downstreamPanels) {
                    foreach (ElectricalSystem curfeeder in DistributionEquipment.FindFeeders(fi)) {
                        // Only the feeder whose source is this panel counts; the break stops at
                        // the first match even when the child has no graphic.
                        if (curfeeder.BaseEquipment.Id == fiModel.Id) {
                            FamilyInstance fiTargetFI = OneLineDiagram.DeviceFromModel(fi, viewOneLine.Id);
                            if (fiTargetFI != null) {
                                Tuple<int, int, int> curTrip = new Tuple<int, int, int>(tempTargetFI.Id.GetIntValue(), fiTargetFI.Id.GetIntValue(), curfeeder.Id.GetIntValue());
                                if (FeedersInserted.Contains(curTrip)) {
                                    continue;
                                }
                                if (DevicesInserted.Contains(tempTargetFI.Id) || DevicesInserted.Contains(fiTargetFI.Id)) {
                                    OneLineDiagram.InsertFeeder(tempTargetFI, fiTargetFI, false, curfeeder, false, false, false, viewOneLine, boxes);
                                    FeedersInserted.Add(curTrip);
                                }
                            }
                            break;
                        }
                        if (IsCanceled) {
                            return false;
                        }
                    }
                }
                // Recursion runs after all direct feeders are drawn, so each subtree is handled in
                // turn.
                foreach (FamilyInstance fi in downstreamPanels) {
                    InsertFeedersOneLine(viewOneLine, fi, boxes);
                }
            }
            return !IsCanceled;
        }

        /// <summary>
        /// Riser counterpart of the upstream walk in InsertFeedersOneLine. It decides visibility
        /// from the panel info flag bDisplayOneLine, collects equipment boxes only when a feeder is
        /// actually drawn, and tells InsertFeeder whether the supplying graphic lies wholly below
        /// this panel.
        /// </summary>
        public static bool InsertUpstreamFeedersRiser(View viewOneLine, FamilyInstance fiModel) {
            FamilyInstance tempTargetFI = OneLineDiagram.DeviceFromModel(fiModel, viewOneLine.Id);
            if (tempTargetFI == null) {
                return !IsCanceled;
            }
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fiModel);
            List<Tuple<ElectricalSystem, ElectricalSystem>> electricalSystems = new List<Tuple<ElectricalSystem, ElectricalSystem>>();
            electricalSystems = feeders.Select(x => new Tuple<ElectricalSystem, ElectricalSystem>(x, x)).ToList();
            List<int> basePanelsInserted = new List<int>();
            List<BoundingBoxXYZ> boxes = null;
            while (electricalSystems.Count > 0) {
                UpdateProgressBar("Inserting feeders on riser. . .");
                Tuple<ElectricalSystem, ElectricalSystem> upstreamPair = electricalSystems.ElementAt(0);
                electricalSystems.RemoveAt(0);

                if (upstreamPair.Item1 == null || upstreamPair.Item2 == null) {
                    continue;
                }
                FamilyInstance fiThisModel = upstreamPair.Item2.BaseEquipment;
                if (fiThisModel == null) {
                    continue;
                }
                if (basePanelsInserted.Contains(fiThisModel.Id.GetIntValue())) {
                    continue;
                }
                basePanelsInserted.Add(fiThisModel.Id.GetIntValue());

                DMElementInfo importantData = ElementInfo.GetPanelInfo(fiThisModel);
                bool displayInOneLine = importantData.GetBool("bDisplayOneLine");

                if (displayInOneLine) {
                    FamilyInstance fiTargetFI = OneLineDiagram.DeviceFromModel(fiThisModel, viewOneLine.Id);
                    if (fiTargetFI != null) {
                        Tuple<int, int, int> curTrip = new Tuple<int, int, int>(fiTargetFI.Id.GetIntValue(), tempTargetFI.Id.GetIntValue(), upstreamPair.Item1.Id.GetIntValue());
                        if (FeedersInserted.Contains(curTrip)) {
                            continue;
                        }
                        if (DevicesInserted.Contains(fiTargetFI.Id) || DevicesInserted.Contains(tempTargetFI.Id)) {
                            if (boxes == null) {
                                // Equipment boxes are collected once, on the first feeder that
                                // needs them.
                                boxes = OneLineDiagram.FindEquipmentDetailItems(viewOneLine);
                            }
                            BoundingBoxXYZ lowerFI = fiTargetFI.BoundingBoxNotNull(viewOneLine);
                            BoundingBoxXYZ upperFI = tempTargetFI.BoundingBoxNotNull(viewOneLine);
                            bool sliceAbove = false;
                            {
                                // The supplying graphic's top below this graphic's bottom means
                                // the feeder comes up from beneath.
                                if (lowerFI.Max.Y < upperFI.Min.Y) {
                                    sliceAbove = true;
                                }
                            }
                            OneLineDiagram.InsertFeeder(fiTargetFI, tempTargetFI, false, upstreamPair.Item1, true, sliceAbove, false, viewOneLine, boxes);
                            FeedersInserted.Add(curTrip);
                        }
                    }
                }
                else {
                    electricalSystems.AddRange(DistributionEquipment.FindFeeders(fiThisModel).Select(x => new Tuple<ElectricalSystem, ElectricalSystem>(upstreamPair.Item1, x)).ToList());
                }
                if (IsCanceled) {
                    return false;
                }
            }
            return !IsCanceled;
        }

        /// <summary>
        /// Draws feeders from this riser panel to each downstream panel, then tidies them. It
        /// collects each child's graphic, feeder, box, entry side and default end point, and probes
        /// which face this panel's feeder leaves from (down, up or sideways). It groups the
        /// children into horizontal bands, inserts feeders in a set order per orientation, then
        /// spaces horizontal runs and vertical drops one feeder offset apart. It pushes OCP
        /// segments apart so labels do not collide, grows the bus, collapses needless jogs, adds
        /// feeder id segments and recurses into the children.
        /// </summary>
        public static bool InsertFeedersRiser(View viewOneLine, FamilyInstance fiModel, OneLineDiagram.Caches cache) {
            UpdateProgressBar("Inserting feeders on riser. . .");
            Document doc = viewOneLine.Document;
            FamilyInstance tempTargetFI = OneLineDiagram.DeviceFromModel(fiModel, viewOneLine.Id);
            if (tempTargetFI == null) {
                return !IsCanceled;
            }

            List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(fiModel, DistributionEquipment.SortOrder.none, true);
            if (downstreamPanels != null) {
                BoundingBoxXYZ upperFI = tempTargetFI.BoundingBoxNotNull(viewOneLine);
                List<RiserPanelInfo> allDownstreamPanels = new List<RiserPanelInfo>();
                foreach (FamilyInstance fi in downstreamPanels) {
                    foreach (ElectricalSystem curfeeder in DistributionEquipment.FindFeeders(fi)) {
                        if (curfeeder.BaseEquipment.Id == fiModel.Id) {
                            FamilyInstance fiTargetFI = OneLineDiagram.DeviceFromModel(fi, viewOneLine.Id);
                            if (fiTargetFI != null) {
                                // The default end point is used later to order panels by X, and
                                // the direction string says which side the feeder enters from.
                                XYZ curInsertion = OneLineDiagram.GetDefaultFeederEnd(fiTargetFI, curfeeder, out FamilyInstance curLine, out int dirChange, out string diretionFromUpperPanel);
                                allDownstreamPanels.Add(new RiserPanelInfo(fiTargetFI, curfeeder, fiTargetFI.BoundingBoxWithLabels(_view, false), diretionFromUpperPanel, curInsertion));
                            }
                            break;
                        }
                        if (IsCanceled) {
                            return false;
                        }
                    }
                }
                string connectionNeededDown = "";
                // Probes this panel's feeder start toward a point ten offsets right of its
                // top-right corner; the connection kind returned names the face the feeder leaves
                // from.
                OneLineDiagram.GetDefaultFeederStart(tempTargetFI, null, null, upperFI.Max + new XYZ(settings.FeederOffset * 10, 0, 0), viewOneLine, false, true, false, out connectionNeededDown);
                bool straightDown = connectionNeededDown == OneLineDiagram.Connection_ToBelowCentered || connectionNeededDown == OneLineDiagram.Connection_ToBelowLeft || connectionNeededDown == OneLineDiagram.Connection_ToBelowRight || connectionNeededDown == OneLineDiagram.Connection_ToBelowFromSegment;
                bool straightUp = connectionNeededDown == OneLineDiagram.Connection_ToAboveCentered || connectionNeededDown == OneLineDiagram.Connection_ToAboveLeft || connectionNeededDown == OneLineDiagram.Connection_ToAboveRight || connectionNeededDown == OneLineDiagram.Connection_ToAboveFromSegment;
                bool straightIn = connectionNeededDown == OneLineDiagram.Connection_ToLeftCentered || connectionNeededDown == OneLineDiagram.Connection_ToLeftDown || connectionNeededDown == OneLineDiagram.Connection_ToLeftUp || connectionNeededDown == OneLineDiagram.Connection_ToRightCentered || connectionNeededDown == OneLineDiagram.Connection_ToRightDown || connectionNeededDown == OneLineDiagram.Connection_ToRightUp || connectionNeededDown == OneLineDiagram.Connection_ToLeftFromSegment || connectionNeededDown == OneLineDiagram.Connection_ToRightFromSegment;
                // A panel that feeds upward when probed to the right is probed again toward a
                // point left of its bottom-left; if that gives a downward connection, both the
                // downward and upward passes run.
                if (straightUp) {
                    OneLineDiagram.GetDefaultFeederStart(tempTargetFI, null, null, upperFI.Min - new XYZ(settings.FeederOffset * 10, 0, 0), viewOneLine, false, true, false, out connectionNeededDown);
                    straightDown = connectionNeededDown == OneLineDiagram.Connection_ToBelowCentered || connectionNeededDown == OneLineDiagram.Connection_ToBelowLeft || connectionNeededDown == OneLineDiagram.Connection_ToBelowRight || connectionNeededDown == OneLineDiagram.Connection_ToBelowFromSegment;

                }
                // Children are grouped into bands by overlapping Y range, ordered bottom to top.
                List<RiserSlice> slices = CreateRiserSlices(allDownstreamPanels);
                List<OneLineDiagram.InsertFeederIdSegmentInfo> feederIdInfoList = new List<OneLineDiagram.InsertFeederIdSegmentInfo>();
                List<OneLineDiagram.FeederOCPSegmentInfo> feederOCPInfoList = new List<OneLineDiagram.FeederOCPSegmentInfo>();
                List<OneLineDiagram.FeederOCPSegmentInfo> feederOCPInfoList2 = new List<OneLineDiagram.FeederOCPSegmentInfo>();
                Dictionary<int, FamilyInstance> downstreamPairs = new Dictionary<int, FamilyInstance>();
                List<List<FamilyInstance>> allElementSegments = new List<List<FamilyInstance>>();
                FamilySymbol fsFeederLine = OneLineDiagram.LoadDefaultFeederSegmentGraphic(doc, true);
                // Without the default feeder line family nothing is drawn, and the children are
                // not recursed into.
                if (fsFeederLine == null) {
                    return true;
                }
                List<BoundingBoxXYZ> allInsertedBoxes = new List<BoundingBoxXYZ>();
                // Downward pass. Each band is first classed as above when it reaches higher than
                // the panel bottom minus one offset per bottom or side feeder plus one. Example:
                // panel bottom 10, two bottom feeders and one side feeder, offset 0.3 give a
                // threshold of 8.8, so a band whose top is 9 counts as above.
                if (straightDown) {
                    foreach (RiserSlice curSlice in slices) {
                        List<RiserPanelInfo> topList = new List<RiserPanelInfo>();
                        List<RiserPanelInfo> bottomList = new List<RiserPanelInfo>();
                        curSlice.sliceAbove = curSlice.yMax > upperFI.Min.Y - (curSlice.panelListFromBottom.Count + curSlice.panelListFromSide.Count + 1) * settings.FeederOffset;
                        if (straightUp) {
                            curSlice.sliceBelow = curSlice.yMin < upperFI.Max.Y + (curSlice.panelListFromBottom.Count + curSlice.panelListFromSide.Count + 1) * settings.FeederOffset;
                        }
                        curSlice.firstFromLeft = GetFirstFromLeft(curSlice);
                        // For a band above, top-fed panels plus the leftmost side panel are routed
                        // as the top group and the rest merged by X as the bottom group. Otherwise
                        // side panels join the top group, unless only the upward pass applies and
                        // the band is not below.
                        if (curSlice.sliceAbove) {
                            if (!straightUp) {
                                topList = new List<RiserPanelInfo>(curSlice.panelListFromTop);
                                if (curSlice.firstFromLeft != null) {
                                    topList.Insert(0, curSlice.panelListFromSide[0]);
                                    curSlice.panelListFromSide.RemoveAt(0);
                                }
                                bottomList = mergeSliceLists(curSlice.panelListFromBottom, curSlice.panelListFromSide);
                            }
                        }
                        else if (curSlice.sliceBelow || !straightUp) {
                            topList = mergeSliceLists(curSlice.panelListFromTop, curSlice.panelListFromSide);
                            bottomList = new List<RiserPanelInfo>(curSlice.panelListFromBottom);
                        }
                        else {
                            bottomList = new List<RiserPanelInfo>(curSlice.panelListFromBottom);
                        }
                        // Bottom feeders are inserted from the highest X down, then the recorded
                        // list is flipped back to ascending X.
                        bottomList.Reverse();
                        foreach (RiserPanelInfo info in bottomList) {
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, true, false, false, viewOneLine, allInsertedBoxes, feederIdInfoList);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromBelowList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                allElementSegments.Add(feederReturn.segments);
                                // Each feeder's first segment is recorded as its OCP segment.
                                // downstreamPairs maps that segment's id to the segment after it
                                // so later moves can reconnect the two; a single-segment feeder
                                // has its entry dropped.
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                        curSlice.feederSegmentFromBelowList.Reverse();
                        // Top feeders follow the same order and recording as the bottom ones.
                        foreach (RiserPanelInfo info in topList) {
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, true, false, false, viewOneLine, allInsertedBoxes, feederIdInfoList);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromAboveList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                allElementSegments.Add(feederReturn.segments);
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                        curSlice.feederSegmentFromAboveList.Reverse();
                    }
                    // Layout runs from the highest band down, so horizontal runs step downward
                    // across bands.
                    slices.Reverse();
                    // Y of the next horizontal run, carried across bands; xAbove and xBelow are
                    // the next drop columns, starting at the panel's right edge.
                    double? yValue = null;
                    bool firstSlice = true;
                    double xAbove = upperFI.Max.X;
                    double xBelow = upperFI.Max.X;
                    foreach (RiserSlice curSlice in slices) {
                        XYZ p0, p1, p2, p3;
                        if (curSlice.feederSegmentFromAboveList.Count > 0) {
                            Tuple<FamilyInstance, List<FamilyInstance>> firstInfo = curSlice.feederSegmentFromAboveList[0];
                            List<FamilyInstance> firstSegments = firstInfo.Item2;
                            if (firstSegments.Count >= 2) {
                                FamilyInstance firstHorizontal = firstSegments[1];
                                if (!OneLineDiagram.IsSegmentVertical(firstHorizontal) && OneLineDiagram.GetFeederPoints(firstHorizontal, out p0, out p1)) {
                                    if (!yValue.HasValue) {
                                        yValue = p0.Y;
                                    }
                                    // In the first band, the first feeder's horizontal run stays
                                    // where it is and sets the starting Y. It is taken out so the
                                    // loop moves only the others, then put back. A first band with
                                    // only one feeder just records its Y.
                                    if (curSlice.feederSegmentFromAboveList.Count > 1 || !firstSlice) {
                                        if (firstSlice) {
                                            curSlice.feederSegmentFromAboveList.RemoveAt(0);
                                        }
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count < 2) {
                                                    continue;
                                                }
                                                FamilyInstance horizontal = segments[1];
                                                if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p2, out p3)) {
                                                    // Each further run sits one offset lower. Example:
                                                    // start Y 10 and offset 0.3 give 9.7, 9.4 and so on.
                                                    yValue -= settings.FeederOffset;
                                                    // A run with a following segment moves to the new Y.
                                                    // The first segment is trimmed to meet it, and the
                                                    // next segment's start is moved to the run's new end
                                                    // while its far point stays.
                                                    if (segments.Count > 2) {
                                                        XYZ newStart = new XYZ(p2.X, yValue.Value, p2.Z);
                                                        XYZ newEnd = new XYZ(p3.X, yValue.Value, p3.Z);
                                                        horizontal.Move(p2, newStart, false);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        FamilyInstance nextSegment = segments[2];
                                                        if (OneLineDiagram.GetFeederPoints(nextSegment, out p0, out p1)) {
                                                            nextSegment.Move(p0, newEnd, false);
                                                            OneLineDiagram.SetSegmentLength(nextSegment, newEnd.DistanceTo(p1), trans);
                                                        }
                                                    }
                                                    else if (p3.Y > yValue) {
                                                        XYZ jogStart = new XYZ((p2.X + p3.X) * 0.5, yValue.Value, p3.Z);
                                                        XYZ jogEnd = new XYZ(jogStart.X, p3.Y, p3.Z);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            XYZ firstEnd = new XYZ(p1.X, yValue.Value, p1.Z);
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(firstEnd), trans);
                                                            horizontal.Move(p2, jogEnd, false);
                                                            OneLineDiagram.SetSegmentLength(horizontal, jogEnd.DistanceTo(p3), trans);
                                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, firstEnd, jogStart, fsFeederLine, trans);
                                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, jogStart, jogEnd, fsFeederLine, trans);
                                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                            OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                            segments.Insert(1, newLine1);
                                                            segments.Insert(2, newLine2);
                                                            // The OCP segment is now followed by the first new
                                                            // line, so its pairing is updated.
                                                            downstreamPairs.Replace(firstSegment.Id.GetIntValue(), newLine1);
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                        if (firstSlice) {
                                            curSlice.feederSegmentFromAboveList.Insert(0, firstInfo);
                                        }
                                    }
                                    else {
                                        yValue = p0.Y;
                                    }
                                }
                            }
                            // Vertical drops: when the first feeder's third segment is vertical,
                            // each feeder with at least five segments has that drop moved to a
                            // column stepping right by one offset, and its neighbours are trimmed
                            // or moved to meet it. Example: right edge 20 and offset 0.3 give
                            // columns 20.3, 20.6 and so on.
                            if (curSlice.feederSegmentFromAboveList.Count > 0) {
                                firstInfo = curSlice.feederSegmentFromAboveList[0];
                                firstSegments = firstInfo.Item2;
                                if (firstSegments.Count >= 4) {
                                    FamilyInstance firstVertical = firstSegments[2];
                                    if (OneLineDiagram.IsSegmentVertical(firstVertical) && OneLineDiagram.GetFeederPoints(firstVertical, out p0, out p1)) {
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count >= 5) {
                                                    FamilyInstance vertical = segments[2];
                                                    if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                                        xAbove += settings.FeederOffset;
                                                        XYZ newStart = new XYZ(xAbove, p0.Y, p0.Z);
                                                        XYZ newEnd = new XYZ(xAbove, p1.Y, p1.Z);
                                                        vertical.Move(p0, newStart, false);
                                                        FamilyInstance beforeSegment = segments[1];
                                                        if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (segments.Count >= 4) {
                                                            FamilyInstance afterSegment = segments[3];
                                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                afterSegment.Move(p0, newEnd, false);
                                                                OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                    // Final horizontal runs near the downstream panels: in
                                    // reversed order, the first feeder with at least five segments
                                    // sets yLast. Each other feeder with at least as many segments
                                    // has its second-to-last segment raised one more offset, so
                                    // the last runs are staggered. If the first entry is too short
                                    // it is dropped, and if fewer than two entries remain nothing
                                    // is staggered.
                                    if (curSlice.feederSegmentFromAboveList.Count > 1) {
                                        curSlice.feederSegmentFromAboveList.Reverse();
                                        firstInfo = curSlice.feederSegmentFromAboveList[0];
                                        firstSegments = firstInfo.Item2;
                                        if (firstSegments.Count < 5) {
                                            curSlice.feederSegmentFromAboveList.RemoveAt(0);
                                            if (curSlice.feederSegmentFromAboveList.Count > 1) {
                                                firstInfo = curSlice.feederSegmentFromAboveList[0];
                                                firstSegments = firstInfo.Item2;
                                            }
                                            else {
                                                firstInfo = null;
                                                firstSegments = null;
                                            }
                                        }
                                        if (firstSegments != null && firstSegments.Count >= 5) {
                                            FamilyInstance lastHorizontal = firstSegments[firstSegments.Count - 2];
                                            if (!OneLineDiagram.IsSegmentVertical(lastHorizontal) && OneLineDiagram.GetFeederPoints(lastHorizontal, out p0, out p1)) {
                                                double yLast = p0.Y;
                                                curSlice.feederSegmentFromAboveList.RemoveAt(0);
                                                using (Transaction trans = new Transaction(doc)) {
                                                    trans.Start("trans");
                                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                        List<FamilyInstance> segments = curInfo.Item2;
                                                        if (segments.Count >= 5 && segments.Count >= firstSegments.Count) {
                                                            FamilyInstance horizontal = segments[firstSegments.Count - 2];
                                                            if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1)) {
                                                                yLast += settings.FeederOffset;
                                                                XYZ newStart = new XYZ(p0.X, yLast, p0.Z);
                                                                XYZ newEnd = new XYZ(p1.X, yLast, p1.Z);
                                                                horizontal.Move(p0, newStart, false);
                                                                FamilyInstance beforeSegment = segments[firstSegments.Count - 3];
                                                                if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                                    OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                                }
                                                                FamilyInstance afterSegment = segments[firstSegments.Count - 1];
                                                                if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                    afterSegment.Move(p0, newEnd, false);
                                                                    OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    trans.Commit();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Below-side runs are spaced only when the band has more than one feeder
                        // in total. The start Y is one offset above the first run if no Y is
                        // carried over or the band is not above.
                        if (curSlice.feederSegmentFromBelowList.Count > 0) {
                            if (curSlice.feederSegmentFromBelowList.Count + curSlice.feederSegmentFromAboveList.Count > 1) {
                                List<FamilyInstance> firstSegments = curSlice.feederSegmentFromBelowList[0].Item2;
                                if (firstSegments.Count >= 2) {
                                    FamilyInstance firstHorizontal = firstSegments[1];
                                    if (!OneLineDiagram.IsSegmentVertical(firstHorizontal) && OneLineDiagram.GetFeederPoints(firstHorizontal, out p0, out p1)) {
                                        if (!yValue.HasValue || !curSlice.sliceAbove) {
                                            yValue = p0.Y + settings.FeederOffset;
                                        }
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count > 2) {
                                                    FamilyInstance horizontal = segments[1];
                                                    XYZ next0 = XYZ.Zero;
                                                    XYZ next1 = XYZ.Zero;
                                                    FamilyInstance nextSegment = segments[2];
                                                    if (!OneLineDiagram.GetFeederPoints(nextSegment, out next0, out next1)) {
                                                        nextSegment = null;
                                                    }
                                                    // Each run moves to the lowest of the current Y, the
                                                    // following segment's far end, and the bottoms of
                                                    // the band's panel boxes that lie left of the
                                                    // feeder's last segment (MinYOffset), then one
                                                    // offset below that.
                                                    if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1) && OneLineDiagram.GetFeederPoints(segments.Last(), out p2, out p3)) {
                                                        if (nextSegment != null) {
                                                            yValue = Math.Min(yValue.Value, next1.Y);
                                                        }
                                                        yValue = curSlice.MinYOffset(yValue.Value, p2.X) - settings.FeederOffset;
                                                        XYZ newStart = new XYZ(p0.X, yValue.Value, p0.Z);
                                                        XYZ newEnd = new XYZ(p1.X, yValue.Value, p1.Z);
                                                        horizontal.Move(p0, newStart, false);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (nextSegment != null) {
                                                            nextSegment.Move(next0, newEnd, false);
                                                            // The following segment's start moves to the run's
                                                            // end while SetSegmentEnd keeps its far point.
                                                            OneLineDiagram.SetSegmentEnd(nextSegment, next1, trans);
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                }
                            }
                            // Below-side vertical drops step right from xBelow, like the drops
                            // above.
                            if (curSlice.feederSegmentFromBelowList.Count > 0) {
                                List<FamilyInstance> firstSegments = curSlice.feederSegmentFromBelowList[0].Item2;
                                if (firstSegments.Count >= 5) {
                                    FamilyInstance firstVertical = firstSegments[2];
                                    if (OneLineDiagram.IsSegmentVertical(firstVertical) && OneLineDiagram.GetFeederPoints(firstVertical, out p0, out p1)) {
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count >= 3) {
                                                    FamilyInstance vertical = segments[2];
                                                    if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                                        xBelow += settings.FeederOffset;
                                                        XYZ newStart = new XYZ(xBelow, p0.Y, p0.Z);
                                                        XYZ newEnd = new XYZ(xBelow, p1.Y, p1.Z);
                                                        vertical.Move(p0, newStart, false);
                                                        FamilyInstance beforeSegment = segments[1];
                                                        if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (segments.Count >= 4) {
                                                            FamilyInstance afterSegment = segments[3];
                                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                afterSegment.Move(p0, newEnd, false);
                                                                OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                    // Below-side final runs are staggered upward, as for the top
                                    // group.
                                    if (curSlice.feederSegmentFromBelowList.Count > 1) {
                                        curSlice.feederSegmentFromBelowList.Reverse();
                                        firstSegments = curSlice.feederSegmentFromBelowList[0].Item2;
                                        if (firstSegments.Count >= 5) {
                                            FamilyInstance lastHorizontal = firstSegments[firstSegments.Count - 2];
                                            if (!OneLineDiagram.IsSegmentVertical(lastHorizontal) && OneLineDiagram.GetFeederPoints(lastHorizontal, out p0, out p1)) {
                                                double yLast = p0.Y;
                                                curSlice.feederSegmentFromBelowList.RemoveAt(0);
                                                using (Transaction trans = new Transaction(doc)) {
                                                    trans.Start("trans");
                                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                        List<FamilyInstance> segments = curInfo.Item2;
                                                        if (segments.Count >= 5 && segments.Count >= firstSegments.Count) {
                                                            FamilyInstance horizontal = segments[firstSegments.Count - 2];
                                                            if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1)) {
                                                                yLast += settings.FeederOffset;
                                                                XYZ newStart = new XYZ(p0.X, yLast, p0.Z);
                                                                XYZ newEnd = new XYZ(p1.X, yLast, p1.Z);
                                                                horizontal.Move(p0, newStart, false);
                                                                FamilyInstance beforeSegment = segments[firstSegments.Count - 3];
                                                                if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                                    OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                                }
                                                                FamilyInstance afterSegment = segments[firstSegments.Count - 1];
                                                                if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                    afterSegment.Move(p0, newEnd, false);
                                                                    OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    trans.Commit();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Only the first band keeps its first run in place.
                        firstSlice = false;
                    }
                }
                // Upward pass, the mirror of the downward one for feeders leaving the top:
                // insertion order and stepping directions are flipped (plus one offset instead of
                // minus, MaxYOffset instead of MinYOffset). When both passes run, the downward OCP
                // records move to feederOCPInfoList2 so each direction's OCP segments are spaced
                // on their own, and each band's feeder lists are cleared.
                if (straightUp) {
                    if (straightDown) {
                        feederOCPInfoList2 = new List<OneLineDiagram.FeederOCPSegmentInfo>(feederOCPInfoList);
                        feederOCPInfoList = new List<OneLineDiagram.FeederOCPSegmentInfo>();
                    }


                    slices.Reverse();
                    foreach (RiserSlice curSlice in slices) {
                        List<RiserPanelInfo> topList = new List<RiserPanelInfo>();
                        List<RiserPanelInfo> bottomList = new List<RiserPanelInfo>();
                        if (!straightDown) {
                            // Band classes are computed here only when the downward pass did not
                            // already do it.
                            curSlice.sliceBelow = curSlice.yMin < upperFI.Max.Y + (curSlice.panelListFromBottom.Count + curSlice.panelListFromSide.Count + 1) * settings.FeederOffset;
                            curSlice.firstFromLeft = GetFirstFromLeft(curSlice);

                        }
                        else {
                            curSlice.feederSegmentFromAboveList = new List<Tuple<FamilyInstance, List<FamilyInstance>>>();
                            curSlice.feederSegmentFromBelowList = new List<Tuple<FamilyInstance, List<FamilyInstance>>>();
                        }
                        // A band below the panel routes bottom-fed panels and the leftmost side
                        // panel as the bottom group; the rest merge into the top group.
                        if (curSlice.sliceBelow) {
                            bottomList = new List<RiserPanelInfo>(curSlice.panelListFromBottom);
                            if (curSlice.firstFromLeft != null) {
                                bottomList.Insert(0, curSlice.panelListFromSide[0]);
                                curSlice.panelListFromSide.RemoveAt(0);
                            }
                            topList = mergeSliceLists(curSlice.panelListFromTop, curSlice.panelListFromSide);
                        }
                        else if (curSlice.sliceAbove || !straightDown) {
                            bottomList = mergeSliceLists(curSlice.panelListFromBottom, curSlice.panelListFromSide);
                            topList = new List<RiserPanelInfo>(curSlice.panelListFromTop);
                        }
                        else {
                            topList = mergeSliceLists(curSlice.panelListFromTop, curSlice.panelListFromSide);
                        }
                        topList.Reverse();
                        foreach (RiserPanelInfo info in topList) {
                            // The sixth argument is true here, where the downward pass passed
                            // false.
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, true, true, false, viewOneLine, allInsertedBoxes, feederIdInfoList);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromAboveList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                allElementSegments.Add(feederReturn.segments);
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                        curSlice.feederSegmentFromAboveList.Reverse();
                        foreach (RiserPanelInfo info in bottomList) {
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, true, true, false, viewOneLine, allInsertedBoxes, feederIdInfoList);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromBelowList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                allElementSegments.Add(feederReturn.segments);
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                        curSlice.feederSegmentFromBelowList.Reverse();
                    }
                    // When this pass runs alone, the reversals leave the bands ordered bottom to
                    // top, so runs step upward.
                    slices.Reverse();
                    double? yValue = null;
                    bool firstSlice = true;
                    double xAbove = upperFI.Max.X;
                    double xBelow = upperFI.Max.X;
                    foreach (RiserSlice curSlice in slices) {
                        XYZ p0, p1, p2, p3;
                        if (curSlice.feederSegmentFromBelowList.Count > 0) {
                            Tuple<FamilyInstance, List<FamilyInstance>> firstInfo = curSlice.feederSegmentFromBelowList[0];
                            List<FamilyInstance> firstSegments = firstInfo.Item2;
                            if (firstSegments.Count >= 2) {
                                FamilyInstance firstHorizontal = firstSegments[1];
                                if (!OneLineDiagram.IsSegmentVertical(firstHorizontal) && OneLineDiagram.GetFeederPoints(firstHorizontal, out p0, out p1)) {
                                    if (!yValue.HasValue) {
                                        yValue = p0.Y;
                                    }
                                    if (curSlice.feederSegmentFromBelowList.Count > 1 || !firstSlice) {
                                        if (firstSlice) {
                                            curSlice.feederSegmentFromBelowList.RemoveAt(0);
                                        }
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count < 2) {
                                                    continue;
                                                }
                                                FamilyInstance horizontal = segments[1];
                                                if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p2, out p3)) {
                                                    // Runs step one offset higher per feeder.
                                                    yValue += settings.FeederOffset;
                                                    if (segments.Count > 2) {
                                                        XYZ newStart = new XYZ(p2.X, yValue.Value, p2.Z);
                                                        XYZ newEnd = new XYZ(p3.X, yValue.Value, p3.Z);
                                                        horizontal.Move(p2, newStart, false);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        FamilyInstance nextSegment = segments[2];
                                                        if (OneLineDiagram.GetFeederPoints(nextSegment, out p0, out p1)) {
                                                            nextSegment.Move(p0, newEnd, false);
                                                            OneLineDiagram.SetSegmentLength(nextSegment, newEnd.DistanceTo(p1), trans);
                                                        }
                                                    }
                                                    else if (p3.Y < yValue) {
                                                        XYZ jogStart = new XYZ((p2.X + p3.X) * 0.5, yValue.Value, p3.Z);
                                                        XYZ jogEnd = new XYZ(jogStart.X, p3.Y, p3.Z);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            XYZ firstEnd = new XYZ(p1.X, yValue.Value, p1.Z);
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(firstEnd), trans);
                                                            horizontal.Move(p2, jogEnd, false);
                                                            OneLineDiagram.SetSegmentLength(horizontal, jogEnd.DistanceTo(p3), trans);
                                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, firstEnd, jogStart, fsFeederLine, trans);
                                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, jogStart, jogEnd, fsFeederLine, trans);
                                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                            OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                            segments.Insert(1, newLine1);
                                                            segments.Insert(2, newLine2);
                                                            downstreamPairs.Replace(firstSegment.Id.GetIntValue(), newLine1);
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                        if (firstSlice) {
                                            curSlice.feederSegmentFromBelowList.Insert(0, firstInfo);
                                        }
                                    }
                                    else {
                                        yValue = p0.Y;
                                    }
                                }
                            }
                            if (curSlice.feederSegmentFromBelowList.Count > 0) {
                                firstInfo = curSlice.feederSegmentFromBelowList[0];
                                firstSegments = firstInfo.Item2;
                                if (firstSegments.Count >= 4) {
                                    FamilyInstance firstVertical = firstSegments[2];
                                    if (OneLineDiagram.IsSegmentVertical(firstVertical) && OneLineDiagram.GetFeederPoints(firstVertical, out p0, out p1)) {
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count >= 5) {
                                                    FamilyInstance vertical = segments[2];
                                                    if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                                        xBelow += settings.FeederOffset;
                                                        XYZ newStart = new XYZ(xBelow, p0.Y, p0.Z);
                                                        XYZ newEnd = new XYZ(xBelow, p1.Y, p1.Z);
                                                        vertical.Move(p0, newStart, false);
                                                        FamilyInstance beforeSegment = segments[1];
                                                        if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (segments.Count >= 4) {
                                                            FamilyInstance afterSegment = segments[3];
                                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                afterSegment.Move(p0, newEnd, false);
                                                                OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                    if (curSlice.feederSegmentFromBelowList.Count > 1) {
                                        curSlice.feederSegmentFromBelowList.Reverse();
                                        firstInfo = curSlice.feederSegmentFromBelowList[0];
                                        firstSegments = firstInfo.Item2;
                                        if (firstSegments.Count < 5) {
                                            curSlice.feederSegmentFromBelowList.RemoveAt(0);
                                            if (curSlice.feederSegmentFromBelowList.Count > 1) {
                                                firstInfo = curSlice.feederSegmentFromBelowList[0];
                                                firstSegments = firstInfo.Item2;
                                            }
                                            else {
                                                firstInfo = null;
                                                firstSegments = null;
                                            }
                                        }
                                        if (firstSegments != null && firstSegments.Count >= 5) {
                                            FamilyInstance lastHorizontal = firstSegments[firstSegments.Count - 2];
                                            if (!OneLineDiagram.IsSegmentVertical(lastHorizontal) && OneLineDiagram.GetFeederPoints(lastHorizontal, out p0, out p1)) {
                                                double yLast = p0.Y;
                                                curSlice.feederSegmentFromBelowList.RemoveAt(0);
                                                using (Transaction trans = new Transaction(doc)) {
                                                    trans.Start("trans");
                                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                                        List<FamilyInstance> segments = curInfo.Item2;
                                                        if (segments.Count >= 5 && segments.Count >= firstSegments.Count) {
                                                            FamilyInstance horizontal = segments[firstSegments.Count - 2];
                                                            if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1)) {
                                                                yLast -= settings.FeederOffset;
                                                                XYZ newStart = new XYZ(p0.X, yLast, p0.Z);
                                                                XYZ newEnd = new XYZ(p1.X, yLast, p1.Z);
                                                                horizontal.Move(p0, newStart, false);
                                                                FamilyInstance beforeSegment = segments[firstSegments.Count - 3];
                                                                if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                                    OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                                }
                                                                FamilyInstance afterSegment = segments[firstSegments.Count - 1];
                                                                if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                    afterSegment.Move(p0, newEnd, false);
                                                                    OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    trans.Commit();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (curSlice.feederSegmentFromAboveList.Count > 0) {
                            if (curSlice.feederSegmentFromAboveList.Count + curSlice.feederSegmentFromBelowList.Count > 1) {
                                List<FamilyInstance> firstSegments = curSlice.feederSegmentFromAboveList[0].Item2;
                                if (firstSegments.Count >= 2) {
                                    FamilyInstance firstHorizontal = firstSegments[1];
                                    if (!OneLineDiagram.IsSegmentVertical(firstHorizontal) && OneLineDiagram.GetFeederPoints(firstHorizontal, out p0, out p1)) {
                                        // The start Y is one offset below the first run when no Y
                                        // is carried over or the band is not below.
                                        if (!yValue.HasValue || !curSlice.sliceBelow) {
                                            yValue = p0.Y - settings.FeederOffset;
                                        }
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count > 2) {
                                                    FamilyInstance horizontal = segments[1];
                                                    XYZ next0 = XYZ.Zero;
                                                    XYZ next1 = XYZ.Zero;
                                                    FamilyInstance nextSegment = segments[2];
                                                    if (!OneLineDiagram.GetFeederPoints(nextSegment, out next0, out next1)) {
                                                        nextSegment = null;
                                                    }
                                                    if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1) && OneLineDiagram.GetFeederPoints(segments.Last(), out p2, out p3)) {
                                                        if (nextSegment != null) {
                                                            yValue = Math.Max(yValue.Value, next1.Y);
                                                        }
                                                        // Each run rises above the tops of panel boxes left
                                                        // of the feeder's last segment, plus one offset.
                                                        yValue = curSlice.MaxYOffset(yValue.Value, p2.X) + settings.FeederOffset;
                                                        XYZ newStart = new XYZ(p0.X, yValue.Value, p0.Z);
                                                        XYZ newEnd = new XYZ(p1.X, yValue.Value, p1.Z);
                                                        horizontal.Move(p0, newStart, false);
                                                        FamilyInstance firstSegment = segments[0];
                                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(firstSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (nextSegment != null) {
                                                            nextSegment.Move(next0, newEnd, false);
                                                            OneLineDiagram.SetSegmentEnd(nextSegment, next1, trans);
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                }
                            }
                            if (curSlice.feederSegmentFromAboveList.Count > 0) {
                                List<FamilyInstance> firstSegments = curSlice.feederSegmentFromAboveList[0].Item2;
                                if (firstSegments.Count >= 5) {
                                    FamilyInstance firstVertical = firstSegments[2];
                                    if (OneLineDiagram.IsSegmentVertical(firstVertical) && OneLineDiagram.GetFeederPoints(firstVertical, out p0, out p1)) {
                                        using (Transaction trans = new Transaction(doc)) {
                                            trans.Start("trans");
                                            foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                List<FamilyInstance> segments = curInfo.Item2;
                                                if (segments.Count >= 3) {
                                                    FamilyInstance vertical = segments[2];
                                                    if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                                        // Upper drops step right from xAbove.
                                                        xAbove += settings.FeederOffset;
                                                        XYZ newStart = new XYZ(xAbove, p0.Y, p0.Z);
                                                        XYZ newEnd = new XYZ(xAbove, p1.Y, p1.Z);
                                                        vertical.Move(p0, newStart, false);
                                                        FamilyInstance beforeSegment = segments[1];
                                                        if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                            OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                        }
                                                        if (segments.Count >= 4) {
                                                            FamilyInstance afterSegment = segments[3];
                                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                afterSegment.Move(p0, newEnd, false);
                                                                OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            trans.Commit();
                                        }
                                    }
                                    if (curSlice.feederSegmentFromAboveList.Count > 1) {
                                        curSlice.feederSegmentFromAboveList.Reverse();
                                        firstSegments = curSlice.feederSegmentFromAboveList[0].Item2;
                                        if (firstSegments.Count >= 5) {
                                            FamilyInstance lastHorizontal = firstSegments[firstSegments.Count - 2];
                                            if (!OneLineDiagram.IsSegmentVertical(lastHorizontal) && OneLineDiagram.GetFeederPoints(lastHorizontal, out p0, out p1)) {
                                                double yLast = p0.Y;
                                                curSlice.feederSegmentFromAboveList.RemoveAt(0);
                                                using (Transaction trans = new Transaction(doc)) {
                                                    trans.Start("trans");
                                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                                        List<FamilyInstance> segments = curInfo.Item2;
                                                        if (segments.Count >= 5 && segments.Count >= firstSegments.Count) {
                                                            FamilyInstance horizontal = segments[firstSegments.Count - 2];
                                                            if (!OneLineDiagram.IsSegmentVertical(horizontal) && OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1)) {
                                                                // Upper final runs are staggered downward.
                                                                yLast -= settings.FeederOffset;
                                                                XYZ newStart = new XYZ(p0.X, yLast, p0.Z);
                                                                XYZ newEnd = new XYZ(p1.X, yLast, p1.Z);
                                                                horizontal.Move(p0, newStart, false);
                                                                FamilyInstance beforeSegment = segments[firstSegments.Count - 3];
                                                                if (OneLineDiagram.GetFeederPoints(beforeSegment, out p0, out p1)) {
                                                                    OneLineDiagram.SetSegmentLength(beforeSegment, p0.DistanceTo(newStart), trans);
                                                                }
                                                                FamilyInstance afterSegment = segments[firstSegments.Count - 1];
                                                                if (OneLineDiagram.GetFeederPoints(afterSegment, out p0, out p1)) {
                                                                    afterSegment.Move(p0, newEnd, false);
                                                                    OneLineDiagram.SetSegmentLength(afterSegment, newEnd.DistanceTo(p1), trans);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    trans.Commit();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        firstSlice = false;
                    }
                }
                // Sideways pass. Each band is classed as above (entirely above the panel top),
                // below (entirely below its bottom) or level. Feeders are inserted with a running
                // start point one offset below the previous feeder's first segment, so the side
                // exits stack downward. Vertical runs then get columns between xNear (right edge
                // plus one offset, stepping right) and xFar (right edge plus one offset per
                // counted feeder, stepping left).
                if (straightIn) {
                    slices.Reverse();
                    foreach (RiserSlice curSlice in slices) {
                        List<RiserPanelInfo> topList = new List<RiserPanelInfo>();
                        List<RiserPanelInfo> bottomList = new List<RiserPanelInfo>();
                        curSlice.firstFromLeft = GetFirstFromLeft(curSlice);
                        curSlice.sliceAbove = false;
                        curSlice.sliceBelow = false;
                        if (curSlice.yMin > upperFI.Max.Y) {
                            curSlice.sliceAbove = true;
                            topList = curSlice.panelListFromTop;
                            if (curSlice.firstFromLeft != null) {
                                topList.Insert(0, curSlice.panelListFromSide[0]);
                                curSlice.panelListFromSide.RemoveAt(0);
                            }
                            bottomList = mergeSliceLists(curSlice.panelListFromBottom, curSlice.panelListFromSide);
                        }
                        else {
                            if (curSlice.yMax < upperFI.Min.Y) {
                                curSlice.sliceBelow = true;
                            }
                            bottomList = curSlice.panelListFromBottom;
                            if (curSlice.firstFromLeft != null) {
                                bottomList.Insert(0, curSlice.panelListFromSide[0]);
                                curSlice.panelListFromSide.RemoveAt(0);
                            }
                            topList = mergeSliceLists(curSlice.panelListFromTop, curSlice.panelListFromSide);
                        }
                        topList.Reverse();
                        XYZ nextStart = null;
                        foreach (RiserPanelInfo info in topList) {
                            // nextStart is null for the first feeder, so InsertFeeder picks its
                            // own start.
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, nextStart, null, true, false, true, viewOneLine, allInsertedBoxes, feederIdInfoList, null, false, null);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromAboveList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                FamilyInstance firstSegment = feederReturn.segments[0];
                                // The next feeder leaves one offset below this feeder's first
                                // segment.
                                nextStart = new XYZ(firstSegment.InsertionPoint().X, firstSegment.InsertionPoint().Y - settings.FeederOffset, firstSegment.InsertionPoint().Z);
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                        foreach (RiserPanelInfo info in bottomList) {
                            OneLineDiagram.InsertFeederReturn feederReturn = OneLineDiagram.InsertFeeder(tempTargetFI, info.panelOneLine, false, info.feeder, nextStart, null, true, false, true, viewOneLine, allInsertedBoxes, feederIdInfoList, null, false, null);
                            if (feederReturn.segments != null) {
                                curSlice.feederSegmentFromBelowList.Add(new Tuple<FamilyInstance, List<FamilyInstance>>(info.panelOneLine, feederReturn.segments));
                                FamilyInstance firstSegment = feederReturn.segments[0];
                                nextStart = new XYZ(firstSegment.InsertionPoint().X, firstSegment.InsertionPoint().Y - settings.FeederOffset, firstSegment.InsertionPoint().Z);
                                feederOCPInfoList.Add(new OneLineDiagram.FeederOCPSegmentInfo(feederReturn.segments[0], null, feederReturn.ocpLabel));
                                if (feederReturn.segments.Count > 1) {
                                    downstreamPairs.Replace(feederReturn.segments[0].Id.GetIntValue(), feederReturn.segments[1]);
                                }
                                else {
                                    downstreamPairs.Remove(feederReturn.segments[0].Id.GetIntValue());
                                }
                            }
                        }
                    }
                    slices.Reverse();
                    // sideCount is the number of columns reserved: every feeder of bands above,
                    // plus the top and side feeders of level bands.
                    int sideCount = 0;
                    foreach (RiserSlice curSlice in slices) {
                        if (curSlice.sliceAbove) {
                            sideCount += curSlice.panelListFromBottom.Count + curSlice.panelListFromSide.Count + curSlice.panelListFromTop.Count;
                        }
                        if (!curSlice.sliceAbove && !curSlice.sliceBelow) {
                            sideCount += curSlice.panelListFromTop.Count + curSlice.panelListFromSide.Count;
                        }
                    }
                    // Example: right edge 20, offset 0.3 and sideCount 4 give xNear 20.3 and xFar
                    // 21.2.
                    double xNear = upperFI.Max.X + settings.FeederOffset;
                    double xFar = upperFI.Max.X + settings.FeederOffset * sideCount;
                    foreach (RiserSlice curSlice in slices) {
                        XYZ p0, p1, p2, p3, p4, p5, intersect;
                        double xCurrent = xNear;
                        // Bands above start at the outer column, others at the inner one.
                        if (curSlice.sliceAbove) {
                            xCurrent = xFar;
                        }
                        if (curSlice.feederSegmentFromBelowList.Count > 0) {
                            curSlice.feederSegmentFromBelowList.Reverse();
                            double? yBelow = null;
                            using (Transaction trans = new Transaction(doc)) {
                                trans.Start("trans");
                                foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                    if (curInfo.Item2.Count >= 2) {
                                        FamilyInstance firstSegment = curInfo.Item2[0];
                                        FamilyInstance lastSegment = curInfo.Item2.Last();
                                        // A feeder whose last segment is vertical (within 0.01 in
                                        // X) and whose start lies below that segment's end has its
                                        // middle segments deleted, and the first and last are
                                        // joined where their lines meet.
                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1) && OneLineDiagram.GetFeederPoints(lastSegment, out p2, out p3) && p2.X.Eq(p3.X, 0.01)) {
                                            if (p0.Y < p3.Y) {
                                                while (curInfo.Item2.Count > 2) {
                                                    doc.Delete(curInfo.Item2[1].Id);
                                                    curInfo.Item2.RemoveAt(1);
                                                }
                                                if (DMUtil.Inters(p0, p1, p2, p3, out intersect)) {
                                                    OneLineDiagram.SetSegmentEnd(firstSegment, intersect, trans);
                                                    lastSegment.Move(p2, intersect, false);
                                                    OneLineDiagram.SetSegmentEnd(lastSegment, p3, trans);
                                                }
                                            }
                                        }
                                    }
                                    // With four or more segments, the second segment is the drop:
                                    // it moves to the current column, and the first and third
                                    // segments are trimmed or moved to meet it. yBelow tracks the
                                    // highest drop end.
                                    if (curInfo.Item2.Count >= 4) {
                                        FamilyInstance vertical = curInfo.Item2[1];
                                        if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                            XYZ newStart = new XYZ(xCurrent, p0.Y, p0.Z);
                                            XYZ newEnd = new XYZ(xCurrent, p1.Y, p1.Z);
                                            vertical.Move(p0, newStart, false);
                                            FamilyInstance beforeSegment = curInfo.Item2[0];
                                            if (OneLineDiagram.GetFeederPoints(beforeSegment, out p2, out p3)) {
                                                OneLineDiagram.SetSegmentEnd(beforeSegment, newStart, trans);
                                            }
                                            FamilyInstance afterSegment = curInfo.Item2[2];
                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p2, out p3)) {
                                                afterSegment.Move(p2, newEnd, false);
                                                OneLineDiagram.SetSegmentEnd(afterSegment, p3, trans);
                                            }
                                            if (!yBelow.HasValue) {
                                                yBelow = p1.Y;
                                            }
                                            else {
                                                yBelow = Math.Max(yBelow.Value, p1.Y);
                                            }
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 3) {
                                        FamilyInstance firstSegment = curInfo.Item2[0];
                                        FamilyInstance middleSegment = curInfo.Item2[1];
                                        FamilyInstance lastSegment = curInfo.Item2[2];
                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1) && OneLineDiagram.GetFeederPoints(lastSegment, out p2, out p3)) {
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            double xLeft = bbPanel.Min.X - settings.FeederOffset;
                                            XYZ corner1 = new XYZ(xCurrent, p0.Y, p0.Z);
                                            XYZ corner2 = new XYZ(xCurrent, bbPanel.Min.Y - settings.FeederOffset, p1.Z);
                                            OneLineDiagram.SetSegmentEnd(firstSegment, corner1, trans);
                                            middleSegment.Move(p1, corner1, false);
                                            // Keeps the drop at least one offset long when the
                                            // panel bottom is close to the start height.
                                            if (corner1.DistanceTo(corner2) < settings.FeederOffset) {
                                                corner2 = new XYZ(xCurrent, p0.Y - settings.FeederOffset, p0.Z);
                                            }
                                            OneLineDiagram.SetSegmentEnd(middleSegment, corner2, trans);
                                            if (p2.X < p3.X) {
                                                if (curSlice.firstFromLeft == null || curInfo.Item1.Id != curSlice.firstFromLeft.Id) {
                                                    XYZ corner3 = new XYZ(xLeft, corner2.Y, p1.Z);
                                                    XYZ corner4 = new XYZ(xLeft, p3.Y, p3.Z);
                                                    FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                                    FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner3, corner4, fsFeederLine, trans);
                                                    List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                    OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                    curInfo.Item2.Insert(2, newLine1);
                                                    curInfo.Item2.Insert(3, newLine2);
                                                    lastSegment.Move(p2, corner4, false);
                                                    OneLineDiagram.SetSegmentEnd(lastSegment, p3, trans);
                                                }
                                                else if (DMUtil.Inters(corner1, corner2, p2, p3, out intersect)) {
                                                    OneLineDiagram.SetSegmentEnd(middleSegment, intersect, trans);
                                                    lastSegment.Move(p2, intersect, false);
                                                    OneLineDiagram.SetSegmentEnd(lastSegment, p3, trans);
                                                }
                                            }
                                            else {
                                                XYZ corner3 = new XYZ(p2.X, corner2.Y, p1.Z);
                                                FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                                FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner3, p2, fsFeederLine, trans);
                                                List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                curInfo.Item2.Insert(2, newLine1);
                                                curInfo.Item2.Insert(3, newLine2);
                                            }
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 2) {
                                        FamilyInstance firstSegment = curInfo.Item2[0];
                                        FamilyInstance secondSegment = curInfo.Item2[1];
                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p2) && OneLineDiagram.GetFeederPoints(secondSegment, out p2, out p3)) {
                                            XYZ corner1 = new XYZ(xCurrent, p0.Y, p0.Z);
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            XYZ corner2 = new XYZ(xCurrent, bbPanel.Min.Y - settings.FeederOffset, corner1.Z);
                                            if (corner1.DistanceTo(corner2) < settings.FeederOffset * 2) {
                                                corner2 = new XYZ(xCurrent, corner1.Y - settings.FeederOffset, corner1.Z);
                                            }
                                            XYZ corner3 = new XYZ(p2.X, corner2.Y, corner2.Z);
                                            OneLineDiagram.SetSegmentEnd(firstSegment, corner1, trans);
                                            secondSegment.Move(p2, corner3, false);
                                            OneLineDiagram.SetSegmentEnd(secondSegment, p3, trans);
                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner1, corner2, fsFeederLine, trans);
                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                            OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                            curInfo.Item2.Insert(1, newLine1);
                                            curInfo.Item2.Insert(2, newLine2);
                                            downstreamPairs.Replace(firstSegment.Id.GetIntValue(), newLine1);
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 1) {
                                        FamilyInstance onlySegment = curInfo.Item2[0];
                                        if (OneLineDiagram.GetFeederPoints(onlySegment, out p0, out p1)) {
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            XYZ corner3 = new XYZ(bbPanel.Min.X - settings.FeederOffset, p1.Y, p1.Z);
                                            XYZ corner2 = new XYZ(corner3.X, corner3.Y - settings.FeederOffset, corner3.Z);
                                            XYZ corner1 = new XYZ(xCurrent, corner2.Y, corner2.Z);
                                            XYZ segmentEnd = new XYZ(xCurrent, p0.Y, p0.Z);
                                            OneLineDiagram.SetSegmentEnd(onlySegment, segmentEnd, trans);
                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, segmentEnd, corner1, fsFeederLine, trans);
                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner1, corner2, fsFeederLine, trans);
                                            FamilyInstance newLine3 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                            FamilyInstance newLine4 = OneLineDiagram.InsertLine(viewOneLine, corner3, p1, fsFeederLine, trans);
                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2, newLine3, newLine4 };
                                            OneLineDiagram.InitializeLinesToMatch(newLines, onlySegment, viewOneLine);
                                            curInfo.Item2.Add(newLine1);
                                            curInfo.Item2.Add(newLine2);
                                            curInfo.Item2.Add(newLine3);
                                            curInfo.Item2.Add(newLine4);
                                            downstreamPairs.Replace(onlySegment.Id.GetIntValue(), newLine1);
                                        }
                                    }
                                    // Columns of bands above move inward from xFar; others move
                                    // outward from xNear.
                                    if (curSlice.sliceAbove) {
                                        xFar -= settings.FeederOffset;
                                        xCurrent = xFar;
                                    }
                                    else {
                                        xNear += settings.FeederOffset;
                                        xCurrent = xNear;
                                    }
                                    allElementSegments.Add(curInfo.Item2);
                                }
                                trans.Commit();
                            }
                            // Second pass over below-side feeders. Top-group panels whose left
                            // edge lies left of a feeder's end are consumed, lowering yBelow to
                            // one offset under their bottoms. A feeder whose second segment ends
                            // above yBelow is stretched down to it, with the following segments
                            // moved, and yBelow steps down one offset. The band's leftmost panel
                            // is skipped but seeds yBelow from its own bottom.
                            if (curSlice.feederSegmentFromBelowList.Count > 0) {
                                using (Transaction trans = new Transaction(doc, "trans")) {
                                    trans.Start();
                                    curSlice.feederSegmentFromBelowList.Reverse();
                                    List<Tuple<FamilyInstance, List<FamilyInstance>>> otherFeeders = new List<Tuple<FamilyInstance, List<FamilyInstance>>>(curSlice.feederSegmentFromAboveList);
                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromBelowList) {
                                        if (curInfo.Item2.Count < 3) {
                                            continue;
                                        }
                                        if (curSlice.firstFromLeft == null || curInfo.Item1.Id != curSlice.firstFromLeft.Id) {
                                            FamilyInstance horizontal = curInfo.Item2[1];
                                            FamilyInstance nextSegment = curInfo.Item2[2];
                                            if (OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1) && OneLineDiagram.GetFeederPoints(nextSegment, out p2, out p3)) {
                                                while (otherFeeders.Count > 0) {
                                                    BoundingBoxXYZ bbOther = otherFeeders[0].Item1.BoundingBoxNotNull(viewOneLine);
                                                    if (bbOther.Min.X < p3.X) {
                                                        if (!yBelow.HasValue) {
                                                            yBelow = bbOther.Min.Y - settings.FeederOffset;
                                                        }
                                                        else {
                                                            yBelow = Math.Min(yBelow.Value, bbOther.Min.Y - settings.FeederOffset);
                                                        }
                                                        otherFeeders.RemoveAt(0);
                                                    }
                                                    else {
                                                        break;
                                                    }
                                                }
                                                if (!yBelow.HasValue) {
                                                    yBelow = p1.Y - settings.FeederOffset;
                                                }
                                                else if (p1.Y > yBelow) {
                                                    XYZ newStart = new XYZ(p2.X, yBelow.Value, p2.Z);
                                                    XYZ newEnd = new XYZ(p3.X, yBelow.Value, p3.Z);
                                                    OneLineDiagram.SetSegmentEnd(horizontal, newStart, trans);
                                                    nextSegment.Move(p2, newStart, false);
                                                    if (curInfo.Item2.Count >= 4) {
                                                        FamilyInstance afterSegment = curInfo.Item2[3];
                                                        if (OneLineDiagram.GetFeederPoints(afterSegment, out p4, out p5)) {
                                                            afterSegment.Move(p4, newEnd, false);
                                                            OneLineDiagram.SetSegmentEnd(afterSegment, p5, trans);
                                                        }
                                                    }
                                                    yBelow = yBelow.Value - settings.FeederOffset;
                                                }
                                                else {
                                                    yBelow = Math.Min(yBelow.Value, p1.Y - settings.FeederOffset);
                                                }
                                            }
                                        }
                                        else if (!yBelow.HasValue) {
                                            BoundingBoxXYZ bbFirst = curSlice.firstFromLeft.BoundingBoxNotNull(viewOneLine);
                                            yBelow = bbFirst.Min.Y - settings.FeederOffset;
                                        }
                                    }
                                    trans.Commit();
                                }
                            }
                        }
                        // In level bands, the top group uses the outer columns.
                        if (!curSlice.sliceAbove && !curSlice.sliceBelow) {
                            xCurrent = xFar;
                        }
                        // Mirror of the below-side handling for top-group feeders: drops go up,
                        // runs go one offset over the panel, and yAbove tracks the lowest drop
                        // end.
                        if (curSlice.feederSegmentFromAboveList.Count > 0) {
                            curSlice.feederSegmentFromAboveList.Reverse();
                            double? yAbove = null;
                            using (Transaction trans = new Transaction(doc)) {
                                trans.Start("trans");
                                foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                    if (curInfo.Item2.Count >= 4) {
                                        FamilyInstance vertical = curInfo.Item2[1];
                                        if (OneLineDiagram.IsSegmentVertical(vertical) && OneLineDiagram.GetFeederPoints(vertical, out p0, out p1)) {
                                            XYZ newStart = new XYZ(xCurrent, p0.Y, p0.Z);
                                            XYZ newEnd = new XYZ(xCurrent, p1.Y, p1.Z);
                                            vertical.Move(p0, newStart, false);
                                            FamilyInstance beforeSegment = curInfo.Item2[0];
                                            if (OneLineDiagram.GetFeederPoints(beforeSegment, out p2, out p3)) {
                                                OneLineDiagram.SetSegmentEnd(beforeSegment, newStart, trans);
                                            }
                                            FamilyInstance afterSegment = curInfo.Item2[2];
                                            if (OneLineDiagram.GetFeederPoints(afterSegment, out p2, out p3)) {
                                                afterSegment.Move(p2, newEnd, false);
                                                OneLineDiagram.SetSegmentEnd(afterSegment, p3, trans);
                                            }
                                            if (!yAbove.HasValue) {
                                                yAbove = p1.Y;
                                            }
                                            else {
                                                yAbove = Math.Min(yAbove.Value, p1.Y);
                                            }
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 3) {
                                        FamilyInstance firstSegment = curInfo.Item2[0];
                                        FamilyInstance middleSegment = curInfo.Item2[1];
                                        FamilyInstance lastSegment = curInfo.Item2[2];
                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p1) && OneLineDiagram.GetFeederPoints(lastSegment, out p2, out p3)) {
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            double xLeft = bbPanel.Min.X - settings.FeederOffset;
                                            XYZ corner1 = new XYZ(xCurrent, p0.Y, p0.Z);
                                            XYZ corner2 = new XYZ(xCurrent, bbPanel.Max.Y + settings.FeederOffset, p1.Z);
                                            OneLineDiagram.SetSegmentEnd(firstSegment, corner1, trans);
                                            middleSegment.Move(p1, corner1, false);
                                            if (corner1.DistanceTo(corner2) < settings.FeederOffset) {
                                                corner2 = new XYZ(xCurrent, p0.Y + settings.FeederOffset, p0.Z);
                                            }
                                            OneLineDiagram.SetSegmentEnd(middleSegment, corner2, trans);
                                            if (p2.X < p3.X) {
                                                if (curSlice.firstFromLeft == null || curInfo.Item1.Id != curSlice.firstFromLeft.Id) {
                                                    XYZ corner3 = new XYZ(xLeft, corner2.Y, p1.Z);
                                                    XYZ corner4 = new XYZ(xLeft, p3.Y, p3.Z);
                                                    FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                                    FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner3, corner4, fsFeederLine, trans);
                                                    List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                    OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                    curInfo.Item2.Insert(2, newLine1);
                                                    curInfo.Item2.Insert(3, newLine2);
                                                    lastSegment.Move(p2, corner4, false);
                                                    OneLineDiagram.SetSegmentEnd(lastSegment, p3, trans);
                                                }
                                                else if (DMUtil.Inters(corner1, corner2, p2, p3, out intersect)) {
                                                    OneLineDiagram.SetSegmentEnd(middleSegment, intersect, trans);
                                                    lastSegment.Move(p2, intersect, false);
                                                    OneLineDiagram.SetSegmentEnd(lastSegment, p3, trans);
                                                }
                                            }
                                            else {
                                                XYZ corner3 = new XYZ(p2.X, corner2.Y, p1.Z);
                                                FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                                FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner3, p2, fsFeederLine, trans);
                                                List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                                OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                                curInfo.Item2.Insert(2, newLine1);
                                                curInfo.Item2.Insert(3, newLine2);
                                            }
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 2) {
                                        FamilyInstance firstSegment = curInfo.Item2[0];
                                        FamilyInstance secondSegment = curInfo.Item2[1];
                                        if (OneLineDiagram.GetFeederPoints(firstSegment, out p0, out p2) && OneLineDiagram.GetFeederPoints(secondSegment, out p2, out p3)) {
                                            XYZ corner1 = new XYZ(xCurrent, p0.Y, p0.Z);
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            XYZ corner2 = new XYZ(xCurrent, bbPanel.Max.Y + settings.FeederOffset, corner1.Z);
                                            if (corner1.DistanceTo(corner2) < settings.FeederOffset * 2) {
                                                corner2 = new XYZ(xCurrent, corner1.Y + settings.FeederOffset, corner1.Z);
                                            }
                                            XYZ corner3 = new XYZ(p2.X, corner2.Y, corner2.Z);
                                            OneLineDiagram.SetSegmentEnd(firstSegment, corner1, trans);
                                            secondSegment.Move(p2, corner3, false);
                                            OneLineDiagram.SetSegmentEnd(secondSegment, p3, trans);
                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, corner1, corner2, fsFeederLine, trans);
                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2 };
                                            OneLineDiagram.InitializeLinesToMatch(newLines, firstSegment, viewOneLine);
                                            curInfo.Item2.Insert(1, newLine1);
                                            curInfo.Item2.Insert(2, newLine2);
                                            downstreamPairs.Replace(firstSegment.Id.GetIntValue(), newLine1);
                                        }
                                    }
                                    else if (curInfo.Item2.Count == 1) {
                                        FamilyInstance onlySegment = curInfo.Item2[0];
                                        if (OneLineDiagram.GetFeederPoints(onlySegment, out p0, out p1)) {
                                            BoundingBoxXYZ bbPanel = curInfo.Item1.BoundingBoxNotNull(viewOneLine);
                                            XYZ corner3 = new XYZ(bbPanel.Min.X - settings.FeederOffset, p1.Y, p1.Z);
                                            XYZ corner2 = new XYZ(corner3.X, corner3.Y + settings.FeederOffset, corner3.Z);
                                            XYZ corner1 = new XYZ(xCurrent, corner2.Y, corner2.Z);
                                            XYZ segmentEnd = new XYZ(xCurrent, p0.Y, p0.Z);
                                            OneLineDiagram.SetSegmentEnd(onlySegment, segmentEnd, trans);
                                            FamilyInstance newLine1 = OneLineDiagram.InsertLine(viewOneLine, segmentEnd, corner1, fsFeederLine, trans);
                                            FamilyInstance newLine2 = OneLineDiagram.InsertLine(viewOneLine, corner1, corner2, fsFeederLine, trans);
                                            FamilyInstance newLine3 = OneLineDiagram.InsertLine(viewOneLine, corner2, corner3, fsFeederLine, trans);
                                            FamilyInstance newLine4 = OneLineDiagram.InsertLine(viewOneLine, corner3, p1, fsFeederLine, trans);
                                            List<FamilyInstance> newLines = new List<FamilyInstance> { newLine1, newLine2, newLine3, newLine4 };
                                            OneLineDiagram.InitializeLinesToMatch(newLines, onlySegment, viewOneLine);
                                            curInfo.Item2.Add(newLine1);
                                            curInfo.Item2.Add(newLine2);
                                            curInfo.Item2.Add(newLine3);
                                            curInfo.Item2.Add(newLine4);
                                            downstreamPairs.Replace(onlySegment.Id.GetIntValue(), newLine1);
                                        }
                                    }
                                    if (curSlice.sliceBelow) {
                                        xNear += settings.FeederOffset;
                                        xCurrent = xNear;
                                    }
                                    else {
                                        xFar -= settings.FeederOffset;
                                        xCurrent = xFar;
                                    }
                                    allElementSegments.Add(curInfo.Item2);
                                }
                                trans.Commit();
                            }
                            // Second pass over top-group feeders, mirrored: below-side panels to
                            // the left raise yAbove, and runs step upward.
                            if (curSlice.feederSegmentFromAboveList.Count > 0) {
                                using (Transaction trans = new Transaction(doc, "trans")) {
                                    trans.Start();
                                    List<Tuple<FamilyInstance, List<FamilyInstance>>> otherFeeders = new List<Tuple<FamilyInstance, List<FamilyInstance>>>(curSlice.feederSegmentFromBelowList);
                                    foreach (Tuple<FamilyInstance, List<FamilyInstance>> curInfo in curSlice.feederSegmentFromAboveList) {
                                        if (curInfo.Item2.Count < 3) {
                                            continue;
                                        }
                                        if (curSlice.firstFromLeft == null || curInfo.Item1.Id != curSlice.firstFromLeft.Id) {
                                            FamilyInstance horizontal = curInfo.Item2[1];
                                            FamilyInstance nextSegment = curInfo.Item2[2];
                                            if (OneLineDiagram.GetFeederPoints(horizontal, out p0, out p1) && OneLineDiagram.GetFeederPoints(nextSegment, out p2, out p3)) {
                                                while (otherFeeders.Count > 0) {
                                                    BoundingBoxXYZ bbOther = otherFeeders[0].Item1.BoundingBoxNotNull(viewOneLine);
                                                    if (bbOther.Min.X < p3.X) {
                                                        if (!yAbove.HasValue) {
                                                            yAbove = bbOther.Max.Y + settings.FeederOffset;
                                                        }
                                                        else {
                                                            yAbove = Math.Max(yAbove.Value, bbOther.Max.Y + settings.FeederOffset);
                                                        }
                                                        otherFeeders.RemoveAt(0);
                                                    }
                                                    else {
                                                        break;
                                                    }
                                                }
                                                if (!yAbove.HasValue) {
                                                    yAbove = p1.Y + settings.FeederOffset;
                                                }
                                                else if (p1.Y < yAbove) {
                                                    XYZ newStart = new XYZ(p2.X, yAbove.Value, p2.Z);
                                                    XYZ newEnd = new XYZ(p3.X, yAbove.Value, p3.Z);
                                                    OneLineDiagram.SetSegmentEnd(horizontal, newStart, trans);
                                                    nextSegment.Move(p2, newStart, false);
                                                    if (curInfo.Item2.Count >= 4) {
                                                        FamilyInstance afterSegment = curInfo.Item2[3];
                                                        if (OneLineDiagram.GetFeederPoints(afterSegment, out p4, out p5)) {
                                                            afterSegment.Move(p4, newEnd, false);
                                                            OneLineDiagram.SetSegmentEnd(afterSegment, p5, trans);
                                                        }
                                                    }
                                                    yAbove = yAbove.Value + settings.FeederOffset;
                                                }
                                                else {
                                                    yAbove = Math.Max(yAbove.Value, p1.Y + settings.FeederOffset);
                                                }
                                            }
                                        }
                                        else if (!yAbove.HasValue) {
                                            BoundingBoxXYZ bbFirst = curSlice.firstFromLeft.BoundingBoxNotNull(viewOneLine);
                                            yAbove = bbFirst.Max.Y + settings.FeederOffset;
                                        }
                                    }
                                    trans.Commit();
                                }
                            }
                        }
                    }
                }

                // OCP spacing: within each list, each OCP segment is checked against the previous
                // one after earlier moves, so shifts add up. For up or down feeders, a segment or
                // label starting left of the previous right edge plus a quarter offset moves right
                // by the overlap. Example: previous right 5.0, current left 4.8, offset 0.3 give a
                // 0.275 shift. Side feeders move down instead. Each moved segment's partner is
                // re-pointed to keep the feeder connected.
                List<List<OneLineDiagram.FeederOCPSegmentInfo>> tabList = new List<List<OneLineDiagram.FeederOCPSegmentInfo>>();
                tabList.Add(feederOCPInfoList);
                tabList.Add(feederOCPInfoList2);
                foreach (List<OneLineDiagram.FeederOCPSegmentInfo> curOCPInfoList in tabList) {
                    OneLineDiagram.FeederOCPSegmentInfo lastInfo = null;
                    foreach (OneLineDiagram.FeederOCPSegmentInfo curInfo in curOCPInfoList) {
                        if (lastInfo != null) {
                            if (curInfo.ocpSegment != null && curInfo.ocpLabel != null && lastInfo.ocpSegment != null) {
                                BoundingBoxXYZ bbSegment = curInfo.ocpSegment.BoundingBoxNotNull(viewOneLine);
                                BoundingBoxXYZ bbLabel = curInfo.ocpLabel.BoundingBoxNotNull(viewOneLine);
                                BoundingBoxXYZ bbLastSegment = lastInfo.ocpSegment.BoundingBoxNotNull(viewOneLine);
                                BoundingBoxXYZ bbLastLabel = (lastInfo.ocpLabel != null) ? lastInfo.ocpLabel.BoundingBoxNotNull(viewOneLine) : bbLastSegment;
                                if (OneLineDiagram.GetFeederPoints(lastInfo.ocpSegment, out XYZ locLS0, out XYZ locLS1) &&
                                    OneLineDiagram.GetFeederPoints(curInfo.ocpSegment, out XYZ locS0, out XYZ locS1)) {
                                    if (straightUp || straightDown) {
                                        double maxLast = Math.Max(bbLastSegment.Max.X, bbLastLabel.Max.X);
                                        double minNext = Math.Min(bbSegment.Min.X, bbLabel.Min.X) - (settings.FeederOffset * 0.25);
                                        if (minNext < maxLast) {
                                            double newXOffset = maxLast - minNext;
                                            using (Transaction trans = new Transaction(doc, "trans")) {
                                                trans.Start();
                                                curInfo.ocpSegment.Move(new XYZ(newXOffset, 0, 0), false);
                                                if (downstreamPairs.TryGetValue(curInfo.ocpSegment.Id.GetIntValue(), out FamilyInstance pair)) {
                                                    if (OneLineDiagram.GetFeederPoints(pair, out XYZ pairP0, out XYZ pairP1)) {
                                                        OneLineDiagram.SetSegmentPoints(pair, locS1 + new XYZ(newXOffset, 0, 0), pairP1, trans);
                                                    }
                                                }
                                                trans.Commit();
                                            }
                                        }
                                    }
                                    else {
                                        double minLast = Math.Min(bbLastSegment.Min.Y, bbLastLabel.Min.Y);
                                        double maxNext = Math.Max(bbSegment.Max.Y, bbLabel.Max.Y) + (settings.FeederOffset * 0.25);
                                        if (maxNext > minLast) {
                                            double newYOffset = maxNext - minLast;
                                            using (Transaction trans = new Transaction(doc, "trans")) {
                                                trans.Start();
                                                curInfo.ocpSegment.Move(new XYZ(0, -newYOffset, 0), false);
                                                if (downstreamPairs.TryGetValue(curInfo.ocpSegment.Id.GetIntValue(), out FamilyInstance pair)) {
                                                    XYZ p1 = locS1 + new XYZ(0, -newYOffset, 0);
                                                    if (OneLineDiagram.GetFeederPoints(pair, out XYZ pairP0, out XYZ pairP1)) {
                                                        // If the partner would end up shorter than a quarter
                                                        // offset, it is deleted; the feeder's third segment
                                                        // and the fourth's start are shifted by the same
                                                        // amount instead.
                                                        if (p1.DistanceTo(pairP1) < settings.FeederOffset * 0.25) {
                                                            doc.Delete(pair.Id);
                                                            foreach (List<FamilyInstance> curList in allElementSegments) {
                                                                if (curList.Count > 2) {
                                                                    if (curList[0].Id == curInfo.ocpSegment.Id) {
                                                                        FamilyInstance targetSegment = curList[2];
                                                                        targetSegment.Move(p1 - pairP1, false);
                                                                        if (curList.Count > 3) {
                                                                            FamilyInstance nextSegment = curList[3];
                                                                            if (OneLineDiagram.GetFeederPoints(nextSegment, out XYZ point0, out XYZ point1)) {
                                                                                OneLineDiagram.SetSegmentStart(nextSegment, point0 + (p1 - pairP1), trans);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else {
                                                            OneLineDiagram.SetSegmentPoints(pair, p1, pairP1, trans);
                                                        }
                                                    }
                                                }
                                                trans.Commit();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        lastInfo = curInfo;
                    }
                }
                // The bus grows to the last OCP of feederOCPInfoList, which holds the upward
                // records when both passes ran.
                AdjustPanelBusImpl(tempTargetFI, feederOCPInfoList, allElementSegments, viewOneLine, cache);
                // Jog collapse: when the segments on either side of a two-segment detour run the
                // same vertical way, the two segments between them are deleted and the neighbours
                // joined where their lines meet. For a horizontal first segment the detour is the
                // second and third segments; otherwise, with at least five segments, it is the
                // third and fourth.
                foreach (List<FamilyInstance> curSegmentList in allElementSegments) {
                    if (curSegmentList.Count <= 0) {
                        continue;
                    }
                    if (!OneLineDiagram.GetFeederPoints(curSegmentList[0], out XYZ p0, out XYZ p1)) {
                        continue;
                    }
                    if (DMUtil.EqualY(p0, p1)) {
                        if (curSegmentList.Count < 4) {
                            continue;
                        }
                        if (!OneLineDiagram.GetFeederPoints(curSegmentList[1], out XYZ p2, out XYZ p3)) {
                            continue;
                        }
                        if (!OneLineDiagram.GetFeederPoints(curSegmentList[3], out XYZ p4, out XYZ p5)) {
                            continue;
                        }
                        if (!(((p2.Y < p3.Y) && (p4.Y < p5.Y)) || ((p2.Y > p3.Y) && (p4.Y > p5.Y)))) {
                            continue;
                        }
                        if (DMUtil.Inters(p0, p1, p4, p5, out XYZ intersect)) {
                            using (Transaction trans = new Transaction(doc, "trans")) {
                                trans.Start();
                                doc.Delete(curSegmentList[1].Id);
                                doc.Delete(curSegmentList[2].Id);
                                curSegmentList.RemoveAt(1);
                                curSegmentList.RemoveAt(1);
                                OneLineDiagram.SetSegmentEnd(curSegmentList[0], intersect, trans);
                                OneLineDiagram.SetSegmentPoints(curSegmentList[1], intersect, p5, trans);
                                trans.Commit();
                            }
                        }
                    }
                    else {
                        if (curSegmentList.Count < 5) {
                            continue;
                        }
                        if (!OneLineDiagram.GetFeederPoints(curSegmentList[2], out XYZ p2, out XYZ p3)) {
                            continue;
                        }
                        if (!OneLineDiagram.GetFeederPoints(curSegmentList[3], out p3, out XYZ p4)) {
                            continue;
                        }
                        if (!OneLineDiagram.GetFeederPoints(curSegmentList[4], out p4, out XYZ p5)) {
                            continue;
                        }
                        if (!(((p2.Y < p3.Y) && (p4.Y < p5.Y)) || ((p2.Y > p3.Y) && (p4.Y > p5.Y)))) {
                            continue;
                        }
                        if (DMUtil.Inters(p1, p2, p4, p5, out XYZ intersect)) {
                            using (Transaction trans = new Transaction(doc, "trans")) {
                                trans.Start();
                                doc.Delete(curSegmentList[2].Id);
                                doc.Delete(curSegmentList[3].Id);
                                curSegmentList.RemoveAt(2);
                                curSegmentList.RemoveAt(2);
                                OneLineDiagram.SetSegmentEnd(curSegmentList[1], intersect, trans);
                                curSegmentList[2].Move(p4, intersect, false);
                                OneLineDiagram.SetSegmentEnd(curSegmentList[2], p5, trans);
                                trans.Commit();
                            }
                        }
                    }
                }
                // Feeder id segments are added only after all geometry is settled.
                foreach (OneLineDiagram.InsertFeederIdSegmentInfo info in feederIdInfoList) {
                    OneLineDiagram.AddFeederIdSegment(info.feedersSegments, info.fsFeederId, info.sFeederIdFile, info.iFeederIdGroup, info.dOCPLength);
                }
                // Each child then gets its own feeders, depth first.
                foreach (FamilyInstance fi in downstreamPanels) {
                    InsertFeedersRiser(viewOneLine, fi, cache);
                }
            }
            return !IsCanceled;
        }

        /// <summary>
        /// Returns the band's first side-fed panel when it enters from the left (or from an unknown
        /// side) and its box starts left of the first top-fed and first bottom-fed panels;
        /// otherwise null. That panel is routed with the top or bottom group instead of the side
        /// group.
        /// </summary>
        private static FamilyInstance GetFirstFromLeft(RiserSlice slice) {
            if (slice.panelListFromSide.Count == 0) {
                return null;
            }
            if (slice.panelListFromSide[0].connectionFromDirection == OneLineDiagram.Connection_FromLeft ||
                slice.panelListFromSide[0].connectionFromDirection == OneLineDiagram.Connection_FromLeft2 ||
                slice.panelListFromSide[0].connectionFromDirection == OneLineDiagram.Connection_FromNotFound) {
                if ((slice.panelListFromTop.Count == 0 || slice.panelListFromSide[0].boxPanel.Min.X < slice.panelListFromTop[0].boxPanel.Min.X) && (slice.panelListFromBottom.Count == 0 || slice.panelListFromSide[0].boxPanel.Min.X < slice.panelListFromBottom[0].boxPanel.Min.X)) {
                    return slice.panelListFromSide[0].panelOneLine;
                }
            }

            return null;
        }

        /// <summary>
        /// Merges two lists by connectionPoint.X, taking from list2 on ties; when both inputs are
        /// ascending the result is ascending. Example: X values [1, 4] and [2, 4] merge to 1, 2, 4
        /// (list2), 4 (list1).
        /// </summary>
        private static List<RiserPanelInfo> mergeSliceLists(List<RiserPanelInfo> list1, List<RiserPanelInfo> list2) {
            List<RiserPanelInfo> retVal = new List<RiserPanelInfo>();
            int index1 = 0;
            int index2 = 0;
            while (index1 < list1.Count) {
                if (index2 < list2.Count) {
                    if (list1[index1].connectionPoint.X < list2[index2].connectionPoint.X) {
                        retVal.Add(list1[index1]);
                        ++index1;
                    }
                    else {
                        retVal.Add(list2[index2]);
                        ++index2;
                    }
                }
                else {
                    retVal.Add(list1[index1]);
                    ++index1;
                }
            }
            while (index2 < list2.Count) {
                retVal.Add(list2[index2]);
                ++index2;
            }
            return retVal;
        }

        /// <summary>
        /// Reports every pair as equal.
        /// </summary>
        public static int CompareRiserFeederAbove(Tuple<ElementId, XYZ> left, Tuple<ElementId, XYZ> right) {
            return 0;
        }

        /// <summary>
        /// Groups panels into bands by Y range, kept bottom to top. A panel entirely below a band
        /// is inserted before it, one above all bands is appended, and one that overlaps a band
        /// merges into the first such band, widening its range. Bands are never merged with each
        /// other, so after widening they may overlap. Example: bands [0, 2] and [5, 7] with a panel
        /// 3..4 give three bands; with a panel 1..6 give [0, 6] and [5, 7].
        /// </summary>
        public static List<RiserSlice> CreateRiserSlices(List<RiserPanelInfo> downstreamPanelList) {
            List<RiserSlice> retVal = new List<RiserSlice>();
            foreach (RiserPanelInfo panelInfo in downstreamPanelList) {
                double yMin = panelInfo.boxPanel.Min.Y;
                double yMax = panelInfo.boxPanel.Max.Y;
                if (retVal.Count == 0) {
                    List<RiserPanelInfo> tempTop = new List<RiserPanelInfo>();
                    List<RiserPanelInfo> tempBot = new List<RiserPanelInfo>();
                    List<RiserPanelInfo> tempSide = new List<RiserPanelInfo>();
                    // The direction string picks the list: above → top, below → bottom, left,
                    // right or not found → side. Any other value joins no list but still creates
                    // or widens a band.
                    if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove2) {
                        tempTop.Add(panelInfo);
                    }
                    if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow2) {
                        tempBot.Add(panelInfo);
                    }
                    if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft ||
                        panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft2 ||
                        panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromNotFound ||
                        panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight ||
                        panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight2) {
                        tempSide.Add(panelInfo);
                    }
                    retVal.Add(new RiserSlice(yMin, yMax, ref tempTop, ref tempBot, ref tempSide));
                }
                else {
                    List<RiserSlice> newRiserSlices = new List<RiserSlice>();
                    while (retVal.Count != 0) {
                        RiserSlice curSlice = retVal[0];
                        retVal.RemoveAt(0);
                        // Entirely below this band: the new band goes first, followed by this band
                        // and all the others, which ends the scan.
                        if (yMax < curSlice.yMin) {
                            List<RiserPanelInfo> tempTop = new List<RiserPanelInfo>();
                            List<RiserPanelInfo> tempBot = new List<RiserPanelInfo>();
                            List<RiserPanelInfo> tempSide = new List<RiserPanelInfo>();
                            if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove2) {
                                tempTop.Add(panelInfo);
                            }
                            if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow2) {
                                tempBot.Add(panelInfo);
                            }
                            if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft ||
                                panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft2 ||
                                panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromNotFound ||
                                panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight ||
                                panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight2) {
                                tempSide.Add(panelInfo);
                            }
                            newRiserSlices.Add(new RiserSlice(yMin, yMax, ref tempTop, ref tempBot, ref tempSide));
                            newRiserSlices.Add(curSlice);
                            newRiserSlices.AddRange(retVal);
                            retVal.Clear();
                            continue;
                        }

                        // Entirely above: this band is kept and the scan moves on; after the last
                        // band, a new band is appended.
                        if (yMin > curSlice.yMax) {
                            newRiserSlices.Add(curSlice);
                            if (retVal.Count == 0) {
                                List<RiserPanelInfo> tempTop = new List<RiserPanelInfo>();
                                List<RiserPanelInfo> tempBot = new List<RiserPanelInfo>();
                                List<RiserPanelInfo> tempSide = new List<RiserPanelInfo>();
                                if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove2) {
                                    tempTop.Add(panelInfo);
                                }
                                if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow2) {
                                    tempBot.Add(panelInfo);
                                }
                                if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft2 ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromNotFound ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight2) {
                                    tempSide.Add(panelInfo);
                                }
                                newRiserSlices.Add(new RiserSlice(yMin, yMax, ref tempTop, ref tempBot, ref tempSide));
                            }
                            continue;
                        }

                        // Overlap: the band widens to cover the panel, and the panel is inserted
                        // into the matching list by X.
                        curSlice.yMin = Math.Min(curSlice.yMin, yMin);
                        curSlice.yMax = Math.Max(curSlice.yMax, yMax);
                        if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromAbove2) {
                            int index = 0;
                            foreach (RiserPanelInfo tPI in curSlice.panelListFromTop) {
                                // Inserting before the first entry with larger X keeps each list
                                // ascending, and equal X goes after the existing entries.
                                if (tPI.connectionPoint.X > panelInfo.connectionPoint.X) {

                                    break;
                                }
                                ++index;
                            }
                            curSlice.panelListFromTop.Insert(index, panelInfo);
                        }
                        if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow || panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromBelow2) {
                            int index = 0;
                            foreach (RiserPanelInfo tPI in curSlice.panelListFromBottom) {
                                if (tPI.connectionPoint.X > panelInfo.connectionPoint.X) {

                                    break;
                                }
                                ++index;
                            }
                            curSlice.panelListFromBottom.Insert(index, panelInfo);
                        }
                        if (panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromLeft2 ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromNotFound ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight ||
                                    panelInfo.connectionFromDirection == OneLineDiagram.Connection_FromRight2) {
                            int index = 0;
                            foreach (RiserPanelInfo tPI in curSlice.panelListFromSide) {
                                if (tPI.connectionPoint.X > panelInfo.connectionPoint.X) {

                                    break;
                                }
                                ++index;
                            }
                            curSlice.panelListFromSide.Insert(index, panelInfo);
                        }
                        newRiserSlices.Add(curSlice);
                        newRiserSlices.AddRange(retVal);
                        retVal.Clear();
                    }
                    retVal.Clear();
                    retVal.AddRange(newRiserSlices);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Reads spacing values from the document info, each scaled by the view's Dimscale. A
        /// stored 0 means unset and falls back to a default that is also scaled. The sort order key
        /// depends on the one-line or riser mode.
        /// </summary>
        public class GenerateSettings {
            public GenerateOneLineFamilySettings FamilySettings = null;
            public double FeederOffset = 0;
            public double DeviceSpacing = 0;
            public double CircuitVerticalSpacing = 0;
            public double OneLineVerticalSpacing = 0;
            public double OneLineHorizontalSpacing = 0;
            public int CircuitSortOrder = 0;
            public double RiserVerticalScale = 0;
            public GenerateSettings(View viewOneLine, bool oneLine) {
                Document doc = viewOneLine.Document;
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);

                FeederOffset = viewOneLine.Dimscale(docInfo.GetDouble("OLD_feeder_offset"));
                if (FeederOffset == 0) {
                    FeederOffset = viewOneLine.Dimscale(0.3);
                }
                DeviceSpacing = viewOneLine.Dimscale(docInfo.GetDouble("OLD_device_spacing"));
                if (DeviceSpacing == 0) {
                    DeviceSpacing = viewOneLine.Dimscale(0.75);
                }
                CircuitVerticalSpacing = viewOneLine.Dimscale(docInfo.GetDouble("OLD_circuit_vertical_spacing"));
                if (CircuitVerticalSpacing == 0) {
                    CircuitVerticalSpacing = viewOneLine.Dimscale(1);
                }
                OneLineVerticalSpacing = viewOneLine.Dimscale(docInfo.GetDouble("Generate_OLD_verticalSpacing"));
                if (OneLineVerticalSpacing == 0) {
                    OneLineVerticalSpacing = viewOneLine.Dimscale(1.5);
                }
                OneLineHorizontalSpacing = viewOneLine.Dimscale(docInfo.GetDouble("Generate_OLD_horizontalSpacing"));
                if (OneLineHorizontalSpacing == 0) {
                    OneLineHorizontalSpacing = viewOneLine.Dimscale(0.9);
                }
                // The stored riser scale is used as is; only its fallback goes through Dimscale.
                RiserVerticalScale = docInfo.GetDouble("Generate_Riser_verticalScale");
                if (RiserVerticalScale == 0) {
                    RiserVerticalScale = viewOneLine.Dimscale(0.4);
                }
                if (oneLine) {
                    CircuitSortOrder = docInfo.GetInt("Generate_OLD_sortOrder");
                }
                else {
                    CircuitSortOrder = docInfo.GetInt("Generate_Riser_sortOrder");
                }
                FamilySettings = new GenerateOneLineFamilySettings(docInfo, oneLine);
            }
            /// <summary>
            /// Family and type name pairs per equipment kind, read from one-line keys or riser keys
            /// depending on the mode. All start as empty strings.
            /// </summary>
            public class GenerateOneLineFamilySettings {
                public string Panel0Graphic = "";
                public string Panel0Type = "";
                public string Transformer0Graphic = "";
                public string Transformer0Type = "";
                public string BranchCircuitGraphic = "";
                public string BranchCircuitType = "";
                public string Panel1Graphic = "";
                public string Panel1Type = "";
                public string Panel2Graphic = "";
                public string Panel2Type = "";
                public string Transformer2Graphic = "";
                public string Transformer2Type = "";
                public bool oneLine;
                public GenerateOneLineFamilySettings(DMElementInfo infoDoc, bool _oneLine) {
                    LoadProductSpecific(infoDoc, _oneLine);
                }
                private void LoadProductSpecific(DMElementInfo infoDoc, bool oneLine) {
                    if (oneLine) {
                        Panel0Graphic = infoDoc.GetString("Generate_OLD_defaultPanel0Graphic");
                        Panel0Type = infoDoc.GetString("Generate_OLD_defaultPanel0Type");
                        Transformer0Graphic = infoDoc.GetString("Generate_OLD_defaultTransformer0Graphic");
                        Transformer0Type = infoDoc.GetString("Generate_OLD_defaultTransformer0Type");
                        BranchCircuitGraphic = infoDoc.GetString("Generate_OLD_defaultBranchCircuitGraphic");
                        BranchCircuitType = infoDoc.GetString("Generate_OLD_defaultBranchCircuitType");
                        Panel1Graphic = infoDoc.GetString("Generate_OLD_defaultPanel1Graphic");
                        Panel1Type = infoDoc.GetString("Generate_OLD_defaultPanel1Type");
                        Panel2Graphic = infoDoc.GetString("Generate_OLD_defaultPanel2Graphic");
                        Panel2Type = infoDoc.GetString("Generate_OLD_defaultPanel2Type");
                        Transformer2Graphic = infoDoc.GetString("Generate_OLD_defaultTransformer2Graphic");
                        Transformer2Type = infoDoc.GetString("Generate_OLD_defaultTransformer2Type");
                    }
                    else {
                        Panel0Graphic = infoDoc.GetString("Generate_Riser_defaultPanel0Graphic");
                        Panel0Type = infoDoc.GetString("Generate_Riser_defaultPanel0Type");
                        Transformer0Graphic = infoDoc.GetString("Generate_Riser_defaultTransformer0Graphic");
                        Transformer0Type = infoDoc.GetString("Generate_Riser_defaultTransformer0Type");
                        BranchCircuitGraphic = infoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic");
                        BranchCircuitType = infoDoc.GetString("Generate_Riser_defaultBranchCircuitType");
                        Panel1Graphic = infoDoc.GetString("Generate_Riser_defaultPanel1Graphic");
                        Panel1Type = infoDoc.GetString("Generate_Riser_defaultPanel1Type");
                        Panel2Graphic = infoDoc.GetString("Generate_Riser_defaultPanel2Graphic");
                        Panel2Type = infoDoc.GetString("Generate_Riser_defaultPanel2Type");
                        Transformer2Graphic = infoDoc.GetString("Generate_Riser_defaultTransformer2Graphic");
                        Transformer2Type = infoDoc.GetString("Generate_Riser_defaultTransformer2Type");
                    }
                }
            }
        }
        /// <summary>
        /// Result of InsertDevicesOneLine: xNext is the rightmost X used by the subtree, and
        /// DownstreamPanels holds every descendant graphic.
        /// </summary>
        public class GenerateOneLineReturn {
            public double xNext = 0;
            public FamilyInstance fiOneLine = null;
            public bool success = false;
            public bool alreadyInserted = false;
            public List<FamilyInstance> DownstreamPanels = null;
            public GenerateOneLineReturn() {
                xNext = 0;
                fiOneLine = null;
                success = false;
                alreadyInserted = false;
                DownstreamPanels = new List<FamilyInstance>();
            }
        }
        /// <summary>
        /// Result of InsertDevicesRiser: box is the union of the subtree's boxes, used for overlap
        /// tracking.
        /// </summary>
        public class GenerateRiserReturn {
            public FamilyInstance fiOneLine = null;
            public bool success = false;
            public bool alreadyInserted = false;
            public List<FamilyInstance> DownstreamPanels = null;
            public BoundingBoxXYZ box = null;
            public GenerateRiserReturn() {
                fiOneLine = null;
                success = false;
                alreadyInserted = false;
                DownstreamPanels = new List<FamilyInstance>();
                box = null;
            }
        }
        /// <summary>
        /// One horizontal band of downstream panels for riser routing. It holds lists per entry
        /// side, the above/below classes and leftmost panel set by InsertFeedersRiser, and the
        /// feeder segment lists recorded during insertion.
        /// </summary>
        public class RiserSlice {
            public double yMin = 0;
            public double yMax = 0;
            public List<RiserPanelInfo> panelListFromTop = null;
            public List<RiserPanelInfo> panelListFromBottom = null;
            public List<RiserPanelInfo> panelListFromSide = null;
            /// <summary>
            /// Running union boxes, built on first use by CreatePanelBoxList.
            /// </summary>
            private List<BoundingBoxXYZ> allPanelBoxList = null;
            public bool sliceAbove = false;
            public bool sliceBelow = false;
            public List<Tuple<FamilyInstance, List<FamilyInstance>>> feederSegmentFromBelowList = null;
            public List<Tuple<FamilyInstance, List<FamilyInstance>>> feederSegmentFromAboveList = null;
            public FamilyInstance firstFromLeft = null;
            /// <summary>
            /// The lists are copied, so later edits to a band never touch the caller's temporary
            /// lists.
            /// </summary>
            public RiserSlice(double _yMin, double _yMax, ref List<RiserPanelInfo> _panelListFromTop, ref List<RiserPanelInfo> _panelListFromBottom, ref List<RiserPanelInfo> _panelListFromSide) {
                yMin = _yMin;
                yMax = _yMax;
                panelListFromTop = new List<RiserPanelInfo>(_panelListFromTop);
                panelListFromBottom = new List<RiserPanelInfo>(_panelListFromBottom);
                panelListFromSide = new List<RiserPanelInfo>(_panelListFromSide);
                allPanelBoxList = null;
                sliceAbove = false;
                sliceBelow = false;
                feederSegmentFromBelowList = new List<Tuple<FamilyInstance, List<FamilyInstance>>>();
                feederSegmentFromAboveList = new List<Tuple<FamilyInstance, List<FamilyInstance>>>();
                firstFromLeft = null;
            }
            /// <summary>
            /// Builds, once, the running unions of all panel boxes ordered by connection X: entry k
            /// covers panels 0 to k. Each entry is a fresh box with copied corners. Panel list
            /// changes made after the first call are not reflected.
            /// </summary>
            private void CreatePanelBoxList() {
                if (allPanelBoxList != null) {
                    return;
                }

                List<RiserPanelInfo> tempList = mergeSliceLists(panelListFromTop, panelListFromBottom);
                List<RiserPanelInfo> fullInfoList = mergeSliceLists(tempList, panelListFromSide);
                allPanelBoxList = new List<BoundingBoxXYZ>();
                BoundingBoxXYZ bbLast = null;
                foreach (RiserPanelInfo curInfo in fullInfoList) {
                    if (bbLast == null) {
                        bbLast = curInfo.boxPanel;
                    }
                    else {
                        DMUtil.Union(bbLast, curInfo.boxPanel);
                    }
                    BoundingBoxXYZ bbCopy = new BoundingBoxXYZ();
                    bbCopy.Min = bbLast.Min;
                    bbCopy.Max = bbLast.Max;
                    allPanelBoxList.Add(bbCopy);
                }
            }
            /// <summary>
            /// Lowers currentY to the lowest bottom among the running boxes whose right edge lies
            /// left of currentX, stopping at the first box that reaches currentX. Example: boxes
            /// ending at X 3 and 6 with bottoms 2 and 1, currentX 5 and currentY 4 return 2.
            /// </summary>
            public double MinYOffset(double currentY, double currentX) {
                CreatePanelBoxList();
                foreach (BoundingBoxXYZ bb in allPanelBoxList) {
                    if (bb.Max.X < currentX) {
                        currentY = Math.Min(currentY, bb.Min.Y);
                    }
                    else {
                        break;
                    }
                }
                return currentY;
            }
            /// <summary>
            /// Mirror of MinYOffset: raises currentY to the highest top among the running boxes
            /// left of currentX.
            /// </summary>
            public double MaxYOffset(double currentY, double currentX) {
                CreatePanelBoxList();
                foreach (BoundingBoxXYZ bb in allPanelBoxList) {
                    if (bb.Max.X < currentX) {
                        currentY = Math.Max(currentY, bb.Max.Y);
                    }
                    else {
                        break;
                    }
                }
                return currentY;
            }
        }
        /// <summary>
        /// One downstream panel for riser routing: its graphic, feeder, labeled box, entry
        /// direction string, and default feeder end point used for ordering by X.
        /// </summary>
        public class RiserPanelInfo {
            public FamilyInstance panelOneLine = null;
            public ElectricalSystem feeder = null;
            public BoundingBoxXYZ boxPanel = null;
            public string connectionFromDirection = null;
            public XYZ connectionPoint = XYZ.Zero;
            public RiserPanelInfo(FamilyInstance _panel, ElectricalSystem _es, BoundingBoxXYZ _box, string _conDir, XYZ _conPoint) {
                panelOneLine = _panel;
                feeder = _es;
                boxPanel = _box;
                connectionFromDirection = _conDir;
                connectionPoint = _conPoint;
            }
        }
    }
}
