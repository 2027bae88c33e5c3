/*
 * Lays out one circuit's devices as a branch-circuit chain on a one-line diagram view, then draws
 * and tidies the segments that join them. CreateInput rebuilds the placement Input stored on a
 * circuit's first one-line device, or anchors it off existing geometry. DoGenerate walks the
 * traced devices in order, inserting or moving each one to a running insertion point, wrapping
 * overflow onto new rows through WrapNextDevices, and recording BranchCircuitPair links and
 * BranchCircuitRowInfo extents. It then rebuilds the feeder, inserts one segment per pair,
 * separates overlapping and crossing segments, and repairs other circuits whose shared devices
 * moved. WrapNextDevices and FixOverlapsBetweenRows read the static GenerateSingleLine.settings
 * that DoGenerate assigns first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Stateless apart from the static DevicesAlreadyInserted map and the
    /// GenerateSingleLine.settings object that DoGenerate replaces. Every layout helper here reads
    /// its spacing values from that shared settings object, so the order in which those calls run
    /// matters.
    /// </summary>
    public static class GenerateBranchCircuit
    {
        /// <summary>
        /// Map from integer element id to detail-component instance owned by the one-line view. It
        /// stays null until GetInsertedDevices runs, and each call replaces it with a new map, so
        /// entries from an earlier view do not carry over.
        /// </summary>
        public static Dictionary<int, FamilyInstance> DevicesAlreadyInserted;

        /// <summary>
        /// Placement parameters for one circuit's branch chain: the start point, the horizontal
        /// side, the wrap direction and the row width. DoGenerate writes them onto the circuit's
        /// first one-line device through Save, and the (FamilyInstance, ElectricalSystem)
        /// constructor reads them back on later runs.
        /// </summary>
        public class Input
        {
            //x,y,z coordinate of the insertion point for the first branch circuit on this row
            public XYZ pInsertion;

            //true -> branch circuit on this row will occupy space to right of vertical dash for circuit being generated
            //false -> space to the left
            public bool bRight;

            //true -> when there are multiple rows we wrap in a positive y direction
            //false -> negative y direction
            public bool bUp;

            //Maximum horizontal distance for deciding to put a new line of BranchCircuit devices when there are more than one
            public double dMaxWidth;

            /// <summary>
            /// Passed straight to OneLineDiagram.InsertFeeder when the feeder is rebuilt. Save does
            /// not persist it, and the stored-data constructor never assigns it, so an Input
            /// rebuilt from a device carries the field's default of false.
            /// </summary>
            public bool bAutoInsert; // auto generating

            /// <summary>
            /// Defaults to extending right and wrapping upward with zero width. With dMaxWidth 0
            /// and bRight, DoGenerate places the row limit at pInsertion.X minus FeederOffset,
            /// which is inside the insertion point rather than beyond it.
            /// </summary>
            public Input(XYZ _insertion)
            {
                pInsertion = _insertion;
                bRight = true;
                bUp = true;
                dMaxWidth = 0;
                bAutoInsert = false;
            }

            /// <summary>
            /// Rebuilds an Input from values saved on a one-line device. The "Circuit" key for this
            /// circuit becomes a suffix on every value name, so one device can carry separate
            /// settings for several circuits. Z is forced to 0, and bAutoInsert is left at its
            /// default.
            /// </summary>
            public Input(FamilyInstance deviceOneLine, ElectricalSystem circuit)
            {
                DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(deviceOneLine);
                int key = info.GetIdKey("Circuit", circuit.Id);
                pInsertion = new XYZ(info.GetDouble("InsertionX" + key.ToString()), info.GetDouble("InsertionY" + key.ToString()), 0);
                bRight = info.GetBool("Right" + key.ToString());
                bUp = info.GetBool("Up" + key.ToString());
                dMaxWidth = info.GetDouble("MaxWidth" + key.ToString());
            }

            /// <summary>
            /// Writes the same five names that the stored-data constructor reads. circuitKey must
            /// be the suffix produced for this circuit on the device's "Circuit" list, or the
            /// values will not be found later. Only X and Y of the insertion point are stored.
            /// </summary>
            public void Save(DMElementInfo infoOneLine, string circuitKey)
            {
                infoOneLine.SetDouble("InsertionX" + circuitKey, pInsertion.X);
                infoOneLine.SetDouble("InsertionY" + circuitKey, pInsertion.Y);
                infoOneLine.SetBool("Right" + circuitKey, bRight);
                infoOneLine.SetBool("Up" + circuitKey, bUp);
                infoOneLine.SetDouble("MaxWidth" + circuitKey, dMaxWidth);
            }
        }

        /// <summary>
        /// One link in the circuit's branch chain: an upstream device, the downstream device that
        /// follows it, and their neighbours on each side. Besides that it carries the pre-move
        /// positions, the row indexes and the segment instances that
        /// OneLineDiagram.InsertBranchCircuitSegment uses to draw or rebuild the connection.
        /// </summary>
        public class BranchCircuitPair
        {
            /// <summary>
            /// Device before upstream in chain order. DoGenerate passes the device two steps back,
            /// and ReconcileNeighborBranchSegments passes null.
            /// </summary>
            public FamilyInstance previous;
            public FamilyInstance upstream;
            //Row index of the upstream device, -1 if the device belongs to another circuit
            public int upstreamRow;
            public FamilyInstance downstream;
            //Row index of the downstream device, -1 if the device belongs to another circuit
            public int downstreamRow;
            /// <summary>
            /// Device after downstream. DoGenerate fills it in when the following device is
            /// processed, so the last pair keeps null.
            /// </summary>
            public FamilyInstance next;
            /// <summary>
            /// Insertion points captured before the current layout pass moved anything. DoGenerate
            /// passes the device's position only when it was already on the diagram, and null for
            /// devices it has just inserted.
            /// </summary>
            public XYZ originalInsertionUpstream;
            public XYZ originalInsertionDownstream;
            /// <summary>
            /// True when the device existed on the one-line before this run, as opposed to having
            /// just been inserted by it.
            /// </summary>
            public bool alreadyInsertedUpstream;
            public bool alreadyInsertedDownstream;
            //List of FamilyInstance circuit segments
            public List<FamilyInstance> circuitSegments;
            /// <summary>
            /// next starts as null and circuitSegments starts empty. Callers attach the following
            /// device and any existing segment instances afterwards.
            /// </summary>
            public BranchCircuitPair(FamilyInstance prev, FamilyInstance up, bool alreadyInsertedUp, XYZ originalUp, int upRow, FamilyInstance down, bool alreadyInsertedDown, XYZ originalDown, int downRow)
            {
                upstream = up;
                upstreamRow = upRow;
                downstream = down;
                downstreamRow = downRow;
                next = null;
                previous = prev;
                originalInsertionUpstream = originalUp;
                originalInsertionDownstream = originalDown;
                alreadyInsertedUpstream = alreadyInsertedUp;
                alreadyInsertedDownstream = alreadyInsertedDown;
                circuitSegments = new List<FamilyInstance>();
            }

            /// <summary>
            /// Compares the snapshot insertion point with the current one via DMUtil.Eq, so any
            /// nonzero move by this pass reports true.
            /// </summary>
            public bool UpstreamDeviceMoved()
            {
                return !DMUtil.Eq(originalInsertionUpstream, DMUtil.InsertionPoint(upstream));
            }

            public bool DownstreamDeviceMoved()
            {
                return !DMUtil.Eq(originalInsertionDownstream, DMUtil.InsertionPoint(downstream));
            }
        }

        /// <summary>
        /// Vertical band and connection count for one branch-circuit row. DoGenerate appends one
        /// per row in order, and the row indexes stored in BranchCircuitPair refer to positions in
        /// that list, which InsertBranchCircuitSegment receives.
        /// </summary>
        public class BranchCircuitRowInfo
        {
            public double minY;
            public double maxY;
            public int otherConnectedCircuits;
            public BranchCircuitRowInfo(double _minY, double _maxY, int _otherConnectedCircuits)
            {
                minY = _minY;
                maxY = _maxY;
                otherConnectedCircuits = _otherConnectedCircuits;
            }
        }

        /// <summary>
        /// Thin wrapper over DMUtil.BoundingBoxNotNull. It is used everywhere DoGenerate re-reads a
        /// device's extent after a move.
        /// </summary>
        private static BoundingBoxXYZ BBN_Timed(Element ele, View view)
        {
            {
                return DMUtil.BoundingBoxNotNull(ele, view);
            }
        }

        /// <summary>
        /// Moves only instances that report IsEditable. Others are skipped without notice, so
        /// callers that re-read the bounding box afterwards get the unmoved extent.
        /// </summary>
        private static void Move_Timed(FamilyInstance fi, XYZ offset, bool noSnap)
        {
            if (!fi.IsEditable()) return;
            {
                DMUtil.Move(fi, offset, noSnap);
            }
        }

        //Returns an anchor point for positioning a circuit's branches,
        //based on the bounding box and insertion point of the circuit's first device
        private static XYZ FirstDeviceAnchor(FamilyInstance fiFirstOneLine, bool bRight, View viewOneLine)
        {
            //Load bounding box and insertion point of the found device
            if (fiFirstOneLine == null || !fiFirstOneLine.IsValidObject) return null;
            // Returns null at each missing piece of geometry, so CreateInput keeps the stored
            // insertion point instead of anchoring to nothing.
            BoundingBoxXYZ bbFirst = DMUtil.BoundingBoxNotNull(fiFirstOneLine, viewOneLine);
            if (bbFirst == null || bbFirst.Min == null || bbFirst.Max == null) return null;
            XYZ insertionFirst = DMUtil.InsertionPoint(fiFirstOneLine);
            // Anchor X is the device's edge on the side the chain grows from, and Y is its
            // insertion height. For example, with bRight and a box from X 10 to 14 and an
            // insertion Y of 5, the anchor is (10, 5, 0).
            if (insertionFirst == null) return null;

            //Determine the anchor point from the first device bounding box
            return new XYZ((bRight) ? bbFirst.Min.X : bbFirst.Max.X,
                insertionFirst.Y, 0.0);
        }

        //Returns an anchor point for a circuit whose first device belongs to another circuit.
        //Among the circuit's own devices in the view, takes the extreme insertion Y in the wrap
        //direction (lowest for bUp, highest otherwise) and the outermost bounding box edge on the
        //insertion side of the devices at that Y.
        private static XYZ OwnedRowAnchor(ElectricalSystem circuit, bool bRight, bool bUp, View viewOneLine)
        {
            // Anchors a circuit whose first one-line device is owned by another circuit. It
            // considers only devices in this view whose PrimaryCircuit is this circuit, so devices
            // borrowed from other circuits never set the row.
            Document doc = circuit.Document;

            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);

            //Collect the devices in this view that have this circuit as primary circuit
            //and track the extreme insertion Y
            List<FamilyInstance> ownedRows = new List<FamilyInstance>();
            // Holds the extreme insertion Y seen so far. The first accepted device seeds it
            // regardless of direction.
            double shallowestFootOrder = 0.0;
            foreach (ElementId idOneLine in info.GetIdList("OL_Device"))
            {
                FamilyInstance fiOneLine = doc.GetElement(idOneLine) as FamilyInstance;
                if (fiOneLine == null || !fiOneLine.IsValidObject) continue;
                if (fiOneLine.OwnerViewId != viewOneLine.Id) continue;
                if (ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLine).GetId("PrimaryCircuit") != circuit.Id) continue;
                XYZ ip = DMUtil.InsertionPoint(fiOneLine);
                if (ip == null) continue;
                // With bUp the lowest Y wins, otherwise the highest. For insertion Ys of 8, 3 and
                // 6 with bUp, the value ends at 3, which is the row furthest against the wrap
                // direction.
                if (ownedRows.Count == 0 || (bUp ? ip.Y < shallowestFootOrder : ip.Y > shallowestFootOrder))
                {
                    shallowestFootOrder = ip.Y;
                }
                ownedRows.Add(fiOneLine);
            }

            //For the devices at that Y (within a small tolerance), track the outermost
            //bounding box edge on the insertion side
            bool bestSet = false;
            double bestInward = 0.0;
            foreach (FamilyInstance fiOneLine in ownedRows)
            {
                // Devices within 0.01 of that Y count as the same row. Only these compete for the
                // X edge, so a device on another row cannot pull the anchor sideways.
                if (!DMUtil.InsertionPoint(fiOneLine).Y.Eq(shallowestFootOrder, 0.01))
                {
                    continue;
                }
                BoundingBoxXYZ bbOneLine = DMUtil.BoundingBoxNotNull(fiOneLine, viewOneLine);
                if (bbOneLine == null || bbOneLine.Min == null || bbOneLine.Max == null) continue;

                // With bRight the smallest Min.X wins, otherwise the largest Max.X. For boxes
                // starting at 12 and 9 with bRight the anchor X is 9.
                double inward = bRight ? bbOneLine.Min.X : bbOneLine.Max.X;
                if (!bestSet || (bRight ? inward < bestInward : inward > bestInward))
                {
                    bestInward = inward;
                    bestSet = true;
                }
            }

            //Nothing found to anchor off
            if (!bestSet) return null;

            // Null is returned above when no owned device in this view has a usable box. Here X is
            // the chosen edge and Y is the row's insertion height.
            return new XYZ(bestInward, shallowestFootOrder, 0);
        }

        /// <summary>
        /// Builds the Input for the next run from the first device of the circuit's stored
        /// "FirstDevice" list that sits in this view and whose model device is not a panel. The
        /// stored width and direction are kept, and only the insertion point is replaced when an
        /// anchor can be computed. Returns null when no listed device qualifies.
        /// </summary>
        public static Input CreateInput(View viewOneLine, ElectricalSystem circuit)
        {
            Document doc = circuit.Document;

            //Load circuit info
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);

            //Loop over devices on the circuit, filter down to in this view and skip over panels
            foreach (ElementId idFirst in info.GetIdList("FirstDevice"))
            {
                FamilyInstance fiFirst = doc.GetElement(idFirst) as FamilyInstance;
                if (fiFirst == null) continue;
                // The model counterpart is looked up before the view filter because the panel test
                // below needs it.
                FamilyInstance fiFirstOneLine = OneLineDiagram.DeviceModelFromOneLine(fiFirst);
                if (fiFirst.OwnerViewId != viewOneLine.Id) continue;
                if (DistributionEquipment.IsPanel(fiFirstOneLine)) continue;

                //Set up input
                Input input = new Input(fiFirst, circuit);

                //If the first device belongs to another circuit, anchor under this circuit's own devices
                DMElementInfo infoFirst = ElementInfo.GetOneLineInstanceDeviceInfo(fiFirst);
                ElementId idPrimary = infoFirst.GetId("PrimaryCircuit");
                XYZ pAnchor = null;
                // A valid PrimaryCircuit that differs from this circuit means the first device was
                // positioned by another circuit's layout. Anchoring then uses this circuit's own
                // devices; otherwise it uses the first device itself.
                if (idPrimary != ElementId.InvalidElementId && idPrimary != circuit.Id)
                {
                    pAnchor = OwnedRowAnchor(circuit, input.bRight, input.bUp, viewOneLine);
                }
                else
                {
                    pAnchor = FirstDeviceAnchor(fiFirst, input.bRight, viewOneLine);
                }
                // When no anchor is found, the insertion point saved on the device is kept.
                if (pAnchor != null)
                {
                    input.pInsertion = pAnchor;
                }

                //Return result
                return input;
            }

            //No devices for circuit on viewOneLine -> return null
            return null;
        }

        /// <summary>
        /// Regenerates one circuit's branch chain in the one-line view. The steps run in a fixed
        /// order: snapshot positions, delete stale one-line copies, place devices left to right or
        /// right to left with row wrapping, mark the last row, rebuild or restyle the feeder, then
        /// insert and fix the branch segments. bDisplayError is threaded through the insert calls.
        /// Its transactions are opened per step, so a failure partway through leaves the earlier
        /// steps applied.
        /// </summary>
        public static void DoGenerate(View viewOneLine, ElectricalSystem circuit, Input input, ref bool bDisplayError)
        {
            // Both caches are disposed when generation ends, so cached lookups live only for this
            // one call.
            using (var c = new OneLineDiagram.Caches())
            using (var wc = new DMUtil.WorkeshareCaches())
            {
                Document doc = circuit.Document;

                //Build GenerateSettings for this view
                GenerateSingleLine.settings = new GenerateSingleLine.GenerateSettings(viewOneLine, true);

                //Ensure CircuitAddress has been calculated
                Circuit.CircuitAddress.CalculateCircuitAddress(circuit);

                //Initialize the variables and parameters we need to iterate over the wiring devices around this circuit
                XYZ insertionLast = input.pInsertion;
                // Row width limit on the growth side, pulled in by one FeederOffset. For example,
                // with bRight, an insertion X of 0, a width of 50 and a FeederOffset of 0.5 the
                // limit is 49.5; on the left side it is −49.5.
                double thresholdHorizontalSpace;
                if (input.bRight)
                {
                    thresholdHorizontalSpace = input.pInsertion.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;
                }
                else
                {
                    thresholdHorizontalSpace = input.pInsertion.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;
                }
                // The first-row limit stays fixed. thresholdHorizontalSpace is recomputed for each
                // later row from the device that starts it.
                double thresholdInitial = thresholdHorizontalSpace;
                Dictionary<int, int> DeviceCircuitsOriginal = new Dictionary<int, int>();
                // Returns the circuit's devices in chain order, and fills DeviceCircuitsOriginal
                // with a per-device count of other connected circuits, keyed by the model
                // element's integer id.
                List<FamilyInstance> circuitDevices = Circuit.TraceDevicesOnCircuitSingleList(circuit, ref DeviceCircuitsOriginal);

                List<BranchCircuitPair> circuitSegments = new List<BranchCircuitPair>();
                List<BranchCircuitRowInfo> bcRows = new List<BranchCircuitRowInfo>();

                // firstOfFirstRow decides later whether the feeder is torn down and reinserted.
                // primaryCircuitRow is true only until the first device has been handled.
                bool firstOfFirstRow = false;
                FamilyInstance firstOfFirstRowHeater = null;
                bool primaryCircuitRow = true;
                XYZ previousEndOfCircuit = null;

                // currentRowExtreme is the far edge of the row being filled in the wrap direction.
                // nextRowMin and nextRowMax bound the pending devices that will be wrapped. The
                // two counts feed the vertical spacing that WrapNextDevices computes.
                double currentRowExtreme = 0.0;
                int connectedCircuitsCurrentRow = 0;
                double nextRowMin = 0.0;
                double nextRowMax = 0.0;
                int maxConnectedCircuitsCurrentRow = 0;
                bool newRow = false;

                // bcHorizontalRowCount is the index of the row now receiving devices, and
                // bcPreviousRowIndex is the index of the row before the most recent wrap. Pairs
                // store these as their up and down rows.
                int bcHorizontalRowCount = 0;
                int bcPreviousRowIndex = 0;

                List<FamilyInstance> devicesInThisRow = new List<FamilyInstance>();
                // Existing feeder elements from this circuit in this view, converted to ids up
                // front. If the first device changes, these are deleted before a new feeder is
                // inserted.
                List<ElementId> itemsToCleanupDevices = OneLineDiagram.FeederFromCircuit(circuit, viewOneLine.Id).Select(fi => new ElementId(fi.Id.GetIntValue())).ToList(); //Bug-8491
                DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
                // The first one-line device produced in the loop. The feeder is run from the base
                // equipment to it.
                FamilyInstance firstHeater = null;

                //Snapshot each circuit device's insertion point before any moves, so we can decide
                //at the end whether shared branch-circuit segments with neighbors need fixing
                //Key is the FamilyInstance Id, allowing us to look up the current (possibly moved) insertion point
                Dictionary<ElementId, XYZ> movedDeviceOriginal = new Dictionary<ElementId, XYZ>();
                // Positions are recorded before any moves. FixSharedBranchCircuitSegments compares
                // against them at the end, and it then acts only on devices whose insertion point
                // changed.
                foreach (FamilyInstance fiDevice in circuitDevices)
                {
                    if (fiDevice == null) continue;
                    FamilyInstance fiDeviceOneLine = OneLineDiagram.DeviceFromModel(fiDevice, viewOneLine.Id);
                    if (fiDeviceOneLine == null || !fiDeviceOneLine.IsValidObject) continue;
                    if (!movedDeviceOriginal.ContainsKey(fiDeviceOneLine.Id))
                    {
                        movedDeviceOriginal[fiDeviceOneLine.Id] = DMUtil.InsertionPoint(fiDeviceOneLine);
                    }
                }

                //Clean up stale one-line devices of this circuit in this view
                string strCopyType, strOrigType;
                // An empty copy type means the circuit has no end-of-line graphic. That drives
                // both the deletion of an old one below and whether a null entry is appended to
                // the device list.
                OneLineDiagram.GetEndOfLineGraphicType(circuit, out strCopyType, out strOrigType);
                foreach (ElementId id in circuitInfo.GetIdList("OL_Device"))
                {
                    FamilyInstance fiCopy = doc.GetElement(id) as FamilyInstance;
                    if (fiCopy == null) continue;
                    if (fiCopy.OwnerViewId != viewOneLine.Id) continue;
                    DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiCopy);
                    // Each stale copy is deleted in its own transaction, and only when
                    // CanModifyOrReport allows it. Copies that cannot be modified stay in place.
                    if (infoOneLine.GetBool("bEOL"))
                    {
                        //Delete the end-of-line graphic when the circuit no longer has one
                        if (strCopyType == "")
                        {
                            if (fiCopy.CanModifyOrReport())
                            {
                                using (var trans = new Transaction(doc, "trans"))
                                {
                                    bool bStarted = trans.StartIfModifiable(doc);
                                    doc.Delete(fiCopy.Id);
                                    trans.CommitIfStarted(doc, bStarted);
                                }
                            }
                        }
                    }
                    else if (infoOneLine.GetId("idOneLineDevice") == ElementId.InvalidElementId)
                    {
                        //Stale/deleted model device id
                        if (fiCopy.CanModifyOrReport())
                        {
                            using (var trans = new Transaction(doc, "trans"))
                            {
                                bool bStarted = trans.StartIfModifiable(doc);
                                doc.Delete(fiCopy.Id);
                                trans.CommitIfStarted(doc, bStarted);
                            }
                        }
                    }
                    else
                    {
                        //Delete devices that are no longer displayed
                        FamilyInstance fiModel = OneLineDiagram.DeviceModelFromOneLine(fiCopy);
                        // Copies whose model device no longer passes DisplayDeviceOnRiser are
                        // removed. The insertion loop skips the same devices, so they are not
                        // recreated.
                        if (!DisplayDeviceOnRiser(fiModel) && fiCopy.CanModifyOrReport())
                        {
                            using (var trans = new Transaction(doc, "trans"))
                            {
                                bool bStarted = trans.StartIfModifiable(doc);
                                doc.Delete(fiCopy.Id);
                                trans.CommitIfStarted(doc, bStarted);
                            }
                        }
                    }
                }

                //Insert devices
                FamilyInstance heaterUpstream = null;
                // Sliding window over the chain: heaterUpstream is the previous placed device and
                // heaterDownstream the one before it. The three upstream* values remember how that
                // previous device was handled, for the pair built on the next iteration.
                FamilyInstance heaterDownstream = null;
                bool upstreamAlreadyInserted = false;
                XYZ upstreamLocation = null;
                bool upstreamPrimary = false;

                //Account for the case where we have an end of line device, otherwise we skip across it
                if (strCopyType != "")
                {
                    // A trailing null entry stands for the end-of-line graphic, so it is placed
                    // after the last device, at the final insertion point.
                    circuitDevices.Add(null);
                }

                foreach (FamilyInstance fi in circuitDevices)
                {
                    // Devices hidden from the riser are skipped entirely. They create no pair, so
                    // the chain links the displayed devices on either side of them directly.
                    if ((fi != null) && !DisplayDeviceOnRiser(fi)) continue;
                    //Insert device into OL and get flag whether it was already inserted
                    bool bAlreadyInserted;
                    FamilyInstance fiFeederDevice;
                    if (fi != null)
                    {
                        // InsertDevice returns the one-line device, either found or newly created,
                        // and sets bAlreadyInserted. A null result skips all the layout and
                        // linking below for this entry.
                        fiFeederDevice = GenerateSingleLine.InsertDevice(fi, insertionLast, 0, viewOneLine, true, out bAlreadyInserted, ref bDisplayError);
                    }
                    else
                    {
                        fiFeederDevice = GenerateSingleLine.InsertEndOfLineGraphic(circuit, insertionLast, viewOneLine, out bAlreadyInserted, ref bDisplayError);
                    }
                    if (fiFeederDevice != null)
                    {
                        if (firstHeater == null)
                        {
                            firstHeater = fiFeederDevice;
                        }

                        XYZ heatingRodTop = null;
                        DMElementInfo fiInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiFeederDevice);
                        // True when this circuit owns the device's position. An already-inserted
                        // device owned by another circuit is left where it is.
                        bool primaryCircuit = fiInfo.GetId("PrimaryCircuit") == circuit.Id;
                        // Registers the circuit on the device and uses the returned value as the
                        // per-circuit name suffix. Input's stored-data constructor rebuilds the
                        // same names from GetIdKey on this "Circuit" list, so both must produce
                        // the same suffix.
                        string circuitKey = fiInfo.SetIdList("Circuit", circuit.Id).ToString();
                        // Only the first placed device stores the Input, which is where
                        // CreateInput looks for it on the next run.
                        if (heaterUpstream == null)
                        {
                            input.Save(fiInfo, circuitKey);
                        }
                        if (primaryCircuitRow)
                        {
                            firstOfFirstRowHeater = fiFeederDevice;
                            // The stored FirstDevice value is read before this iteration
                            // overwrites it, so it reflects the previous run. The feeder is
                            // rebuilt when the device is new, when it was not the previous first
                            // device, or when no feeder elements existed in the view.
                            if (!bAlreadyInserted || fiInfo.GetId("FirstDevice" + circuitKey) != fiFeederDevice.Id || itemsToCleanupDevices.Count == 0)
                            {
                                firstOfFirstRow = true;
                            }
                        }
                        BoundingBoxXYZ bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);

                        // Already-inserted devices record their position as heatingRodTop, which
                        // becomes the pair's original location. New devices leave it null.
                        if (bAlreadyInserted)
                        {
                            //Device was already on the one-line: only reposition it if this circuit owns it
                            heatingRodTop = DMUtil.InsertionPoint(fiFeederDevice);

                            if (primaryCircuit)
                            {
                                XYZ endOfCircuit;
                                if (input.bRight)
                                {
                                    endOfCircuit = new XYZ(bbGeometricOneLineThisDevice.Min.X, heatingRodTop.Y, 0);
                                }
                                else
                                {
                                    endOfCircuit = new XYZ(bbGeometricOneLineThisDevice.Max.X, heatingRodTop.Y, 0);
                                }
                                // The move aligns both X and Y. For example, with insertionLast at
                                // (12, 5), the device's Min.X at 10 and its insertion Y at 3, the
                                // end is (10, 3) and diff is (2, 2). The left edge lands at 12 and
                                // the insertion point on row height 5.
                                XYZ diff = insertionLast - endOfCircuit;
                                //Move fiFeederDevice into position
                                if (primaryCircuitRow)
                                {
                                    // The first device moves through OneLineDiagram.MoveEquipment,
                                    // and later ones through Move_Timed with snapping turned off.
                                    OneLineDiagram.MoveEquipment(fiFeederDevice, diff, viewOneLine);
                                }
                                else
                                {
                                    Move_Timed(fiFeederDevice, diff, true);
                                }

                                //Update geometry
                                bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);

                                //Ensure that the end of the branch circuit is at least a certain distance from the previous circuit's end
                                //unless this is the first device
                                XYZ currentEndOfCircuit;
                                if (input.bRight)
                                {
                                    currentEndOfCircuit = bbGeometricOneLineThisDevice.Min;
                                }
                                else
                                {
                                    currentEndOfCircuit = bbGeometricOneLineThisDevice.Max;
                                }
                                // Keeps chain ends at least DeviceSpacing apart, except for the
                                // first device. For example, with a DeviceSpacing of 2, a previous
                                // end X of 10 and a current end X of 11, the gap of 1 is too
                                // small, so the device shifts by +1 to end at 12 on the right
                                // side.
                                if (!primaryCircuitRow && previousEndOfCircuit != null && Math.Abs(currentEndOfCircuit.X - previousEndOfCircuit.X) < GenerateSingleLine.settings.DeviceSpacing)
                                {
                                    XYZ insertionLast2;
                                    if (input.bRight)
                                    {
                                        insertionLast2 = previousEndOfCircuit + new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0);
                                    }
                                    else
                                    {
                                        insertionLast2 = previousEndOfCircuit - new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0);
                                    }
                                    Move_Timed(fiFeederDevice, new XYZ(insertionLast2.X - currentEndOfCircuit.X, 0, 0), true);
                                    bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);
                                    previousEndOfCircuit = insertionLast2;
                                }
                                else
                                {
                                    previousEndOfCircuit = currentEndOfCircuit;
                                }

                                //Update for next iteration
                                //insertionx is the next attach point in x
                                //insertiony is the height of the circuit, so likely not to change on the same row
                                if (input.bRight)
                                {
                                    // The next device attaches one FeederOffset past this device's
                                    // far edge. A Max.X of 15 with an offset of 0.5 gives 15.5,
                                    // while Y stays at the row height.
                                    insertionLast = new XYZ(bbGeometricOneLineThisDevice.Max.X + GenerateSingleLine.settings.FeederOffset, insertionLast.Y, 0);
                                }
                                else
                                {
                                    insertionLast = new XYZ(bbGeometricOneLineThisDevice.Min.X - GenerateSingleLine.settings.FeederOffset, insertionLast.Y, 0);
                                }
                            }
                        }
                        else
                        {
                            //Newly inserted device -> move to insertionLast - that is, next upstream end
                            //and set insertionLast
                            XYZ diff;
                            // Only X is adjusted for new devices. InsertDevice placed them at
                            // insertionLast, so their height already follows the row. For example,
                            // with insertionLast.X at 12 and Min.X at 9, diff is (3, 0, 0).
                            if (input.bRight)
                            {
                                diff = new XYZ(insertionLast.X - bbGeometricOneLineThisDevice.Min.X, 0, 0);
                            }
                            else
                            {
                                diff = new XYZ(insertionLast.X - bbGeometricOneLineThisDevice.Max.X, 0, 0);
                            }
                            //Move fiFeederDevice into position
                            if (primaryCircuitRow)
                            {
                                OneLineDiagram.MoveEquipment(fiFeederDevice, diff, viewOneLine);
                            }
                            else
                            {
                                Move_Timed(fiFeederDevice, diff, true);
                            }

                            //Update geometry
                            bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);

                            //Ensure that the end of the branch circuit is at least a certain distance from the previous circuit's end
                            //unless this is the first device
                            XYZ currentEndOfCircuit;
                            if (input.bRight)
                            {
                                currentEndOfCircuit = bbGeometricOneLineThisDevice.Min;
                            }
                            else
                            {
                                currentEndOfCircuit = bbGeometricOneLineThisDevice.Max;
                            }
                            // Same minimum end spacing as for repositioned devices, applied after
                            // the device has been moved to the attach point.
                            if (!primaryCircuitRow && previousEndOfCircuit != null && Math.Abs(currentEndOfCircuit.X - previousEndOfCircuit.X) < GenerateSingleLine.settings.DeviceSpacing)
                            {
                                XYZ insertionLast2;
                                if (input.bRight)
                                {
                                    insertionLast2 = previousEndOfCircuit + new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0);
                                }
                                else
                                {
                                    insertionLast2 = previousEndOfCircuit - new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0);
                                }
                                Move_Timed(fiFeederDevice, new XYZ(insertionLast2.X - currentEndOfCircuit.X, 0, 0), true);
                                bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);
                                previousEndOfCircuit = insertionLast2;
                            }
                            else
                            {
                                previousEndOfCircuit = currentEndOfCircuit;
                            }

                            //Update for next iteration
                            //insertionx is the next attach point in x
                            //insertiony is the height of the circuit, so likely not to change on the same row
                            if (input.bRight)
                            {
                                insertionLast = new XYZ(bbGeometricOneLineThisDevice.Max.X + GenerateSingleLine.settings.FeederOffset, insertionLast.Y, 0);
                            }
                            else
                            {
                                insertionLast = new XYZ(bbGeometricOneLineThisDevice.Min.X - GenerateSingleLine.settings.FeederOffset, insertionLast.Y, 0);
                            }

                            //Set PrimaryCircuit = this circuit so we can quickly query the OL device and determine which circuit it is being used as a branch on
                            fiInfo.SetId("PrimaryCircuit", circuit.Id);
                        }

                        //In all cases set FirstDevice to refer to the first device inserted on this circuit
                        //this is so that when transferring from one device to another for input purposes we
                        //do it along that line
                        if (primaryCircuitRow)
                        {
                            // The circuit's FirstDevice list and every device's per-circuit
                            // FirstDevice value point at the first placed device. CreateInput and
                            // the firstOfFirstRow test both read them.
                            circuitInfo.SetIdList("FirstDevice", firstOfFirstRowHeater.Id);
                        }
                        fiInfo.SetId("FirstDevice" + circuitKey, firstOfFirstRowHeater.Id);
                        // Cleared on every device here. It is set again only for the devices of
                        // the final row after the loop.
                        fiInfo.SetBool("LastCircuitRow", false);
                        fiInfo.Save();

                        // Row-limit checks apply only to devices this pass positioned or this
                        // circuit owns. Foreign devices do not trigger wrapping.
                        if ((!bAlreadyInserted) || primaryCircuit)
                        {
                            //If we are on the right side, check if the device extends past the width limit,
                            //and if that's the case start a new row...
                            if (input.bRight)
                            {
                                // The first device whose far edge crosses the first-row limit
                                // opens a pending row. The limit for that pending row is measured
                                // from its own Min.X.
                                if (bbGeometricOneLineThisDevice.Max.X > thresholdInitial)
                                {
                                    if (!newRow)
                                    {
                                        // For example, with the crossing device's Min.X at 60, a
                                        // width of 50 and a FeederOffset of 0.5, the pending row's
                                        // limit is 109.5.
                                        thresholdHorizontalSpace = bbGeometricOneLineThisDevice.Min.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;
                                        bcHorizontalRowCount += 1;
                                        // Closes the first row with a zero-height band at the
                                        // current extreme and the connection count gathered so
                                        // far.
                                        bcRows.Add(new BranchCircuitRowInfo(currentRowExtreme, currentRowExtreme, connectedCircuitsCurrentRow));
                                    }
                                    newRow = true;

                                    // The pending row is wrapped when the device that exceeds its
                                    // limit has been added. That device moves together with the
                                    // rest.
                                    if (newRow && bbGeometricOneLineThisDevice.Max.X > thresholdHorizontalSpace)
                                    {
                                        //Add device to this row
                                        devicesInThisRow.Add(fiFeederDevice);

                                        //We've worked our way past the limit for this row
                                        XYZ diff = WrapNextDevices(devicesInThisRow, currentRowExtreme, nextRowMin, connectedCircuitsCurrentRow, maxConnectedCircuitsCurrentRow, viewOneLine, input);

                                        // The wrap offset also shifts the attach point, so
                                        // following devices continue after the wrapped ones on the
                                        // new row.
                                        insertionLast += diff;
                                        // The wrapped row's far edge becomes the extreme that the
                                        // next wrap stacks against.
                                        currentRowExtreme = nextRowMax + diff.Y;
                                        // The wrapped row's connection count becomes the current
                                        // row's count, which WrapNextDevices uses for the next
                                        // spacing.
                                        connectedCircuitsCurrentRow = maxConnectedCircuitsCurrentRow;

                                        // previousEndOfCircuit and the next limit are re-read from
                                        // the moved device.
                                        bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);
                                        if (input.bRight)
                                        {
                                            previousEndOfCircuit = bbGeometricOneLineThisDevice.Min;
                                        }
                                        else
                                        {
                                            previousEndOfCircuit = bbGeometricOneLineThisDevice.Max;
                                        }
                                        // Measured from the crossing device's Min.X after it has
                                        // moved.
                                        thresholdHorizontalSpace = bbGeometricOneLineThisDevice.Min.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;
                                        devicesInThisRow.Clear();
                                        // Row indexes advance, so later pairs get the previous row
                                        // as their up row and the new row as their down row.
                                        bcPreviousRowIndex = bcHorizontalRowCount;
                                        bcHorizontalRowCount += 1;
                                        // Records the wrapped row's band: its near edge shifted by
                                        // the wrap offset and its far edge as the new extreme. The
                                        // crossing device is re-added to the cleared pending list
                                        // further down, so it opens the next pending row and moves
                                        // again with it.
                                        bcRows.Add(new BranchCircuitRowInfo(nextRowMin + diff.Y, currentRowExtreme, connectedCircuitsCurrentRow));
                                    }
                                    //Find verticals, set up next place to move up
                                    if (input.bUp)
                                    {
                                        // With bUp, "min" is the bottom edge and "max" the top;
                                        // otherwise they swap. So nextRowMin is always the edge
                                        // nearest the current row and nextRowMax the far edge.
                                        nextRowMin = bbGeometricOneLineThisDevice.Min.Y;
                                        nextRowMax = bbGeometricOneLineThisDevice.Max.Y;
                                    }
                                    else
                                    {
                                        nextRowMin = bbGeometricOneLineThisDevice.Max.Y;
                                        nextRowMax = bbGeometricOneLineThisDevice.Min.Y;
                                    }
                                }
                            }
                            else
                            {
                                //If we are on the left side, check if the device extends past the width limit,
                                //and if that's the case start a new row...
                                if (bbGeometricOneLineThisDevice.Min.X < thresholdInitial)
                                {
                                    // Mirror of the right-side logic: the device's Max.X sets
                                    // where the pending row's limit is measured from, and the
                                    // limit lies dMaxWidth to its left.
                                    if (!newRow)
                                    {
                                        thresholdHorizontalSpace = bbGeometricOneLineThisDevice.Max.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;
                                        bcHorizontalRowCount += 1;
                                        bcRows.Add(new BranchCircuitRowInfo(currentRowExtreme, currentRowExtreme, connectedCircuitsCurrentRow));
                                    }
                                    newRow = true;
                                    // The pending row wraps when the device's left edge passes the
                                    // pending limit.
                                    if (newRow && bbGeometricOneLineThisDevice.Min.X < thresholdHorizontalSpace)
                                    {
                                        //Add device to this row
                                        devicesInThisRow.Add(fiFeederDevice);

                                        //We've worked our way past the limit for this row
                                        XYZ diff = WrapNextDevices(devicesInThisRow, currentRowExtreme, nextRowMin, connectedCircuitsCurrentRow, maxConnectedCircuitsCurrentRow, viewOneLine, input);

                                        insertionLast += diff;
                                        currentRowExtreme = nextRowMax + diff.Y;
                                        connectedCircuitsCurrentRow = maxConnectedCircuitsCurrentRow;

                                        bbGeometricOneLineThisDevice = BBN_Timed(fiFeederDevice, viewOneLine);
                                        if (input.bRight)
                                        {
                                            previousEndOfCircuit = bbGeometricOneLineThisDevice.Min;
                                        }
                                        else
                                        {
                                            previousEndOfCircuit = bbGeometricOneLineThisDevice.Max;
                                        }
                                        thresholdHorizontalSpace = bbGeometricOneLineThisDevice.Max.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;
                                        devicesInThisRow.Clear();
                                        bcPreviousRowIndex = bcHorizontalRowCount;
                                        bcHorizontalRowCount += 1;
                                        bcRows.Add(new BranchCircuitRowInfo(nextRowMin + diff.Y, currentRowExtreme, connectedCircuitsCurrentRow));
                                    }
                                    //Find verticals, set up next place to move up
                                    if (input.bUp)
                                    {
                                        nextRowMin = bbGeometricOneLineThisDevice.Min.Y;
                                        nextRowMax = bbGeometricOneLineThisDevice.Max.Y;
                                    }
                                    else
                                    {
                                        nextRowMin = bbGeometricOneLineThisDevice.Max.Y;
                                        nextRowMax = bbGeometricOneLineThisDevice.Min.Y;
                                    }
                                }
                            }
                        }

                        //Find verticals, track the vertical extent of the current and next rows
                        if (newRow)
                        {
                            // While a row is pending, its near and far edges only grow outward,
                            // using the same direction-dependent meaning as above.
                            if (input.bUp)
                            {
                                nextRowMin = Math.Min(nextRowMin, bbGeometricOneLineThisDevice.Min.Y);
                                nextRowMax = Math.Max(nextRowMax, bbGeometricOneLineThisDevice.Max.Y);
                            }
                            else
                            {
                                nextRowMin = Math.Max(nextRowMin, bbGeometricOneLineThisDevice.Max.Y);
                                nextRowMax = Math.Min(nextRowMax, bbGeometricOneLineThisDevice.Min.Y);
                            }
                        }
                        else
                        {
                            // Without a pending row, the first device sets the current extreme
                            // outright, and each later device can only push it further out in the
                            // wrap direction.
                            if (primaryCircuitRow)
                            {
                                if (input.bUp)
                                {
                                    currentRowExtreme = bbGeometricOneLineThisDevice.Max.Y;
                                }
                                else
                                {
                                    currentRowExtreme = bbGeometricOneLineThisDevice.Min.Y;
                                }
                            }
                            else
                            {
                                if (input.bUp)
                                {
                                    currentRowExtreme = Math.Max(currentRowExtreme, bbGeometricOneLineThisDevice.Max.Y);
                                }
                                else
                                {
                                    currentRowExtreme = Math.Min(currentRowExtreme, bbGeometricOneLineThisDevice.Min.Y);
                                }
                            }
                        }

                        //Determine connection count
                        int thisRowConnectCount = 0;
                        if (fi != null)
                        {
                            // Only model devices listed in DeviceCircuitsOriginal contribute a
                            // count. The end-of-line entry and unlisted devices count as zero.
                            if (DeviceCircuitsOriginal.TryGetValue(fi.Id.GetIntValue(), out thisRowConnectCount))
                            {
                                if (newRow)
                                {
                                    maxConnectedCircuitsCurrentRow = Math.Max(maxConnectedCircuitsCurrentRow, thisRowConnectCount);
                                }
                                else
                                {
                                    connectedCircuitsCurrentRow = Math.Max(connectedCircuitsCurrentRow, thisRowConnectCount);
                                }
                            }
                            //else -> this circuit is only used by one device on the circuit -> 0 correct
                        }

                        if (newRow)
                        {
                            // Every device handled while a row is pending joins the list that
                            // WrapNextDevices will move.
                            devicesInThisRow.Add(fiFeederDevice);
                        }

                        //Connect the two circuit segments
                        if (circuitSegments.Count > 0)
                        {
                            // The previous pair's next is filled in before the new pair is
                            // created, so it points at the current device.
                            circuitSegments.Last().next = fiFeederDevice;
                        }
                        if (heaterUpstream != null)
                        {
                            // Row indexes for the pair, replaced by −1 below for a device that is
                            // already on the diagram and owned by another circuit.
                            int upRow = bcPreviousRowIndex;
                            int downRow = bcHorizontalRowCount;
                            //Devices owned by another circuit get no row
                            if (upstreamAlreadyInserted && !upstreamPrimary)
                            {
                                upRow = -1;
                            }
                            if (bAlreadyInserted && !primaryCircuit)
                            {
                                downRow = -1;
                            }
                            // The first placed device creates no pair. Each later one forms a pair
                            // with the device before it, carrying the before-move locations
                            // recorded for both.
                            BranchCircuitPair branchHeaters = new BranchCircuitPair(heaterDownstream, heaterUpstream, upstreamAlreadyInserted, upstreamLocation, upRow, fiFeederDevice, bAlreadyInserted, heatingRodTop, downRow);
                            circuitSegments.Add(branchHeaters);
                        }

                        //Upstream is the previous heater for joining
                        heaterDownstream = heaterUpstream;
                        // The window slides: the current device becomes the next pair's upstream,
                        // with its insertion state, its position and its ownership.
                        heaterUpstream = fiFeederDevice;
                        upstreamAlreadyInserted = bAlreadyInserted;
                        upstreamLocation = heatingRodTop;
                        upstreamPrimary = primaryCircuit;
                        primaryCircuitRow = false;
                        // Devices are added to the circuit's OL_Device list, which the cleanup
                        // pass and OwnedRowAnchor read on later runs.
                        circuitInfo.SetIdList("OL_Device", fiFeederDevice.Id);

                        // The null entry produced the end-of-line graphic, which is also listed
                        // under OL_EOL.
                        if (fi == null)
                        {
                            circuitInfo.SetIdList("OL_EOL", fiFeederDevice.Id);
                        }
                    }
                }
                // Saves the circuit-level lists written during the loop in one call.
                circuitInfo.Save();

                //Wrap the devices of the last row
                if (newRow && devicesInThisRow.Count > 0)
                {
                    // The last pending row is wrapped here, because no further device pushes past
                    // its limit.
                    XYZ diff = WrapNextDevices(devicesInThisRow, currentRowExtreme, nextRowMin, connectedCircuitsCurrentRow, maxConnectedCircuitsCurrentRow, viewOneLine, input);

                    // Records the final row's band shifted by the wrap offset, with the pending
                    // row's connection count.
                    bcRows.Add(new BranchCircuitRowInfo(nextRowMin + diff.Y, nextRowMax + diff.Y, maxConnectedCircuitsCurrentRow));

                    foreach (FamilyInstance fi in devicesInThisRow)
                    {
                        DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                        infoOneLine.SetBool("LastCircuitRow", true);
                        infoOneLine.Save();
                    }
                }
                else
                {
                    //Single row: all devices are on the last row
                    if (circuitSegments.Count > 0)
                    {
                        // In the single-row case, the chain's first upstream device and every
                        // downstream device with a row are flagged as last row.
                        DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(circuitSegments.First().upstream);
                        infoOneLine.SetBool("LastCircuitRow", true);
                        infoOneLine.Save();
                        foreach (BranchCircuitPair bcp in circuitSegments)
                        {
                            //Skip pairs whose downstream device belongs to another circuit
                            if (bcp.downstreamRow == -1) continue;
                            infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(bcp.downstream);
                            infoOneLine.SetBool("LastCircuitRow", true);
                            infoOneLine.Save();
                        }
                    }
                }
                // At least one row entry is guaranteed when nothing wrapped, so segment insertion
                // always has a band for row 0.
                if (bcRows.Count == 0)
                {
                    bcRows.Add(new BranchCircuitRowInfo(currentRowExtreme, currentRowExtreme, connectedCircuitsCurrentRow));
                }

                //Run the feeder from upstream device
                FamilyInstance fsEquipment = circuit.BaseEquipment;
                FamilySymbol fsLine = null;
                bool bUseDefaultSegment = true;
                // The feeder needs both a base equipment and at least one placed device. Without
                // either, no feeder is inserted here.
                if (fsEquipment != null && firstHeater != null)
                {
                    FamilyInstance fiBaseEquipment = OneLineDiagram.DeviceFromModel(fsEquipment, viewOneLine.Id);

                    //Insert the feeder into the circuit that was just generated if the root has to be generated
                    if (firstOfFirstRow)
                    {
                        //Delete the old feeder segments of this circuit that can be modified
                        List<ElementId> feederElementsCleanup = new List<ElementId>();
                        // Only feeder elements that still exist and can be modified are deleted.
                        // The rest stay alongside the new feeder.
                        foreach (ElementId idOldInserted in itemsToCleanupDevices)
                        {
                            Element e = doc.GetElement(idOldInserted);
                            if (e != null && e.CanModifyOrReport())
                            {
                                feederElementsCleanup.Add(idOldInserted);
                            }
                        }
                        if (feederElementsCleanup.Count > 0)
                        {
                            using (Transaction trans = new Transaction(doc, "trans"))
                            {
                                bool bStarted = trans.StartIfModifiable(doc);
                                doc.Delete(feederElementsCleanup);
                                trans.CommitIfStarted(doc, bStarted);
                            }
                        }

                        //Insert feeder
                        var r = OneLineDiagram.InsertFeeder(fiBaseEquipment, firstHeater, true, circuit, true, true, input.bRight, viewOneLine, null, null, null, input.bAutoInsert, null);
                        // The segment type chosen by InsertFeeder is reused for the branch
                        // segments, and restyling the existing feeder is skipped.
                        fsLine = r.fsLine;
                        bUseDefaultSegment = false;
                    }
                }

                //Transfer the data to all other instances (also useful in delete/undo case)
                if (bUseDefaultSegment)
                {
                    // On this path fsLine has not been set, so the circuit's default feeder
                    // segment type is loaded.
                    if (fsLine == null)
                    {
                        fsLine = OneLineDiagram.LoadDefaultFeederSegmentGraphic(circuit, true);
                    }
                    if (fsLine != null && fsLine.IsValidObject && firstHeater != null)
                    {
                        using (Transaction trans = new Transaction(doc, "trans"))
                        {
                            bool bStarted = trans.StartIfModifiable(doc);

                            // Activate runs inside the open transaction because activating a
                            // family symbol can modify the document.
                            fsLine.Activate();

                            foreach (FamilyInstance fiUpstreamDevice in OneLineDiagram.FeederFromDeviceOneLine(firstHeater, circuit.Id))
                            {
                                //Task 9241 Don't accidentally overwrite panel end feeder data
                                if (!fiUpstreamDevice.IsEditable()) continue;
                                // Instance values are saved and restored around ChangeTypeId, so
                                // switching the segment type keeps the shared and family parameter
                                // values.
                                if (fiUpstreamDevice.Symbol.Id != fsLine.Id)
                                {
                                    List<DMUtil.ParameterInfo> dataSaved = new List<DMUtil.ParameterInfo>();
                                    dataSaved = DMUtil.SaveSharedAndFamilyParameters(fiUpstreamDevice);
                                    fiUpstreamDevice.ChangeTypeId(fsLine.Id);
                                    DMUtil.RestoreSharedAndFamilyParameters(fiUpstreamDevice, dataSaved);
                                }
                                // Circuit data is written onto every feeder instance from the
                                // first device, whether or not its type changed.
                                OneLineDiagram.TransferData(circuit, fiUpstreamDevice, false);
                            }
                            trans.CommitIfStarted(doc, bStarted);
                        }
                    }
                }

                //Before we insert the branch circuit segments, clean up the ones that are unused because we have re-positioned branch circuits
                OneLineDiagram.DeleteUnusedBranchCircuitSegments(circuit, circuitSegments, viewOneLine);

                //Insert branch circuit segments - segments between branches of the circuit
                List<BoundingBoxXYZ> obstructionBoxes = OneLineDiagram.FindEquipmentDetailItems(viewOneLine);
                // Each InsertBranchCircuitSegment result carries a row and an ordered segment
                // list. The overlap and intersection passes compare these by row.
                List<OneLineDiagram.BranchCircuitSegmentReturn> theList = new List<OneLineDiagram.BranchCircuitSegmentReturn>();
                //Collect the feeder runs in the view once
                List<XYZ[]> feederRunsForVerify = OneLineDiagram.FindFeederRuns(viewOneLine);
                // Obstruction boxes and feeder runs are gathered once before the loop, so segments
                // inserted in this loop are not added to them as obstacles for later pairs.
                foreach (BranchCircuitPair bcp in circuitSegments)
                {
                    theList.Add(OneLineDiagram.InsertBranchCircuitSegment(bcp, bcRows, circuit, input, viewOneLine, obstructionBoxes, fsLine, null, feederRunsForVerify));
                }

                //Fix overlapping segments on the same row
                FixOverlapsBetweenRows(viewOneLine, theList);

                //Fix intersections between segments on the same row
                FixIntersectionsBetweenRows(viewOneLine, theList);

                //Fix branch circuit segments of neighboring circuits that share devices which got moved
                FixSharedBranchCircuitSegments(circuit, input, viewOneLine, movedDeviceOriginal, obstructionBoxes);
            }
        }

        /// <summary>
        /// After devices were moved, rebuilds the branch circuit segments of the other circuits
        /// that use any of the moved devices.
        /// </summary>
        public static void FixSharedBranchCircuitSegments(ElectricalSystem circuit, Input input,
            View viewOneLine, Dictionary<ElementId, XYZ> preMovePositions, List<BoundingBoxXYZ> obstructionBoxes)
        {
            // Nothing to repair without a snapshot. Only entries whose current insertion point
            // differs from the recorded one are carried forward.
            if (preMovePositions == null || preMovePositions.Count == 0) return;

            Document doc = circuit.Document;

            //Filter down to device ids whose current position differs from the snapshot
            Dictionary<ElementId, XYZ> movedDevices = new Dictionary<ElementId, XYZ>();
            foreach (KeyValuePair<ElementId, XYZ> kvp in preMovePositions)
            {
                FamilyInstance fiDevice = doc.GetElement(kvp.Key) as FamilyInstance;
                if (fiDevice == null || !fiDevice.IsValidObject) continue;
                if (!DMUtil.Eq(kvp.Value, DMUtil.InsertionPoint(fiDevice))) movedDevices[kvp.Key] = kvp.Value;
            }
            // Returns early when no device actually moved, so neighbouring circuits are not
            // touched.
            if (movedDevices.Count == 0) return;

            //Collect the other circuits that use the moved devices
            HashSet<ElementId> constituents = new HashSet<ElementId>();
            // Each moved device's "Circuit" list names every circuit using it. The set removes
            // duplicates, so each neighbour circuit is reconciled once even when it shares several
            // moved devices.
            foreach (ElementId idDevice in movedDevices.Keys)
            {
                FamilyInstance fiDevice = doc.GetElement(idDevice) as FamilyInstance;
                if (fiDevice == null || !fiDevice.IsValidObject) continue;
                DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                foreach (ElementId idC in infoOneLine.GetIdList("Circuit"))
                {
                    // The circuit just generated is excluded, since DoGenerate already rebuilt its
                    // segments.
                    if (idC == circuit.Id) continue;
                    constituents.Add(idC);
                }
            }

            //For each neighbor circuit, rebuild its affected branch segments
            foreach (ElementId idConstituent in constituents)
            {
                // Elements that are missing or are not electrical systems are skipped.
                ElectricalSystem esNeighbor = doc.GetElement(idConstituent) as ElectricalSystem;
                if (esNeighbor == null || !esNeighbor.IsValidObject) continue;
                ReconcileNeighborBranchSegments(esNeighbor, input, viewOneLine, movedDevices, obstructionBoxes);
            }
        }

        /// <summary>
        /// Rebuilds the branch circuit segments of a neighbor circuit in this view whose upstream or
        /// downstream device was moved, once per distinct device pair.
        /// </summary>
        private static void ReconcileNeighborBranchSegments(ElectricalSystem esNeighbor,
            Input inputUpdated, View viewOneLine, Dictionary<ElementId, XYZ> movedDeviceOriginal,
            List<BoundingBoxXYZ> obstructionBoxes)
        {
            // Gathers the neighbour's branch segments in this view that have both link ends set
            // and at least one moved end. They are grouped by the upstream/downstream id pair, and
            // one segment is reinserted per pair.
            Document doc = esNeighbor.Document;
            DMElementInfo info = ElementInfo.GetCircuitInfo(esNeighbor);

            //Group the neighbor's branch circuit segments that touch a moved device by (upstream, downstream) pair
            Dictionary<string, BranchCircuitPair> sharedPairs = new Dictionary<string, BranchCircuitPair>();
            foreach (ElementId id in info.GetIdList("OL_BranchCircuit"))
            {
                FamilyInstance fiSeg = doc.GetElement(id) as FamilyInstance;
                if (fiSeg == null || !fiSeg.IsValidObject) continue;
                //Only segments in this view
                if (fiSeg.OwnerViewId != viewOneLine.Id) continue;
                DMElementInfo infoSeg = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSeg);
                ElementId idUp = infoSeg.GetId("Link_Upstream");
                ElementId idDown = infoSeg.GetId("Link_Downstream");
                // Segments missing either link are not grouped.
                if (idUp == ElementId.InvalidElementId || idDown == ElementId.InvalidElementId) continue;
                //Skip if neither end was moved
                if (!movedDeviceOriginal.ContainsKey(idUp) && !movedDeviceOriginal.ContainsKey(idDown)) continue;

                // The key joins the upstream and downstream ids, so several segment pieces between
                // the same two devices collect under one pair.
                string key = idUp.ToString() + "_" + idDown.ToString();
                BranchCircuitPair bcp;
                if (!sharedPairs.TryGetValue(key, out bcp))
                {
                    //Use the original pre-move location if that device moved, otherwise the current location
                    FamilyInstance fiUp = doc.GetElement(idUp) as FamilyInstance;
                    FamilyInstance fiDown = doc.GetElement(idDown) as FamilyInstance;
                    if (fiUp == null || !fiUp.IsValidObject || fiDown == null || !fiDown.IsValidObject) continue;
                    XYZ ptUp;
                    XYZ ptUpOld;
                    // A moved end uses its snapshot position and an unmoved end its current one.
                    // The pair therefore reports movement only for devices that actually moved.
                    ptUp = movedDeviceOriginal.TryGetValue(idUp, out ptUpOld) ? ptUpOld : DMUtil.InsertionPoint(fiUp);
                    XYZ ptDown;
                    XYZ ptDownOld;
                    ptDown = movedDeviceOriginal.TryGetValue(idDown, out ptDownOld) ? ptDownOld : DMUtil.InsertionPoint(fiDown);

                    // Both ends are marked already inserted, and row 0 is used for both. The pair
                    // has no previous or next device.
                    bcp = new BranchCircuitPair(null, fiUp, true, ptUp, 0, fiDown, true, ptDown, 0);
                    sharedPairs[key] = bcp;
                }
                // Each matching segment instance is attached to its pair. A pair that could not be
                // built because an end was invalid collects none, and later segments with the same
                // key try again.
                bcp.circuitSegments.Add(fiSeg);
            }

            if (sharedPairs.Count == 0) return;

            //Use the neighbor's own input if it has one in this view
            Input inputNeighbor = CreateInput(viewOneLine, esNeighbor);
            // When the neighbour has no stored first device in this view, the calling circuit's
            // Input is used instead.
            if (inputNeighbor == null)
            {
                inputNeighbor = inputUpdated;
            }
            FamilySymbol fsLine = OneLineDiagram.LoadDefaultFeederSegmentGraphic(esNeighbor, true);
            // An empty row list is passed, so reconciled segments get no row bands from this code.
            List<BranchCircuitRowInfo> bcRows = new List<BranchCircuitRowInfo>();
            List<XYZ[]> feederRuns = OneLineDiagram.FindFeederRuns(viewOneLine);

            //Rebuild one segment per pair
            foreach (BranchCircuitPair bcp in sharedPairs.Values)
            {
                // The results are not collected, so these rebuilt segments do not go through the
                // overlap or intersection passes.
                OneLineDiagram.InsertBranchCircuitSegment(bcp, bcRows, esNeighbor, inputNeighbor, viewOneLine, obstructionBoxes, fsLine, null, feederRuns);
            }
        }

        /// <summary>
        /// Decides which devices appear on the one-line. Both the stale-copy cleanup and the
        /// insertion loop in DoGenerate use it.
        /// </summary>
        public static bool DisplayDeviceOnRiser(FamilyInstance fi)
        {
            return OneLineDiagram.DisplayDeviceOnRiserImpl(fi);
        }

        //Offsets overlapping segments of different branch circuits on the same row by one feeder offset,
        //choosing the side that does not intersect the neighboring segments
        public static void FixOverlapsBetweenRows(View viewOneLine, List<OneLineDiagram.BranchCircuitSegmentReturn> segmentReturnList)
        {
            // Endpoints are cached per segment id. After a move, the moved segment's entries are
            // evicted so later comparisons read its new position.
            Dictionary<int, (XYZ, XYZ, bool)> pointsCache = new Dictionary<int, (XYZ, XYZ, bool)>();
            Document doc = viewOneLine.Document;
            // One transaction object is reused. Each move starts it only when the document can be
            // modified and commits it straight away.
            using (Transaction trans = new Transaction(doc, "trans"))
            {
                foreach (OneLineDiagram.BranchCircuitSegmentReturn segA in segmentReturnList)
                {
                    foreach (OneLineDiagram.BranchCircuitSegmentReturn segB in segmentReturnList)
                    {
                        // Every ordered pair of results on the same row is visited, so each
                        // unordered pair is checked twice, once in each direction. Results whose
                        // first segment is the same instance are treated as the same chain.
                        if (segA.row != segB.row) continue;
                        if (segA.segments == null || segB.segments == null || segA.segments.Count == 0 || segB.segments.Count == 0) continue;
                        if (segA.segments[0] == null || !segA.segments[0].IsValidObject || segB.segments[0] == null || !segB.segments[0].IsValidObject) continue;
                        if (segA.segments[0].Id.GetIntValue() == segB.segments[0].Id.GetIntValue()) continue;

                        for (int iA = 0; iA < segA.segments.Count; iA++)
                        {
                            FamilyInstance fiA = segA.segments[iA];
                            XYZ a0, a1;
                            if (!OneLineDiagram.GetFeederPointsCached(fiA, pointsCache, out a0, out a1)) continue;

                            for (int iB = 0; iB < segB.segments.Count; iB++)
                            {
                                FamilyInstance fiB = segB.segments[iB];
                                XYZ b0, b1;
                                if (!OneLineDiagram.GetFeederPointsCached(fiB, pointsCache, out b0, out b1)) continue;
                                if (!DMUtil.SegmentOverlap(a0, a1, b0, b1)) continue;

                                //End segments connect to devices and are not moved
                                bool moveA = true;
                                bool moveB = true;
                                // The first and last segments of each chain are never moved. If
                                // both overlapping segments are ends, the overlap is left as it
                                // is.
                                if (iA == 0 || iA == segA.segments.Count - 1)
                                {
                                    moveA = false;
                                }
                                if (iB == 0 || iB == segB.segments.Count - 1)
                                {
                                    moveB = false;
                                }
                                if (!moveA && !moveB) continue;

                                // B is tried first, then A. For each, the −90° side is tried
                                // before the +90° side, each offset by one FeederOffset.
                                if (moveB)
                                {
                                    XYZ prev0 = new XYZ();
                                    XYZ prev1 = new XYZ();
                                    XYZ next0 = new XYZ();
                                    XYZ next1 = new XYZ();
                                    bool hasPrev = false;
                                    bool hasNext = false;
                                    XYZ ptInters;
                                    // When moving B, the candidate must not cross A's own
                                    // neighbouring segments. A side is rejected only if it
                                    // intersects a neighbour that exists.
                                    if (iA > 0)
                                    {
                                        FamilyInstance fiPrev = segA.segments[iA - 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiPrev, pointsCache, out prev0, out prev1))
                                        {
                                            hasPrev = true;
                                        }
                                    }
                                    if (iA < segA.segments.Count - 1)
                                    {
                                        FamilyInstance fiNext = segA.segments[iA + 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiNext, pointsCache, out next0, out next1))
                                        {
                                            hasNext = true;
                                        }
                                    }
                                    double angle = DMUtil.Angle(b0, b1);
                                    XYZ offMinus0 = DMUtil.Polar(b0, angle - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ offMinus1 = DMUtil.Polar(b1, angle - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    // When the −90° copy clears A's neighbours, B moves to that
                                    // side.
                                    if ((!hasPrev || !DMUtil.SegmentInters(offMinus0, offMinus1, prev0, prev1, out ptInters)) && (!hasNext || !DMUtil.SegmentInters(offMinus0, offMinus1, next0, next1, out ptInters)))
                                    {
                                        bool bStarted = trans.StartIfModifiable(doc);
                                        OneLineDiagram.FeederOffset(fiB, b0, b1, offMinus0 - b0, viewOneLine, true, trans);
                                        trans.CommitIfStarted(doc, bStarted);
                                        // The moved segment's cache entries are dropped. The break
                                        // leaves the inner loop, so the next A segment is compared
                                        // afresh.
                                        OneLineDiagram.EvictFromPointsCache(pointsCache, segB.segments, iB);
                                        break;
                                    }
                                    XYZ offPlus0 = DMUtil.Polar(b0, angle + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ offPlus1 = DMUtil.Polar(b1, angle + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    if ((!hasPrev || !DMUtil.SegmentInters(offPlus0, offPlus1, prev0, prev1, out ptInters)) && (!hasNext || !DMUtil.SegmentInters(offPlus0, offPlus1, next0, next1, out ptInters)))
                                    {
                                        bool bStarted = trans.StartIfModifiable(doc);
                                        OneLineDiagram.FeederOffset(fiB, b0, b1, offPlus0 - b0, viewOneLine, true, trans);
                                        trans.CommitIfStarted(doc, bStarted);
                                        OneLineDiagram.EvictFromPointsCache(pointsCache, segB.segments, iB);
                                        break;
                                    }
                                }
                                // A is moved only when B was not, or when neither of B's offsets
                                // was accepted. A's candidates are checked against B's
                                // neighbouring segments.
                                if (moveA)
                                {
                                    XYZ prev0 = new XYZ();
                                    XYZ prev1 = new XYZ();
                                    XYZ next0 = new XYZ();
                                    XYZ next1 = new XYZ();
                                    bool hasPrev = false;
                                    bool hasNext = false;
                                    XYZ ptInters;
                                    if (iB > 0)
                                    {
                                        FamilyInstance fiPrev = segB.segments[iB - 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiPrev, pointsCache, out prev0, out prev1))
                                        {
                                            hasPrev = true;
                                        }
                                    }
                                    if (iB < segB.segments.Count - 1)
                                    {
                                        FamilyInstance fiNext = segB.segments[iB + 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiNext, pointsCache, out next0, out next1))
                                        {
                                            hasNext = true;
                                        }
                                    }
                                    double angle = DMUtil.Angle(a0, a1);
                                    XYZ offMinus0 = DMUtil.Polar(a0, angle - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ offMinus1 = DMUtil.Polar(a1, angle - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    if ((!hasPrev || !DMUtil.SegmentInters(offMinus0, offMinus1, prev0, prev1, out ptInters)) && (!hasNext || !DMUtil.SegmentInters(offMinus0, offMinus1, next0, next1, out ptInters)))
                                    {
                                        bool bStarted = trans.StartIfModifiable(doc);
                                        OneLineDiagram.FeederOffset(fiA, a0, a1, offMinus0 - a0, viewOneLine, true, trans);
                                        trans.CommitIfStarted(doc, bStarted);
                                        OneLineDiagram.EvictFromPointsCache(pointsCache, segA.segments, iA);
                                        break;
                                    }
                                    XYZ offPlus0 = DMUtil.Polar(a0, angle + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ offPlus1 = DMUtil.Polar(a1, angle + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    if ((!hasPrev || !DMUtil.SegmentInters(offPlus0, offPlus1, prev0, prev1, out ptInters)) && (!hasNext || !DMUtil.SegmentInters(offPlus0, offPlus1, next0, next1, out ptInters)))
                                    {
                                        bool bStarted = trans.StartIfModifiable(doc);
                                        OneLineDiagram.FeederOffset(fiA, a0, a1, offPlus0 - a0, viewOneLine, true, trans);
                                        trans.CommitIfStarted(doc, bStarted);
                                        OneLineDiagram.EvictFromPointsCache(pointsCache, segA.segments, iA);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //Resolves crossings between inner segments of different branch circuits on the same row
        //by swapping parallel segments, at most 20 passes per pair
        public static void FixIntersectionsBetweenRows(View viewOneLine, List<OneLineDiagram.BranchCircuitSegmentReturn> segmentReturnList)
        {
            // Works only on the inner segments of each chain. After every swap the whole cache is
            // cleared and the scan of the current pair restarts, because a swap can change several
            // segments.
            Dictionary<int, (XYZ, XYZ, bool)> pointsCache = new Dictionary<int, (XYZ, XYZ, bool)>();
            foreach (OneLineDiagram.BranchCircuitSegmentReturn segA in segmentReturnList)
            {
                foreach (OneLineDiagram.BranchCircuitSegmentReturn segB in segmentReturnList)
                {
                    if (segA.row != segB.row) continue;
                    if (segA.segments == null || segB.segments == null || segA.segments.Count == 0 || segB.segments.Count == 0) continue;
                    if (segA.segments[0] == null || !segA.segments[0].IsValidObject || segB.segments[0] == null || !segB.segments[0].IsValidObject) continue;
                    if (segA.segments[0].Id.GetIntValue() == segB.segments[0].Id.GetIntValue()) continue;

                    int passes = 0;
                    bool swapped = true;
                    while (swapped)
                    {
                        swapped = false;
                        passes++;
                        // Past 20 passes, return exits the whole method, so pairs later in the
                        // list are not examined.
                        if (passes > 20)
                        {
                            return;
                        }
                        // The loops skip index 0 and the last index, so end segments attached to
                        // devices are never swapped.
                        for (int iA = 1; iA < segA.segments.Count - 1; iA++)
                        {
                            FamilyInstance fiA = segA.segments[iA];
                            XYZ a0, a1;
                            if (!OneLineDiagram.GetFeederPointsCached(fiA, pointsCache, out a0, out a1)) continue;

                            for (int iB = 1; iB < segB.segments.Count - 1; iB++)
                            {
                                FamilyInstance fiB = segB.segments[iB];
                                XYZ b0, b1;
                                if (!OneLineDiagram.GetFeederPointsCached(fiB, pointsCache, out b0, out b1)) continue;

                                XYZ ptInters;
                                // Only segments that actually cross are handled.
                                if (!DMUtil.SegmentInters(a0, a1, b0, b1, out ptInters)) continue;

                                FamilyInstance fiNextA = null;
                                FamilyInstance fiPrevA = null;
                                FamilyInstance fiNextB = null;
                                FamilyInstance fiPrevB = null;
                                XYZ nextA0 = new XYZ();
                                XYZ nextA1 = new XYZ();
                                // Neighbours are taken only from the inner range, so a candidate
                                // for swapping is never an end segment. A neighbour whose points
                                // cannot be read is treated as absent.
                                if (iA < segA.segments.Count - 2)
                                {
                                    fiNextA = segA.segments[iA + 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiNextA, pointsCache, out nextA0, out nextA1))
                                    {
                                        fiNextA = null;
                                    }
                                }
                                XYZ prevA0 = new XYZ();
                                XYZ prevA1 = new XYZ();
                                if (iA > 1)
                                {
                                    fiPrevA = segA.segments[iA - 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiPrevA, pointsCache, out prevA0, out prevA1))
                                    {
                                        fiPrevA = null;
                                    }
                                }
                                XYZ nextB0 = new XYZ();
                                XYZ nextB1 = new XYZ();
                                if (iB < segB.segments.Count - 2)
                                {
                                    fiNextB = segB.segments[iB + 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiNextB, pointsCache, out nextB0, out nextB1))
                                    {
                                        fiNextB = null;
                                    }
                                }
                                XYZ prevB0 = new XYZ();
                                XYZ prevB1 = new XYZ();
                                if (iB > 1)
                                {
                                    fiPrevB = segB.segments[iB - 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiPrevB, pointsCache, out prevB0, out prevB1))
                                    {
                                        fiPrevB = null;
                                    }
                                }

                                //Find pairs of parallel segments that can be swapped
                                bool aParallelNextB = false;
                                bool bParallelNextA = false;
                                bool nextAParallelNextB = false;
                                bool aParallelPrevB = false;
                                bool bParallelPrevA = false;
                                bool prevAParallelPrevB = false;
                                if (fiNextB != null)
                                {
                                    // A swap partner must be parallel to the segment it replaces.
                                    // Six combinations around the crossing are checked: each
                                    // segment against the other chain's next or previous, plus
                                    // next against next and previous against previous.
                                    aParallelNextB = DMUtil.LinesParallel(a0, a1, nextB0, nextB1);
                                }
                                if (fiNextA != null)
                                {
                                    bParallelNextA = DMUtil.LinesParallel(b0, b1, nextA0, nextA1);
                                }
                                if (fiNextA != null && fiNextB != null)
                                {
                                    nextAParallelNextB = DMUtil.LinesParallel(nextA0, nextA1, nextB0, nextB1);
                                }
                                if (fiPrevB != null)
                                {
                                    aParallelPrevB = DMUtil.LinesParallel(a0, a1, prevB0, prevB1);
                                }
                                if (fiPrevA != null)
                                {
                                    bParallelPrevA = DMUtil.LinesParallel(b0, b1, prevA0, prevA1);
                                }
                                if (fiPrevA != null && fiPrevB != null)
                                {
                                    prevAParallelPrevB = DMUtil.LinesParallel(prevA0, prevA1, prevB0, prevB1);
                                }

                                //Keep only one candidate, preferring the closer pair
                                if (aParallelNextB && bParallelNextA)
                                {
                                    // Next-side candidates take priority, and all previous-side
                                    // flags are cleared. dist1 measures from nextA's line to b0,
                                    // and dist2 from nextB's line to a0.
                                    nextAParallelNextB = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                    double dist1 = DMUtil.DistanceFromLine(nextA0, nextA1, b0);
                                    double dist2 = DMUtil.DistanceFromLine(nextB0, nextB1, a0);
                                    // When dist1 is smaller, the b/nextA candidate is dropped and
                                    // a/nextB kept. For example, dist1 0.5 and dist2 1.0 keep
                                    // a/nextB.
                                    if (dist1 < dist2)
                                    {
                                        bParallelNextA = false;
                                    }
                                    else
                                    {
                                        aParallelNextB = false;
                                    }
                                }
                                else if (aParallelNextB && nextAParallelNextB)
                                {
                                    // Same tie-break between a/nextB and nextA/nextB. When b0 lies
                                    // nearer nextA's line than nextB does, nextA/nextB is dropped.
                                    bParallelNextA = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                    double dist1 = DMUtil.DistanceFromLine(nextA0, nextA1, b0);
                                    double dist2 = DMUtil.DistanceFromLine(nextA0, nextA1, nextB0);
                                    if (dist1 < dist2)
                                    {
                                        nextAParallelNextB = false;
                                    }
                                    else
                                    {
                                        aParallelNextB = false;
                                    }
                                }
                                else if (bParallelNextA && nextAParallelNextB)
                                {
                                    aParallelNextB = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                    double dist1 = DMUtil.DistanceFromLine(nextB0, nextB1, a0);
                                    double dist2 = DMUtil.DistanceFromLine(nextA0, nextA1, nextB0);
                                    if (dist1 < dist2)
                                    {
                                        nextAParallelNextB = false;
                                    }
                                    else
                                    {
                                        bParallelNextA = false;
                                    }
                                }
                                else if (aParallelNextB)
                                {
                                    // A single next-side candidate clears all others, including
                                    // every previous-side flag.
                                    bParallelNextA = false;
                                    nextAParallelNextB = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                }
                                else if (bParallelNextA)
                                {
                                    aParallelNextB = false;
                                    nextAParallelNextB = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                }
                                else if (nextAParallelNextB)
                                {
                                    aParallelNextB = false;
                                    bParallelNextA = false;
                                    aParallelPrevB = false;
                                    bParallelPrevA = false;
                                    prevAParallelPrevB = false;
                                }
                                else if (aParallelPrevB && bParallelPrevA)
                                {
                                    // Previous-side combinations are reached only when no
                                    // next-side flag survived, and they resolve their ties the
                                    // same way.
                                    prevAParallelPrevB = false;
                                    double dist1 = DMUtil.DistanceFromLine(prevA0, prevA1, b0);
                                    double dist2 = DMUtil.DistanceFromLine(prevB0, prevB1, a0);
                                    if (dist1 < dist2)
                                    {
                                        bParallelPrevA = false;
                                    }
                                    else
                                    {
                                        aParallelPrevB = false;
                                    }
                                }
                                else if (aParallelPrevB && prevAParallelPrevB)
                                {
                                    bParallelPrevA = false;
                                    double dist1 = DMUtil.DistanceFromLine(prevA0, prevA1, b0);
                                    double dist2 = DMUtil.DistanceFromLine(prevA0, prevA1, prevB0);
                                    if (dist1 < dist2)
                                    {
                                        prevAParallelPrevB = false;
                                    }
                                    else
                                    {
                                        aParallelPrevB = false;
                                    }
                                }
                                else if (bParallelPrevA && prevAParallelPrevB)
                                {
                                    aParallelPrevB = false;
                                    double dist1 = DMUtil.DistanceFromLine(prevB0, prevB1, a0);
                                    double dist2 = DMUtil.DistanceFromLine(prevA0, prevA1, prevB0);
                                    if (dist1 < dist2)
                                    {
                                        prevAParallelPrevB = false;
                                    }
                                    else
                                    {
                                        bParallelPrevA = false;
                                    }
                                }

                                //Swap the chosen pair, give up when there is none
                                if (aParallelNextB)
                                {
                                    // Exactly one flag can be set at this point, and the first
                                    // match in next-side order is swapped.
                                    OneLineDiagram.DoSwap(fiA, fiNextB, viewOneLine);
                                }
                                else if (bParallelNextA)
                                {
                                    OneLineDiagram.DoSwap(fiNextA, fiB, viewOneLine);
                                }
                                else if (nextAParallelNextB)
                                {
                                    OneLineDiagram.DoSwap(fiNextA, fiNextB, viewOneLine);
                                }
                                else if (aParallelPrevB)
                                {
                                    OneLineDiagram.DoSwap(fiA, fiPrevB, viewOneLine);
                                }
                                else if (bParallelPrevA)
                                {
                                    OneLineDiagram.DoSwap(fiPrevA, fiB, viewOneLine);
                                }
                                else if (prevAParallelPrevB)
                                {
                                    OneLineDiagram.DoSwap(fiPrevA, fiPrevB, viewOneLine);
                                }
                                else
                                {
                                    // With no parallel partner, return exits the whole method
                                    // rather than trying the next pair of chains.
                                    return;
                                }
                                // A swap moves segments of both chains, so every cached endpoint
                                // is discarded instead of evicting selectively.
                                pointsCache.Clear();
                                swapped = true;
                                // Breaks out to restart the while loop, which rescans from the
                                // first inner segment.
                                break;
                            }
                            if (swapped)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        //Moves the devices of the next row back to the insertion X and one row spacing above/below the current row
        private static XYZ WrapNextDevices(List<FamilyInstance> nextRowDevices, double thisRowMaxY, double nextRowMinY, int thisRowConnectedCircuits, int nextRowConnectedCircuits, View viewOneLine, Input input)
        {
            // The larger connection count of the two rows sets the gap, so a row with many other
            // circuits passing gets extra room.
            int connectedCircuits = Math.Max(thisRowConnectedCircuits, nextRowConnectedCircuits);
            // Index 0 must exist. Both callers pass a list that holds at least the device just
            // added.
            BoundingBoxXYZ bbFirst = DMUtil.BoundingBoxNotNull(nextRowDevices[0], viewOneLine);
            // For example, with a CircuitVerticalSpacing of 1.0, a FeederOffset of 0.25 and 3
            // connected circuits, the candidates are 1.0 and 0.25 × 5 = 1.25, so the spacing is
            // 1.25.
            double spacing = Math.Max(GenerateSingleLine.settings.CircuitVerticalSpacing, GenerateSingleLine.settings.FeederOffset * (2 + connectedCircuits));
            // Brings the first pending device's inner edge back to the insertion X. With bRight,
            // an insertion X of 0 and a Min.X of 40, dx is −40.
            double dx = input.bRight ? input.pInsertion.X - bbFirst.Min.X : input.pInsertion.X - bbFirst.Max.X;
            // With bUp, this row's top edge 10 and the pending row's bottom 9, dy = 10 − 9 + 1.25
            // = 2.25. The pending row's bottom lands 1.25 above the current row's top.
            double dy = input.bUp ? thisRowMaxY - nextRowMinY + spacing : thisRowMaxY - nextRowMinY - spacing;
            XYZ offset = new XYZ(dx, dy, 0);

            using (Transaction trans = new Transaction(viewOneLine.Document, "trans"))
            {
                // Unlike the other steps, this transaction starts unconditionally.
                trans.Start();
                foreach (FamilyInstance fi in nextRowDevices)
                {
                    // Devices that cannot be modified stay put while the rest move. The same
                    // offset is returned either way.
                    if (!fi.CanModifyOrReport()) continue;
                    DMUtil.Move(fi, offset, false);
                }
                trans.Commit();
            }
            // The caller adds this offset to its insertion point and row extents, so they follow
            // the moved devices.
            return offset;
        }

        public static bool PrepForOverlaps(View viewOneLine, ElectricalSystem circuitToIgnore, out List<BoundingBoxXYZ> boxes)
        {
            boxes = new List<BoundingBoxXYZ>();
            // Refills DevicesAlreadyInserted for this view before boxes are built from it.
            if (!GetInsertedDevices(viewOneLine))
            {
                return false;
            }
            foreach (KeyValuePair<int, FamilyInstance> kvp in DevicesAlreadyInserted)
            {
                FamilyInstance fi = kvp.Value;
                DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // Devices whose PrimaryCircuit is the ignored circuit add no box, so that
                // circuit's own devices do not block its layout.
                if (info.GetId("PrimaryCircuit") != circuitToIgnore.Id)
                {
                    // Boxes include labels, so text around a device counts as occupied space.
                    boxes.Add(DMUtil.BoundingBoxWithLabels(fi, viewOneLine, true));
                }
            }
            // The list is sorted with OneLineDiagram.BoundingBoxComparer before it is returned.
            boxes.Sort(new OneLineDiagram.BoundingBoxComparer());
            return true;
        }

        public static bool GetInsertedDevices(View viewOneLine)
        {
            // The shared map is replaced, not cleared, so any reference to an earlier map keeps
            // its old contents.
            DevicesAlreadyInserted = new Dictionary<int, FamilyInstance>();
            // The view-scoped collector plus OwnedByView restricts the results to detail-component
            // instances drawn in this one-line view.
            FilteredElementCollector collector = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            collector.OfCategory(BuiltInCategory.OST_DetailComponents);
            collector.OfClass(typeof(FamilyInstance));
            collector.OwnedByView(viewOneLine.Id);
            foreach (Element e in collector)
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.IsValidObject)
                {
                    // Keyed by integer id. The collector yields each element once, so Add meets no
                    // duplicate keys.
                    DevicesAlreadyInserted.Add(fi.Id.GetIntValue(), fi);
                }
            }
            // Returns true once the map is filled, including when the view has no matching
            // elements.
            return true;
        }
    }
}
