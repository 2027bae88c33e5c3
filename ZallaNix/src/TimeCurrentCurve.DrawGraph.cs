/*
 * Draws a time-current graph in a Revit view as detail lines and text notes, all inside one
 * transaction. It first checks that the storage elements for the breaker list can be edited. It
 * then either deletes the earlier graph with the same number or picks a new graph number. For each
 * panel or equipment entry it reads the breaker settings and has a TimeCurrentCurve instance print
 * a thermal-magnetic or adjustable curve. It sizes the logarithmic current axis from the curve
 * pickups and fault currents, then draws the frame, grids, axis labels, fault labels, and curve
 * labels with leaders, plus an optional title, subtitle, note and border. Finally it moves
 * everything so the border's upper-left corner (left edge, top edge) lands on the picked point,
 * tags each element with graph data and line styles, and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Math = System.Math;

namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        /// <summary>
        /// Returns false, with nothing committed, when a storage element or an element of the graph
        /// being replaced cannot be edited; returns true after the commit. An iSCGraphNum of 0
        /// inserts a new graph; any other value replaces the graph that carries that number in this
        /// view.
        /// </summary>
        public static bool DrawGraph(View view, XYZ pOriginal, int iSCGraphNum, List<UIForm.SCGInfo> breakerList,
            string sTitle, string sSubtitle, string sNote, bool bDisplayWorkshareError)
        {
            Document doc = view.Document;

            // The document-level info supplies the border setting and later receives the id of the
            // first printed element under "TCCGraph".
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);

            using (Transaction transaction = new Transaction(doc, "Inserted time-current curve"))
            {
                transaction.Start();

                // These storage elements are checked out before the editability test so that a
                // workshared model gets a chance to grant ownership. A single element that fails
                // the test aborts the whole draw.
                List<Element> storage = GraphStorageElements(doc, breakerList);

                DMUtil.CheckoutElements(doc, storage.Select(e => e.Id).ToList());
                foreach (Element el in storage)
                {
                    if (Utilities.NotModifiableSingleton.Instance.SpecialCheck(el) || !el.IsEditable())
                    {
                        transaction.RollBack();
                        if (bDisplayWorkshareError)
                            ReportNotEditable(doc, el, iSCGraphNum == 0 ? "inserted" : "updated");
                        return false;
                    }
                }

                // Replace mode: every element owned by this view whose info carries the same
                // iSCGraphNum belongs to the old graph and is gathered for deletion.
                if (iSCGraphNum != 0)
                {
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    collector.OwnedByView(view.Id);
                    List <ElementId> ids = new List<ElementId>();
                    List<Element> oldElements = new List<Element>();
                    foreach (Element el in collector)
                    {
                        DMElementInfo info = ElementInfo.GetElementInfoReadOnly(el);
                        if (info.GetInt("iSCGraphNum") == iSCGraphNum)
                        {
                            ids.Add(el.Id);
                            oldElements.Add(el);
                        }
                    }

                    // Only in a workshared model are the old graph elements checked out and
                    // tested; one element that stays locked ends the draw with false.
                    if (doc.IsWorkshared)
                    {
                        DMUtil.CheckoutElements(doc, ids);
                        foreach (Element el in oldElements)
                        {
                            if (Utilities.NotModifiableSingleton.Instance.SpecialCheck(el) || !el.IsEditable())
                            {
                                if (bDisplayWorkshareError)
                                {
                                    transaction.RollBack();
                                    el.ForceRevitError();
                                }
                                return false;
                            }
                        }
                    }
                    // The old graph is removed before any new geometry is created, so both graphs
                    // never exist together in the view.
                    doc.Delete(ids);
                }
                else
                {
                    // Insert mode: the detail lines in this view are scanned for the highest graph
                    // number already used, and the new graph takes the next one.
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    collector.OwnedByView(view.Id);
                    collector.OfClass(typeof(CurveElement));
                    var ids = new List<ElementId>();
                    foreach (Element el in collector)
                    {
                        var oldLine = el as DetailLine;
                        if (oldLine != null)
                        {
                            DMElementInfo tccInfo = oldLine.GetSCGInfo();
                            // Only lines whose SCG info has bOffset set and an integer iSCGraphNum
                            // count. For example, existing numbers 1 and 3 raise iSCGraphNum to 4.
                            if (tccInfo.GetBool("bOffset") &&
                                tccInfo.TryGetInt("iSCGraphNum", out int iSCGraphNumOld))
                            {
                                iSCGraphNum = Math.Max(iSCGraphNum, iSCGraphNumOld + 1);
                            }
                        }
                    }

                    // When no numbered graph exists, the scan leaves 0, and numbering starts at 1.
                    if (iSCGraphNum == 0) iSCGraphNum = 1;
                }

                // dScale is set before any curve or point is placed. For example, a view scale of
                // 96 gives 8.0.
                dScale = view.Scale / 12.0;

                XYZ pOffset = pOriginal;
                // pInsertion sits below the picked point by log10(dMaxTime) times dScale. For
                // example, a dMaxTime of 1000 with dScale 8 puts it 24 units down.
                pInsertion = pOffset + new XYZ(0, -(Math.Log10(dMaxTime) * dScale), 0);

                List<Element> printStorage = new List<Element>();
                List<Element> printedCurves = new List<Element>();
                List<Element> printedFaults = new List<Element>();
                List<Element> printedGrids = new List<Element>();
                List<Element> printedMinorGrids = new List<Element>();
                List<Element> printedText = new List<Element>();

                // A border is drawn only when the document's SCG_draw_border value equals the
                // Options setting.
                bool bDrawBorder = docInfo.GetInt("SCG_draw_border") == Options.iSCG_draw_border;

                // dFlowMin starts above dFlowMax, so with no printed curves the two are reconciled
                // by the clamp after the loop.
                double dFlowMin = 1000.0;
                double dFlowMax = 100.0;
                bool bCurveNotSet = false;
                // Each label tuple holds the label text, the entry's index in breakerList, the
                // dashed-tail flag, and the curve geometry used later to aim its leader.
                List<Tuple<string, int, bool, IList<Curve>>> curveLabels = new List<Tuple<string, int, bool, IList<Curve>>>();
                // Each fault tuple holds the fault amps, the label name, and the voltage those
                // amps were taken at.
                List<Tuple<double, string, int>> faultCurrents = new List<Tuple<double, string, int>>();
                // Each element id is recorded so that a panel listed twice, such as for both its
                // normal and bypass feeder, gets a single fault label.
                List<ElementId> usedEquipment = new List<ElementId>();
                List<DMElementInfo> usedInfo = new List<DMElementInfo>();

                // This 208 default stays only when breakerList is empty; otherwise the voltage
                // tally below replaces it.
                int iAmpsAtThisVoltage = 208;

                using (TimeCurrentCurve tccurve = new TimeCurrentCurve())
                {
                    if (breakerList.Count > 0)
                    {
                        // Determine the number of curves with each each unique voltage, so the axis values match the majority of curves

                        int iFirstVoltage = 0;
                        // This count is overwritten while the tally runs and is reset from the
                        // first voltage's count before the final comparison.
                        int iMostCommonVoltageCount = 0;
                        // Maps each voltage to the number of entries found at it. Custom entries
                        // leave iVoltage at 0 and are counted under key 0.
                        Dictionary <int, int> dVoltages = new Dictionary<int, int>();

                        foreach (UIForm.SCGInfo le in breakerList)
                        {
                            TCCInfo tccInfo = le.TimeCurrentCurveInfo;

                            int iVoltage = 0;

                            if (tccInfo.eType == TCCInfo.EquipmentType.Panel)
                            {
                                // panel

                                FamilyInstance panel = doc.GetElement(le.Id) as FamilyInstance;
                                // An entry whose element no longer exists is skipped and is not
                                // counted toward any voltage.
                                if (panel == null)
                                {
                                    continue;
                                }

                                // Panels are tallied at their line-to-line voltage, the same value
                                // used later as the voltage of that panel's currents.
                                iVoltage = DistributionEquipment.GetVoltageLineToLineInt(panel);
                            }
                            else if (tccInfo.eType == TCCInfo.EquipmentType.Equipment)
                            {
                                var device = doc.GetElement(le.Id) as FamilyInstance;
                                if (device == null)
                                {
                                    continue;
                                }

                                iVoltage = Convert.ToInt32(Circuit.DeviceVoltage(device));
                            }

                            if (iFirstVoltage == 0)
                            {
                                iFirstVoltage = iVoltage;
                            }

                            // An existing count is incremented by removing the key and adding it
                            // back with the new count.
                            if (dVoltages.ContainsKey(iVoltage))
                            {
                                iMostCommonVoltageCount = dVoltages[iVoltage] + 1;
                                dVoltages.Remove(iVoltage);
                                dVoltages.Add(iVoltage, iMostCommonVoltageCount);
                            }
                            else
                            {
                                dVoltages.Add(iVoltage, 1);
                            }
                        }

                        // if there is a single voltage that occurs more than any other and is the first, use it

                        iAmpsAtThisVoltage = iFirstVoltage;
                        // The first voltage wins ties, because another voltage must have a
                        // strictly higher count to replace it. For example, 480, 208 keeps 480,
                        // while 480, 208, 208 picks 208.
                        if (dVoltages.ContainsKey(iAmpsAtThisVoltage))
                        {
                            iMostCommonVoltageCount = dVoltages[iAmpsAtThisVoltage];
                        }
                        foreach (var o in dVoltages)
                        {
                            if (o.Value > iMostCommonVoltageCount)
                            {
                                iAmpsAtThisVoltage = o.Key;
                                iMostCommonVoltageCount = o.Value;
                            }
                        }
                    }

                    bool bGoodCurves = true;
                    int iCurveNumber = 0;
                    // iCurveNumber is incremented before any skip, so an entry whose element is
                    // missing still uses up a number.
                    foreach (UIForm.SCGInfo le in breakerList)
                    {
                        // draw each info on graph

                        TCCInfo tccInfo = le.TimeCurrentCurveInfo;

                        string sTCCText = "";
                        int iOCP = 0;
                        int leaf = 0;
                        int iOverrideThermalInstant = 0;
                        double dInstCurrent = 0;
                        int LDx = 0;
                        double dLongTimePickup = 0;
                        int ST_ixPickup = 0;
                        double dSTPickup = 0;
                        int ixI_T = 0;
                        int STx = 0;
                        double dSTDelay = 0;
                        int iVoltageOfCurrents = 0;
                        double dMaxFaultCurrent = 0;
                        iCurveNumber++;

                        if (tccInfo.eType == TCCInfo.EquipmentType.Panel)
                        {
                            // panel

                            FamilyInstance panel = doc.GetElement(le.Id) as FamilyInstance;
                            if (panel == null)
                            {
                                continue;
                            }

                            // The panel info is kept in usedInfo so the graph id can be written
                            // back to the panel after drawing.
                            DMElementInfo panelInfo = panel.GetPanelInfo();
                            usedInfo.Add(panelInfo);

                            sTCCText = panel.Name;
                            
                            // The inner test takes the OCP1 branch only when cType is OCP1. A
                            // OCP2 type therefore reads the bypass ("2") settings.
                            if (tccInfo.cType == TCCInfo.ConnectionType.OCP1 || tccInfo.cType == TCCInfo.ConnectionType.OCP2)
                            {
                                // if main breaker or bypass feeder breaker
                                
                                string sCircuitType;
                                if (tccInfo.cType == TCCInfo.ConnectionType.OCP1)
                                {
                                    // OCP-NORMAL
                                    sCircuitType = "";
                                    iOCP = DistributionEquipment.GetFeederOCPTrip(panel, 1, ref bGoodCurves);
                                    List<ElectricalSystem> feeders =
                                        DistributionEquipment.FindFeeders(panel);
                                    // A panel with at most one feeder is labelled plain FEEDER
                                    // OCP; with more feeders this one is called NORMAL.
                                    sTCCText += (feeders.Count <= 1) ? ", FEEDER OCP" : ", NORMAL FEEDER OCP";
                                }
                                else
                                {
                                    // OCP-BYPASS
                                    sCircuitType = "2";
                                    // The bypass trip is read with feeder index 2, matching the
                                    // "2" suffix on the settings keys.
                                    iOCP = DistributionEquipment.GetFeederOCPTrip(panel, 2, ref bGoodCurves);
                                    sTCCText += ", BYPASS FEEDER OCP";
                                }

                                // The keys gain the suffix, so for example the bypass breaker
                                // reads "ixBreakerLeafOCP2" and the normal breaker reads
                                // "ixBreakerLeafOCP".
                                leaf = panelInfo.GetInt("ixBreakerLeafOCP" + sCircuitType);
                                iOverrideThermalInstant = panelInfo.GetInt("ixBreakerInstOCP" + sCircuitType);
                                dInstCurrent = panelInfo.GetDouble("dBreakerInstOCP" + sCircuitType);
                                LDx = panelInfo.GetInt("ixLTDelayOCP" + sCircuitType);
                                dLongTimePickup = panelInfo.GetDouble("dLTDelayOCP" + sCircuitType);
                                ST_ixPickup = panelInfo.GetInt("ixSTPickupOCP" + sCircuitType);
                                dSTPickup = panelInfo.GetDouble("dSTPickupOCP" + sCircuitType);
                                ixI_T = panelInfo.GetInt("iIxTOCP" + sCircuitType);
                                STx = panelInfo.GetInt("ixSTDelayOCP" + sCircuitType);
                                dSTDelay = panelInfo.GetDouble("dSTDelayOCP" + sCircuitType);
                            }
                            else
                            {
                                // main disconnect

                                sTCCText += ", MAIN DISCONNECT";

                                // For an MLO panel, iOCP stays 0, so no curve is printed and the
                                // label later gains CURVE NOT SET.
                                int iMainDisconnectType = DistributionEquipment.GetMainDisconnectType(panelInfo, panel);

                                if (iMainDisconnectType == (int)Utilities.MDS_Enums.eMainDisconnectType.NO_DISCONNECT)
                                {
                                    // MLO panel
                                    sTCCText += "\nMLO";
                                }
                                else
                                {
                                    // The main-disconnect settings use the unsuffixed keys, the
                                    // same names that equipment uses below.
                                    iOCP = DistributionEquipment.GetMainDisconnectTrip(panelInfo, panel, ref bGoodCurves);
                                    leaf = panelInfo.GetInt("ixBreakerLeaf");
                                    iOverrideThermalInstant = panelInfo.GetInt("ixBreakerInst");
                                    dInstCurrent = panelInfo.GetDouble("dBreakerInst");
                                    LDx = panelInfo.GetInt("ixLTDelay");
                                    dLongTimePickup = panelInfo.GetDouble("dLTDelay");
                                    ST_ixPickup = panelInfo.GetInt("ixSTPickup");
                                    dSTPickup = panelInfo.GetDouble("dSTPickup");
                                    ixI_T = panelInfo.GetInt("iIxT");
                                    STx = panelInfo.GetInt("ixSTDelay");
                                    dSTDelay = panelInfo.GetDouble("dSTDelay");
                                }
                            }

                            // The fault current with motor contribution widens the axis so the
                            // fault label fits, whether or not a curve is printed.
                            dMaxFaultCurrent = panelInfo.GetDouble("dFaultWithMotor");
                            
                            dFlowMax = Math.Max(dFlowMax, dMaxFaultCurrent);

                            iVoltageOfCurrents = DistributionEquipment.GetVoltageLineToLineInt(panel);
                            // Only the first appearance of a panel adds a fault entry; its label
                            // uses the panel name.
                            if (!usedEquipment.Contains(panel.Id))
                            {
                                usedEquipment.Add(panel.Id);
                                faultCurrents.Add(new Tuple<double, string, int>
                                    (dMaxFaultCurrent, panel.Name, iVoltageOfCurrents));
                            }

                        }
                        else if (tccInfo.eType == TCCInfo.EquipmentType.Equipment)
                        {
                            // equipment

                            FamilyInstance elecEquip = doc.GetElement(le.Id) as FamilyInstance;
                            if (elecEquip == null)
                            {
                                continue;
                            }

                            // Equipment reads the same unsuffixed settings as a panel main
                            // disconnect, and its fault label uses the device description.
                            DMElementInfo info = elecEquip.GetFamilyInstanceInfo();

                            sTCCText = Circuit.GetDeviceDescription(elecEquip);
                            usedInfo.Add(info);

                            iOCP = Device.GetBreakerSize(elecEquip, ref bGoodCurves);
                            leaf = info.GetInt("ixBreakerLeaf");
                            iOverrideThermalInstant = info.GetInt("ixBreakerInst");
                            dInstCurrent = info.GetDouble("dBreakerInst");
                            LDx = info.GetInt("ixLTDelay");
                            dLongTimePickup = info.GetDouble("dLTDelay");
                            ST_ixPickup = info.GetInt("ixSTPickup");
                            dSTPickup = info.GetDouble("dSTPickup");
                            ixI_T = info.GetInt("iIxT");
                            STx = info.GetInt("ixSTDelay");
                            dSTDelay = info.GetDouble("dSTDelay");
                            // The device voltage is stored as an integer and later used to rescale
                            // this fault current to the axis voltage.
                            iVoltageOfCurrents = Convert.ToInt32(Circuit.DeviceVoltage(elecEquip));

                            dMaxFaultCurrent = info.GetDouble("dFaultWithMotor");
                            dFlowMax = Math.Max(dFlowMax, dMaxFaultCurrent);

                            if (!usedEquipment.Contains(elecEquip.Id))
                            {
                                usedEquipment.Add(elecEquip.Id);
                                faultCurrents.Add(new Tuple<double, string, int>
                                    (dMaxFaultCurrent, sTCCText, iVoltageOfCurrents));
                            }
                        }
                        else if (tccInfo.eType == TCCInfo.EquipmentType.Custom)
                        {
                            // A custom entry never sets iOCP, so it reaches the CURVE NOT SET
                            // branch with this text.
                            sTCCText = "CUSTOM CURVE";
                        }

                        ICollection<Element> collection = null;
                        IList<Curve> curveCurves = new List<Curve>();
                        double lLongPickup = 0;
                        double dCurveFlowMaximum = 0;
                        string sTCCTextPicked = "";
                        bool bDashCurveTail = false;
                        bool bPrintedCurve = false;

                        // A trip rating of zero means no curve is attempted, and the entry is
                        // reported as not set.
                        if (iOCP > 0)
                        {
                            // With both the long-time delay index and the long-time pickup at
                            // zero, the breaker is treated as fixed thermal-magnetic; any
                            // adjustable setting selects the adjustable curve.
                            if (LDx == 0 && dLongTimePickup == 0)
                            {
                                // print fixed thermal-magnetic curve

                                bPrintedCurve = tccurve.PrintThermalCurve(view, pInsertion, leaf, iOverrideThermalInstant, dInstCurrent, 
                                    iOCP, iVoltageOfCurrents, iAmpsAtThisVoltage, dMaxFaultCurrent, breakerList.IndexOf(le), iCurveNumber, 
                                    out collection, out curveCurves, out lLongPickup, out dCurveFlowMaximum, out sTCCTextPicked, out bDashCurveTail);

                            }
                            else
                            {
                                // Print Adjustable Curve

                                bPrintedCurve = tccurve.PrintAdjustableCurve(doc, view, pInsertion, leaf, LDx, dLongTimePickup, ST_ixPickup, 
                                    dSTPickup, ixI_T, STx, dSTDelay, iOverrideThermalInstant, dInstCurrent, 
                                    iOCP, iVoltageOfCurrents, iAmpsAtThisVoltage, dMaxFaultCurrent, breakerList.IndexOf(le), iCurveNumber,
                                    out collection, out curveCurves, out List<XYZ> _, out lLongPickup, out dCurveFlowMaximum, out sTCCTextPicked);
                            }
                        }

                        // A curve may run past the available fault, so its reach is clipped to the
                        // fault when a fault value is known. For example, a curve to 40000 A with
                        // a 22000 A fault counts as 22000.
                        if (dCurveFlowMaximum > dMaxFaultCurrent && dMaxFaultCurrent > 0)
                        {
                            dCurveFlowMaximum = dMaxFaultCurrent;
                        }

                        if (bPrintedCurve)
                        {
                            if (sTCCTextPicked != "")
                            {
                                sTCCText += "\n" + sTCCTextPicked;
                            }
                            // The created curve elements join printedCurves, so they receive the
                            // curve line style and the graph tagging.
                            foreach (Element el in collection)
                            {
                                printedCurves.Add(el);
                            }

                            // Taking 10 off a pickup above 100 pushes exact decade boundaries down
                            // one decade. For example, 200 would floor to an axis start of 100,
                            // but 190 gives 10.
                            if (lLongPickup > 100.0) lLongPickup -= 10.0;
                            dFlowMin = Math.Min(dFlowMin, lLongPickup);
                            dFlowMax = Math.Max(dFlowMax, dCurveFlowMaximum);
                        }
                        else
                        {
                            sTCCText += "\nCURVE NOT SET";
                            // Any unset curve makes the border, when drawn, get an X across it.
                            bCurveNotSet = true;
                        }

                        if (sTCCText != "")
                        {
                            // The label text is drawn only after the grid, because its placement
                            // depends on the final axis extents.
                            curveLabels.Add(new Tuple<string, int, bool, IList<Curve>>
                                (sTCCText, breakerList.IndexOf(le), bDashCurveTail, curveCurves));
                        }
                    }
                }

                // When no curve was printed, dFlowMin (1000) exceeds dFlowMax (100 or a fault
                // value), so the minimum is pulled down to match.
                if (dFlowMin > dFlowMax)
                {
                    dFlowMin = dFlowMax;
                }

                // The minimum is halved and floored to a decade; for example, 150 gives
                // floor(2.176 − 0.301) = 1, so 10. The maximum rises to the next decade even when
                // it is exact; for example, 22000 or 10000 both give 100000. The maximum is capped
                // at 10,000,000.
                dFlowMin = Math.Pow(10, Math.Floor(Math.Log10(dFlowMin) - Math.Log10(2)));
                dFlowMax = Math.Min(Math.Pow(10, Math.Floor(Math.Log10(dFlowMax)) + 1), 10000000);

                // These four corners span the frame: current runs from dFlowMin to dFlowMax, and
                // time from dMinTime to dMaxTime.
                XYZ pFlowMinTimeMin = GetPoint(dFlowMin, dMinTime);
                XYZ pFlowMinTimeMax = GetPoint(dFlowMin, dMaxTime);
                XYZ pFlowMaxTimeMin = GetPoint(dFlowMax, dMinTime);
                XYZ pFlowMaxTimeMax = GetPoint(dFlowMax, dMaxTime);

                DetailLine xGridAxis = null;
                CurveArray curveArray = new CurveArray();
                curveArray.Append(Line.CreateBound(pFlowMinTimeMin, pFlowMinTimeMax));
                curveArray.Append(Line.CreateBound(pFlowMinTimeMax, pFlowMaxTimeMax));
                curveArray.Append(Line.CreateBound(pFlowMaxTimeMax, pFlowMaxTimeMin));
                curveArray.Append(Line.CreateBound(pFlowMaxTimeMin, pFlowMinTimeMin));
                // The frame lines go to printedGrids, so they take the major grid line style.
                DetailCurveArray detailCurveArray = doc.Create.NewDetailCurveArray(view, curveArray);
                foreach (DetailCurve detailCurve in detailCurveArray)
                {
                    detailCurve.MarkEditable();
                    printedGrids.Add(detailCurve);
                }

                TextNoteOptions tnOptions = new TextNoteOptions(DMUtil.GetTextNoteTypeId("SCG_text", doc, transaction));

                // A throwaway "T" note measures one line of text. The Regenerate call lets its
                // Height be read, and multiplying by view.Scale turns it into model units. The
                // note is then deleted.
                TextNote tn = TextNote.Create(doc, view.Id, new XYZ(0, 0, 0), "T", tnOptions);
                doc.Regenerate();
                double dTextHeight = tn.Height * view.Scale;
                doc.Delete(tn.Id);
                // dTextTopY tracks the highest text seen so far and starts at the frame edge at
                // dMinTime. The border and title are stacked from it.
                double dTextTopY = pFlowMinTimeMin.Y;

                List <Tuple<double, string>> faultAtPoint = new List<Tuple<double, string>>();
                foreach (Tuple<double, string, int> tce in faultCurrents)
                {
                    // Each fault is rescaled to the axis voltage as amps times its own voltage
                    // divided by the axis voltage. For example, 10000 A at 480 V on a 208 V axis
                    // plots at about 23077 A.
                    faultAtPoint.Add(new Tuple<double, string>(
                        tce.Item1 * ((double)tce.Item3 / (double)iAmpsAtThisVoltage), tce.Item2));
                }

                // Tuples compare on amps first, so after the reverse the largest fault comes first
                // and ties fall back to name order.
                faultAtPoint.Sort();
                faultAtPoint.Reverse();

                TextNote text;
                List<FaultLabel> faultLabels = new List<FaultLabel>();
                foreach (Tuple<double, string> faultAtPointElement in faultAtPoint)
                {
                    // A zero fault current has no place on a logarithmic axis, so it gets no
                    // label.
                    if (faultAtPointElement.Item1 > 0)
                    {
                        XYZ pLeaderEnd = GetPoint(faultAtPointElement.Item1, dMinTime);

                        tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                        tnOptions.VerticalAlignment = VerticalTextAlignment.Middle;
                        tnOptions.Rotation = 0;

                        // Each fault label sits two text heights beyond the dMaxTime edge at its
                        // current. Its leader end is on the dMinTime edge at the same current.
                        XYZ pTextOrigin = GetPoint(faultAtPointElement.Item1, dMaxTime) +
                        new XYZ(0, dTextHeight * 2, 0);
                        text = TextNote.Create(doc, view.Id, pTextOrigin,
                            "FAULT AT " + faultAtPointElement.Item2, tnOptions);
                        text.MarkEditable();
                        faultLabels.Add(new FaultLabel(text, pTextOrigin, pLeaderEnd));
                        doc.Regenerate();

                        // Regenerating before reading the bounding box gives the new note's real
                        // extent, which may raise dTextTopY.
                        BoundingBoxXYZ bb = text.BoundingBoxNotNull(view);
                        dTextTopY = Math.Max(dTextTopY, bb.Max.Y);
                    }
                }
                // Top alignment carries over to every later note that uses tnOptions, including
                // the subtitle and note placed below.
                tnOptions.VerticalAlignment = VerticalTextAlignment.Top;

                // ArrangeFaultLabels may shift overlapping labels and raise dTextTopY by
                // reference. The leaders are drawn afterward from the arranged positions into
                // printedFaults.
                ArrangeFaultLabels(ref faultLabels, dTextHeight, ref dTextTopY, view);
                DrawFaultLineLeaders(faultLabels, ref printedFaults, dTextHeight, view);
                
                foreach (var label in faultLabels) printedText.Add(label.Text);

                // Curve labels start two text heights right of the frame's dFlowMax/dMaxTime
                // corner and one text height toward dMinTime, then step down one after another.
                XYZ pDataLabel = new XYZ(pFlowMaxTimeMax.X + dTextHeight * 2, pFlowMaxTimeMax.Y - dTextHeight, 0);
                // These angles are compared with XYZ.Angle results, so they are in radians; 3.927
                // is 5π/4. With more than one label the base drops to 3.403, and each label adds
                // π/3 divided by at least 4. For example, 3 labels add π/12 each.
                double dAngleOfLeader = 3.9269908169872414;
                double dAngleWidth = 0;
                if (curveLabels.Count > 1)
                {
                    dAngleOfLeader = 3.4033920413889422;
                    dAngleWidth = 1.0471975511965983 / Math.Max(curveLabels.Count - 1, 4);
                }

                XYZ pTCCTopRight = GetPoint(dFlowMax / 10, dMinTime);
                // The line from the dFlowMin/dMaxTime corner to the point one decade below
                // dFlowMax at dMinTime is cut into equal shares, one per label. Starting at half a
                // share, the aim points fall at 1/8, 3/8, 5/8 and 7/8 for 4 labels.
                double dLeaderDistanceStart = pFlowMinTimeMax.DistanceTo(pTCCTopRight) / curveLabels.Count;
                double dLeaderOrigAngle = pFlowMinTimeMax.Angle(pTCCTopRight);
                double dLeaderDistanceApply = dLeaderDistanceStart * 0.5;

                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                tnOptions.Rotation = 0;

                XYZ pTextOrigin2 = pFlowMinTimeMin + new XYZ(0, -dTextHeight, 0);
                // The dFlowMin and dFlowMax values are labelled here because the grid loop below
                // draws neither line.
                text = TextNote.Create(doc, view.Id, pTextOrigin2, AxisLabel(dFlowMin), tnOptions);
                text.MarkEditable();
                printedText.Add(text);

                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                tnOptions.Rotation = 0;

                pTextOrigin2 = pFlowMaxTimeMin + new XYZ(0, -dTextHeight, 0);
                text = TextNote.Create(doc, view.Id, pTextOrigin2, AxisLabel(dFlowMax), tnOptions);
                text.MarkEditable();
                printedText.Add(text);

                doc.Regenerate();

                // dTextLeft is the column used when curve labels overflow. It is the further of
                // the frame's dFlowMax edge and half the dFlowMax label's width past that label's
                // origin.
                double dTextLeft = Math.Max(pFlowMaxTimeMin.X, pTextOrigin2.X + text.Width * view.Scale * 0.5);

                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                tnOptions.Rotation = 0;

                pTextOrigin2 = new XYZ((pFlowMinTimeMin.X + pFlowMaxTimeMin.X)*0.5, pFlowMinTimeMin.Y - dTextHeight*2.5, 0);
                // The current axis title names the voltage chosen by the tally, because every
                // fault current was rescaled to it.
                text = TextNote.Create(doc, view.Id, pTextOrigin2, "CURRENT (AMPS @ " + iAmpsAtThisVoltage.ToString("N0") + "V)", tnOptions);
                text.MarkEditable();
                printedText.Add(text);

                doc.Regenerate();

                // dTextBottom starts at the bottom of the current axis title and later grows down
                // to cover the curve labels and the note.
                double dTextBottom = pTextOrigin2.Y - text.Height * view.Scale;

                // The current grid steps by the decade start. For example, with dFlowMin 10, minor
                // lines fall at 20–90, then 100 is a labelled major line, then minors at 200–900,
                // and so on.
                double dGridValue = dFlowMin;
                double dGridIncrement = dGridValue;

                CurveArray gridMinorCurveArray = new CurveArray();
                CurveArray gridCurveArray = new CurveArray();

                for (int i = 0; i < 8; i++)
                {
                    dGridValue += dGridIncrement;
                    gridMinorCurveArray.Append(Line.CreateBound(GetPoint(dGridValue, dMinTime), GetPoint(dGridValue, dMaxTime)));
                }

                dGridValue += dGridIncrement;

                // The 0.999 factor stops a rounded sum that equals dFlowMax from drawing a second
                // line over the frame edge, which is already labelled.
                while (dGridValue < dFlowMax * 0.999)
                {
                    XYZ pGridLabel = GetPoint(dGridValue, dMinTime);
                    gridCurveArray.Append(Line.CreateBound(pGridLabel, GetPoint(dGridValue, dMaxTime)));

                    tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                    tnOptions.Rotation = 0;

                    pTextOrigin2 = pGridLabel + new XYZ(0, -dTextHeight, 0);
                    text = TextNote.Create(doc, view.Id, pTextOrigin2, AxisLabel(dGridValue), tnOptions);
                    text.MarkEditable();
                    printedText.Add(text);

                    // After each major line, the step becomes that line's value, so the next eight
                    // minor lines cover the following decade.
                    dGridIncrement = dGridValue;

                    for (int i = 0; i < 8; i++)
                    {
                        dGridValue += dGridIncrement;
                        gridMinorCurveArray.Append(Line.CreateBound(GetPoint(dGridValue, dMinTime), GetPoint(dGridValue, dMaxTime)));
                    }

                    dGridValue += dGridIncrement;
                }

                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Center;
                tnOptions.Rotation = 0;

                pTextOrigin2 = pFlowMinTimeMax + new XYZ(-dTextHeight, dTextHeight * 0.5, 0);
                // The dMaxTime label goes beside the dFlowMin end of the frame, and its position
                // can raise dTextTopY.
                text = TextNote.Create(doc, view.Id, pTextOrigin2, AxisLabel(dMaxTime), tnOptions);
                text.MarkEditable();
                printedText.Add(text);

                doc.Regenerate();

                dTextTopY = Math.Max(dTextTopY, pTextOrigin2.Y);

                tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                tnOptions.Rotation = Math.PI / 2;

                // The rotated time title sits left of the dMaxTime label by that label's width
                // plus one text height, halfway along the time axis.
                pTextOrigin2 = new XYZ(pTextOrigin2.X - text.Width * view.Scale - dTextHeight,
                    (pFlowMinTimeMax.Y + pFlowMinTimeMin.Y) * 0.5, 0);
                text = TextNote.Create(doc, view.Id, pTextOrigin2, "TIME (SECONDS)", tnOptions);
                text.MarkEditable();
                printedText.Add(text);

                // dTextLeftOfAxis is the left edge of the whole graph block, used for the border,
                // title width, note position and the final move.
                double dTextLeftOfAxis = pTextOrigin2.X - dTextHeight;

                // The time grid uses the same decade pattern but, unlike the current grid, also
                // draws and labels dMinTime itself. If dMinTime were 0.01, the major lines would
                // be 0.01 to 1000, with minor lines up to 9000; the loop stops when time reaches
                // 10000.
                for (double time = dMinTime; time < 9000; )
                {
                    XYZ pTimeGridMin = GetPoint(dFlowMin, time);

                    gridCurveArray.Append(Line.CreateBound(pTimeGridMin, GetPoint(dFlowMax, time)));

                    tnOptions.HorizontalAlignment = HorizontalTextAlignment.Center;
                    tnOptions.Rotation = 0;

                    pTextOrigin2 = pTimeGridMin + new XYZ(-dTextHeight, dTextHeight * 0.5, 0);
                    text = TextNote.Create(doc, view.Id, pTextOrigin2, AxisLabel(time), tnOptions);
                    text.MarkEditable();
                    printedText.Add(text);

                    double dMajorIncrement = time;

                    for (int i = 0; i < 8; i++)
                    {
                        time += dMajorIncrement;
                        gridMinorCurveArray.Append(Line.CreateBound(GetPoint(dFlowMin, time), GetPoint(dFlowMax, time)));
                    }

                    time += dMajorIncrement;
                }

                // The minor grid always holds at least the eight lines from the first current
                // decade, so First below always finds an element.
                detailCurveArray = doc.Create.NewDetailCurveArray(view, gridMinorCurveArray);
                foreach (DetailCurve detailCurve in detailCurveArray)
                {
                    detailCurve.MarkEditable();
                    printedMinorGrids.Add(detailCurve);
                }

                // The first element returned for the minor grid is later tagged a second time with
                // the true flag.
                xGridAxis = printedMinorGrids.First() as DetailLine;

                detailCurveArray = doc.Create.NewDetailCurveArray(view, gridCurveArray);
                foreach (DetailCurve detailCurve in detailCurveArray)
                {
                    detailCurve.MarkEditable();
                    printedGrids.Add(detailCurve);
                }

                // dNoteLeft tracks the right edge of the widest curve label and becomes the
                // border's right side.
                double dNoteLeft = pDataLabel.X;
                XYZ pTarget = new XYZ();
                foreach (Tuple<string, int, bool, IList<Curve>> labels in curveLabels)
                {
                    string titleText = labels.Item1;
                    int ids = labels.Item2;

                    tnOptions.HorizontalAlignment = HorizontalTextAlignment.Left;
                    tnOptions.Rotation = 0;

                    text = TextNote.Create(doc, view.Id, pDataLabel, titleText, tnOptions);
                    text.MarkEditable();
                    // The label is linked to its breakerList index through SetCurveinfo.
                    SetCurveinfo(text, ids);
                    doc.Regenerate();

                    // A label that would reach past the frame's dFlowMax/dMinTime corner level is
                    // recreated in the column right of dTextLeft. The new X carries over to every
                    // later label.
                    if (pDataLabel.Y - text.Height * view.Scale < pFlowMaxTimeMin.Y)
                    {
                        pDataLabel = new XYZ(dTextLeft + dTextHeight * 2, pDataLabel.Y, 0);
                        doc.Delete(text.Id);
                        text = TextNote.Create(doc, view.Id, pDataLabel, titleText, tnOptions);
                        text.MarkEditable();
                        doc.Regenerate();
                    }
                    printedText.Add(text);

                    dNoteLeft = Math.Max(dNoteLeft, pDataLabel.X + text.Width * view.Scale);
                    dTextBottom = Math.Min(dTextBottom, pDataLabel.Y - text.Height*view.Scale);

                    Leader leader = text.AddLeader(TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                    // The leader elbow sits three text heights left of the anchor.
                    leader.Elbow = new XYZ(leader.Anchor.X - dTextHeight * 3, leader.Anchor.Y, 0);
                    // A ray of 1000 text heights runs from the elbow toward this label's aim point
                    // on the diagonal. The crossing with its own curves nearest the elbow becomes
                    // the first choice for the leader end.
                    Line tempLine = Line.CreateBound(leader.Elbow,
                        DMUtil.Polar(leader.Elbow, leader.Elbow.Angle(DMUtil.Polar(pFlowMinTimeMax, dLeaderOrigAngle, dLeaderDistanceApply)), dTextHeight * 1000));

                    Line tempProposedLine = null;
                    XYZ pInt = new XYZ(0, 0, 0);
                    XYZ pProposed = new XYZ(0, 0, 0);

                    // pTarget is the previous leader's end, and a zero point means none yet. The
                    // second ray aims 1/12 radian past it, giving a fallback that keeps
                    // neighbouring leaders apart.
                    if (pTarget.X != 0 || pTarget.Y!= 0)
                    {
                        tempProposedLine = Line.CreateBound(leader.Elbow,
                            DMUtil.Polar(leader.Elbow, leader.Elbow.Angle(pTarget) + 1.0 / 12.0, dTextHeight * 1000));
                    }

                    foreach(Curve curve in labels.Item4)
                    {
                        if (curve.Inters(tempLine, out var pTemp))
                        {
                            // A zero point serves as the "no crossing yet" marker, so the first
                            // crossing is taken and later ones replace it only when closer to the
                            // elbow.
                            if (DMUtil.EqualX(pInt, 0) && DMUtil.EqualY(pInt, 0) || leader.Elbow.DistanceTo(pTemp) < leader.Elbow.DistanceTo(pInt))
                            {
                                pInt = pTemp;
                            }
                        }

                        if (tempProposedLine != null)
                        {
                            if (curve.Inters(tempProposedLine, out pTemp))
                            {
                                if (DMUtil.EqualX(pProposed, 0) && DMUtil.EqualY(pProposed, 0) || leader.Elbow.DistanceTo(pTemp) < leader.Elbow.DistanceTo(pProposed))
                                {
                                    pProposed = pTemp;
                                }
                            }
                        }
                    }

                    // Preference order: the crossing of the diagonal ray, then the crossing of the
                    // ray past the previous leader, then the geometric fallbacks below.
                    if (pInt.X != 0 || pInt.Y != 0)
                    {
                        leader.End = pInt;
                    }
                    else if (pProposed.X != 0 || pProposed.Y != 0)
                    {
                        leader.End = pProposed;
                    }
                    else
                    {
                        if (labels.Item4.Count > 0)
                        {
                            // With no crossing and no dashed tail, the first segment is dropped
                            // when others remain, and the leader ends at the middle of the rightmost vertical stretch
                            // of the curve. The removal changes the list stored in curveLabels.
                            if (!labels.Item3)
                            {
                                if (labels.Item4.Count > 1) labels.Item4.RemoveAt(0);

                                double? dMax = null;
                                double dMinY = 0;
                                double dMaxY = 0;
                                foreach (Curve curve in labels.Item4)
                                { 
                                    XYZ p0 = curve.GetEndPoint(0);
                                    XYZ p1 = curve.GetEndPoint(1);
                                    double currentMaxX = Math.Max(p0.X, p1.X);
                                    // A segment counts as the same vertical stretch when its right
                                    // end is within dMinTime of the best X; those segments only
                                    // widen the Y range. A clearly larger X starts a new stretch.
                                    if (dMax == null || currentMaxX > dMax && !currentMaxX.Eq((double)dMax, dMinTime))
                                    {
                                        dMax = currentMaxX;
                                        dMinY = Math.Max(p0.Y, p1.Y);
                                        dMaxY = dMinY;
                                    }
                                    else if (currentMaxX.Eq((double)dMax, dMinTime))
                                    {
                                        dMinY = Math.Min(dMinY, Math.Min(p0.Y, p1.Y));
                                        dMaxY = Math.Max(dMaxY, Math.Max(p0.Y, p1.Y));
                                    }
                                }

                                if (dMax != null) leader.End = new XYZ((double)dMax, (dMinY + dMaxY) * 0.5, 0);
                                else leader.End = labels.Item4.First().GetEndPoint(1);
                            }
                            else
                            {
                                // For a dashed tail, the aim is two text heights beyond the last
                                // curve's end. If that direction's angle is below dAngleOfLeader,
                                // it switches to two heights beyond the first curve's start.
                                XYZ pointAtEquipment = labels.Item4.Last().GetEndPoint(1);
                                pointAtEquipment += new XYZ(0, dTextHeight * -2, 0);

                                if (leader.Elbow.Angle(pointAtEquipment) < dAngleOfLeader)
                                {
                                    pointAtEquipment = labels.Item4.First().GetEndPoint(0);
                                    pointAtEquipment += new XYZ(0, dTextHeight * 2, 0);
                                }

                                bool bFoundCrossings = false;
                                foreach (Curve curve in labels.Item4)
                                {
                                    // Only bound lines are tested against the segment from the
                                    // elbow to that point. The last crossing in list order wins,
                                    // and an angle above π raises the base angle for the following
                                    // labels.
                                    if (curve is Line line && line.IsBound && 
                                        DMUtil.SegmentLineInters(line.GetEndPoint(0), line.GetEndPoint(1), leader.Elbow, pointAtEquipment, out XYZ iInt))
                                    {
                                        bFoundCrossings = true;
                                        leader.End = iInt;
                                        double angleOfLeader2 = leader.Elbow.Angle(iInt);
                                        if (angleOfLeader2 > Math.PI) dAngleOfLeader = angleOfLeader2;
                                    }
                                }
                                if (!bFoundCrossings)
                                    leader.End = labels.Item4.Last().GetEndPoint(0);
                            }
                        }
                        else
                        {
                            // A label without geometry, such as CURVE NOT SET, keeps no leader.
                            text.RemoveLeaders();
                        }
                    }

                    // Each label moves its aim one share further along the diagonal and widens the
                    // fallback angle.
                    dLeaderDistanceApply += dLeaderDistanceStart;
                    dAngleOfLeader += dAngleWidth;
                    // Only a label that still has a leader passes its end on as the next label's
                    // pTarget.
                    if (text.GetLeaders().Count > 0) pTarget = leader.End;
                    // The next label starts below this one by its height plus two text heights.
                    pDataLabel = new XYZ(pDataLabel.X,
                        pDataLabel.Y - text.Height * view.Scale - dTextHeight*2, 0);
                }

                // insert graph border

                dTextLeftOfAxis -= dTextHeight;
                // Both side edges get one text height of padding before the title widths and the
                // border are computed.
                dNoteLeft += dTextHeight;

                if (sSubtitle != "")
                {
                    tnOptions.HorizontalAlignment = HorizontalTextAlignment.Right;
                    tnOptions.Rotation = 0;

                    pTextOrigin2 = new XYZ((dTextLeftOfAxis + dNoteLeft) * 0.5, dTextTopY, 0);
                    // The wrap width is the padded block width divided by view.Scale, turning
                    // model units into the note's paper width.
                    text = TextNote.Create(doc, view.Id, pTextOrigin2, (dNoteLeft - dTextLeftOfAxis - dTextHeight * 2) / view.Scale, sSubtitle, tnOptions);
                    text.MarkEditable();
                    printedText.Add(text);
                    doc.Regenerate();
                    // With top alignment, the note is first placed at dTextTopY and then lifted by
                    // its own height, so it sits above everything drawn so far. The title, placed
                    // next, stacks above the subtitle the same way.
                    pTextOrigin2 += new XYZ(0, text.Height*view.Scale, 0);
                    text.Coord = pTextOrigin2;

                    dTextTopY = Math.Max(dTextTopY, pTextOrigin2.Y);
                }

                if (sTitle != "")
                {
                    // The title uses its own text type, SCG_textTitle, while every other note uses
                    // SCG_text.
                    TextNoteOptions tnOptionsTitle = new TextNoteOptions(DMUtil.GetTextNoteTypeId("SCG_textTitle", doc, transaction));

                    tnOptionsTitle.HorizontalAlignment = HorizontalTextAlignment.Right;
                    tnOptionsTitle.Rotation = 0;
                    pTextOrigin2 = new XYZ((dTextLeftOfAxis + dNoteLeft)*0.5, dTextTopY, 0);
                    text = TextNote.Create(doc, view.Id, pTextOrigin2, (dNoteLeft - dTextLeftOfAxis - dTextHeight * 2) / view.Scale, sTitle, tnOptionsTitle);
                    text.MarkEditable();
                    printedText.Add(text);
                    doc.Regenerate();
                    pTextOrigin2 += new XYZ(0, text.Height * view.Scale, 0);
                    text.Coord = pTextOrigin2;

                    dTextTopY = Math.Max(dTextTopY, pTextOrigin2.Y);
                }

                if (sNote != "")
                {
                    tnOptions.HorizontalAlignment = HorizontalTextAlignment.Left;
                    tnOptions.Rotation = 0;

                    // The note goes five text heights beyond the frame's dMinTime edge, and its
                    // bounding box extends dTextBottom.
                    pTextOrigin2 = new XYZ(dTextLeftOfAxis + dTextHeight, pFlowMinTimeMin.Y - dTextHeight * 5, 0);

                    text = TextNote.Create(doc, view.Id, pTextOrigin2, (dNoteLeft - dTextLeftOfAxis - dTextHeight * 2) / view.Scale, sNote, tnOptions);
                    text.MarkEditable();
                    printedText.Add(text);
                    doc.Regenerate();

                    BoundingBoxXYZ bb = text.BoundingBoxNotNull(view);
                    dTextBottom = Math.Min(dTextBottom, bb.Min.Y);
                }

                // One text height of padding at the top and at the bottom completes the border
                // extents.
                dTextTopY = dTextTopY + dTextHeight;
                dTextBottom -= dTextHeight;

                if (bDrawBorder)
                {
                    curveArray = new CurveArray();
                    curveArray.Append(Line.CreateBound(new XYZ(dTextLeftOfAxis, dTextTopY, 0),
                        new XYZ(dNoteLeft, dTextTopY, 0)));
                    curveArray.Append(Line.CreateBound(new XYZ(dTextLeftOfAxis, dTextBottom, 0),
                        new XYZ(dNoteLeft, dTextBottom, 0)));
                    curveArray.Append(Line.CreateBound(new XYZ(dTextLeftOfAxis, dTextTopY, 0),
                        new XYZ(dTextLeftOfAxis, dTextBottom, 0)));
                    curveArray.Append(Line.CreateBound(new XYZ(dNoteLeft, dTextTopY, 0),
                        new XYZ(dNoteLeft, dTextBottom, 0)));
                    // Border lines are kept in printStorage, so they take the SCG_border style and
                    // come first in the printed list.
                    detailCurveArray = doc.Create.NewDetailCurveArray(view, curveArray);
                    foreach (DetailCurve detailCurve in detailCurveArray)
                    {
                        detailCurve.MarkEditable();
                        printStorage.Add(detailCurve);
                    }

                    doc.Regenerate();

                    // An X across the border marks a graph in which at least one curve was not
                    // set.
                    if (bCurveNotSet)
                    {
                        curveArray = new CurveArray();
                        curveArray.Append(Line.CreateBound(new XYZ(dTextLeftOfAxis, dTextTopY, 0),
                            new XYZ(dNoteLeft, dTextBottom, 0)));
                        curveArray.Append(Line.CreateBound(new XYZ(dNoteLeft, dTextTopY, 0),
                            new XYZ(dTextLeftOfAxis, dTextBottom, 0)));
                        detailCurveArray = doc.Create.NewDetailCurveArray(view, curveArray);
                        foreach (DetailCurve detailCurve in detailCurveArray)
                        {
                            detailCurve.MarkEditable();
                            printStorage.Add(detailCurve);
                        }
                    }
                }

                // printStorage is added first, so printed[0] is a border line when a border was
                // drawn; otherwise it is the first curve, fault leader, or frame line.
                List<Element> printed = new List<Element>();
                printed.AddRange(printStorage);
                printed.AddRange(printedCurves);
                printed.AddRange(printedFaults);
                printed.AddRange(printedGrids);
                printed.AddRange(printedMinorGrids);
                printed.AddRange(printedText);

                // The shift carries the corner (dTextLeftOfAxis, dTextTopY) onto pOriginal, so the
                // picked point becomes the border's upper-left corner (left edge, top edge).
                XYZ pMove = pOffset - new XYZ(dTextLeftOfAxis, dTextTopY, 0);
                Transform transform = Transform.CreateTranslation(pMove);

                var moveIds = new List<ElementId>();

                foreach (Element element in printed)
                {
                    // Detail curves are moved by rewriting their geometry. The other elements,
                    // mostly text notes, are collected and moved together in one call after the
                    // loop.
                    if (element is DetailCurve detailCurve)
                    {
                        Curve curve = detailCurve.GeometryCurve;
                        curve = curve.CreateTransformed(transform);
                        detailCurve.SetGeometryCurve(curve, true);
                    }
                    else
                    {
                        moveIds.Add(element.Id);
                    }
                    // Each element stores the full graph definition and its graph number. Replace
                    // mode relies on that number to find the graph again.
                    SetGraphInfo(element, iSCGraphNum, pOriginal, false, breakerList, sTitle, sSubtitle, sNote);

                    DMElementInfo tccInfo = element.GetSCGInfo();
                    tccInfo.SetInt("iSCGraphNum", iSCGraphNum);
                    tccInfo.SaveDuringTransaction();
                }

                ElementTransformUtils.MoveElements(doc, moveIds, pMove);

                if (printed.Count > 0)
                {
                    // The id of the first printed element is written to the document info and to
                    // every panel or equipment info used, linking them to this graph.
                    docInfo.SetIdList("TCCGraph", printed[0].Id);
                    docInfo.SaveDuringTransaction();
                    foreach (DMElementInfo info in usedInfo)
                    {
                        info.SetIdList("TCCGraph", printed[0].Id);
                        info.SaveDuringTransaction();
                    }
                }

                // Line styles are applied by group only after the move, while the groups still
                // hold the elements created above.
                DMUtil.SetLineStyle(printedFaults, "SCG_fault", view, doc);
                DMUtil.SetLineStyle(printedCurves, "SCG_curve", view, doc);
                DMUtil.SetLineStyle(printStorage, "SCG_border", view, doc);
                DMUtil.SetLineStyle(printedGrids, "SCG_grid_major", view, doc);
                DMUtil.SetLineStyle(printedMinorGrids, "SCG_grid_minor", view, doc);
                // The axis reference line is tagged again with the true flag, setting it apart
                // from the other graph elements.
                SetGraphInfo(xGridAxis, iSCGraphNum, pOriginal, true, breakerList, sTitle, sSubtitle, sNote);

                // The commit is reached only after every step succeeded; the early exits above
                // leave the method before this line.
                transaction.Commit();
            }

            return true;
        }
    }
}
