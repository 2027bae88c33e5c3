/*
 * Implements two commands on a single-line electrical diagram view. RedrawFeederFreeImpl starts
 * from the user's pick of a diagram device or a feeder segment and works out the circuit, the
 * downstream device, the upstream panel and the segments to replace. It hides those old segments
 * and has the user pick a new chain of points. It inserts new segment instances, with the first
 * one carrying an OCP graphic when one can be found, and lets the user re-place any custom segment
 * graphics. It then recreates tags on the new segments and deletes the old ones.
 * InsertConnectionPointImpl asks for a connection type, loads the matching connection family from
 * an application data file and places one instance. Both run their transactions inside a
 * TransactionGroup that is assimilated on success and rolled back where the user cancels or a
 * needed family fails to load.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Inserts and redraws the one line diagram (single line electrical circuit diagram)
    /// </summary>
    public static partial class OneLineDiagram
    {
        #region RedrawFeederFree
        /// <summary>
        /// Redraw a feeder or its downstream device's feeder as selected.
        /// </summary>
        /// <param name="uidoc"></param>
        public static void RedrawFeederFreeImpl(UIDocument uidoc, string commandName)
        {
            // The group wraps every later transaction (hide, insert, retype, tag, delete), so
            // Assimilate at the end leaves one undo step, and RollBack throws away the hiding and
            // inserting that inner transactions have already committed.
            Document doc = uidoc.Document;
            using (TransactionGroup commandGroup = new TransactionGroup(doc, commandName))
            {
                commandGroup.Start();

                // The default segment type is the fallback for all filler segments and for the
                // first segment when no OCP graphic is found; without it nothing can be drawn, so
                // the command ends here before any change.
                FamilySymbol defaultSegment = LoadDefaultFeederSegmentGraphic(doc, true);
                if ((null == defaultSegment) || (!defaultSegment.IsValidObject))
                {
                    commandGroup.RollBack(); // No need for a transaction        
                    return;          
                }

                //
                // Identify which feeder to redraw.
                //

                FamilyInstance fiDevice;
                FamilyInstance fiCircuit;

                // The pick fills either fiDevice (a diagram device instance) or fiCircuit (a
                // feeder segment instance); the branches below test fiDevice first, and the last
                // else leaves when neither was set.
                if (!SelectOneLineElement(
                    "Select feeder or downstream equipment being fed by feeder to redraw:",
                    uidoc,
                    out fiDevice, out fiCircuit))
                {
                    commandGroup.RollBack();
                    return;
                }

                // These values are filled by whichever selection branch runs and then drive OCP
                // lookup, point picking and InitializeLine for every new segment.
                List<FamilyInstance> feeder = null; // List of graphic representation of the feeder.
                ElectricalSystem electricalSystem = null; // Circuit at which to display feeder.
                ElementId idDevice = null; // Use which device to display feeder.
                ElementId idPanelUpstream = null; // Where is breaker/fuse for this feeder.
                // connectionNumber is 1-based: it picks the first or second feeder of the upstream
                // equipment, it indexes feeders as connectionNumber - 1, and it is passed to every
                // InitializeLine call.
                int connectionNumber = 1;
                bool needDefaultSegment = false;

                ElementId idView = null;
                FamilyInstance fiUpstreamDevice = null; // Upstream equipment

                // Stays 0.0 unless an OCP graphic is loaded below; it is passed to
                // AddFeederIdSegment when the ID graphic is placed on the new feeder.
                double dOCPSegmentLength = 0.0;

                // Device branch: the view, the device id and the model equipment all come from the
                // picked diagram instance, and the feeders are then found from the model
                // equipment.
                if (null != fiDevice) // then already have existing feeder graphic that's selected
                {
                    idView = fiDevice.OwnerViewId;
                    DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                    idDevice = deviceInfo.GetId("idOneLineDevice");
                    fiUpstreamDevice = DeviceModelFromOneLine(fiDevice); // Upstream equipment

                    if ((null == fiUpstreamDevice) || (!fiUpstreamDevice.IsValidObject))
                    {
                        commandGroup.RollBack();
                        return;
                    }

                    // A count of 0 means nothing feeds this equipment, so there is nothing to
                    // redraw. A count of 1 uses that feeder directly. With more than one, the
                    // dialog offers only the first two.
                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fiUpstreamDevice); // Feeder from upstream device
                    if (feeders.Count == 0)
                    {
                        DMUtil.MessageBox("Selected electrical equipment is not connected to anything else.");
                        commandGroup.RollBack();
                        return;
                    }
                    else if (feeders.Count == 1)
                    {
                        feeder = FeederFromDeviceModel(fiUpstreamDevice, 1, idView);
                        DMElementInfo deviceInfoUpstream = ElementInfo.GetOneLineInstanceDeviceInfo(feeders[0].BaseEquipment);
                    }
                    else
                    {
                        // As used here, DoTaskDialog returns 0 on cancel and 1 or 2 for the two
                        // choices, with 1 as the default; connectionNumber therefore ends as 1 or
                        // 2.
                        int iWhichFeeder = DMUtil.DoTaskDialog("Which feeder do you want to redraw?", "",
                            "Feeder 1 (From " + feeders[0].BaseEquipment.Name + "-" + feeders[0].CircuitNumber + ")",
                            "Feeder 2 (From " + feeders[1].BaseEquipment.Name + "-" + feeders[1].CircuitNumber + ")",
                            1, true);

                        if (0 == iWhichFeeder) // Cancel
                        {
                            commandGroup.RollBack();
                            return;
                        }
                        else if (2 == iWhichFeeder)
                        {
                            connectionNumber = 2;
                        }
                    
                        feeder = FeederFromDeviceModel(fiUpstreamDevice, connectionNumber, idView);
                    }

                    needDefaultSegment = 0 == feeder.Count;

                    //
                    // Is this feeder connected to more than one device? If so, which devices to display?
                    //
                    electricalSystem = feeders.ElementAt(connectionNumber - 1);

                    // The circuit's base equipment is the panel holding the breaker or fuse; its
                    // diagram instance is looked up later for the OCP type and to connect the new
                    // segments.
                    idPanelUpstream = electricalSystem.BaseEquipment.Id;
                    // When more than one diagram device shares the circuit in this view, the user
                    // chooses whether only the feeder to the selected device or every segment on
                    // the circuit is replaced. Choosing "subset" here only records the default
                    // segment type and keeps the feeder found from the device.
                    if (GetDevicesOnCircuitInOneLine(electricalSystem, idView).Count > 1)
                    {
                        int iDisplayAll = DMUtil.DoTaskDialog(
                            "Multiple devices are connected to this circuit in this " +
                            ViewLabelName + " diagram.",
                            "Which feeder segments do you want to delete?",
                            "Delete feeder segments to selected device",
                            "Delete all feeder segments",
                            1, true);
                        if (1 == iDisplayAll) // Subset
                        {                        
                            // Only the type of the first default segment on the circuit is taken,
                            // so new filler segments look like the existing ones.
                            foreach (FamilyInstance fi in FeederFromCircuit(electricalSystem, idView))
                            {
                                DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                                if (elementInfo.GetBool("IsDefaultSegment"))
                                {
                                    defaultSegment = fi.Symbol; // Use same type to draw again
                                    break;
                                }
                            }
                        }
                        else if (2 == iDisplayAll) // All
                        {
                            // For "all", the replaced set becomes every feeder segment of the
                            // circuit in this view, not only the path to the selected device.
                            feeder = FeederFromCircuit(electricalSystem, idView);
                        }
                        else // Cancel
                        {
                            commandGroup.RollBack();
                            return;
                        }
                    }
                }
                else if (null != fiCircuit) // Selected a feeder
                {
                    // Segment branch: the circuit id, the downstream device id, the upstream panel
                    // id and the connection number stored on the picked segment stand in for what
                    // the device branch derived.
                    idView = fiCircuit.OwnerViewId;
                    DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuit);
                    ElementId idCircuit = elementInfo.GetId("idCircuit");
                    idDevice = elementInfo.GetId("idDeviceDownstream");
                    idPanelUpstream =  elementInfo.GetId("idPanelUpstream");
                    connectionNumber = elementInfo.GetInt("iConnectionNumber");

                    // If the stored id no longer resolves to an ElectricalSystem, the cast gives
                    // null and the segments are instead collected from the picked segment itself
                    // through FeederFromFeederSegment.
                    electricalSystem = doc.GetElement(idCircuit) as ElectricalSystem;
                    if (null != electricalSystem)
                    {
                        // Same choice as in the device branch, but "subset" here also narrows the
                        // feeder to the path toward idDevice with the stored connection number.
                        if (GetDevicesOnCircuitInOneLine(electricalSystem, idView).Count > 1)
                        {
                            int iDisplayAll = DMUtil.DoTaskDialog(
                                "Multiple devices are connected to this circuit in this " +
                                ViewLabelName + " diagram.",
                                "",
                                "Delete feeder segments to selected device",
                                "Delete all feeder segments",
                                1, true);

                            if (1 == iDisplayAll) // Subset
                            {                        
                                foreach (FamilyInstance fi in FeederFromCircuit(electricalSystem, idView))
                                {
                                    if (GetIsDefaultSegment(fi))
                                    {
                                        defaultSegment = fi.Symbol; // Use same type to draw again
                                        break;
                                    }
                                }

                                feeder = FeederFromDeviceModel(doc, idDevice, connectionNumber, idView);
                            }
                            else if (2 == iDisplayAll) // All
                            {
                                feeder = FeederFromCircuit(electricalSystem, idView);
                            }
                            else // Cancel
                            {
                                commandGroup.RollBack();
                                return;
                            }
                        }
                        else
                        {
                            // A circuit with at most one diagram device in this view replaces
                            // every segment of the circuit.
                            feeder = FeederFromCircuit(electricalSystem, idView);
                        }
                    }
                    else
                    {
                        feeder = FeederFromFeederSegment(fiCircuit);                
                    }
                    // idDevice is the downstream device read from the segment. If it resolves to a
                    // FamilyInstance, its diagram instance in this view becomes fiDevice for
                    // InitializeLine; otherwise fiDevice stays null.
                    fiUpstreamDevice = doc.GetElement(idDevice) as FamilyInstance; // Feeder goes through device that was selected.

                    if (null != fiUpstreamDevice) // If device is missing from drawing, draw to device instance in one line.
                    {
                        fiDevice = DeviceFromModel(fiUpstreamDevice, idView);
                    }
                }
                else
                {
                    // Reached only when the pick returned neither a device nor a segment.
                    commandGroup.RollBack();
                    return;
                }

                // The view is the owner view of the picked element, so all new geometry goes into
                // the same diagram view.
                View view = doc.GetElement(idView) as View;
                if ((null == view) || (!view.IsValidObject))
                {
                    DMUtil.MessageBox("Error finding view.");
                    return;
                }

                //
                // Initialize feeder segments connection points
                //

                FamilyInstance fiPanelUpstream = DeviceFromModel(doc, idPanelUpstream, idView);

                //
                // Use OCP segment or default segment if not
                //

                string upstreamComponentFile = "";
                // The file, name and group id describe the OCP graphic for the first segment;
                // empty strings mean none was found and the default segment is used instead.
                string upstreamComponentName = "";
                int upstreamComponentGroupId = 0;

                FamilySymbol fsUpstreamComponent;
                FamilySymbol fsSecondaryComponent = null;

                bool bIsDefaultSegment = true;
                bool bIsOCPSegment = true;

                // The OCP graphic is chosen in priority order: the type recorded on the picked
                // segment, so that the redraw reproduces it; then the upstream device with the
                // connection number; then the upstream panel's diagram instance; and last the
                // first old segment flagged IsOCPSegment. In the device branch fiCircuit is null
                // and is passed as is.
                if (RedrawFeeder_GetFamilyTypeFromFeeder(fiCircuit, out upstreamComponentFile, out upstreamComponentName)) // Use same OCP so that it regenerates exactly the same.
                {
                }
                else if (null != fiUpstreamDevice)
                {
                    PanelUpstreamOCPFamilyAndType(fiUpstreamDevice, connectionNumber, out upstreamComponentFile, out upstreamComponentName);
                }
                else if (null != fiPanelUpstream)
                {
                    PanelDownStreamOCPFamilyAndType(fiPanelUpstream, doc, out upstreamComponentFile, out upstreamComponentName);
                }
                else
                {
                    foreach (FamilyInstance fi in feeder)
                    {
                        DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        if (elementInfo.GetBool("IsOCPSegment"))
                        {
                            upstreamComponentFile = elementInfo.GetString("Graphic_File");
                            upstreamComponentName = fi.Symbol.Name;
                            upstreamComponentGroupId = elementInfo.GetInt("Graphic_GroupId");
                            // The group id is read only in this fallback; in the other cases
                            // upstreamComponentGroupId stays 0 when it is written to the first
                            // segment.
                            break; // Should be only one OCP
                        }
                    }
                }

                // Both the file and the type name must be non-empty for the OCP graphic to be
                // loaded; otherwise the else branch draws the first segment with the default type
                // and flags it as not OCP.
                if ((upstreamComponentFile != "")
                    && (upstreamComponentName != ""))
                {
                    LoadFeederSegmentGraphic(
                            upstreamComponentFile, upstreamComponentName,
                            doc, out fsUpstreamComponent, out fsSecondaryComponent, true);

                    if ((null == fsUpstreamComponent) || (!fsUpstreamComponent.IsValidObject))
                    {
                        commandGroup.RollBack();
                        return;
                    }

                    // The length of the OCP graphic is measured in this view and later passed on
                    // when the feeder ID graphic is placed.
                    dOCPSegmentLength = GetOCPLength(fsUpstreamComponent, view);

                    // Feeder will redraw using voltage drop data, so it doesn't need to be recorded
                    bIsDefaultSegment = false;

                    // Use same graphic as before to match graphic to OCP.
                    defaultSegment = MatchFamilySymbolType(defaultSegment, fsUpstreamComponent);
                }
                else
                {
                    // With no OCP graphic, the first segment keeps bIsDefaultSegment true, so it
                    // is marked as a default segment like the filler segments.
                    fsUpstreamComponent = defaultSegment;
                    bIsOCPSegment = false;
                }

                // New segments are collected in insertion order; the custom-graphic pass,
                // AddFeederIdSegment and AddFeederLinkIds all work on this list.
                List<FamilyInstance> newFeeder = new List<FamilyInstance>(); // Segments of the redrawn feeder

                //
                // Delete the feeder so it can be recreated. Feeders have to go through a device so that revised length of feeder including a circuit/feeder voltage drop calculation will reflect the change.
                //

                using (Transaction t = new Transaction(doc, "Group"))
                {
                    // These ids of the old segments are used three ways: they are hidden now,
                    // unhidden if the user cancels while picking points, and deleted once the tags
                    // have moved.
                    List<ElementId> idFeederId = feeder.Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();

                    FamilyInstance firstSegment = null;
                    // The scan keeps the last default segment type found, so filler segments match
                    // the old ones, and remembers the segment flagged IsFirstSegmentFromUpstream,
                    // whose free end becomes the start of the new feeder.
                    if (idFeederId.Count > 0)
                    {
                        foreach (FamilyInstance fi in feeder)
                        {
                            DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            if (GetIsDefaultSegment(fi))
                            {
                                defaultSegment = fi.Symbol;
                            }

                            if (elementInfo.GetBool("IsFirstSegmentFromUpstream"))
                            {
                                firstSegment = fi;
                            }
                        }

                        // The same Transaction object is started and committed several times; each
                        // StartIfModifiable result is passed back to CommitIfStarted for that
                        // pair.
                        bool bStarted = t.StartIfModifiable(doc);
                        // The old segments are hidden rather than deleted at this point, so every
                        // cancel path below can unhide them and leave the diagram as it was.
                        view.HideElements(idFeederId);
                        t.CommitIfStarted(doc,bStarted);
                    }

                    //
                    // Select location and direction
                    //
                    XYZ pt1 = null; // first point of feeder

                    // The upstream end of the first old segment is the endpoint that no other
                    // segment touches. Example: the first segment runs from A (0,0) to B (0,10)
                    // and another segment touches B, so the new feeder starts at A. If no other
                    // segment shares an endpoint, pt1 stays null and the user picks the start.
                    if (null != firstSegment) // Use orientation of first feeder
                    {
                        XYZ startPoint;
                        XYZ endPoint = null;

                        if (GetFeederPoints(firstSegment, out startPoint, out endPoint))
                        {
                            foreach (FamilyInstance fi in feeder)
                            {
                                if (fi.Id != firstSegment.Id)
                                {
                                    XYZ p1;
                                    XYZ p2 = null;
                                    if (GetFeederPoints(fi, out p1, out p2))
                                    {
                                        if (DMUtil.Eq(p1, startPoint) || DMUtil.Eq(p2, startPoint))
                                        {
                                            // This segment is connecting to the starting point of the first segment,
                                            // so the remainder of the segments run in the direction of endPoint from startPoint.
                                            pt1 = endPoint;
                                            break;
                                        }
                                        else if (DMUtil.Eq(p1, endPoint) || DMUtil.Eq(p2, endPoint))
                                        {
                                            // This segment is connecting to the last point of the first segment,
                                            // so the remainder of the segments run in the direction of startPoint from endPoint
                                            pt1 = startPoint;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // PickPoint raises OperationCanceledException when the user cancels; the
                    // handler unhides the old segments before rolling back the group.
                    if (null == pt1) // Select new feeder direction and location
                    {
                        try
                        {
                            pt1 = uidoc.Selection.PickPoint("Specify starting point of feeder:");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {                            
                            if (idFeederId.Count > 0)
                            {
                                bool bStarted = t.StartIfModifiable(doc);
                                view.UnhideElements(idFeederId);
                                t.CommitIfStarted(doc, bStarted);
                            }
                            commandGroup.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        // The derived upstream end is used as the origin of the prompt, and the
                        // point the user returns replaces pt1 as the start of the feeder.
                        XYZ origin = pt1;
                        if (!DMUtil.GetSecondPoint(uidoc, origin, out pt1, "Specify starting point of feeder:",
                             false, true))
                        {                   
                            if (idFeederId.Count > 0)
                            {
                                bool bStarted = t.StartIfModifiable(doc);
                                view.UnhideElements(idFeederId);
                                t.CommitIfStarted(doc, bStarted);
                            }
                            commandGroup.RollBack();
                            return;
                        }
                    }

                    XYZ pt2 = null; // second point of feeder 

                    // A second point is required before anything is inserted; cancelling here
                    // restores the old segments the same way.
                    if (!DMUtil.GetSecondPoint(uidoc, pt1, out pt2, "Specify next point of feeder:",
                        false, true))
                    {
                        if (idFeederId.Count > 0)
                        {
                            bool bStarted = t.StartIfModifiable(doc);
                            view.UnhideElements(idFeederId);
                            t.CommitIfStarted(doc, bStarted);
                        }
                        commandGroup.RollBack();
                        return;
                    }

                    //
                    // Insert the first segment and initialize it
                    //

                    bool bStarted2 = t.StartIfModifiable(doc);
                    // The first segment uses the OCP type when one was loaded. Its flags are
                    // written so a later redraw can read IsDefaultSegment,
                    // IsFirstSegmentFromUpstream and IsOCPSegment back, as the scans above do.
                    FamilyInstance oneLineFeeder = InsertLine(view, pt1, pt2, fsUpstreamComponent, t);

                    SetIsDefaultSegment(oneLineFeeder, bIsDefaultSegment, upstreamComponentFile, upstreamComponentGroupId);
                    SetIsFirstSegmentFromUpstream(oneLineFeeder, true);
                    SetIsOCPSegment(oneLineFeeder, bIsOCPSegment);
                    // oneLineFeeder is passed by ref, so the instance initialized and added to
                    // newFeeder is the one held after this call.
                    OCPFlipSymbol(ref oneLineFeeder);

                    // InitializeLine links the segment to the diagram device, the upstream panel,
                    // the circuit, the device id and the connection number; fiDevice,
                    // fiPanelUpstream and electricalSystem can each be null here depending on the
                    // branch taken.
                    InitializeLine(oneLineFeeder, fiDevice, fiPanelUpstream, electricalSystem, idDevice, connectionNumber, view);

                    //
                    // Insert the remaining segments. GetSecondPoint get rubber bands one.
                    //   |
                    //   ---
                    //

                    FamilyInstance firstSegment2 = oneLineFeeder;
                    newFeeder.Add(oneLineFeeder);
                    // Each accepted point adds a default-type segment from the previous point, and
                    // a cancel ends the drawing, so the feeder always has at least the first
                    // segment.
                    while (true)
                    {
                        pt1 = pt2;

                        if (!DMUtil.GetSecondPoint(uidoc, pt1, out pt2, "Specify next point of feeder:",
                            true, true)) // Allow last point to snap to other feeder graphic
                        {
                            break;
                        }

                        oneLineFeeder = InsertLine(view, pt1, pt2, defaultSegment, t);
                        InitializeLine(oneLineFeeder, fiDevice, fiPanelUpstream, electricalSystem,
                            idDevice, connectionNumber, view);
                        // Filler segments are flagged as default with no graphic file and group 0,
                        // so the next redraw regenerates them instead of copying them.
                        SetIsDefaultSegment(oneLineFeeder, true, "", 0);
                        newFeeder.Add(oneLineFeeder);
                    }

                    t.CommitIfStarted(doc, bStarted2);

                    //
                    // OCP IDs placed along feeder.
                    //

                    string feederIdFamilyFile = "";
                    FamilySymbol feederIdSymbol = null;
                    int idGroupId = 0;

                    // With a circuit, the feeder ID graphic is loaded from the circuit. Without
                    // one, its type, file and group id are copied from the first old segment
                    // flagged IsFeederIdSegment. If none is found, a null symbol and an empty file
                    // are passed on.
                    if (null != electricalSystem)
                    {
                        LoadFeederIdGraphic(electricalSystem, doc, out feederIdFamilyFile, out feederIdSymbol);
                    }
                    else // Copy Id segment from feeder graphic.
                    {
                        foreach (FamilyInstance fi in feeder)
                        {
                            DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            if (elementInfo.GetBool("IsFeederIdSegment"))
                            {
                                feederIdSymbol = fi.Symbol;
                                feederIdFamilyFile = elementInfo.GetString("Graphic_File");
                                idGroupId = elementInfo.GetInt("Graphic_GroupdId");
                                break;
                            }
                        }
                    }

                    AddFeederIdSegment(newFeeder, feederIdSymbol, feederIdFamilyFile, idGroupId, dOCPSegmentLength);

                    // Copy original feeder additions

                    Dictionary<ElementId, ElementId> mapSegmentId = new Dictionary<ElementId, ElementId>();
                    foreach (FamilyInstance oldSegment in feeder)
                    {
                        DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oldSegment);

                        // Only copy filler components previously inserted in to feeder
                        // Other feeder customizations should be recreated
                        if (GetIsDefaultSegment(oldSegment)
                         || GetIsOCPSegment(oldSegment)
                         || elementInfo.GetBool("IsFeederIdSegment"))
                        {
                            continue; 
                        }

                        //
                        // Prompt for where to copy feeder customization
                        //

                        if (oldSegment.Symbol.Id != defaultSegment.Id)
                        {
                            // Load graphic
                            FamilySymbol newSegmentType = oldSegment.Symbol;
                            string newSegmentFile = elementInfo.GetString("Graphic_File");
                            int newSegmentGroupdId = elementInfo.GetInt("Graphic_GroupdId");

                            // Prompt to pick new feeder
                            bool bAcceptSelection = true;
                            FamilyInstance newSegment = null;
                            int iNew = 0;

                            // The prompt repeats until the user picks a segment that belongs to
                            // newFeeder, which leaves iNew as its index, or cancels, which gives
                            // null. A pick outside the new feeder shows a message and asks again.
                            while (bAcceptSelection)
                            {
                                newSegment = SelectOneLineFeeder(
                                        "Select segment to insert " +
                                        newSegmentType.FamilyName + " : " + newSegmentType.Name +
                                        " on:", uidoc);

                                if (null != newSegment) // OCP can have added default segments
                                {
                                    iNew = 0;
                                    while (iNew < newFeeder.Count)
                                    {
                                        FamilyInstance fi = newFeeder[iNew];
                                        if (fi.Id == newSegment.Id)
                                        {
                                            bAcceptSelection = false;
                                            break;
                                        }
                                        iNew++;
                                    }

                                    if (bAcceptSelection)
                                    {
                                        DMUtil.MessageBox("Select a feeder segment on the feeder you just inserted.");
                                    }
                                }
                                else
                                {
                                    bAcceptSelection = false;
                                }
                            }

                            // Split in half and insert feeder.
                            if (null != newSegment) // selection not cancelled
                            {
                                // Only a segment not flagged as default is split. When the split
                                // creates a new piece, that piece is appended to newFeeder and
                                // takes the graphic, and iNew is moved to the last index.
                                // Otherwise the picked segment itself is retyped.
                                if (!GetIsDefaultSegment(newSegment))
                                {
                                    XYZ splitPt = null;
                                    FamilyInstance newFeederSplit;
                                    if (SplitSegment(newSegment, view, ref splitPt, out newFeederSplit))
                                    {
                                        if (null != newFeederSplit)
                                        {
                                            newSegment = newFeederSplit;
                                            newFeeder.Add(newSegment);
                                            iNew = newFeeder.Count - 1;
                                        }
                                    }
                                }

                                // The length falls back to 1.0 when the segment has no
                                // SegmentLength parameter; it is read before the type change and
                                // written back after it.
                                double dLength = 1.0;
                                Parameter paramLength = newSegment.LookupParameter(SegmentLength);
                                if (null != paramLength)
                                {
                                    dLength = paramLength.AsDouble();
                                }
                                // The old id maps to the segment actually retyped, which is the
                                // split-off piece when a split happened.
                                mapSegmentId[oldSegment.Id] = newSegment.Id;

                                bool bStarted = t.StartIfModifiable(doc);

                                // Change the symbol to preserve Set_As_Default select for tag.

                                newSegment.Symbol = newSegmentType;
                                DMUtil.SetParam(newSegment, SegmentLength, dLength);
                                // The symbol is placed at half the segment length. Example: a
                                // length of 6.0 puts the symbol location at 3.0.
                                InitSymbolLocation(newSegment, dLength * 0.5, t);

                                // Track whether the first segment is being replaced
                                bool bOneLine = firstSegment2.Id == newSegment.Id;
                                if (OCPFlipSymbol(ref newSegment))
                                {
                                    // iNew is the index found by the pick loop. After a split the
                                    // segment was appended instead and iNew points at the
                                    // split-off half.
                                    newFeeder.RemoveAt(iNew); // Remove so that this segment doesn't query dependent objects because of duplicated tags
                                    newFeeder.Add(newSegment);
                                }
                                // SetVertical and InitializeLine run again after the type change,
                                // so the retyped segment keeps its links to the device, the panel
                                // and the circuit.
                                SetVertical(newSegment, t);

                                InitializeLine(newSegment, fiDevice, fiPanelUpstream, electricalSystem,
                                  idDevice, connectionNumber, view);

                                if (bOneLine)
                                {
                                    firstSegment2 = newSegment;
                                }

                                // Marking the segment as non-default with its graphic file and
                                // group id lets the next redraw copy it again through this loop.
                                SetIsDefaultSegment(newSegment, false, newSegmentFile, newSegmentGroupdId);
                                t.CommitIfStarted(doc, bStarted);
                            }
                        }
                    }

                    // Second phase in one transaction: recreate the tags of the old segments on
                    // the new ones, then delete the old segments.
                    bStarted2 = t.StartIfModifiable(doc);

                    //
                    // Delete old elements and tags. Pesky tags...
                    // Tags stay because voltage drop data was alteredly by altering lengths or split segments.
                    //
                    foreach (ElementId id in idFeederId)
                    {
                        Element el = doc.GetElement(id);
                        // Ids that no longer resolve to a valid element are skipped.
                        if ((null == el) || (!el.IsValidObject))
                        {
                            continue;
                        }

                        FamilyInstance inst = el as FamilyInstance;

                        // Tags of an old segment move to its mapped replacement when there is one,
                        // and otherwise to the first new segment.
                        FamilyInstance newInst = firstSegment2;
                        if (mapSegmentId.ContainsKey(inst.Id))
                        {
                            ElementId newId = mapSegmentId[inst.Id];
                            Element newElem = doc.GetElement(newId);
                            if (null != newElem)
                                newInst = newElem as FamilyInstance;
                        }

                        XYZ insertPtOld = DMUtil.InsertionPoint(inst);
                        FamilyInstance oldInst = inst;
                        // Only IndependentTag dependents are collected. Each is recreated on
                        // newInst with the old tag's type and the old tag passed along. When the
                        // old insertion point exists, the head position is carried by the angle
                        // and the distance from the old insertion point to the new one; otherwise
                        // the old head position is kept.
                        ICollection<ElementId> dependentIds = oldInst.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));
                        foreach (ElementId depId in dependentIds)
                        {
                            Element tagElement = doc.GetElement(depId);
                            IndependentTag doorTag = tagElement as IndependentTag;
                            if (null != doorTag)
                            {
                                XYZ headPos = doorTag.TagHeadPosition;
                                if (null != insertPtOld)
                                {
                                    double angle = DMUtil.Angle(insertPtOld, DMUtil.InsertionPoint(newInst));
                                    headPos = DMUtil.Polar(doorTag.TagHeadPosition, angle, insertPtOld.DistanceTo(DMUtil.InsertionPoint(newInst)));
                                }
                                CreateTag(doc, idView, newInst, doorTag.GetTypeId(), headPos, doorTag);
                            }
                        }
                    }
                    // The old segments are deleted only after their tags have been recreated on
                    // the new segments.
                    doc.Delete(idFeederId);

                    t.CommitIfStarted(doc,bStarted2);
                }
                // Runs on the new segments after the redraw transaction block has closed.
                AddFeederLinkIds(newFeeder, true);

                // Assimilate merges all the inner transactions into one undo entry named after the
                // command.
                commandGroup.Assimilate();
            }
        }
        #endregion   // RedrawFeeder

        #region InsertConnection
        /// <summary>
        /// Insert single point representing an electrical connection.
        /// </summary>
        /// <param name="uiapp"></param>
        public static void InsertConnectionPointImpl(UIApplication uiapp, string commandName)
        {
            // As used here, the dialog returns 0 on cancel and 1 to 4 for the choices, with 2 as
            // the default. Choice 1, "Upstream", keeps the defaults below; choices 2 to 4 use the
            // below-centered alignment with the circuit, top-lug or bottom-lug family.
            int iResponse = DMUtil.DoTaskDialog("Select Connection Type", "",
                "Upstream", "Downstream, Circuit", "Downstream, Top Lugs", "Downstream, Bottom Lugs", 
                2, true);
            if (0 == iResponse)
                return;

            string info_connection_family = ConnectionFamily;                      
            string info_alignment = Connection_FromAbove;
            if (2 == iResponse)
            {
                info_connection_family = ConnectionFamily;
                info_alignment = Connection_ToBelowCentered;
            }
            else if (3 == iResponse)
            {
                info_connection_family = ConnectionFamilyTopLugs;
                info_alignment = Connection_ToBelowCentered;
            }
            else if (4 == iResponse)
            {
                info_connection_family = ConnectionFamilyBottomLugs;
                info_alignment = Connection_ToBelowCentered;
            }

            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // The family file is resolved from application data. An empty path or a missing file
            // ends the command before any transaction starts, and the message shows the install
            // path of the family.
            string filename = FileVersioning.AppDataFilePath(doc, info_connection_family, ".rfa", false);

            if (("" == filename) || (!System.IO.File.Exists(filename)))
            {
                DMUtil.MessageBox("Error loading \"" + info_connection_family + "\" family.\n\nCould not find file:\n    " +
                    DMUtil.InstallFilePath(info_connection_family + ".rfa") + ".");
                return;
            }

            using (TransactionGroup commandGroup = new TransactionGroup(doc, commandName)) 
            {
                commandGroup.Start();

                // The family file is opened as a separate document first; if opening throws,
                // docSample stays null and the code goes straight to loading the family.
                Document docSample = null;

                try
                {
                    docSample = doc.Application.OpenDocumentFile(filename);
                }
                catch (Exception)
                {
                    docSample = null;
                }
                if (null != docSample)
                {
                    try
                    {
                        // Create sample line to force load of family bug fix for 2013 onwards
                        Element elemLine = null;
                        FilteredElementCollector collector = new FilteredElementCollector(docSample);
                        collector.OfClass(typeof(View));
                        View view = null;
                        // The loop keeps the first floor plan view; every other view resets view
                        // to null, so when the family has no floor plan no line is drawn.
                        foreach (Element e in collector)
                        {
                            view = e as View;
                            if (null != view)
                            {
                                if (view.ViewType == ViewType.FloorPlan)
                                {
                                    break;
                                }
                                view = null;
                            }
                        }
                        if (null != view)
                        {
                            using (Transaction trx = new Transaction(docSample, "Family"))
                            {
                                trx.Start();
                                elemLine = docSample.FamilyCreate.NewDetailCurve(view, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(1, 1, 0)));
                                trx.Commit();
                            }
                        }
                        // The delete transaction is started only when the line was created.
                        using (Transaction trx = new Transaction(docSample, "Family"))
                        {
                            if (null != elemLine)
                            {
                                trx.Start();
                                docSample.Delete(elemLine.Id);
                                trx.Commit();
                            }
                        }
                        // Close(true) saves the family file. The finally block tries Close(false)
                        // only while the document object is still valid, and ignores an exception
                        // if the document is already closed.
                        docSample.Close(true);
                    }
                    finally
                    {
                        if (null != docSample)
                        {
                            if (docSample.IsValidObject)
                            {
                                try
                                {
                                    docSample.Close(false);
                                }
                                catch { } // Already closed, never mind.
                            }
                        }
                    }
                }

                using (Transaction t = new Transaction(doc, "Loaded family"))
                {
                    t.Start();
                    try
                    {
                        Family fa = null;
                        // The family is loaded into the project with DMFamilyLoadOptions. If
                        // loading throws, this transaction is rolled back and the type lookup
                        // below decides whether the command can go on.
                        doc.LoadFamily(filename, new DMFamilyLoadOptions(), out fa);
                        t.Commit();
                    }
                    catch (Exception) // No need to print error messge in this rare situation: Overwrite existing family
                    {
                        t.RollBack();
                    }
                }

                // The type is looked up by connection family and alignment name; a null or invalid
                // result rolls back the group.
                FamilySymbol fs = LoadFamily(doc, info_connection_family, info_alignment, "", true, false); // True == Looking for < datum > family that was previously hardcoded into project
                if ((null == fs) || (!fs.IsValidObject))
                {
                    commandGroup.RollBack();
                    return;
                }
                // The instance is placed by DMUtil.InsertSingleFamilyInstance; a null or invalid
                // result (nothing placed) rolls back the whole group.
                FamilyInstance newInst = DMUtil.InsertSingleFamilyInstance(fs, uiapp);
                if ((null == newInst) || (!newInst.IsValidObject))
                {
                    commandGroup.RollBack();
                    return;
                }
                
                // Control visibility via schedule level parameter
                Parameter param = newInst.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                // The parameter is set to 0 in its own transaction, only when the placed instance
                // has it.
                if (null != param)
                {
                    using (Transaction t = new Transaction(doc, "t"))
                    {
                        t.Start();
                        DMUtil.SetParam(newInst, BuiltInParameter.SCHEDULE_LEVEL_PARAM, 0);
                        t.Commit();
                    }
                }

                // Assimilate merges the family load and the parameter change into one undo entry
                // named after the command.
                commandGroup.Assimilate();
                return;
            }
        }
        #endregion   // InsertConnection
    }
}
