/*
 * Holds the commands that edit feeders on a one-line view. The automatic redraw finds the feeder
 * segments for a picked device or segment and hides them. It then asks for a start point, checks
 * that both the upstream and downstream one-line devices exist, deletes the old segments and calls
 * InsertFeeder. The move commands select an element and then delegate. The swap command swaps two
 * parallel segments from different feeders. It then walks forward and backward along both feeders,
 * swapping matching pairs while they still intersect. Multi-step edits run inside a
 * TransactionGroup, and each failure path rolls the whole group back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Interop;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Point = System.Drawing.Point;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static void RedrawFeederAutomaticImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            // Every inner transaction (hide, delete, insert) belongs to this group. Each early
            // exit below calls RollBack, so that only a complete redraw reaches Assimilate.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                // fp starts as the default feeder segment type. It is replaced later by the type
                // of an existing default segment, if one is found.
                FamilySymbol fp = LoadDefaultFeederSegmentGraphic(doc, true);

                if (fp == null || !fp.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                #region Select Electrical Equipment
                FamilyInstance fiModel, fiDrawing_feeder;

                // Exactly one path below is taken: fiModel for a picked device, or
                // fiDrawing_feeder for a picked feeder segment. If neither is set, the group is
                // rolled back.
                if (!SelectOneLineElement("Select feeder or downstream equipment being fed by feeder to reset:", uidoc, out fiModel, out fiDrawing_feeder))
                {
                    tg.RollBack();
                    return;
                }
                #endregion

                List<FamilyInstance> feederModel = null; ElectricalSystem feederCircuit = null;
                ElementId idDrawingDevice = null, FromEquipmentId = null;
                int intFromConnectNo = 1;
                bool bNoFeeder = false;
                if (fiModel != null)
                {
                    DMElementInfo e = ElementInfo.GetOneLineInstanceDeviceInfo(fiModel);
                    idDrawingDevice = e.GetId("idOneLineDevice");

                    FamilyInstance pModel = DeviceModelFromOneLine(fiModel);
                    if (pModel == null || !pModel.IsValidObject)
                    {
                        tg.RollBack();
                        return;
                    }

                    // With no feeder circuits the redraw stops. With one circuit, connection 1 is
                    // used. With two or more, the user chooses between the first two only.
                    List<ElectricalSystem> feederCircuits = DistributionEquipment.FindFeeders(pModel);
                    if (feederCircuits.Count == 0)
                    {
                        DMUtil.MessageBox("Selected electrical equipment is not connected to anything else.");
                        tg.RollBack();
                        return;
                    }
                    else if (feederCircuits.Count == 1)
                    {
                        feederModel = FeederFromDeviceModel(pModel, 1, activeView.Id);
                        DMElementInfo f = ElementInfo.GetOneLineInstanceDeviceInfo(feederCircuits[0].BaseEquipment);
                    }
                    else
                    {
                        int iTask = DMUtil.DoTaskDialog("Which feeder do you want to redraw?", "", "Feeder 1 (From " + feederCircuits[0].BaseEquipment.Name + "-" + feederCircuits[0].CircuitNumber + ")", "Feeder 2 (From " + feederCircuits[1].BaseEquipment.Name + "-" + feederCircuits[1].CircuitNumber + ")", 1, true);

                        // The handling here treats a result of 0 as cancel and 2 as the second
                        // option. For example, picking "Feeder 2" sets intFromConnectNo to 2, so
                        // feederCircuits[1] is used below.
                        if (iTask == 0)
                        {
                            tg.RollBack();
                            return;
                        }
                        if (iTask == 2)
                            intFromConnectNo = 2;

                        feederModel = FeederFromDeviceModel(pModel, intFromConnectNo, activeView.Id);
                    }

                    bNoFeeder = feederModel.Count == 0;
                    feederCircuit = feederCircuits.ElementAt(intFromConnectNo - 1);
                    FromEquipmentId = feederCircuit.BaseEquipment.Id;
                }
                else if (fiDrawing_feeder != null)
                {
                    DMElementInfo feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiDrawing_feeder);
                    ElementId idCircuit = feederInfo.GetId("idCircuit");

                    feederCircuit = doc.GetElement(idCircuit) as ElectricalSystem;
                    if (feederCircuit != null)
                    {
                        idDrawingDevice = feederInfo.GetId("idDeviceDownstream");
                        FromEquipmentId = feederInfo.GetId("idPanelUpstream");
                        intFromConnectNo = feederInfo.GetInt("iConnectionNumber");
                    }

                    feederModel = FeederFromFeederSegment(fiDrawing_feeder);
                }
                else
                {
                    tg.RollBack();
                    return;
                }

                if (feederCircuit == null || !feederCircuit.IsValidObject)
                {
                    DMUtil.MessageBox("The \"" + commandName + "\" command cannot be used on this feeder.\n\nThe feeder is not connected to a circuit.");
                    tg.RollBack();
                    return;
                }

                // When several one-line devices share the circuit, option 1 keeps the segments
                // already found for the selected device. Option 2 replaces them with every segment
                // of the circuit, and any other result rolls back.
                if (GetDevicesOnCircuitInOneLine(feederCircuit, activeView.Id).Count > 1)
                {
                    int iRet = DMUtil.DoTaskDialog("Multiple devices are connected to this circuit in this " + ViewLabelName + " diagram.",
                                                                  "The feeder to the selected device will be redrawn.\nThe feeder to other devices will not be redrawn.",
                                                                  "Delete feeder segments to selected device", "Delete all feeder segments", 1, true);
                    if (iRet == 1)
                    {
                    }
                    else if (iRet == 2)
                        feederModel = FeederFromCircuit(feederCircuit, activeView.Id);
                    else
                    {
                        tg.RollBack();
                        return;
                    }
                }

                using (Transaction tr = new Transaction(doc, "Group"))
                {
                    // The ids are copied into a separate list, which is used first to hide the
                    // segments and later to delete them.
                    List<ElementId> oldModel = feederModel.Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();
                    FamilyInstance fiAdjust = null;
                    XYZ pFeeder = null;

                    if (oldModel.Count > 0)
                    {
                        // pFeeder is the default connection point. It is used only to choose which
                        // end of a single first segment becomes the start.
                        pFeeder = DefaultFeederConnectionPoint(FromEquipmentId, idDrawingDevice, feederCircuit, activeView);

                        // If several segments are default segments, or several are flagged as
                        // first from upstream, the last one in the list sets fp or fiAdjust.
                        foreach (FamilyInstance g in feederModel)
                        {
                            DMElementInfo feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(g);
                            if (GetIsDefaultSegment(g))
                                fp = g.Symbol;

                            if (feederInfo.GetBool("IsFirstSegmentFromUpstream"))
                                fiAdjust = g;
                        }

                        // The old segments are only hidden here, in their own transaction. They
                        // are deleted further down, after the upstream and downstream checks pass,
                        // so a rollback can restore them.
                        tr.Start();
                        activeView.HideElements(oldModel);
                        tr.Commit();
                    }

                    // get starting point of feeder
                    XYZ pStart = null;

                    if (fiAdjust != null)
                    {
                        XYZ pS1, pS2 = null;

                        if (GetFeederPoints(fiAdjust, out pS1, out pS2))
                        {
                            // if no additional feeder segments
                            if (feederModel.Count == 1)
                            {
                                // adjust start point to feeder segment closer to pFeeder
                                if (pFeeder != null)
                                {
                                    // With one segment the start is the end nearer pFeeder. For
                                    // example, if pFeeder is 2 units from pS1 and 5 units from
                                    // pS2, then pStart is pS1.
                                    if (pFeeder.DistanceTo(pS1) > pFeeder.DistanceTo(pS2))
                                        pStart = pS2;
                                    else
                                        pStart = pS1;
                                }
                            }
                            else
                            {
                                // find another first feeder segment that pS1 or pS2 connects to and 
                                //   adjust start point to segment that matches reverse order
                                foreach (FamilyInstance fi in feederModel)
                                {
                                    // With several segments, the end of fiAdjust that touches
                                    // another segment is the inner end, so the opposite end
                                    // becomes the start. If pS1 touches a neighbour, pStart is
                                    // pS2.
                                    if (fi.Id != fiAdjust.Id)
                                    {
                                        XYZ pF1, pF2 = null;

                                        if (GetFeederPoints(fi, out pF1, out pF2))
                                        {
                                            if (DMUtil.Eq(pF1, pS1) || DMUtil.Eq(pF2, pS1))
                                            {
                                                pStart = pS2;
                                                break;
                                            }

                                            if (DMUtil.Eq(pF1, pS2) || DMUtil.Eq(pF2, pS2))
                                            {
                                                pStart = pS1;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // if starting point of ajust feeder unknown
                    if (pStart == null)
                    {
                        try
                        {
                            // Pressing Esc throws OperationCanceledException. It is caught, so
                            // pStart stays null and is passed to InsertFeeder as null.
                            pStart = uidoc.Selection.PickPoint("Specify starting point of feeder or press ESC for the default location:");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // esc - use default location
                        }
                    }
                    else
                    {
                        // already has pStart - move it?  if not, set to null
                        XYZ pSelect = pStart;
                        // When a start point was derived, the user may move it from there. If
                        // GetSecondPoint returns false, pStart becomes null, just as after Esc.
                        if (!DMUtil.GetSecondPoint(uidoc, pSelect, out pStart, "Specify starting point of feeder or press ESC for the default location:", false, true))
                            pStart = null;
                    }

                    // get upstream and downstream loads
                    FamilyInstance fiU = null, fiUNew = null;

                    if (FromEquipmentId != null)
                    {
                        // The upstream model equipment must exist, and DeviceFromModel must find
                        // its one-line device in the active view. Either failure rolls back, which
                        // also undoes the hiding.
                        fiU = doc.GetElement(FromEquipmentId) as FamilyInstance;
                        if (fiU == null || !fiU.IsValidObject)
                        {
                            DMUtil.MessageBox("Upstream equipment does not exist in the model.");
                            tg.RollBack();
                            return;
                        }

                        fiUNew = DeviceFromModel(fiU, activeView.Id);

                        if (fiUNew == null || !fiUNew.IsValidObject)
                        {
                            DMUtil.MessageBox("Could not find upstream equipment " + fiU.Name + " on the " + ViewLabelName + " diagram.");
                            tg.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        DMUtil.MessageBox("Feeder is not connected to anything upstream.");
                        tg.RollBack();
                        return;
                    }

                    FamilyInstance fiD = null, fiDNew = null;

                    if (idDrawingDevice != null)
                    {
                        // In the device path idDrawingDevice comes from the idOneLineDevice value
                        // stored on fiModel. In the segment path it comes from idDeviceDownstream.
                        fiD = doc.GetElement(idDrawingDevice) as FamilyInstance;
                        if (fiD == null || !fiD.IsValidObject)
                        {
                            DMUtil.MessageBox("Downstream equipment does not exist in the model.");
                            tg.RollBack();
                            return;
                        }

                        fiDNew = DeviceFromModel(fiD, activeView.Id);

                        if (fiDNew == null || !fiDNew.IsValidObject)
                        {
                            DMUtil.MessageBox("Could not find downstream equipment " + fiD.Name + " on the " + ViewLabelName + " diagram.");
                            tg.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        DMUtil.MessageBox("Feeder is not connected to anything downstream.");
                        tg.RollBack();
                        return;
                    }

                    tr.Start();
                    // The old segments are deleted only after both ends have been found, in a
                    // separate transaction from the insert.
                    doc.Delete(oldModel);
                    tr.Commit();

                    // The bounding boxes of existing equipment detail items are collected after
                    // the deletion and handed to InsertFeeder together with the start point and
                    // segment type.
                    List<BoundingBoxXYZ> oldDetailItems = FindEquipmentDetailItems(activeView);
                    InsertFeeder(fiUNew, fiDNew, false, feederCircuit, pStart, fp, false,
                        false, false, activeView, oldDetailItems);
                }

                tg.Assimilate();
            }
        }

        public static void SegmentMoveCommandImpl(UIDocument uidoc, string commandName)
        {
            // Nothing happens when the pick returns null.
            FamilyInstance fi = SelectOneLineFeeder("Select feeder segment to move:", uidoc);
            if (fi != null)
                FeederSegmentMove(uidoc, commandName, fi);
        }

        public static void EquipmentMoveCommandImpl(UIDocument uidoc, string commandName)
        {
            // The move runs only when SelectOneLineDevice returns true.
            if (!SelectOneLineDevice("Select single-line equipment to move:", uidoc, out FamilyInstance fi))
                return;

            SingleLineEquipmentMove(uidoc, commandName, fi);
        }

        public static void FeederSegmentSwapImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            // Each failed pick or point lookup returns before the transaction group is created, so
            // nothing needs undoing.
            FamilyInstance fi1 = SelectOneLineFeeder("Select first feeder segment to swap:", uidoc);
            if (fi1 == null || !fi1.IsValidObject)
                return;

            XYZ pS1, pS2;
            if (!GetFeederPoints(fi1, out pS1, out pS2))
                return;

            FamilyInstance fi2 = SelectOneLineFeeder("Select second feeder segment to swap:", uidoc);
            if (fi2 == null || !fi2.IsValidObject)
                return;

            XYZ pF1, pF2;
            if (!GetFeederPoints(fi2, out pF1, out pF2))
                return;

            XYZ vS = pS2 - pS1;
            XYZ vF = pF2 - pF1;

            // The swap needs parallel segments. If they are not parallel, a message is shown and
            // nothing changes.
            if (!DMUtil.VectorParallel(vS, vF))
            {
                DMUtil.MessageBox("Feeder segments are not parallel.");
                return;
            }

            // A negative dot product means the segments point opposite ways, so the ends of the
            // second segment are exchanged. For example, vS = (1,0,0) and vF = (-3,0,0) give -3,
            // after which F runs from the old pF2 to the old pF1.
            if (vS.DotProduct(vF) < 0)
            {
                XYZ t = pF1; pF1 = pF2; pF2 = t;
            }

            List<FamilyInstance> feeder1 = FeederFromFeederSegment(fi1);
            List<FamilyInstance> feeder2 = FeederFromFeederSegment(fi2);

            // The swap is refused when the second segment belongs to the first segment's feeder.
            foreach (FamilyInstance fi in feeder1)
            {
                if (fi.Id == fi2.Id)
                {
                    DMUtil.MessageBox("Segments are on the same feeder.\n\nThey cannot be swapped.");
                    return;
                }
            }

            using (TransactionGroup tg = new TransactionGroup(doc))
            {
                tg.Start();

                // The forward neighbours are found with each segment's ends in order, and the
                // backward neighbours with the ends reversed. Both sets are found before the first
                // DoSwap moves anything.
                FamilyInstance fiN1 = FindNextFeederNotParallel(feeder1, pS1, pS2, fi1.Id);
                FamilyInstance fiN2 = FindNextFeederNotParallel(feeder2, pF1, pF2, fi2.Id);

                FamilyInstance fiP1 = FindNextFeederNotParallel(feeder1, pS2, pS1, fi1.Id);
                FamilyInstance fiP2 = FindNextFeederNotParallel(feeder2, pF2, pF1, fi2.Id);

                FamilyInstance fiS1 = fi1;
                FamilyInstance fiS2 = fi2;

                DoSwap(fi1, fi2, activeView);

                // move forward along feeder 1
                while (fiN1 != null && fiN2 != null)
                {
                    // pF1 and pF2 are reused here for fiN1's end points, and pS1 and pS2 for
                    // fiN2's. So each name now refers to the opposite feeder from its earlier use.
                    XYZ pN11, pN12, pN21, pN22;
                    if (!(GetFeederPoints(fiS1, out pN11, out pN12)
                        && GetFeederPoints(fiS2, out pN21, out pN22)
                        && GetFeederPoints(fiN1, out pF1, out pF2)
                        && GetFeederPoints(fiN2, out pS1, out pS2)))
                    {
                        break;
                    }

                    XYZ pInt0 = null, pInt1 = null;
                    // The walk continues only while the current segment on one feeder intersects
                    // the next segment on the other feeder.
                    if (DMUtil.Inters(pN11, pN12, pS1, pS2, out pInt0)
                        || DMUtil.Inters(pN21, pN22, pF1, pF2, out pInt1))
                    {
                        FamilyInstance fiT1, fiT2;
                        // fiT1 is looked up from the end of fiN1 that is not fiS1's first point,
                        // so the search moves away from the segment just swapped. fiT2 is found
                        // the same way.
                        if (DMUtil.Eq(pF2, pN11))
                        {
                            fiT1 = FindNextFeeder(feeder1, pF1, fiN1.Id);
                        }
                        else
                        {
                            fiT1 = FindNextFeeder(feeder1, pF2, fiN1.Id);
                        }

                        if (DMUtil.Eq(pS2, pN21))
                        {
                            fiT2 = FindNextFeeder(feeder2, pS1, fiN2.Id);
                        }
                        else
                        {
                            fiT2 = FindNextFeeder(feeder2, pS2, fiN2.Id);
                        }

                        DMElementInfo i1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiN1);
                        DMElementInfo i2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiN2);

                        // The walk stops when a feeder has no further segment, unless the current
                        // next segment is flagged as the first one from upstream.
                        if ((fiT1 == null && !i1.GetBool("IsFirstSegmentFromUpstream"))
                            || (fiT2 == null && !i2.GetBool("IsFirstSegmentFromUpstream")))
                        {
                            break;
                        }

                        // After the swap, the next pair becomes the current pair and the walk
                        // advances one segment on each feeder.
                        DoSwap(fiN1, fiN2, activeView);

                        fiS1 = fiN1;
                        fiS2 = fiN2;

                        fiN1 = fiT1;
                        fiN2 = fiT2;
                    }
                    else
                    {
                        break;
                    }
                }

                // move backward along both feeders
                fiN1 = fi1;
                // The backward pass starts again from the two picked segments, with the previous
                // segments found before any swap.
                fiN2 = fi2;

                fiS1 = fiP1;
                fiS2 = fiP2;

                while (fiS1 != null && fiS2 != null)
                {
                    XYZ pN11, pN12, pN21, pN22;
                    if (!(GetFeederPoints(fiS1, out pN11, out pN12)
                        && GetFeederPoints(fiS2, out pN21, out pN22)
                        && GetFeederPoints(fiN1, out pF1, out pF2)
                        && GetFeederPoints(fiN2, out pS1, out pS2)))
                    {
                        break;
                    }

                    XYZ pInt0 = null, pInt1 = null;
                    if (DMUtil.Inters(pN11, pN12, pS1, pS2, out pInt0)
                        || DMUtil.Inters(pN21, pN22, pF1, pF2, out pInt1))
                    {
                        // This mirrors the forward pass: fiP1 is looked up from the end of fiS1
                        // that does not touch fiN1's first point, and fiP2 likewise.
                        if (DMUtil.Eq(pN12, pF1))
                        {
                            fiP1 = FindNextFeeder(feeder1, pN11, fiS1.Id);
                        }
                        else
                        {
                            fiP1 = FindNextFeeder(feeder1, pN12, fiS1.Id);
                        }

                        if (DMUtil.Eq(pN22, pS1))
                        {
                            fiP2 = FindNextFeeder(feeder2, pN21, fiS2.Id);
                        }
                        else
                        {
                            fiP2 = FindNextFeeder(feeder2, pN22, fiS2.Id);
                        }

                        DMElementInfo i1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiS1);
                        DMElementInfo i2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiS2);

                        // As in the forward pass, a missing previous segment ends the walk unless
                        // the segment is flagged as the first one from upstream.
                        if ((fiP1 == null && !i1.GetBool("IsFirstSegmentFromUpstream"))
                            || (fiP2 == null && !i2.GetBool("IsFirstSegmentFromUpstream")))
                        {
                            break;
                        }

                        DoSwap(fiS1, fiS2, activeView);

                        fiN1 = fiS1;
                        fiN2 = fiS2;

                        fiS1 = fiP1;
                        fiS2 = fiP2;
                    }
                    else
                    {
                        break;
                    }
                }

                // All swaps from both passes become one undo entry.
                tg.Assimilate();
            }
        }
    }
}
